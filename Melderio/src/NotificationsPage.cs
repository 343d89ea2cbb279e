/*
 * Lists the app user's notifications in a scrolling column and marks them read when the page goes
 * away. Each time the page appears it fetches the list on a background task, then rebuilds the
 * rows on the main thread: one tappable row plus a thin divider per notification. Tapping a row
 * hands this page to the notification's Navigate.
 */
using System;

using Xamarin.Forms;

namespace Melderio
{
	public class NotificationsPage : ContentPage
	{
		public NotificationsPage()
		{
			Title = AppResources.Notifications;
			BackgroundColor = Color.White;

			Content = new ScrollView
			{
				Content = notificationList
			};
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// With refreshList false the mark-read pass in loadNotifications is skipped;
			// OnDisappearing does it instead.
			loadNotifications(false);
		}

		readonly StackLayout notificationList = new StackLayout()
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			Spacing = 0
		};

		protected override void OnDisappearing()
		{
			// Not awaited, so the page finishes disappearing without waiting for the server.
			System.Threading.Tasks.Task.Factory.StartNew(async () => {
				MelderioUser loggedInUser = MelderioUser.GetAppUser();
				if (loggedInUser != null)
				{
					await loggedInUser.MarkNotificationsRead();
				}
			});
			base.OnDisappearing();
		}

		void loadNotifications(bool refreshList)
		{
			App app = (App)Application.Current;

			if (app.User == null)
				return;

			System.Threading.Tasks.Task.Factory.StartNew(async () => {
				await app.User.GetNotifications(false);
				Device.BeginInvokeOnMainThread(() => {
					// Clearing first keeps repeated appearances from stacking duplicate rows.
					notificationList.Children.Clear();
					MelderioNotification[] notifications = app.User.Notifications;
					for (int i = 0; i < notifications.Length; i++)
					{
						// Copied into a local so each tap command captures its own notification
						// rather than the shared loop index.
						var n = notifications[i];
						var row = new NotificationListElement()
						{
							Notification = n
						};
						row.GestureRecognizers.Add(new TapGestureRecognizer()
						{
							Command = new Command(async () =>
							{
								await n.Navigate(this);
							})
						});
						notificationList.Children.Add(row);
						notificationList.Children.Add(new BoxView()
						{
							HeightRequest = 0.5,
							Color = Color.DarkGray
						});
					}
					if (refreshList)
					{
						System.Threading.Tasks.Task.Factory.StartNew(async () => {
							await app.User.MarkNotificationsRead();
						});
					}
				});
			});
		}
	}
}
