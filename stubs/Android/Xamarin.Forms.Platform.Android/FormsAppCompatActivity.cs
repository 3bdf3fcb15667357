// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init installs the UI thread's loop, and
// FormsAppCompatActivity.LoadApplication shows the application on the text screen (see TextScreen.cs).
using System;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            MainLoop.Install();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        // Off when a test drives the screen itself instead of standard input.
        public static bool Interactive { get; set; } = true;

        public TextScreen Screen { get; private set; }

        protected void LoadApplication(Application application)
        {
            Screen = new TextScreen(application);
            if (Interactive)
            {
                Screen.Run(Console.In, Console.Out);
            }
        }
    }
}
