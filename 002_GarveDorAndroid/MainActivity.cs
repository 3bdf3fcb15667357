using Android.App;
using Android.OS;
using Xamarin.Forms;

namespace GarveDor.Droid
{
    [Activity(Label = "GarveDor", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public const string CHANNEL_ID = "garvedor_alerts";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(CHANNEL_ID, "Alerts", NotificationImportance.Default);
                ((NotificationManager)GetSystemService(NotificationService)).CreateNotificationChannel(channel);
            }
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            DependencyService.Register<AppInfo_Android>();
            DependencyService.Register<NotificationService_Android>();
            LoadApplication(new App());
        }
    }
}
