/*
 * Builds a scrolling list of settings rows that take their starting values from the App instance,
 * its User and Settings, and write changes back from event handlers. The units, sharing and two
 * notification rows update app.User and send it through MelderioCloud.EditUser, while the beta and
 * park mode rows change only local state. The update badge and park mode are kept in fields so
 * OnAppearing can refresh them each time the page shows; the other rows are set once in the
 * constructor. The devices and help rows push further pages onto the navigation stack.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Settings screen. Each change is written to app.User and saved with MelderioCloud.EditUser; a
    /// failed save is only logged and the local value is kept.
    /// </summary>
    public class SettingsPage : ContentPage
    {
        /// <summary>
        /// Sits in the devices row; its visibility follows app.UpdatePending and is set again in
        /// OnAppearing.
        /// </summary>
        private readonly Image updateBadge;

        /// <summary>
        /// Kept as a field so OnAppearing can sync it with app.ParkMode; it starts off until then.
        /// </summary>
        private SettingSwitch parkModeToggle = new SettingSwitch(false)
        {
            Label = AppResources.ParkMode
        };

        /// <summary>
        /// Shows minutes, while its handler stores milliseconds in User.NotifyInterval.
        /// </summary>
        private SettingSlider notifyIntervalSlider = new SettingSlider
        {
            Label = AppResources.NotifyInterval
        };

        private SettingSlider notifyWaitTimeSlider = new SettingSlider
        {
            Label = AppResources.NotifyWaitTime
        };

        public SettingsPage()
        {
            updateBadge = new Image { Source = "icon_update.png", WidthRequest = 25, HeightRequest = 25 };

            Title = AppResources.Settings;
            var app = (App)Application.Current;
            // A tap anywhere in this row opens the devices page.
            var devicesRow = new StackLayout
            {
                Padding = new Thickness(30, 20),
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                Children =
                {
                    new Image
                    {
                        Source = "icon_melderio.png",
                        WidthRequest = 60
                    },
                    new Label
                    {
                        Text = AppResources.MelderioDevices,
                        VerticalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Medium
                    },
                    updateBadge,
                    new Label
                    {
                        Text = "›", TextColor = MelderioColor.CoolGrey,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalTextAlignment = TextAlignment.Center, FontSize = MelderioFont.Large
                    }
                },
                GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => OnDevices()) } }
            };

            // The label starts as Metric unless Settings.Units is Imperial, so any other stored
            // value reads as Metric.
            var unitsLabel = new Label();
            var unitsText = AppResources.Metric;
            if (Settings.Units == Settings.UnitsValue.Imperial)
            {
                unitsText = AppResources.Imperial;
            }

            var unitsLayout = new StackLayout
            {
                Padding = new Thickness(30, 20),
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                Children =
                {
                    new StackLayout
                    {
                        Children =
                        {
                            new Label
                            {
                                Text = AppResources.PickUnitsLabel, TextColor = MelderioColor.CoolGrey,
                                FontSize = MelderioFont.Small
                            },
                            unitsLabel
                        }
                    },
                    new Label
                    {
                        Text = "›", TextColor = MelderioColor.CoolGrey,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalTextAlignment = TextAlignment.Center, FontSize = MelderioFont.Large
                    }
                },
                GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                        // The local Settings value and the user's units string are set together,
                        // so the two agree after a choice.
                        Command = new Command(async () =>
                        {
                            var selection = await DisplayActionSheet(
                                AppResources.PickUnitsLabel, AppResources.Cancel, null, AppResources.Imperial,
                                AppResources.Metric);

                            // A null result means no choice was made, so nothing is changed, saved
                            // or announced.
                            if (selection == null)
                            {
                                return;
                            }

                            if (selection.Equals(AppResources.Imperial))
                            {
                                Settings.Units = Settings.UnitsValue.Imperial;
                                if (app.User != null) app.User.Units = "imperial";
                                unitsLabel.Text = selection;
                            }
                            else if (selection.Equals(AppResources.Metric))
                            {
                                Settings.Units = Settings.UnitsValue.Metric;
                                if (app.User != null) app.User.Units = "metric";
                                unitsLabel.Text = selection;
                            }

                            // Also reached when the selection matched neither option, so the user
                            // is still saved and listeners still told, with unchanged values.
                            try
                            {
                                await MelderioCloud.EditUser(app.User);
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine($"failed to edit user {e.Message}");
                            }

                            // Runs whether or not the save succeeded, so listeners see the local
                            // change either way.
                            app.NotifyUserChanged();
                        })
                    }
                }
            };

            unitsLabel.Text = unitsText;

            // Starts off when there is no user.
            var publicToggle = new SettingSwitch(app.User != null && app.User.PublicByDefault)
            {
                Label = AppResources.ShareSessions
            };

            publicToggle.Toggled += async (sender, e) =>
            {
                try
                {
                    // With no user this line throws, and the catch turns that into a log entry.
                    // NotifyUserChanged runs only after a successful save.
                    app.User.PublicByDefault = e.Value;
                    await MelderioCloud.EditUser(app.User);
                    app.NotifyUserChanged();
                }
                catch (Exception exception)
                {
                    Log.WriteLine($"Save settings failed {exception.Message}");
                }
            };

            var betaToggle = new SettingSwitch(Settings.Beta)
            {
                Label = AppResources.Beta
            };

            EventHandler<ToggledEventArgs> onBetaToggled = (sender, e) =>
            {
                // Saved firmware is dropped whenever the beta choice changes, in either direction,
                // before the new flag is stored.
                MelderioFirmware.ClearAllSaved();
                Settings.Beta = e.Value;
            };

            betaToggle.Toggled += onBetaToggled;

            // Only sets app.ParkMode; nothing is sent to the cloud.
            parkModeToggle.Toggled += (sender, e) => { app.ParkMode = e.Value; };

            // SuppressChanged is set around the range and starting value so that setup is not
            // handled as a user change; the handler is attached only afterwards.
            notifyIntervalSlider.SuppressChanged = true;
            notifyIntervalSlider.Minimum = 1;
            notifyIntervalSlider.Maximum = 60;
            if (app.User != null)
            {
                // Stored milliseconds become minutes: 300000 / 60 / 1000 = 5. The double cast
                // keeps fractions, so 90000 gives 1.5.
                notifyIntervalSlider.Value = (double)app.User.NotifyInterval / 60 / 1000;
            }

            notifyIntervalSlider.SuppressChanged = false;
            notifyIntervalSlider.ValueChanged += async (
                sender,
                e) =>
            {
                try
                {
                    // Truncates to whole minutes before converting back: 12.7 becomes 12, stored
                    // as 720000 ms. Unlike units and sharing, no NotifyUserChanged follows.
                    app.User.NotifyInterval = (long)e.NewValue * 60 * 1000;
                    await MelderioCloud.EditUser(app.User);
                }
                catch (Exception exception)
                {
                    Log.WriteLine($"save settings failed {exception.Message}");
                }
            };

            notifyWaitTimeSlider.SuppressChanged = true;
            // The wait time may be zero, while the interval slider starts at one minute.
            notifyWaitTimeSlider.Minimum = 0;
            notifyWaitTimeSlider.Maximum = 30;
            if (app.User != null)
            {
                // Same millisecond-to-minute conversion as the interval slider, written without
                // the double cast.
                notifyWaitTimeSlider.Value = app.User.NotifyPadding / 60 / 1000;
            }

            notifyWaitTimeSlider.SuppressChanged = false;
            notifyWaitTimeSlider.ValueChanged += async (
                sender,
                e) =>
            {
                try
                {
                    // Stored the same way as the interval, as whole minutes times 60000; a failed
                    // save is logged.
                    app.User.NotifyPadding = (long)e.NewValue * 60 * 1000;
                    await MelderioCloud.EditUser(app.User);
                }
                catch (Exception exception)
                {
                    Log.WriteLine($"save settings failed {exception.Message}");
                }
            };

            var help = new Frame
            {
                Padding = new Thickness(30, 20),
                CornerRadius = 0,
                HasShadow = false,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 20,
                    Children =
                    {
                        new Image
                        {
                            Source = "icon_help.png",
                            WidthRequest = 32
                        },
                        new Label
                        {
                            Text = AppResources.Help,
                            VerticalTextAlignment = TextAlignment.Center
                        }
                    }
                },
                GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                        Command = new Command(() => OnHelp())
                    }
                }
            };

            // The order of the children is the order on screen; large dividers separate groups of
            // rows and small ones separate rows within a group.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        devicesRow,
                        new SettingDividerLarge(),
                        unitsLayout,
                        new SettingDividerSmall(),
                        publicToggle,
                        new SettingDividerSmall(),
                        betaToggle,
                        new SettingDividerSmall(),
                        parkModeToggle,
                        new SettingDividerSmall(),
                        notifyIntervalSlider,
                        new SettingDividerSmall(),
                        notifyWaitTimeSlider,
                        new SettingDividerLarge(),
                        help,
                        new SettingDividerLarge()
                    }
                }
            };
        }

        /// <summary>
        /// Runs on every appearance, so the badge and park mode reflect changes made while other
        /// pages were shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            var app = (App)Application.Current;
            updateBadge.IsVisible = app.UpdatePending;

            // SuppressToggled is set around the sync so the programmatic value is not handled as a
            // user toggle.
            parkModeToggle.SuppressToggled = true;
            parkModeToggle.Value = app.ParkMode;
            parkModeToggle.SuppressToggled = false;
        }

        private void OnDevices()
        {
            // The returned task is not awaited, so the tap handler returns at once.
            Navigation.PushAsync(new MelderioDevicesPage());
        }

        private void OnHelp()
        {
            Navigation.PushAsync(new HelpPage());
        }
    }
}
