/*
 * Receives Firebase messages and shows each as a system notification that opens MainActivity.
 * While the Forms app is running, the same text is also sent to it over MessagingCenter. When
 * Firebase issues a new token, the device is registered with the hub again for the user held in
 * Settings.NotifyUser.
 */
using Android.App;
using Android.Content;
using Android.Util;
using AndroidX.Core.App;
using Firebase.Messaging;
using GarveDor.Helpers;
using System.Linq;

namespace GarveDor.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class QuasatroFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "QuasatroFirebaseMsgService";

        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);

            if (message.GetNotification() != null)
            {
                Log.Debug(TAG, "Notification Message Body: " + message.GetNotification().Body);
                SendNotification(message.GetNotification().Body);
            }
            else
            {
                // A data-only message uses the first value in its data dictionary as the body; an
                // empty dictionary makes First throw.
                SendNotification(message.Data.Values.First());
            }
        }

        void SendNotification(string messageBody)
        {
            var intent = new Intent(this, typeof(MainActivity));
            // ClearTop closes any activities above an existing MainActivity instead of stacking a
            // new one on top.
            intent.AddFlags(ActivityFlags.ClearTop);
            // OneShot lets the pending intent fire only once.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);

            var notificationBuilder = new NotificationCompat.Builder(this, MainActivity.CHANNEL_ID)
                .SetContentTitle("Alert Notification")
                .SetSmallIcon(Resource.Drawable.info)
                .SetContentText(messageBody)
                .SetAutoCancel(true)
                .SetShowWhen(false)
                .SetContentIntent(pendingIntent);

            var notificationManager = NotificationManager.FromContext(this);
            // The fixed id 0 makes each new alert replace the previous one in the notification
            // shade.
            notificationManager.Notify(0, notificationBuilder.Build());

            // Show it in the app too while it runs (App's "Notification" message).
            if (Xamarin.Forms.Application.Current is App app)
            {
                // The send is moved to the main thread, and the payload is the JSON of a
                // Notification model with the same fixed title.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Xamarin.Forms.MessagingCenter.Send(app, "Notification",
                    Newtonsoft.Json.JsonConvert.SerializeObject(new Models.Notification { Title = "Alert Notification", Message = messageBody })));
            }
        }


        public override async void OnNewToken(string token)
        {
            base.OnNewToken(token);
            Log.Debug(TAG, "FCM token received");
            // The new token is passed in directly, so RegisterAsync skips its own Firebase lookup.
            await Notifications.Instance.RegisterAsync(Settings.NotifyUser, token);
        }
    }
}
