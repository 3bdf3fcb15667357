// Stands in for AndroidX.Core.App.NotificationCompat.Builder and AndroidX.AppCompat.App.AppCompatActivity.
using Android.App;
using Android.Content;
using System;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification { ShowWhen = true };

            public Builder(Context context, string channelId)
            {
                if (context == null)
                    throw new ArgumentNullException(nameof(context));
                _notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                _notification.SmallIcon = icon;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                _notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetShowWhen(bool show)
            {
                _notification.ShowWhen = show;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                _notification.ContentIntent = intent;
                return this;
            }

            /// <summary>A new notification with what was set so far.</summary>
            public Notification Build()
            {
                return new Notification
                {
                    ChannelId = _notification.ChannelId,
                    ContentIntent = _notification.ContentIntent,
                    Title = _notification.Title,
                    Text = _notification.Text,
                    SmallIcon = _notification.SmallIcon,
                    AutoCancel = _notification.AutoCancel,
                    ShowWhen = _notification.ShowWhen
                };
            }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    /// <summary>
    /// Adds nothing to Activity here; the real AppCompatActivity brings the support action bar and
    /// AppCompat theming.
    /// </summary>
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
