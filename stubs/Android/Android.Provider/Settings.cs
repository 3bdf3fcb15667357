// Stands in for Android.Provider.Settings.Secure: ANDROID_ID is a stable 64-bit hex id of this machine
// (from /etc/machine-id, else the machine name).
using Android.Content;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            static readonly Lazy<string> _androidId = new Lazy<string>(MakeAndroidId);

            /// <summary>The value of a secure setting; null for a name the phone does not have.</summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                if (resolver == null)
                    throw new ArgumentNullException(nameof(resolver));
                return name == AndroidId ? _androidId.Value : null;
            }

            static string MakeAndroidId()
            {
                string machine = null;
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    try
                    {
                        if (File.Exists(path))
                            machine = File.ReadAllText(path).Trim();
                    }
                    catch (Exception)
                    {
                        // Unreadable: try the next source.
                    }
                    if (!string.IsNullOrEmpty(machine))
                        break;
                }
                if (string.IsNullOrEmpty(machine))
                    machine = Environment.MachineName;
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes("android_id:" + machine));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }
}
