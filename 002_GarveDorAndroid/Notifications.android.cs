/*
 * Registers this device with an Azure Notification Hub, keyed by a Firebase token and a per-user
 * tag. One shared Notifications instance owns the hub and keeps the last token, registration id
 * and success flag. NotificationService_Android forwards INotificationService calls to that
 * instance, and QuasatroFirebaseMessagingService calls RegisterAsync again whenever Firebase
 * issues a new token.
 */
using Android.App;
using Android.Gms.Extensions;
using Firebase.Messaging;
using GarveDor.Helpers;
using GarveDor.Services;
using System;
using System.Threading.Tasks;
using WindowsAzure.Messaging;

namespace GarveDor.Droid
{
    public class Notifications
    {
        /// <summary>
        /// Single shared instance; the private constructor blocks any other.
        /// </summary>
        public static Notifications Instance = new Notifications();

        private const string TAG = "Droid.Notifications";
        public string Token { get; set; }
        public string RegistrationId { get; set; }
        public bool IsRegistered { get; set; }

        public NotificationHub Hub { get; set; }

        private Notifications()
        {
            Hub = new NotificationHub("<notification-hub-name>", "Endpoint=sb://notifications-ns.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<shared-access-key>", Application.Context);
        }

        public async Task<bool> RegisterAsync(string user, string token = null)
        {
            try
            {
                // With no token passed in, the current one is fetched from Firebase and converted
                // from the Java string result.
                if (token == null)
                    token = (await Firebase.Messaging.FirebaseMessaging.Instance.GetToken().AsAsync<Java.Lang.String>()).ToString();

                // Returns false without changing IsRegistered or the stored token.
                if (user == null || token == null)
                    return false;

                // The hub calls block, so they run on a thread-pool thread.
                await Task.Run(() =>
                {
                    // Clearing every registration for this token first keeps an earlier user's tag
                    // from staying attached to the device.
                    Hub.UnregisterAll(token);

                    // A user of " Alice " becomes the tag "alertuser:alice".
                    var tags = new System.Collections.Generic.List<string>() { $"alertuser:{user.Trim().ToLower()}" };

                    var regId = Hub.Register(token, tags.ToArray()).RegistrationId;

                    Token = token;
                    RegistrationId = regId;
                    IsRegistered = true;
                    Android.Util.Log.Debug(TAG, $"Successful registration of ID {regId}");
                });
            }
            catch (Exception)
            {
                // Any failure, from the token fetch or the hub, clears the flag; Token and
                // RegistrationId keep their previous values.
                IsRegistered = false;
            }

            return IsRegistered;
        }
    }

    public class NotificationService_Android : INotificationService
    {
        public NotificationService_Android() { }


        public async Task<bool> RegisterAsync(string user) 
        {
            // No token is passed, so Firebase is asked for the current one.
            return await Notifications.Instance.RegisterAsync(user);
        }

        public string Token()
        {
            return Notifications.Instance.Token;
        }
        public string RegistrationId()
        {
            return Notifications.Instance.RegistrationId;
        }
    }
}
