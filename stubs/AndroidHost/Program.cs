// Stand-in for Android's launcher: finds the activity marked MainLauncher = true in the app and calls its
// OnCreate, as Android does when the user starts the app.
using System;
using System.Linq;
using System.Reflection;

namespace AndroidHost
{
    public static class Program
    {
        public static void Main()
        {
            var activityType = Assembly.Load("GarveDor.Android").GetTypes()
                .Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            var activity = Activator.CreateInstance(activityType);
            activityType.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(activity, new object[] { null });
            Environment.Exit(0);
        }
    }
}
