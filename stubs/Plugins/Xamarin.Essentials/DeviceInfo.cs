// Stands in for Xamarin.Essentials.DeviceInfo: describes the machine the app runs on.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Unlike Xamarin.Essentials, this stub has no Platform, Idiom or DeviceType members.
    /// </summary>
    public static class DeviceInfo
    {
        const string Unknown = "unknown";

        static readonly Lazy<string> _manufacturer = new Lazy<string>(() => ReadFirst("/sys/class/dmi/id/sys_vendor") ?? Unknown);
        static readonly Lazy<string> _model = new Lazy<string>(() =>
            ReadFirst("/sys/class/dmi/id/product_name", "/proc/device-tree/model")
            ?? $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");

        /// <summary>The hardware vendor where the machine tells it, else "unknown" (as Android's Build.UNKNOWN).</summary>
        public static string Manufacturer => _manufacturer.Value;

        /// <summary>The hardware model where the machine tells it, else the operating system and architecture.</summary>
        public static string Model => _model.Value;

        /// <summary>The operating system version.</summary>
        public static string VersionString => Environment.OSVersion.Version.ToString();

        public static Version Version => Environment.OSVersion.Version;

        /// <summary>The machine name.</summary>
        public static string Name => Environment.MachineName;

        static string ReadFirst(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var text = File.ReadAllText(path).Trim('\0', ' ', '\n', '\r', '\t');
                        if (text.Length > 0)
                            return text;
                    }
                }
                catch (Exception)
                {
                    // Unreadable: try the next source.
                }
            }
            return null;
        }
    }
}
