/*
 * A horizontal list row that shows one notification: an icon on the left and a vertical stack of
 * title, body and time labels. The labels and icon are built once in the constructor. Each
 * assignment to the Notification property stores the value and refreshes text, icon and background
 * from it. Writing the public notification field directly changes what the property returns but
 * leaves the display as it was.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class NotificationListElement : StackLayout
    {
        public MelderioNotification notification;
        private readonly Label titleLabel;
        private readonly Label bodyLabel;
        private readonly Label timeLabel;
        private readonly Image notificationIcon;

        public MelderioNotification Notification
        {
            get
            { return notification; }
            set
            {
                notification = value;
                // Refreshes on every set, even when the same notification is assigned again.
                notificationChanged();
            }
        }

        public NotificationListElement()
        {
            titleLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 12
            };

            bodyLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 12
            };

            timeLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.DarkGray,
                FontSize = 10
            };

            // This default icon stays until a notification supplies its own.
            notificationIcon = new Image
            {
                Source = "icon_alarm.png",
                HeightRequest = 24,
                WidthRequest = 24,
                VerticalOptions = LayoutOptions.Start
            };


            // The background starts white; notificationChanged sets light gray for read
            // notifications and white for unread ones.
            BackgroundColor = Color.White;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Orientation = StackOrientation.Horizontal;
            Spacing = 10;
            Padding = new Thickness(10);

            Children.Add(notificationIcon);
            // The inner stack uses the default vertical orientation, placing the three labels one
            // under another.
            Children.Add(
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Children =
                    {
                        titleLabel,
                        bodyLabel,
                        timeLabel,
                    }
                }
            );
        }

        private void notificationChanged()
        {
            // Assigning null leaves the previous text, icon and background in place.
            if (Notification != null)
            {
                App currentApp = (App)Application.Current;

                titleLabel.Text = Notification.Title;
                bodyLabel.Text = Notification.Body;
                // The text is computed once at assignment, for example "3 HRS AGO", and does not
                // update as time passes.
                timeLabel.Text = DateUtil.FriendlyDate(Notification.Date).ToUpper();

                // Read notifications get a light gray row and unread ones a white row.
                BackgroundColor = Notification.Read ? Color.LightGray : Color.White;

                notificationIcon.Source = Notification.Icon;
            }
        }
    }
}
