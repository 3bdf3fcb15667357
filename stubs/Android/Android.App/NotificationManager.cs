// Stands in for Android.App.NotificationManager, Notification, NotificationChannel, NotificationImportance,
// PendingIntent and PendingIntentFlags. The status bar is the list NotificationManager.Posted.
using Android.Content;
using Android.OS;
using Android.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.App
{
    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        static readonly object _lock = new object();
        static readonly List<PostedNotification> _posted = new List<PostedNotification>();
        readonly List<NotificationChannel> _channels = new List<NotificationChannel>();

        NotificationManager()
        {
        }

        /// <summary>Stand-in addition: every notification posted since start, in posting order (a copy).</summary>
        public static IReadOnlyList<PostedNotification> Posted
        {
            get
            {
                lock (_lock)
                {
                    return _posted.ToArray();
                }
            }
        }

        public static NotificationManager FromContext(Context context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            return (NotificationManager)context.GetSystemService(Context.NotificationService);
        }

        /// <summary>Creating a channel that exists again updates its name and description.</summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));
            lock (_lock)
            {
                var existing = _channels.FirstOrDefault(c => c.Id == channel.Id);
                if (existing == null)
                {
                    _channels.Add(channel);
                }
                else
                {
                    existing.Name = channel.Name;
                    existing.Description = channel.Description;
                }
            }
        }

        /// <summary>
        /// Posts a notification. As on Android: one without a small icon is refused, and from Android 8
        /// (SdkInt >= O) one whose channel was never created is dropped with an error in the log.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            if (notification == null)
                throw new ArgumentNullException(nameof(notification));
            if (notification.SmallIcon == 0)
                throw new ArgumentException("Invalid notification (no valid small icon): " + notification, nameof(notification));
            lock (_lock)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O && !_channels.Any(c => c.Id == notification.ChannelId))
                {
                    Log.Error("NotificationService", $"No Channel found for pkg={Application.Context.PackageName}, channelId={notification.ChannelId}, id={id}");
                    return;
                }
                _posted.Add(new PostedNotification(id, notification));
            }
        }
    }

    /// <summary>Stand-in addition: one entry of NotificationManager.Posted.</summary>
    public sealed class PostedNotification
    {
        internal PostedNotification(int id, Notification notification)
        {
            Id = id;
            Notification = notification;
            PostTime = DateTime.Now;
        }

        public int Id { get; }
        public Notification Notification { get; }
        public DateTime PostTime { get; }
        public string ChannelId => Notification.ChannelId;
        public string Title => Notification.Title;
        public string Text => Notification.Text;
        public int SmallIcon => Notification.SmallIcon;
    }

    /// <summary>A built notification (NotificationCompat.Builder.Build()).</summary>
    public class Notification : Java.Lang.Object
    {
        internal Notification()
        {
        }

        public string ChannelId { get; internal set; }

        public PendingIntent ContentIntent { get; internal set; }

        /// <summary>Stand-in addition (Android keeps it in Extras as android.title).</summary>
        public string Title { get; internal set; }

        /// <summary>Stand-in addition (Android keeps it in Extras as android.text).</summary>
        public string Text { get; internal set; }

        /// <summary>Stand-in addition: the drawable resource id of the small icon.</summary>
        public int SmallIcon { get; internal set; }

        public bool AutoCancel { get; internal set; }

        public bool ShowWhen { get; internal set; }

        public override string ToString()
        {
            return $"Notification(channel={ChannelId} title={Title} text={Text})";
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; set; }

        public NotificationImportance Importance { get; set; }

        public string Description { get; set; }
    }

    public enum NotificationImportance
    {
        Unspecified = -1000,
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(int requestCode, Intent intent, PendingIntentFlags flags)
        {
            RequestCode = requestCode;
            Intent = intent;
            Flags = flags;
        }

        internal int RequestCode { get; }

        /// <summary>The intent the pending intent will start (the text screen may open it).</summary>
        internal Intent Intent { get; }

        internal PendingIntentFlags Flags { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (intent == null)
                throw new ArgumentNullException(nameof(intent));
            return new PendingIntent(requestCode, intent, flags);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x02000000,
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
        CancelCurrent = 0x10000000,
        NoCreate = 0x20000000,
        OneShot = 0x40000000
    }
}
