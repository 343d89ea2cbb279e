using Android.App;
using Android.Content;
using Android.OS;

namespace Melderio.Droid
{
    /// <summary>
    /// Runs from application start (MainApplication.StartPushService) until stopped. When the
    /// app's task is removed it leaves an alarm that starts it again; StartPushService cancels that
    /// alarm after the restart.
    /// </summary>
    [Service]
    public class PushNotificationService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            PendingIntent pintent = PendingIntent.GetService(this, 0, new Intent(this, typeof(PushNotificationService)), 0);
            AlarmManager alarm = (AlarmManager)GetSystemService(AlarmService);
            alarm.Set(AlarmType.ElapsedRealtime, SystemClock.ElapsedRealtime() + 1000, pintent);
            base.OnTaskRemoved(rootIntent);
        }
    }
}
