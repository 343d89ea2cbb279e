/*
 * Lists the app's active cooking sessions as NowCookingSessionLayout entries in a scroll view,
 * with toolbar icons for device connection status and unread notifications. On appearing it
 * rebuilds the list from app.ActiveSessions and sends the watcher start message when a session has
 * a cut or is a quickstart; otherwise it sends the stop message and navigates. It then starts a
 * connection check, a notification refresh and a four-second poller that repeats the connection
 * check. Disappearing stops the poller and each session's polling and empties the layout; icon
 * changes are posted to the main thread.
 */
using FFImageLoading.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
	public class NowCookingPage : ContentPage
	{
		StackLayout layout;
		private readonly ActivityIndicator loadingSessions;
		private readonly ToolbarItem notificationButton;
        Timer poller;
		/// <summary>
		/// Written by the background status check and read by the status icon's command, so the
		/// alert shows the latest completed check.
		/// </summary>
		bool statusOk = false;
		private readonly ToolbarItem statusIcon;

		public NowCookingPage()
		{
			loadingSessions = new ActivityIndicator { IsRunning = true, Color = Color.White };
			notificationButton = new ToolbarItem { Order = ToolbarItemOrder.Primary, Icon = "icon_notifications.png" };
			statusIcon = new ToolbarItem { Order = ToolbarItemOrder.Primary, Icon = "icon_check_circle_green.png" };
			
			BackgroundImage = "wood_bkd.png";
			Padding = new Thickness(10, 10, 10, 0);

			Title = AppResources.NowCooking;
			
			// Each tick starts updateStatus on a background task without awaiting it; the poller
			// is started in OnAppearing and stopped in OnDisappearing.
			poller = new Timer(() =>
			{
			    Task.Factory.StartNew(async () =>{await updateStatus();});

			}, TimeSpan.FromSeconds(4), true, false);

			ToolbarItems.Add(statusIcon);
			statusIcon.Command = new Command(() =>
			{
				if(statusOk)
				{
					DisplayAlert(AppResources.Status, AppResources.MelderioIsConnected, AppResources.OK);
				}
				else
				{
					DisplayAlert(AppResources.Status, AppResources.MelderioIsNotConnected, AppResources.OK);
				}
			});

			notificationButton.Command = new Command(() =>
			{
				Navigation.PushAsync(new NotificationsPage());
			});

			ToolbarItems.Add(notificationButton);

			layout = new StackLayout { VerticalOptions = LayoutOptions.Start };
			layout.Children.Add(loadingSessions);

			var scroll = new ScrollView {
				Content = layout
			};
			
			Content = scroll;
		}

		private async Task updateStatus()
		{
			statusOk = await MelderioDevice.ConnectionOK();
			Device.BeginInvokeOnMainThread(() =>
			{
				statusIcon.Icon = (statusOk ? "icon_check_circle_green.png" : "icon_error_red.png");
			});
		}

		/// <summary>
		/// Polling is stopped before the children are removed so detached session layouts do not
		/// keep polling; the exact-type check skips subclasses.
		/// </summary>
		private void clearSessions()
		{
			foreach (var v in layout.Children)
			{
				if (v.GetType() == typeof(NowCookingSessionLayout))
				{
					(v as NowCookingSessionLayout).StopPolling();
				}
			}
			layout.Children.Clear();
		}

		private async void updateNotifications()
		{
			var app = ((App)Application.Current);
			if(app.User != null)
			{
				await app.User.GetNotifications(false);
				Device.BeginInvokeOnMainThread(updateNotificationIcon);
			}
		}

        void updateNotificationIcon()
        {
            App app = (App)Application.Current;

            var n = 0;

			if(app.User != null && app.User.Notifications != null)
			{
				// Counts unread notifications; any unread one switches to the active icon.
				n = app.User.Notifications.Sum(arg => arg.Read ? 0 : 1);
			}

            if (n > 0)
            {
                notificationButton.Icon = "icon_notifications_active.png";
            }
            else
            {
                notificationButton.Icon = "icon_notifications.png";
            }
        }

		protected override void OnDisappearing()
		{
			App app = (App)Application.Current;
			
			poller.Stop();
			clearSessions();
		}

		protected override void OnAppearing()
		{
			App app = (App)Application.Current;
			// While the app is sleeping, the page keeps its current sessions and does not restart
			// the poller.
			if(app.Sleeping)
			{
				return;
			}

			clearSessions();
			updateNotificationIcon();
            // On a dictionary, FirstOrDefault returns a default pair whose Value is null when
            // nothing matches, which the check below relies on.
            var activeSession = app.ActiveSessions.FirstOrDefault(s => s.Value.Cut != null || s.Value.Quickstart);
			if (app.ActiveSessions.Count > 0)
			{
				// Once one session qualifies, every active session is shown, including those
				// without a cut.
				if (activeSession.Value != null)
				{
					MessagingCenter.Send(app, "WatcherStartMessage");
					
					foreach (var s in app.ActiveSessions)
					{						
						var sessionLayout = new NowCookingSessionLayout(this, s.Value);
						this.layout.Children.Add(sessionLayout);
					}
				}
				else
				{
					
					MessagingCenter.Send(app, "WatcherStopMessage");

                    app.NavigateTo(typeof(NowCookingPage));
				}
			}
			else
			{
				
				MessagingCenter.Send(app, "WatcherStopMessage");
				
                app.NavigateTo(typeof(NowCookingPage));
			}
			
			Task.Factory.StartNew(async () =>
			{
				await updateStatus();
			});

			Task.Factory.StartNew(updateNotifications);
            poller.Start();
		}


	}
}
