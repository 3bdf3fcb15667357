using System;
using System.Collections.Generic;
using GarveDor.Models;
using GarveDor.Services;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Xamarin.Forms;

namespace GarveDor.Helpers
{
    /// <summary>
    /// The app's settings, kept on the phone through Plugin.Settings. Lists and maps are stored as JSON.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Read on every access, so each property goes to the current platform store.
        /// </summary>
        private static ISettings AppSettings => CrossSettings.Current;

        public static string Host
        {
            // Replaces "API" in Constants.BaseApiAddress.
            get => AppSettings.GetValueOrDefault(nameof(Host), "api");
            set => AppSettings.AddOrUpdateValue(nameof(Host), value);
        }

        public static string UserName
        {
            // Sent as Host + "$" + UserName when CommandWithAuth logs in again.
            get => AppSettings.GetValueOrDefault(nameof(UserName), "");
            set => AppSettings.AddOrUpdateValue(nameof(UserName), value);
        }

        public static string Password
        {
            // Reused by CommandWithAuth to renew an expired token.
            get => AppSettings.GetValueOrDefault(nameof(Password), "");
            set => AppSettings.AddOrUpdateValue(nameof(Password), value);
        }

        public static string Token
        {
            // Null means no one is logged in; CommandWithAuth and PreferredUnitInfo both test for
            // it.
            get => AppSettings.GetValueOrDefault(nameof(Token), null);
            set => AppSettings.AddOrUpdateValue(nameof(Token), value);
        }

        public static string NotifyUser
        {
            get => AppSettings.GetValueOrDefault(nameof(NotifyUser), null);
            set => AppSettings.AddOrUpdateValue(nameof(NotifyUser), value);
        }

        public static string CustomerId
        {
            get => AppSettings.GetValueOrDefault(nameof(CustomerId), null);
            set => AppSettings.AddOrUpdateValue(nameof(CustomerId), value);
        }

        public static string CustomerName
        {
            get => AppSettings.GetValueOrDefault(nameof(CustomerName), "");
            set => AppSettings.AddOrUpdateValue(nameof(CustomerName), value);
        }

        public static bool IsReadOnly
        {
            get => AppSettings.GetValueOrDefault(nameof(IsReadOnly), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsReadOnly), value);
        }

        public static bool IsAdmin
        {
            get => AppSettings.GetValueOrDefault(nameof(IsAdmin), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsAdmin), value);
        }

        // "column,order" or "nested".
        public static string EquipmentOrder
        {
            get => AppSettings.GetValueOrDefault(nameof(EquipmentOrder), "nested");
            set => AppSettings.AddOrUpdateValue(nameof(EquipmentOrder), value);
        }

        // "default", "light" or "dark".
        public static string DisplayMode
        {
            get => AppSettings.GetValueOrDefault(nameof(DisplayMode), "default");
            set => AppSettings.AddOrUpdateValue(nameof(DisplayMode), value);
        }

        // A stable id of this install.
        public static string DeviceId
        {
            get
            {
                // Created on first read and stored, so later reads return the same value.
                var deviceId = AppSettings.GetValueOrDefault(nameof(DeviceId), null);
                if (deviceId == null)
                {
                    // A random GUID is used when no IAppInfo is registered or it returns null.
                    deviceId = DependencyService.Get<IAppInfo>()?.GetDeviceId() ?? Guid.NewGuid().ToString();
                    AppSettings.AddOrUpdateValue(nameof(DeviceId), deviceId);
                }
                return deviceId;
            }
        }

        public static List<UserInfo.AccountInfo> AccountList
        {
            // Null when nothing was stored.
            get => GetJson<List<UserInfo.AccountInfo>>(nameof(AccountList));
            set => SetJson(nameof(AccountList), value);
        }

        // Cached reference data from the server.
        public static List<Models.TimeZoneInfo> TimeZoneInfo
        {
            get => GetJson<List<Models.TimeZoneInfo>>(nameof(TimeZoneInfo));
            set => SetJson(nameof(TimeZoneInfo), value);
        }

        public static Dictionary<string, List<PortRule>> PortRules
        {
            get => GetJson<Dictionary<string, List<PortRule>>>(nameof(PortRules));
            set => SetJson(nameof(PortRules), value);
        }

        public static Dictionary<int, List<SoilItem>> SoilTypes
        {
            get => GetJson<Dictionary<int, List<SoilItem>>>(nameof(SoilTypes));
            set => SetJson(nameof(SoilTypes), value);
        }

        public static Dictionary<int, SensorType> SensorTypes
        {
            get => GetJson<Dictionary<int, SensorType>>(nameof(SensorTypes));
            set => SetJson(nameof(SensorTypes), value);
        }

        public static Dictionary<int, ModelData> Models
        {
            get => GetJson<Dictionary<int, ModelData>>(nameof(Models));
            set => SetJson(nameof(Models), value);
        }

        // A new info feed version clears the cached reference data.
        public static void ResetVersion(string version)
        {
            // A null version or the one already stored leaves the caches alone.
            if (version == null || version == AppSettings.GetValueOrDefault("InfoVersion", null))
            {
                return;
            }
            // Stored before clearing, so a repeated call with the same version does nothing.
            AppSettings.AddOrUpdateValue("InfoVersion", version);
            // The stored copies are cleared first, so the Deallocate calls below make the
            // singletons fetch from the server, not from these settings.
            TimeZoneInfo = null;
            PortRules = null;
            SoilTypes = null;
            SensorTypes = null;
            Models = null;
            SoilInfo.Deallocate();
            SensorInfo.Deallocate();
            ModelInfo.Deallocate();
        }

        // The Bluetooth device key (password) remembered for a serial number.
        public static string GetPasswordBySn(string sn) => AppSettings.GetValueOrDefault("Password_" + sn, "");

        /// <summary>
        /// One entry per serial number; an empty string means no password was stored.
        /// </summary>
        public static void SetPasswordBySn(string sn, string password) => AppSettings.AddOrUpdateValue("Password_" + sn, password);

        // Set once the server allowed remote writes to this serial number.
        public static bool GetDeviceKey(string sn) => AppSettings.GetValueOrDefault("DeviceKey_" + sn, false);

        /// <summary>
        /// Only ever stores true; nothing here clears it.
        /// </summary>
        public static void SetDeviceKey(string sn) => AppSettings.AddOrUpdateValue("DeviceKey_" + sn, true);

        // The command interface key entered for a serial number.
        public static string GetDebugKeyBySn(string sn) => AppSettings.GetValueOrDefault("DebugKey_" + sn, null);

        public static void SetDebugKeyBySn(string sn, string key) => AppSettings.AddOrUpdateValue("DebugKey_" + sn, key);

        /// <summary>
        /// After removal GetDebugKeyBySn returns null again.
        /// </summary>
        public static void RemoveDebugKeyBySn(string sn) => AppSettings.Remove("DebugKey_" + sn);

        private static T GetJson<T>(string key) where T : class
        {
            var json = AppSettings.GetValueOrDefault(key, null);
            // Malformed JSON makes DeserializeObject throw, and the exception reaches the
            // property's caller.
            return json == null ? null : JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Null is passed on as null instead of being serialized to the text "null".
        /// </summary>
        private static void SetJson(string key, object value) => AppSettings.AddOrUpdateValue(key, value == null ? null : JsonConvert.SerializeObject(value));
    }
}
