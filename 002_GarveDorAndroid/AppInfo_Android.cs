using Android.Content.PM;
using GarveDor.Services;
using System;
using System.Reflection;
using Application = Android.App.Application;
using BuildVersionCodes = Android.OS.BuildVersionCodes;

namespace GarveDor.Droid
{
    public class AppInfo_Android : IAppInfo
    {
        PackageInfo _appInfo;
        Android.Content.Context _context;

        public AppInfo_Android()
        {
            _context = Application.Context;
            // Flags 0 requests no optional sections; the result is cached so the version getters
            // reuse it.
            _appInfo = _context.PackageManager.GetPackageInfo(_context.PackageName, 0);
        }

        public string GetAppName()
        {
            var stringId = _context.ApplicationInfo.LabelRes;
            // A LabelRes of 0 means the label was given as literal text, so the non-localized
            // label is returned; otherwise the resource is resolved and follows the device locale.
            return stringId == 0
                          ? _context.ApplicationInfo.NonLocalizedLabel.ToString()
                          : _context.GetString(stringId);
        }

        public string GetBuildNumber()
        {
            var buildNumber = string.Empty;

            // LongVersionCode is read only from API 28 (P) upward; older releases expose just the
            // int VersionCode.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.P)
                buildNumber = _appInfo.LongVersionCode.ToString();
            else
                buildNumber = _appInfo.VersionCode.ToString();
            return buildNumber;
        }

        public string GetCopyRight()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var attribute = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute), false);
            return attribute == null ? "" : attribute.Copyright;
        }

        public string GetVersionNumber()
        {
            return _appInfo.VersionName;
        }

        public string GetDeviceId()
        {
            string deviceId = Android.OS.Build.Serial;
            // A serial that is blank, "unknown" or "0" counts as absent. If the Android ID lookup
            // then throws, the warning is logged and that serial value is returned unchanged.
            if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "unknown" || deviceId == "0")
            {
                try
                {
                    deviceId = Android.Provider.Settings.Secure.GetString(Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Warn("DeviceInfo", "Unable to get id: " + ex);
                }
            }

            return deviceId;
        }
        public int GetSdkVersion()
        {
            // The enum cast yields the API level number, for example 28 on Android P.
            return (int)Android.OS.Build.VERSION.SdkInt;
        }
    }
}
