/*
 * Implements ILocalNotifier for Xamarin.Forms on Android, posting notifications that open
 * MainActivity when tapped. The constructor creates the urgent and normal channels first, because
 * on API 26 and later Show and ShowMultiline can only post to a channel that exists. Show posts a
 * single message and ShowMultiline an inbox list; both pick the channel from the noisy flag and
 * add sound, lights and vibration when noisy is set. Clear removes a notification by id. Push
 * notifications use the same app-wide id space, so a local id equal to a push id replaces that
 * notification.
 */
using Android.App;
[assembly: Xamarin.Forms.Dependency(typeof(Melderio.Droid.LocalNotifier))]
namespace Melderio.Droid {
    using Android.Content;
    using Android.Graphics;
    using Android.Media;
    using Android.OS;
    using Android.Support.V4.App;
    using AndroidApplication = Android.App.Application;

    /// <summary>
    /// Shows local notifications; a noisy one uses the urgent channel, sound, lights and vibration.
    /// </summary>
    public class LocalNotifier : Melderio.ILocalNotifier
    {
        /// <summary>
        /// Android identifies a channel by this string, so changing it creates a new channel
        /// instead of renaming the old one.
        /// </summary>
        public const string URGENT_CHANNEL = "com.welsatix.melderio.urgent";
        public const string NORMAL_CHANNEL = "com.welsatix.melderio.normal";

        public LocalNotifier()
        {
            // Channels must exist before any notify call on API 26 and later; creating one that
            // already exists does nothing, so each instance can repeat this.
            CreateNotificationChannel();
        }

        void CreateNotificationChannel()
        {
            // Notification channels do not exist before API 26.
            if ((int)Build.VERSION.SdkInt < 26) {
                return;
            }

            // High importance lets urgent notifications make sound and pop up. Low importance
            // posts the normal ones silently.
            Android.App.NotificationChannel urgentChannel = new Android.App.NotificationChannel(URGENT_CHANNEL,
                                                                                   "Urgent",
                                                                                   Android.App.NotificationImportance.High) {
                Description = "Urgent notifications"
            };
            // Creating a channel that already exists does not change its vibration or importance,
            // so edits here take effect only where the channel is new.
            urgentChannel.SetVibrationPattern(new long[] { 1000, 1000, 1000, 1000, 1000 });

            Android.App.NotificationChannel normalChannel = new Android.App.NotificationChannel(NORMAL_CHANNEL,
                                                                                   "Normal",
                                                                                   Android.App.NotificationImportance.Low) {
                Description = "Normal notifications"
            };

            var notificationManager = (Android.App.NotificationManager)AndroidApplication.Context.GetSystemService(AndroidApplication.NotificationService);
            notificationManager.CreateNotificationChannel(urgentChannel);
            notificationManager.CreateNotificationChannel(normalChannel);
        }

        /// <summary>
        /// Cancelling an id that has nothing posted does nothing. Because ids are shared, this can
        /// also remove a push notification with the same id.
        /// </summary>
        public void Clear(int id)
        {
            var notificationManager = (NotificationManager)AndroidApplication.Context.GetSystemService(AndroidApplication.NotificationService);
            notificationManager.Cancel(id);
        }

        /// <summary>
        /// From API 26 on, sound and vibration come from the channel, so noisy chooses the urgent
        /// channel there. On older releases only the builder settings below take effect.
        /// </summary>
        public void Show(string title, string message, int id = 0, bool noisy = false)
        {
            var intent = new Intent(AndroidApplication.Context, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            // Request code 0 shares one PendingIntent among all local notifications; it is not
            // one-shot, so every one of them still opens the app after another was tapped.
            var pendingIntent = PendingIntent.GetActivity(AndroidApplication.Context, 0, intent, PendingIntentFlags.UpdateCurrent);

            // Nothing is shown if title or message is null.
            if (title != null && message != null)
            {
                // SetShowWhen with the current time makes the post time appear on the
                // notification.
                var notificationBuilder = new NotificationCompat.Builder(AndroidApplication.Context)
                    .SetSmallIcon(Resource.Drawable.melderio_notification)
                    .SetContentTitle(title)
                    .SetContentText(message)
                    .SetContentIntent(pendingIntent)
                    .SetShowWhen(true)
                    .SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());


                if ((int)Build.VERSION.SdkInt >= 26) {
                    if (noisy) {
                        notificationBuilder.SetChannelId(URGENT_CHANNEL);
                    }
                    else {
                        notificationBuilder.SetChannelId(NORMAL_CHANNEL);
                    }
                }
                // On API 26 and later these builder values are overridden by the channel settings.
                // Below 26 they make a noisy notification audible and vibrating, while other
                // notifications stay silent.
                if (noisy)
                {
                    var defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                    notificationBuilder.SetVibrate(new long[] { 1000, 1000, 1000, 1000, 1000 })
                                       .SetLights((int)Color.Green, 3000, 3000)
                                       .SetSound(defaultSoundUri);

                }

                var notification = notificationBuilder.Build();


                var manager = NotificationManagerCompat.From(AndroidApplication.Context);
                // Id 0 is the default, so calls without an id replace each other.
                manager.Notify(id, notification);
            }
        }

        /// <summary>
        /// The first entry of lines becomes the collapsed text and each entry becomes one inbox
        /// row. A null lines array throws in the foreach, and an empty array throws at lines[0],
        /// even when title is null.
        /// </summary>
        public void ShowMultiline(string title, string[] lines, int id = 0, bool noisy = false)
        {

            var inboxStyle = new Android.Support.V4.App.NotificationCompat.InboxStyle();
            foreach (var line in lines)
            {
                inboxStyle.AddLine(line);
            }

            var intent = new Intent(AndroidApplication.Context, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            // Uses the same request code 0 and UpdateCurrent as Show, so both methods share a
            // single PendingIntent.
            var pendingIntent = PendingIntent.GetActivity(AndroidApplication.Context, 0, intent, PendingIntentFlags.UpdateCurrent);

            // Only the title is checked here, so a null first line still posts a notification,
            // just with empty collapsed text.
            if (title != null)
            {

                var notificationBuilder = new NotificationCompat.Builder(AndroidApplication.Context)
                    .SetSmallIcon(Resource.Drawable.melderio_notification)
                    .SetContentTitle(title)
                    .SetContentText(lines[0])
                    .SetContentIntent(pendingIntent)
                    .SetStyle(inboxStyle)
                    .SetShowWhen(true)
                    .SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());

                if ((int)Build.VERSION.SdkInt >= 26) {
                    if (noisy) {
                        notificationBuilder.SetChannelId(URGENT_CHANNEL);
                    }
                    else {
                        notificationBuilder.SetChannelId(NORMAL_CHANNEL);
                    }
                }
                if (noisy)
                {
                    var defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                    notificationBuilder.SetVibrate(new long[] { 1000, 1000, 1000, 1000, 1000 })
                                       .SetLights((int)Color.Green, 3000, 3000)
                                       .SetSound(defaultSoundUri);
                }


                var notification = notificationBuilder.Build();

                // NotificationManager is used here instead of the compat manager that Show uses;
                // both post under the same id space.
                var manager = (NotificationManager)AndroidApplication.Context.GetSystemService(AndroidApplication.NotificationService);
                // Posting with an id that Show has already used replaces that notification, and
                // the same holds the other way round.
                manager.Notify(id, notification);
            }
        }
    }
}
