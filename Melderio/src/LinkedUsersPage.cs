/*
 * Lists the users linked to one MelderioDevice, each with a button that unlinks that user. Every
 * OnAppearing rebuilds the list: the rows are cleared, then a background task fetches each id in
 * DeviceInfo.Users through MelderioCloud.GetUser and adds a name row and a divider on the main
 * thread. Pressing a row's button calls MelderioCloud.UnlinkDevice with the device's SerialNumber,
 * and the row is removed only when that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Refractored.XamForms.PullToRefresh;
using Xamarin.Forms;

namespace Melderio
{
    public class LinkedUsersPage : ContentPage
    {
        /// <summary>
        /// The device whose linked users are shown; its SerialNumber identifies it when unlinking.
        /// When it or its DeviceInfo is null, the list stays empty.
        /// </summary>
        private MelderioDevice Melderio;
        /// <summary>
        /// Holds one row and one divider per linked user. It is a field so that OnAppearing and the
        /// unlink commands can change it after construction.
        /// </summary>
        private StackLayout linkedUsersLayout = new StackLayout();

        public LinkedUsersPage(MelderioDevice device)
        {
            Title = AppResources.LinkedUsers;
            Melderio = device;

            var app = (App)Xamarin.Forms.Application.Current;

            Content = new ScrollView { Content = linkedUsersLayout };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clearing first keeps rows from piling up, because every appearance adds all of them
            // again.
            linkedUsersLayout.Children.Clear();

            // StartNew with an async lambda hands back control as soon as the first await yields,
            // so the page appears before the users load. Users are fetched one after another, and
            // their rows are queued in DeviceInfo.Users order.
            Task.Factory.StartNew(async () =>
            {
                if (Melderio == null || Melderio.DeviceInfo == null) return;

                foreach (var uid in Melderio.DeviceInfo.Users)
                {
                    // A user that fails to load is skipped without any message, and the loop goes
                    // on with the next id.
                    try
                    {
                        var user = await MelderioCloud.GetUser(uid, true);

                        // This loop runs off the main thread, so the views are created and added
                        // inside BeginInvokeOnMainThread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var unlinkButton = new Button
                            {
                                BackgroundColor = Color.White,
                                FontSize = MelderioFont.Small,
                                TextColor = MelderioColor.DarkGrey,
                                BorderColor = MelderioColor.DarkGrey,
                                BorderWidth = 1,
                                CornerRadius = 5,
                                Margin = new Thickness(10),
                                HeightRequest = 25,
                                WidthRequest = 80,
                                HorizontalOptions = LayoutOptions.End,
                                Text = AppResources.UnlinkText
                            };

                            var userName = user.Name;
                            // A null or empty name shows as Unknown, so every row still has a
                            // label.
                            if (userName == null || userName.Length == 0) userName = "Unknown";

                            var userLayout = new StackLayout
                            {
                                Margin = new Thickness(20),
                                Orientation = StackOrientation.Horizontal,
                                Children =
                                {
                                    new Label
                                    {
                                        Text = userName,
                                        HorizontalOptions = LayoutOptions.FillAndExpand
                                    },
                                    unlinkButton
                                }
                            };

                            linkedUsersLayout.Children.Add(userLayout);
                            linkedUsersLayout.Children.Add(new SettingDividerSmall());

                            // The command uses the uid from this loop pass, so each button unlinks
                            // its own user. The row is removed only after the cloud call returns
                            // without throwing; a failure is shown instead.
                            unlinkButton.Command = new Command(async () =>
                            {
                                try
                                {
                                    await MelderioCloud.UnlinkDevice(Melderio.SerialNumber, uid);
                                    linkedUsersLayout.Children.Remove(userLayout);
                                }
                                catch (Exception)
                                {
                                    await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                                }
                            });
                        });
                    }
                    catch (Exception) { }
                }
            });
        }
    }
}
