/*
 * Builds a device list that redraws on the two device-change messages from App, but only while the
 * page is on screen. Each redraw merges three sources in a fixed order: discovered devices, then
 * park-mode devices, then serial numbers linked to the user. When a serial number is duplicated,
 * the earlier source wins. Every row is then rebuilt from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// The user's devices: those found on the network, those seen in park mode and those linked to
    /// the user, once per serial number. A tap opens the device's settings.
    /// </summary>
    public class MelderioDevicesPage : ContentPage
    {
        /// <summary>
        /// Holds the rows. showDevices clears and refills it, so it only ever shows the latest
        /// redraw.
        /// </summary>
        readonly StackLayout list = new StackLayout { Spacing = 0 };

        public MelderioDevicesPage()
        {
            Title = AppResources.MelderioDevices;
            Content = new ScrollView { Content = list };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The handler touches views, so it is moved onto the main thread, whichever thread the
            // message arrives on.
            MessagingCenter.Subscribe<App>(this, App.DEVICES_CHANGED, (sender) => Device.BeginInvokeOnMainThread(showDevices));
            MessagingCenter.Subscribe<App>(this, App.BLE_DEVICES_CHANGED, (sender) => Device.BeginInvokeOnMainThread(showDevices));
            // Draws once right away, because a change sent before these subscriptions were made
            // would otherwise never show.
            showDevices();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with the subscriptions in OnAppearing, so a hidden page is not redrawn.
            MessagingCenter.Unsubscribe<App>(this, App.DEVICES_CHANGED);
            MessagingCenter.Unsubscribe<App>(this, App.BLE_DEVICES_CHANGED);
        }

        void showDevices()
        {
            var app = (App)Application.Current;
            // Copies the discovered list, so the additions below leave app.Discover.Devices itself
            // unchanged.
            var devices = new List<MelderioDevice>(app.Discover.Devices);
            // A park-mode device joins only when no device already in the list has its serial
            // number, so a discovered entry wins over a park-mode one.
            devices.AddRange(app.ParkModeService.Devices.Where(p => !devices.Any(d => d.SerialNumber == p.SerialNumber)));
            // Linked serial numbers come last. With no signed-in user or no Lokis list, the
            // fallback empty list makes this loop do nothing.
            foreach (var sn in app.User?.Lokis ?? new List<string>())
            {
                if (!devices.Any(d => d.SerialNumber == sn))
                {
                    // A linked device found by no other source is built from its serial number
                    // alone, so its name has to be looked up separately.
                    var linked = MelderioDevice.CreateDevice(sn);
                    devices.Add(linked);
                    // Runs on the main thread, so the label bound to Name follows it there.
                    _ = linked.LookupName();
                }
            }

            // Dropping the old rows means every call starts from an empty list, with no stale rows
            // left behind.
            list.Children.Clear();
            // When all three sources are empty, a single label is shown instead of rows.
            if (devices.Count == 0)
            {
                list.Children.Add(new Label { Text = AppResources.NoneFound, Margin = new Thickness(30, 20), TextColor = MelderioColor.CoolGrey, FontSize = MelderioFont.Small });
            }
            foreach (var device in devices)
            {
                // Only the name is bound, so a later LookupName updates it in place. The serial
                // number and the UpdateNeeded flag are copied once and change only on the next
                // redraw.
                var name = new Label { FontSize = MelderioFont.Medium, BindingContext = device };
                name.SetBinding(Label.TextProperty, "Name");
                // The tap command captures this iteration's device, so each row opens the settings
                // of its own device.
                list.Children.Add(new StackLayout
                {
                    Padding = new Thickness(30, 20),
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 20,
                    Children =
                    {
                        new Image { Source = "icon_melderio.png", WidthRequest = 60 },
                        new StackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                name,
                                new Label { Text = device.SerialNumber, TextColor = MelderioColor.CoolGrey, FontSize = MelderioFont.Small },
                                new Label { Text = AppResources.MelderioNeedsUpdate, TextColor = MelderioColor.Red, FontSize = MelderioFont.Small, IsVisible = device.UpdateNeeded }
                            }
                        },
                        new Label
                        {
                            Text = "›", TextColor = MelderioColor.CoolGrey,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            VerticalTextAlignment = TextAlignment.Center, FontSize = MelderioFont.Large
                        }
                    },
                    GestureRecognizers = { new TapGestureRecognizer { Command = new Command(async () => await Navigation.PushAsync(new DeviceSettingsPage(device))) } }
                });
                list.Children.Add(new SettingDividerSmall());
            }
        }
    }
}
