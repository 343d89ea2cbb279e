/*
 * Handles GCM push messaging and application startup on Android. RegistrationIntentService fetches
 * a registration token, stores it on App.DeviceToken and subscribes it to the global topic.
 * MyInstanceIDListenerService starts that service again whenever the token is refreshed.
 * MelderioGcmListenerService turns each incoming message into a system notification that opens
 * MainActivity with the message's type and id as extras; alerts use an urgent channel and
 * insistent vibration. MainApplication keeps a static application context, tracks the current
 * activity for the CurrentActivity plugin, clears image memory on trim and starts
 * PushNotificationService when it is created.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Gms.Gcm;
using Android.Gms.Iid;
using Android.Media;
using Melderio.Droid;
using Melderio;
using Android.Support.V4.App;
using Android.Graphics;
using System.Threading.Tasks;

namespace Melderio.Droid
{
    /// <summary>
    /// Not exported, so other apps cannot start it; inside this app, MyInstanceIDListenerService
    /// starts it on token refresh.
    /// </summary>
    [Service(Exported = false)]
	class RegistrationIntentService : IntentService {
		public string SENDER_ID = "YOUR_GCM_SENDER_ID";

		public RegistrationIntentService() : base("RegistrationIntentService") { }

		protected override void OnHandleIntent(Intent intent) {
			try {
				Log.WriteLine("RegistrationIntentService Calling InstanceID.GetToken");

                // The static locker serializes token fetch, DeviceToken assignment and
                // subscription across threads, so two registrations cannot interleave.
                lock (locker) {
					var instanceID = InstanceID.GetInstance(this);
					// GetToken makes a blocking network call, which fits here because
					// OnHandleIntent runs on the IntentService worker thread.
					var token = instanceID.GetToken(SENDER_ID, GoogleCloudMessaging.InstanceIdScope, null);

					Log.WriteLine("RegistrationIntentService GCM Registration Token received");

					((App)App.Current).DeviceToken = token;

                    Subscribe(token);
                }
			}
			catch (Exception e) {
				// Any failure is only logged and DeviceToken keeps its previous value; the next
				// token refresh starts the service again.
				Log.WriteLine("RegistrationIntentService Failed to get a registration token" + e.ToString());
				return;
			}
        }

        private void Subscribe(string token)
		{
		    var pubSub = GcmPubSub.GetInstance(this);
		    // Subscribing to /topics/global lets messages sent to that topic reach this device.
		    pubSub.Subscribe(token, "/topics/global", null);
		}

        static object locker = new object();
    }

    [Service(Exported = false), IntentFilter(new String[] { "com.google.android.gms.iid.InstanceID" })]
	class MyInstanceIDListenerService : InstanceIDListenerService {
		// This gets called when the token is refreshed
		public override void OnTokenRefresh() {
			// Get updated InstanceID token.
			var intent = new Intent(this, typeof(RegistrationIntentService));
			StartService(intent);
		}
	}

    [Service(Exported = false), IntentFilter(new string[] { "com.google.android.c2dm.intent.RECEIVE" })]
    public class MelderioGcmListenerService : GcmListenerService
    {
        // A static counter supplies notification ids for messages without a usable id. It is
        // shared by all instances and advances on every message, even when an id is present.
        static int next_id = 20;

        public const string URGENT_CHANNEL = "com.welsatix.melderio.urgent";
        public const string NORMAL_CHANNEL = "com.welsatix.melderio.normal";

        public override void OnMessageReceived(string from, Bundle data)
        {
            string title=null;
            string message=null;
            string type=null;
            string id=null;

            type = data.GetString("type");
            id = data.GetString("id");

            Log.WriteLine($"type: {type} id: {id}");
            // Title and body can come inside a nested notification bundle or at the top level of
            // the data, and both shapes are read.
            if(data.ContainsKey("notification")) {
                Log.WriteLine($"has notification bundle");
                Bundle notification = data.GetBundle("notification");
                title = notification.GetString("title");
                message = notification.GetString("body");
            }
            else {
                title = data.GetString("title");
                message = data.GetString("body");
            }

            // A numeric id such as "42" gives 42. A non-numeric id uses its string hash, so a
            // repeated id maps to the same notification id. With no id the counter is used, giving
            // 20, then 21, and so on.
            int notification_id = next_id++;
            if (id != null) {
                if (!int.TryParse(id, out notification_id)) {
                    notification_id = id.GetHashCode();
                }
            }


            Log.WriteLine($"GCM Notification From: {from} Title: {title} Message: {message} Type: {type} ID: {id} notification_id: {notification_id}");
            SendNotification(title, message, type, id, notification_id);
        }

        void SendNotification(string title, string message, string type, string id, int notification_id)
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("type", type);
            intent.PutExtra("id", id);

            // The notification id is the request code, so each notification keeps its own
            // PendingIntent and extras; CancelCurrent only replaces that of a repeated id.
            var pendingIntent = PendingIntent.GetActivity(this, notification_id, intent, PendingIntentFlags.CancelCurrent);

            // Nothing is posted unless both title and message are present.
            if (title != null && message != null)
            {
                var bigText = new NotificationCompat.BigTextStyle();
                bigText.BigText(message);

                // A background task lets the comment case await MelderioCloud.GetSession without
                // blocking OnMessageReceived, and the notification is posted once that await
                // finishes.
                System.Threading.Tasks.Task.Factory.StartNew(async () =>
                {
                    // For comment messages the id is used as a session id, and the session's
                    // title, when present, becomes the summary line of the expanded text.
                    if(type == "comment") {
                        var session = await MelderioCloud.GetSession(id);
                        if(session != null && session.Title != null) {
                            bigText.SetSummaryText(session.Title);
                        }
                    }
                    
                    var defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                    var notificationBuilder = new NotificationCompat.Builder(this)
                        .SetSmallIcon(Resource.Drawable.melderio_notification)
                        .SetLights((int)Color.Green, 3000, 3000)
                        .SetSound(defaultSoundUri)
                        .SetContentTitle(title)
                        .SetContentText(message)
                        .SetAutoCancel(true)
                        .SetStyle(bigText)
                        .SetContentIntent(pendingIntent);

                    if (type == "alert")
                    {
                        // Notification channel ids apply only from API 26 (Android 8.0), so the
                        // channel is set only there.
                        if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                            notificationBuilder.SetChannelId(URGENT_CHANNEL);
                        }
                        // The pattern lists alternating off and on durations in milliseconds.
                        // Together with the Insistent flag set after Build, an alert keeps
                        // signalling until the user handles it.
                        notificationBuilder.SetVibrate(new long[] { 1000, 1000, 1000, 1000, 1000 });
                    }
                    else {
                        if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                            notificationBuilder.SetChannelId(NORMAL_CHANNEL);
                        }
                    }

                    var notification = notificationBuilder.Build();

                    if (type == "alert")
                    {
                        notification.Flags |= NotificationFlags.Insistent;
                    }

                    // Posting under notification_id replaces any shown notification that has the
                    // same id.
                    var manager = NotificationManagerCompat.From(Android.App.Application.Context);
                    manager.Notify(notification_id, notification);
                });
            }
        }
    }


    [Application]
    public class MainApplication : Android.App.Application, Android.App.Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// AppContext is set in OnCreate, and StartPushService and StopPushService dereference it,
		/// so they must not run before the application is created.
		/// </summary>
		public static Context AppContext;

		public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer) : base(handle, transer) { }
		public override void OnCreate()
		{
			base.OnCreate();
			AppContext = ApplicationContext;
			RegisterActivityLifecycleCallbacks(this);
            StartPushService();
        }

        public override void OnTerminate()
		{
			base.OnTerminate();
			UnregisterActivityLifecycleCallbacks(this);
        }

		/// <summary>
		/// The created, started and resumed callbacks each record the activity, so the plugin's
		/// current activity follows the foreground one; the other callbacks do nothing.
		/// </summary>
		public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		public void OnActivityPaused(Activity activity)
		{
		}

		public void OnActivityResumed(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
		}

		public void OnActivityStarted(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityStopped(Activity activity)
		{
		}

		/// <summary>
		/// Every trim level empties the image loader's memory cache and forces a full blocking
		/// collection before the base handling runs.
		/// </summary>
		public override void OnTrimMemory(TrimMemory level)
		{
			FFImageLoading.ImageService.Instance
			.InvalidateMemoryCache();

			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced); // Force garbage collector

			base.OnTrimMemory(level);
		}

        public static void StartPushService()
        {
            // The service is started on every call. On API 19 and later, an alarm for a
            // PendingIntent matching this service intent with request code 0 is then cancelled, so
            // a previously scheduled start does not fire.
            AppContext.StartService(new Intent(AppContext, typeof(PushNotificationService)));
            if ((int)Build.VERSION.SdkInt >= 19)
            {
                PendingIntent pintent = PendingIntent.GetService(AppContext, 0, new Intent(AppContext, typeof(PushNotificationService)), 0);
                AlarmManager alarm = (AlarmManager)AppContext.GetSystemService(Context.AlarmService);
                alarm.Cancel(pintent); // disable alarm after restart
            }
        }

        public static void StopPushService()
        {
            // Stops the service and cancels the same alarm as StartPushService, which is matched
            // through an identical PendingIntent.
            AppContext.StopService(new Intent(AppContext, typeof(PushNotificationService)));
            if ((int)Build.VERSION.SdkInt >= 19)
            {
                PendingIntent pintent = PendingIntent.GetService(AppContext, 0, new Intent(AppContext, typeof(PushNotificationService)), 0);
                AlarmManager alarm = (AlarmManager)AppContext.GetSystemService(Context.AlarmService);
                alarm.Cancel(pintent); // disable alarm after restart
            }
        }
        
	}
}
