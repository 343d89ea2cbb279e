/*
 * Drives the phone app through text commands (Show, and Do with "tap", "type", "set", "scroll" or
 * a bare answer) against Thermometer processes started per test, and checks each result both on
 * the screen text and in MelderioCloud. Each test first puts Settings in place (user, token,
 * first-run flag, park mode), then opens the device and phone in using blocks so both are disposed
 * when it ends. Nothing waits a fixed time: Until polls a condition up to a deadline, and Wait,
 * Line and Number pull element numbers out of the screen text so the next command can address that
 * element by number.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// The thermometer on the phone against thermometer stand-ins: set-up through the device's
    /// access point and over Bluetooth, naming, discovery and linking, device settings and firmware,
    /// park mode and the fan slider.
    /// </summary>
    public class DeviceTests : PhoneFixture
    {
        /// <summary>
        /// Supplies the URL that every Thermometer made here is pointed at.
        /// </summary>
        readonly CloudFixture cloud;

        public DeviceTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Passes the fixture's cloud URL ahead of the serial and any extra command-line arguments,
        /// such as "--setup" followed by name:password networks.
        /// </summary>
        Thermometer Thermometer(string serial, params string[] args) => new Thermometer(cloud.Url, serial, args);

        /// <summary>A user past the first run with these devices linked.</summary>
        static void User(params string[] lokis)
        {
            // Blocks on each cloud call, so the user, token and links exist before the phone
            // starts; called with no serials, the user has no linked devices.
            var user = MelderioCloud.NewUser().Result;
            Settings.UserID = user.UID;
            Settings.AuthToken = user.AuthToken;
            Settings.FirstRunDone = true;
            foreach (var sn in lokis) {
                MelderioCloud.LinkDevice(sn, user.UID).Wait();
            }
        }

        /// <summary>
        /// Sleeps 200 ms before every check, so the condition is tried about five times a second,
        /// and the first try comes only after 200 ms. It returns false rather than throwing once
        /// seconds * 1000 ms pass (10 s gives 10000 ms), which is why callers wrap it in
        /// Assert.True.
        /// </summary>
        static bool Until(Func<bool> condition, int seconds = 10) => SpinWait.SpinUntil(() => { Thread.Sleep(200); return condition(); }, seconds * 1000);

        /// <summary>The screen once it shows the text, waiting at most the given seconds.</summary>
        static string Wait(PhoneHost phone, string text, int seconds)
        {
            // Holds the screen from the latest poll, so if the text never shows, the caller's
            // assertion runs against the last screen seen.
            var screen = "";
            Until(() => (screen = phone.Show()).Contains(text), seconds);
            return screen;
        }

        /// <summary>The line of the screen that holds the text, or a line after it.</summary>
        static string Line(string screen, string text, int after = 0)
        {
            var lines = screen.Split('\n');
            // Only the first line holding the text counts; after picks a later line, such as the
            // input shown below its label.
            return lines[Array.FindIndex(lines, l => l.Contains(text)) + after];
        }

        /// <summary>
        /// Keeps what comes before the first dot of the trimmed line, so "  7. label: home" gives
        /// "7", the number later commands use to reach that element.
        /// </summary>
        static string Number(string screen, string text, int after = 0) => Line(screen, text, after).Trim().Split('.')[0];

        /// <summary>
        /// Reads the serials linked to Settings.UserID from the cloud on every call, so Until sees
        /// a link as soon as it is made.
        /// </summary>
        static string[] Lokis() => MelderioCloud.GetUser(Settings.UserID, false).Result.Lokis.ToArray();

        static string OpenDeviceSettings(PhoneHost phone, string serial)
        {
            // Shows the current screen first, then walks menu, Settings and Melderio devices to
            // the row labelled with the serial, and returns the device page so callers can read
            // it.
            phone.Show();
            phone.Do("tap menu");
            phone.Do("tap Settings");
            phone.Do("tap Melderio devices");
            return phone.Do("tap " + serial);
        }

        [Fact]
        public void SetUpThroughTheAccessPointThenNameTheDevice()
        {
            // The list also holds a network whose name ends in a backslash.
            using (var device = Thermometer("00000000A003", "--setup", @"attic\:dust", "home:secret"))
            using (var phone = Start()) {
                phone.Show();
                phone.Do("tap SET UP MELDERIO");
                phone.Do("tap NEXT");
                phone.Do("tap NEXT");
                // Waits until the form comes up with the network home, then taps that label to
                // open the list of networks.
                var list = phone.Do("tap " + Number(WaitFor(phone, "label: home"), "label: home"));
                // The name ending in a backslash reaches the list as it is, without the part after
                // the colon.
                Assert.Contains(@"row: attic\", list);
                Assert.Contains("label: home", phone.Do("tap " + Number(list, "row: home")));
                // After this switch change the form has no network name, so SAVE raises an alert
                // instead of saving.
                phone.Do("set off on");
                Assert.Contains("[alert] Error: Please enter a network name.", phone.Do("tap SAVE"));
                // Dismissing the alert must leave SAVE enabled for another try.
                Assert.DoesNotContain("SAVE (disabled)", phone.Do("OK"));
                var screen = phone.Do("set on off");
                // The password box is the element on the line after its label, hence the offset of
                // 1.
                phone.Do($"type {Number(screen, "label: Wi-Fi password", 1)} secret");
                Assert.Contains("== WifiSetupDonePage", WaitFor(phone, "WifiSetupDonePage"));
                phone.Do("tap Next");
                phone.Do("type \"Melderio name\" Smokey");
                Assert.Contains("== WarningsPage", phone.Do("tap NEXT"));
                // The name typed on the phone has to reach the cloud's device record.
                Assert.Equal("Smokey", MelderioCloud.GetDevice(device.Serial).Result.Name);
                // Linking can finish after the page changes, so it is polled.
                Assert.True(Until(() => Lokis().Contains(device.Serial)));
            }
        }

        [Fact]
        public void SetUpOverBluetoothBringsTheFormBackOnAWrongPassword()
        {
            // The phone starts before any device exists, so the search is already running with
            // nothing found.
            using (var phone = Start()) {
                phone.Show();
                phone.Do("tap SET UP MELDERIO");
                phone.Do("tap NEXT");
                Assert.Contains("label: Looking for your Melderio", phone.Do("tap NEXT"));
                using (var device = Thermometer("00000000A004", "--setup", "home:secret")) {
                    // Turned on after the search began: Bluetooth coming on scans again.
                    CrossBluetoothLE.Current.State = BluetoothState.Off;
                    CrossBluetoothLE.Current.State = BluetoothState.On;
                    var screen = WaitFor(phone, "label: home");
                    Assert.Contains("label: home", screen);
                    // The same element number is reused for the retry, since the form comes back
                    // after the error.
                    var password = Number(screen, "label: Wi-Fi password", 1);
                    phone.Do($"type {password} wrong");
                    // The alert reports the wrong password, and the test waits for it.
                    Assert.Contains("[alert] Error: Invalid Passphrase", WaitFor(phone, "[alert]"));
                    Assert.Contains("button: SAVE", phone.Do("OK"));
                    phone.Do($"type {password} secret");
                    Assert.Contains("== WifiSetupDonePage", WaitFor(phone, "WifiSetupDonePage"));
                    Assert.True(Until(() => Lokis().Contains(device.Serial)));
                }
            }
        }

        [Fact]
        public void DiscoveryLinksTheFirstDeviceAndShowsItsUpdate()
        {
            // No user is set up here; the test waits for Settings.UserID to be filled in during
            // discovery.
            Settings.FirstRunDone = true;
            // On a Turkish phone, whose lower case of "I" is a dotless "ı".
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // Changes the default culture of threads that have not set their own, and finally puts
            // back the previous value, so later tests don't run under tr-TR.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("tr-TR");
            try {
                using (var device = Thermometer("00000000A006", "home:secret"))
                using (var phone = Start()) {
                    // The && skips Lokis until a user ID exists, so no cloud lookup happens with a
                    // null ID.
                    Assert.True(Until(() => Settings.UserID != null && Lokis().Contains(device.Serial)));
                    phone.Show();
                    phone.Do("tap menu");
                    // The update named in the test shows as icon_update.png on the Settings
                    // screen.
                    Assert.Contains("image: icon_update.png", phone.Do("tap Settings"));
                }
            } finally {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void AnotherDeviceIsLinkedAfterAsking()
        {
            // The user already has 00000000A061 linked, so the running 00000000A062 is a new
            // device, and the app asks before linking it.
            User("00000000A061");
            using (var device = Thermometer("00000000A062", "home:secret"))
            using (var phone = Start()) {
                Assert.Contains("[alert] New Melderio", WaitFor(phone, "[alert]"));
                phone.Do("Yes");
                Assert.True(Until(() => Lokis().Contains(device.Serial)));
            }
        }

        [Fact]
        public void DeviceSettingsRenameUpdateAndUnlinkUser()
        {
            User("00000000A007");
            // The version string becomes "1.1;1.1;1.1" after the update; only its middle part
            // changes, from 1.0 to 1.1.
            using (var device = Thermometer("00000000A007", "--fw-port", "3204", "--version", "1.1;1.0;1.1", "home:secret"))
            using (var phone = Start()) {
                // Waits until discovery lists the device, so its settings page can reach it.
                Assert.True(Until(() => phone.App.Discover.Devices.Any(d => d.SerialNumber == device.Serial)));
                OpenDeviceSettings(phone, device.Serial);
                Assert.Contains("label: 1.1;1.0;1.1", WaitFor(phone, "button: Update"));
                Assert.Contains("[prompt] Enter name", phone.Do("tap Nickname"));
                // The bare command answers the name prompt.
                Assert.Contains("label: Brisket Box", phone.Do("Brisket Box"));
                Assert.Equal("Brisket Box", MelderioCloud.GetDevice(device.Serial).Result.Name);
                phone.Do("tap Update");
                // The device restarts at once; the app looks for it again when its estimate of the
                // flashing time (25 s for the main image) is up.
                Assert.Contains("[alert] Update done", Wait(phone, "[alert]", 40));
                Assert.Contains("label: 1.1;1.1;1.1", phone.Do("OK"));
                // The user made by User has no name and is listed as Unknown.
                Assert.Contains("label: Unknown", phone.Do("tap Linked users"));
                // Unlinking while the cloud can't be reached must alert the network error and keep
                // the user listed; only the second, online unlink empties the cloud's user list.
                Offline(() => {
                    phone.Do("tap Unlink");
                    Assert.Contains("[alert] Error: " + AppResources.NetworkError, WaitFor(phone, "[alert]"));
                });
                Assert.Contains("label: Unknown", phone.Do("OK"));
                phone.Do("tap Unlink");
                Assert.Empty(MelderioCloud.GetDevice(device.Serial).Result.Users);
            }
        }

        [Fact]
        public void DeviceSettingsShowThatDevicesOwnOnlineState()
        {
            // Both serials are linked but only 00000000A071 runs, so the page for 00000000A072
            // first shows Offline.
            User("00000000A071", "00000000A072");
            using (var first = Thermometer("00000000A071", "home:secret"))
            using (var phone = Start()) {
                Assert.True(Until(() => phone.App.Discover.Devices.Any(d => d.SerialNumber == first.Serial)));
                OpenDeviceSettings(phone, "00000000A072");
                Assert.Contains("label: Offline", WaitFor(phone, "label: Offline"));
                // After Reading for 00000000A072 the page turns Online, so the state follows the
                // serial shown on the page rather than the running device.
                Reading("00000000A072", 0, 20);
                Assert.Contains("label: Online", WaitFor(phone, "label: Online"));
            }
        }

        [Fact]
        public void NowCookingShowsTheDeviceOfTheCookNotConnectedWhileTheCloudIsOffline()
        {
            User("00000000A014");
            // The session belongs to a device that is never started, so its status shows the red
            // error icon.
            var session = MelderioCloud.NewSession("00000000A014").Result;
            (session.Meat, session.Cut) = ("beef", "Brisket");
            MelderioCloud.EditSession(session).Wait();
            using (var phone = Start()) {
                Assert.Contains("icon_error_red.png", WaitFor(phone, "icon_error_red.png"));
                // The status is polled every 4 seconds.
                Offline(() => Assert.DoesNotContain("icon_check_circle_green.png", Wait(phone, "icon_check_circle_green.png", 9)));
            }
        }

        [Fact]
        public void ParkModeRelaysReadingsToTheCloud()
        {
            // A user with no linked devices; the test expects park mode to link the relayed
            // device.
            User();
            Settings.ParkMode = true;
            // Bluetooth starts off, so the app has to turn it on itself.
            CrossBluetoothLE.Current.State = BluetoothState.Off;
            using (var phone = Start()) {
                // Park mode turns Bluetooth on and scans, with nothing in range yet.
                Assert.True(Until(() => CrossBluetoothLE.Current.State == BluetoothState.On));
                // The using declaration disposes the device at the end of the enclosing using
                // block.
                using var device = Thermometer("00000000A009", "--setup", "home:secret");
                // The session exists before Bluetooth scans again, so relayed readings have
                // somewhere to go.
                var session = MelderioCloud.NewSession(device.Serial).Result;
                // Bluetooth coming on again scans again.
                CrossBluetoothLE.Current.State = BluetoothState.Off;
                CrossBluetoothLE.Current.State = BluetoothState.On;
                // Waits up to 15 s until two entries hold more than one value each.
                Assert.True(Until(() => MelderioCloud.GetValues(session.SessionID, false).Result.Count(s => s.Data.Length > 1) == 2, 15));
                // Relaying also linked the device to the user.
                Assert.Contains(device.Serial, Lokis());
            }
        }

        [Fact]
        public void TurningParkModeOffDropsBluetoothFromTheDevicePage()
        {
            User();
            Settings.ParkMode = true;
            using (var device = Thermometer("00000000A092", "--setup", "home:secret"))
            using (var phone = Start()) {
                Assert.True(Until(() => Lokis().Contains(device.Serial)));
                // While park mode is on, the line under the IP address label shows Bluetooth.
                Assert.Contains("label: Bluetooth", Line(OpenDeviceSettings(phone, device.Serial), "label: IP address", 1));
                // Goes through phone.Main.Invoke instead of setting the property from the test
                // thread.
                phone.Main.Invoke(() => phone.App.ParkMode = false);
                // The Bluetooth disconnect reaches the page.
                Assert.True(Until(() => Line(phone.Show(), "label: IP address", 1).Contains("label: Unknown")));
            }
        }

        [Fact]
        public void FanSliderSetsTheDutyOnDeviceAndCloud()
        {
            User("00000000A017");
            using (var device = Thermometer("00000000A017", "home:secret"))
            using (var phone = Start()) {
                Assert.True(Until(() => phone.App.Discover.Devices.Any(d => d.SerialNumber == device.Serial)));
                phone.Show();
                // Opens the quickstart menu, where the fan slider appears.
                phone.Do("tap quickstart_menu.png");
                // The fan shows once the device has reported it with its readings.
                var screen = Wait(phone, "label: Fan speed", 20);
                // Moves the slider, found on the line after its label, to 40.
                phone.Do($"set {Number(screen, "label: Fan speed", 1)} 40");
                // The duty must reach both the cloud record and the device.
                Assert.True(Until(() => MelderioCloud.GetDevice(device.Serial).Result.Duty == 40));
                // Searched while holding the lock on device.Output, so the list doesn't change
                // mid-search.
                lock (device.Output) {
                    Assert.Contains("rpc lotus_set_pwm {\"duty\":40}", device.Output);
                }
            }
        }
    }
}
