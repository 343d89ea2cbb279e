/*
 * Runs a sticky Android service that, from creation on, refreshes the app's active sessions about
 * once a minute. The loop ends when no active sessions remain or the service is destroyed.
 * OnCreate starts the polling loop, and OnDestroy cancels it through the shared
 * CancellationTokenSource.
 */
using System;
using System.Threading;

namespace Melderio.Droid
{
    using Android.App;
    using Android.Content;
    using Android.Media;
    using Android.OS;
    using Xamarin.Forms;

    [Service]
    public class WatcherService : Service
    {
        CancellationTokenSource _cts;
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Sticky asks the system to recreate the service after it is killed; each recreation
            // runs OnCreate and starts a new loop.
            return StartCommandResult.Sticky;
        }
        public override void OnCreate()
        {
            _cts = new CancellationTokenSource();

            System.Threading.Tasks.Task.Run(async () =>
            {
                while (true)
                {
                    // This check sits outside the try, so once Cancel has been called it ends the
                    // task before the next refresh.
                    _cts.Token.ThrowIfCancellationRequested();

                    try
                    {
                        App app = (App)App.Current;
                        await app.UpdateActiveSessions();

                        // With zero sessions the service stops itself, which leads to OnDestroy
                        // and cancellation of the loop.
                        if (app.ActiveSessions.Count <= 0)
                        {
                            Log.WriteLine("[WatcherService] No active sessions, stopping service");
                            this.StopSelf();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception e)
                    {
                        // Any other error is logged and polling continues.
                        Log.WriteLine($"[WatcherService] Failed to check sessions: {e.Message}");
                    }
                    // 60 * 1000 ms is a one-minute pause after each attempt.
                    await System.Threading.Tasks.Task.Delay(60 * 1000);
                }
            }, _cts.Token);
        }
        public override void OnDestroy()
        {
            Log.WriteLine("[WatcherService] OnDestroy");
            if (_cts != null)
            {
                _cts.Token.ThrowIfCancellationRequested();

                _cts.Cancel();
            }
            base.OnDestroy();

        }
    }


}
