// Stands in for Android.Content.Context, ContextWrapper, ContentResolver, Intent and ActivityFlags.
// Every context of the process answers for the one app described by AndroidManifest.xml.
using Android.App;
using Android.Content.PM;
using System;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";

        public virtual string PackageName => PackageManifest.Current.PackageName;

        public virtual PackageManager PackageManager => PackageManager.Instance;

        public virtual ApplicationInfo ApplicationInfo => PackageManifest.Current.MakeApplicationInfo();

        public virtual ContentResolver ContentResolver => ContentResolver.Instance;

        /// <summary>The app's string resources are not carried over: every string is empty.</summary>
        public virtual string GetString(int resId)
        {
            return "";
        }

        /// <summary>The system service of that name; null for one this phone does not have.</summary>
        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return name == NotificationService ? NotificationManager.Instance : null;
        }
    }

    public class ContextWrapper : Context
    {
        protected ContextWrapper()
        {
        }

        public ContextWrapper(Context baseContext)
        {
            BaseContext = baseContext;
        }

        public Context BaseContext { get; }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        ContentResolver()
        {
        }
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(Context packageContext, Type type)
        {
            PackageContext = packageContext ?? throw new ArgumentNullException(nameof(packageContext));
            TargetType = type ?? throw new ArgumentNullException(nameof(type));
        }

        public ActivityFlags Flags { get; set; }

        /// <summary>The component (activity or service class) the intent starts.</summary>
        internal Type TargetType { get; }

        internal Context PackageContext { get; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x00008000,
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
        NoHistory = 0x40000000
    }
}
