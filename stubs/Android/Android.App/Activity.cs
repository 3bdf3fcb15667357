// Stands in for Android.App.Application, Activity, Service, Android.Views.ContextThemeWrapper and the
// manifest attributes [Activity], [Service], [IntentFilter].
using Android.Content;
using Android.Content.PM;
using Android.OS;
using System;

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper()
        {
        }
    }
}

namespace Android.App
{
    public class Application : ContextWrapper
    {
        static readonly Lazy<Application> _context = new Lazy<Application>(() => new Application());

        /// <summary>The application's context (one per process).</summary>
        public static Android.Content.Context Context => _context.Value;
    }

    public class Activity : Android.Views.ContextThemeWrapper
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }
    }

    public abstract class Service : ContextWrapper
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions ?? throw new ArgumentNullException(nameof(actions));
        }

        public string[] Actions { get; }
    }
}
