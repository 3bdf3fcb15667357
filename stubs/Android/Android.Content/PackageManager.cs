// Stands in for Android.Content.PM: PackageManager, PackageInfo and ApplicationInfo.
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
        public string VersionName { get; internal set; }

        [Obsolete("deprecated: use LongVersionCode")]
        public int VersionCode => unchecked((int)LongVersionCode);

        public long LongVersionCode { get; internal set; }

        public ApplicationInfo ApplicationInfo { get; internal set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        /// <summary>The string resource id of android:label; 0 when the label is literal text.</summary>
        public int LabelRes { get; internal set; }

        /// <summary>The literal android:label; null when the label is a resource.</summary>
        public string NonLocalizedLabel { get; internal set; }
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
