// Stands in for Android.Content.PM: PackageManager, PackageInfo, ApplicationInfo and the manifest enums.
// The package facts come from AndroidManifest.xml beside the build output (AppContext.BaseDirectory).
using System;
using System.IO;
using System.Xml.Linq;

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        internal PackageManager()
        {
        }

        /// <summary>Only this app is installed: another name throws NameNotFoundException.</summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var manifest = PackageManifest.Current;
            if (packageName != manifest.PackageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo
            {
                PackageName = manifest.PackageName,
                VersionName = manifest.VersionName,
                LongVersionCode = manifest.VersionCode,
                ApplicationInfo = manifest.MakeApplicationInfo()
            };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name)
                : base(name)
            {
            }
        }
    }

    [Flags]
    public enum PackageInfoFlags
    {
        // Only 0 is passed.
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }

        public string VersionName { get; internal set; }

        [Obsolete("deprecated: use LongVersionCode")]
        public int VersionCode => unchecked((int)LongVersionCode);

        public long LongVersionCode { get; internal set; }

        public ApplicationInfo ApplicationInfo { get; internal set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }

        /// <summary>The string resource id of android:label; 0 when the label is literal text.</summary>
        public int LabelRes { get; internal set; }

        /// <summary>The literal android:label; null when the label is a resource.</summary>
        public string NonLocalizedLabel { get; internal set; }
    }

    [Flags]
    public enum ConfigChanges
    {
        Mcc = 0x0001,
        Mnc = 0x0002,
        Locale = 0x0004,
        Touchscreen = 0x0008,
        Keyboard = 0x0010,
        KeyboardHidden = 0x0020,
        Navigation = 0x0040,
        Orientation = 0x0080,
        ScreenLayout = 0x0100,
        UiMode = 0x0200,
        ScreenSize = 0x0400,
        SmallestScreenSize = 0x0800,
        Density = 0x1000,
        LayoutDirection = 0x2000,
        ColorMode = 0x4000,
        FontWeightAdjustment = 0x10000000,
        FontScale = 0x40000000
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Behind = 3,
        Sensor = 4,
        Nosensor = 5,
        SensorLandscape = 6,
        SensorPortrait = 7,
        ReverseLandscape = 8,
        ReversePortrait = 9,
        FullSensor = 10,
        UserLandscape = 11,
        UserPortrait = 12,
        FullUser = 13,
        Locked = 14
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    /// <summary>
    /// The app's AndroidManifest.xml, read once: package, android:versionCode, android:versionName,
    /// application android:label, uses-sdk android:targetSdkVersion / minSdkVersion.
    /// </summary>
    internal sealed class PackageManifest
    {
        const string FileName = "AndroidManifest.xml";
        static readonly XNamespace _android = "http://schemas.android.com/apk/res/android";
        static readonly object _lock = new object();
        static PackageManifest _current;

        public string PackageName { get; private set; }

        public long VersionCode { get; private set; }

        public string VersionName { get; private set; }

        public string Label { get; private set; }

        public int TargetSdkVersion { get; private set; }

        public static PackageManifest Current
        {
            get
            {
                lock (_lock)
                {
                    return _current ??= Load(Path.Combine(AppContext.BaseDirectory, FileName));
                }
            }
        }

        public ApplicationInfo MakeApplicationInfo()
        {
            var isResource = Label != null && Label.StartsWith("@");
            return new ApplicationInfo
            {
                PackageName = PackageName,
                LabelRes = isResource ? ResourceId(Label) : 0,
                NonLocalizedLabel = isResource ? null : Label
            };
        }

        static PackageManifest Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"The app has no {FileName} beside it ({path})", path);
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "manifest")
                throw new InvalidDataException($"{path}: the root element is not <manifest>");
            var sdk = root.Element("uses-sdk");
            var minSdk = ReadInt(sdk?.Attribute(_android + "minSdkVersion")) ?? 1;
            return new PackageManifest
            {
                PackageName = (string)root.Attribute("package"),
                VersionCode = ReadInt(root.Attribute(_android + "versionCode")) ?? 0,
                VersionName = (string)root.Attribute(_android + "versionName"),
                Label = (string)root.Element("application")?.Attribute(_android + "label"),
                TargetSdkVersion = ReadInt(sdk?.Attribute(_android + "targetSdkVersion")) ?? minSdk
            };
        }

        static int? ReadInt(XAttribute attribute)
        {
            return attribute != null && int.TryParse(attribute.Value.Trim(), out var value) ? value : (int?)null;
        }

        // A string resource id in the app's range (0x7f......), the same for the same name.
        static int ResourceId(string name)
        {
            var hash = 0;
            foreach (var c in name)
                hash = unchecked(hash * 31 + c);
            return 0x7f100000 | (hash & 0xffff);
        }
    }
}
