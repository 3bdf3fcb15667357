// Stands in for Firebase.Messaging: FirebaseMessaging (this install's FCM token, generated once and kept
// in GARVEDOR_HOME/fcm-token.txt), FirebaseMessagingService and RemoteMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        const string TokenFile = "fcm-token.txt";

        static readonly FirebaseMessaging _instance = new FirebaseMessaging();
        static readonly object _lock = new object();

        FirebaseMessaging()
        {
        }

        public static FirebaseMessaging Instance => _instance;

        /// <summary>This install's registration token, as a Java.Lang.String result.</summary>
        public Android.Gms.Tasks.Task GetToken()
        {
            try
            {
                return new Android.Gms.Tasks.Task(System.Threading.Tasks.Task.FromResult<Java.Lang.Object>(new Java.Lang.String(ReadOrCreateToken())));
            }
            catch (Exception ex)
            {
                return new Android.Gms.Tasks.Task(System.Threading.Tasks.Task.FromException<Java.Lang.Object>(ex));
            }
        }

        static string ReadOrCreateToken()
        {
            // GARVEDOR_HOME is read at each call; unset or empty: LocalApplicationData/GarveDor.
            var home = Environment.GetEnvironmentVariable("GARVEDOR_HOME");
            if (string.IsNullOrWhiteSpace(home))
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveDor");
            var path = Path.Combine(home, TokenFile);
            lock (_lock)
            {
                if (File.Exists(path))
                {
                    var stored = File.ReadAllText(path).Trim();
                    if (stored.Length > 0)
                        return stored;
                }
                // The shape of an FCM token: "<instance id>:APA91b<random>".
                var token = Base64Url(RandomNumberGenerator.GetBytes(16)) + ":APA91b" + Base64Url(RandomNumberGenerator.GetBytes(105));
                Directory.CreateDirectory(home);
                File.WriteAllText(path, token);
                return token;
            }
        }

        static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnNewToken(string token)
        {
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        readonly Notification _notification;

        /// <summary>
        /// Stand-in addition: a push as Firebase delivers it. Without a title and a body it is a data
        /// message (GetNotification() is null).
        /// </summary>
        public RemoteMessage(string from, IDictionary<string, string> data, string title = null, string body = null)
        {
            From = from;
            Data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);
            if (title != null || body != null)
                _notification = new Notification(title, body);
        }

        public string From { get; }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification()
        {
            return _notification;
        }

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }
}
