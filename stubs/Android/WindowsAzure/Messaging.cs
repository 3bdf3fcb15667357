// Stands in for WindowsAzure.Messaging (the Azure Notification Hubs Android SDK) and the hub service
// behind it: registrations are kept in memory, all hubs together, in NotificationHub.Registrations.
using Android.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WindowsAzure.Messaging
{
    public class NotificationHub : Java.Lang.Object
    {
        // What the service accepts as a tag: up to 120 of letters, digits and _ @ # . : -
        static readonly Regex _tagPattern = new Regex(@"^[A-Za-z0-9_@#.:\-]{1,120}$");
        static readonly object _lock = new object();
        static readonly List<Registration> _registrations = new List<Registration>();

        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
            if (string.IsNullOrWhiteSpace(notificationHubPath))
                throw new ArgumentException("notificationHubPath");
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("connectionString");
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            NotificationHubPath = notificationHubPath;
            ConnectionString = connectionString;
        }

        /// <summary>Stand-in addition: the registrations held by the service, oldest first (a copy).</summary>
        public static IReadOnlyList<Registration> Registrations
        {
            get
            {
                lock (_lock)
                {
                    return _registrations.ToArray();
                }
            }
        }

        public string NotificationHubPath { get; }

        public string ConnectionString { get; }

        /// <summary>A new registration of the device handle with the tags; blocking, as the SDK call.</summary>
        public Registration Register(string pnsHandle, params string[] tags)
        {
            if (string.IsNullOrWhiteSpace(pnsHandle))
                throw new ArgumentException("pnsHandle");
            var tagList = (tags ?? new string[0]).Where(t => t != null).Distinct().ToList();
            foreach (var tag in tagList)
            {
                if (!_tagPattern.IsMatch(tag))
                    throw new ArgumentException($"Invalid tag '{tag}'", nameof(tags));
            }
            var registration = new Registration(NewRegistrationId(), pnsHandle, tagList.AsReadOnly(), NotificationHubPath);
            lock (_lock)
            {
                _registrations.Add(registration);
            }
            return registration;
        }

        /// <summary>Deletes every registration of the device handle on this hub.</summary>
        public void UnregisterAll(string pnsHandle)
        {
            if (string.IsNullOrWhiteSpace(pnsHandle))
                throw new ArgumentException("pnsHandle");
            lock (_lock)
            {
                _registrations.RemoveAll(r => r.PNSHandle == pnsHandle && r.NotificationHubPath == NotificationHubPath);
            }
        }

        // The shape of a hub registration id: "<number>-<number>-<n>".
        static string NewRegistrationId()
        {
            var bytes = RandomNumberGenerator.GetBytes(16);
            var a = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
            var b = BitConverter.ToInt64(bytes, 8) & long.MaxValue;
            return $"{a}-{b}-1";
        }
    }

    public class Registration : Java.Lang.Object
    {
        internal Registration(string registrationId, string pnsHandle, IList<string> tags, string notificationHubPath)
        {
            RegistrationId = registrationId;
            PNSHandle = pnsHandle;
            Tags = tags;
            NotificationHubPath = notificationHubPath;
        }

        public string RegistrationId { get; }

        public string PNSHandle { get; }

        public IList<string> Tags { get; }

        public string NotificationHubPath { get; }
    }
}
