/*
 * Drives cooking flows on the phone and checks both the screen and the cloud's own copy of the
 * session. Active and Sensor read the cloud afresh, so a value counts only once the app has saved
 * it. A Thermometer object plays a device linked to the user, and Found returns it only after the
 * app's discovery lists its serial. Offline failures are tested one command at a time: the cloud
 * is cut off just while that command runs and its alert appears, and the test then retries it
 * online. On screen, temperatures stored in °C appear in °F (°C × 9/5 + 32).
 */
using System;
using System.Linq;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// Cooking on the phone: Now Cooking, a new cook from meat and cut, quickstart, a cook from a
    /// recipe, probe detail and alarms, stopping a cook; on a thermometer stand-in or without one.
    /// </summary>
    public class CookTests : SignedInFixture
    {
        public CookTests(CloudFixture cloud) : base(cloud)
        {
        }

        /// <summary>A thermometer linked to the user, once the phone has found it.</summary>
        Thermometer Found(PhoneHost phone, string serial)
        {
            // Built from the cloud's URL and the serial. The caller disposes it, as the using
            // blocks do.
            var device = new Thermometer(Cloud.Url, serial);
            Assert.True(Until(() => phone.App.Discover.Devices.Any(d => d.SerialNumber == serial)));
            return device;
        }

        /// <summary>
        /// cache: false reads the cloud's current list. SingleOrDefault gives null once no session
        /// is active (checked after a stop or discard), and throws if two are active.
        /// </summary>
        static MelderioSession Active(MelderioUser user) => MelderioCloud.GetSessions(user.UID, true, cache: false).Result.SingleOrDefault();

        /// <summary>
        /// Reads the sensor values uncached; Single throws if the session has no sensor with that
        /// id.
        /// </summary>
        static MelderioSensor Sensor(MelderioSession session, byte id) => MelderioCloud.GetValues(session.SessionID, false).Result.Single(s => s.ID == id);

        /// <summary>Runs the command with the cloud unreachable; returns the screen once it shows an alert.</summary>
        static string Offline(PhoneHost phone, string command)
        {
            // Waiting for the alert inside the block keeps the cloud unreachable until the command
            // has failed and shown its alert. The captured screen is returned after the cloud is
            // back.
            string screen = null;
            Offline(() => {
                phone.Do(command);
                screen = WaitFor(phone, "[alert]");
            });
            return screen;
        }

        [Fact]
        public void NowCookingShowsTheActiveSessionsProbesAndTheNotifications()
        {
            // Bob following Me is what should produce the "following you" notification checked
            // below.
            MelderioCloud.FollowUser(User("Bob Grill"), Me).Wait();
            // stop: false leaves the session active, so the app is expected to open on
            // NowCookingPage.
            Cook(Me, "Ann brisket", stop: false);
            using (var phone = Start()) {
                var screen = WaitFor(phone, "RED PROBE");
                Assert.Contains("== HomePage > NowCookingPage", screen);
                Assert.Contains("label: ANN BRISKET", screen);
                // 149°F and 230°F are 65 °C and 110 °C: (65 × 9/5) + 32 = 149 and (110 × 9/5) + 32
                // = 230.
                Assert.Contains("label: 149°F", screen);
                Assert.Contains("label: 230°F", screen);
                phone.Do("tap icon_notifications");
                Assert.Contains("label: Bob Grill is following you", WaitFor(phone, "following you"));
            }
        }

        [Fact]
        public void NewCookFromMeatAndCutRunsOnTheThermometerThenStopsAndIsSaved()
        {
            // The device is linked to Me before the phone starts.
            MelderioCloud.LinkDevice("00000000C013", Me.UID).Wait();
            using (var phone = Start())
            using (var device = Found(phone, "00000000C013")) {
                WaitFor(phone, "beef_menu.png");
                phone.Do("tap beef_menu.png");
                phone.Do("tap Brisket");
                phone.Do("tap START SESSION");
                Assert.True(Until(() => phone.Show().Contains("RED PROBE"), 20));
                var session = Active(Me);
                Assert.Equal(("beef", "Brisket", "00000000C013"), (session.Meat, session.Cut, session.MelderioSerialNumber));
                // The brisket preset gives the probe a goal of 95 °C.
                Assert.Equal(95, Sensor(session, 0).GoalC);

                phone.Do("tap icon_stop.png");
                // Number gives the printed number of the first entry on the finish screen; the
                // title is typed into it.
                phone.Do("type " + Number(WaitFor(phone, "Session finished"), "entry:") + " Sunday brisket");
                phone.Do("tap Save");
                Assert.Contains("FeedsTabbedPage", WaitFor(phone, "FeedsTabbedPage"));
                Eventually("Sunday brisket", () => CloudSession(session.SessionID).Title);
                Assert.Null(Active(Me));
                // device.Output is read under a lock on itself. It must contain the "rpc stop "
                // command the phone sent when the cook stopped.
                lock (device.Output) {
                    Assert.Contains("rpc stop ", device.Output);
                }
            }
        }

        [Fact]
        public void StoppedCookIsDiscarded()
        {
            var session = Cook(Me, "Ann brisket", stop: false);
            using (var phone = Start()) {
                WaitFor(phone, "RED PROBE");
                phone.Do("tap icon_stop.png");
                phone.Do("tap Discard");
                // Answers the confirmation that Discard opens.
                phone.Do("Delete");
                Assert.Contains("MeatPickerPage", WaitFor(phone, "MeatPickerPage"));
                // A discarded cook must be gone from the cloud, not just closed.
                Assert.Null(CloudSession(session.SessionID));
            }
        }

        [Fact]
        public void StoppedCookStaysOpenWhenSavingOrDiscardingFailsOffline()
        {
            var session = Cook(Me, "Ann brisket", stop: false);
            using (var phone = StartPrinting()) {
                WaitFor(phone, "RED PROBE");
                phone.Do("tap icon_stop.png");
                phone.Do("type " + Number(WaitFor(phone, "Session finished"), "entry:") + " Sunday brisket");
                // A save that fails offline must alert and leave the page open.
                Assert.Contains("[alert] Error: Could not reach the server", Offline(phone, "tap Save"));
                phone.Do("OK");
                phone.Do("tap Discard");
                // The discard's delete also fails offline. After OK the user must still be on
                // SessionEditPage, so the later online Save can still succeed.
                Assert.Contains("[alert] Error: Could not reach the server", Offline(phone, "Delete"));
                Assert.Contains("== HomePage > SessionEditPage", phone.Do("OK"));
                phone.Do("tap Save");
                Assert.Contains("FeedsTabbedPage", WaitFor(phone, "FeedsTabbedPage"));
                Eventually("Sunday brisket", () => CloudSession(session.SessionID).Title);
                // Crashed is checked last, after both offline failures and the retry.
                Assert.False(Crashed());
            }
        }

        [Fact]
        public void QuickstartAlertsWithoutAThermometerAndStartsOnOne()
        {
            MelderioCloud.LinkDevice("00000000C014", Me.UID).Wait();
            using (var phone = Start()) {
                WaitFor(phone, "quickstart_menu.png");
                phone.Do("tap quickstart_menu.png");
                // No thermometer exists yet, so quickstart must alert instead of starting.
                Assert.Contains("[alert] Alert: No Melderio found", WaitFor(phone, "[alert]"));
                phone.Do("OK");
                // Once the thermometer is found, the same tap must start a quickstart session on
                // that serial.
                using (Found(phone, "00000000C014")) {
                    phone.Do("tap quickstart_menu.png");
                    Assert.Contains("label: QUICKSTART", WaitFor(phone, "NowCookingPage"));
                    var session = Active(Me);
                    Assert.Equal((true, "00000000C014"), (session.Quickstart, session.MelderioSerialNumber));
                }
            }
        }

        [Fact]
        public void CookFromARecipeTakesItsTitleAndTemperatures()
        {
            Recipe(User("Bob Grill"), "Bob's brisket");
            using (var phone = Start()) {
                WaitFor(phone, "beef_menu.png");
                phone.Do("tap beef_menu.png");
                phone.Do("tap Brisket");
                phone.Do("tap RECIPES");
                TapOn(phone, "Bob's brisket");
                phone.Do("tap START SESSION");
                Assert.Contains("label: BOB'S BRISKET", WaitFor(phone, "NowCookingPage"));
                var session = Active(Me);
                Assert.Equal("Bob's brisket", session.Recipe.Title);
                // The recipe's goal is 93 °C and its air under-alert about 100 °C; the air value
                // is rounded before it is compared.
                Assert.Equal((93, 100), (Sensor(session, 0).GoalC, Math.Round(Sensor(session, 1).UnderAlertC)));
            }
        }

        [Fact]
        public void StartFailingOfflineAlertsAndCanBeTriedAgain()
        {
            Recipe(User("Bob Grill"), "Bob's offline brisket");
            using (var phone = StartPrinting()) {
                WaitFor(phone, "beef_menu.png");
                phone.Do("tap beef_menu.png");
                phone.Do("tap Brisket");
                Assert.Contains("[alert] Error: Could not reach the server", Offline(phone, "tap START SESSION"));
                // After the failed start, the START SESSION button must still be there; the
                // trailing newline makes the match end right after the button text.
                Assert.Contains("button: START SESSION\n", phone.Do("OK"));
                phone.Do("tap RECIPES");
                TapOn(phone, "Bob's offline brisket");
                // The start also fails offline from a recipe, and the test retries it online right
                // after.
                Assert.Contains("[alert] Error: Could not reach the server", Offline(phone, "tap START SESSION"));
                phone.Do("OK");
                phone.Do("tap START SESSION");
                Assert.Contains("label: BOB'S OFFLINE BRISKET", WaitFor(phone, "NowCookingPage"));
                Assert.False(Crashed());
            }
        }

        [Fact]
        public void CookFromARecipeOfACutThisAppDoesNotKnow()
        {
            // Ostrich and Neck are a meat and cut this app does not list, so the recipe is reached
            // through the feed's search instead of the meat picker.
            Recipe(User("Bob Grill"), "Bob's ostrich", meat: "ostrich", cut: "Neck");
            using (var phone = Start()) {
                WaitFor(phone, "MeatPickerPage");
                phone.Do("tap menu");
                phone.Do("tap The feed");
                phone.Do("tap More");
                phone.Do("Search");
                phone.Do("type Search ostrich");
                TapOn(phone, "Bob's ostrich");
                phone.Do("tap START SESSION");
                Assert.Contains("label: BOB'S OSTRICH", WaitFor(phone, "NowCookingPage"));
                // The session must keep the recipe's own meat and cut.
                Assert.Equal(("ostrich", "Neck"), (Active(Me).Meat, Active(Me).Cut));
            }
        }

        [Fact]
        public void ProbeDetailSetsAlarmsNameAndARecipe()
        {
            var session = Cook(Me, "Ann brisket", stop: false);
            using (var phone = Start()) {
                TapOn(phone, "RED PROBE");
                var screen = WaitFor(phone, "Alarms");
                // Collects slider numbers from the lines holding "slider:", trimmed, taking the
                // text before the first dot. By the assert below, sliders[0] sets the probe goal
                // and sliders[1] the air under-alert.
                var sliders = screen.Split('\n').Where(l => l.Contains("slider:")).Select(l => l.Trim().Split('.')[0]).ToArray();
                phone.Do($"set {sliders[0]} 80");
                phone.Do($"set {sliders[1]} 100");
                // The switch being turned off is the stall alert, which must read false on the
                // cloud.
                phone.Do("set " + Number(screen, "switch:") + " off");
                phone.Do("tap " + Number(screen, "label: Red Probe"));
                // The tap on the probe's label opens a name choice, and Flat answers it.
                phone.Do("Flat");
                // Eventually polls until the cloud holds all four values at once: goal 80, name
                // Flat, stall alert off, air under-alert 100.
                Eventually((80.0, "Flat", false, 100.0), () => (Sensor(session, 0).GoalC, Sensor(session, 0).Name, Sensor(session, 0).StallAlert, Sensor(session, 1).UnderAlertC));

                // Setting the probe from the Ribeye Steak recipe must rename it to the recipe
                // title, both on the page and on the cloud.
                phone.Do("tap Set up from recipe");
                phone.Do("tap beef_menu.png");
                phone.Do("tap Ribeye Steak");
                phone.Do("tap SAVE");
                Assert.Contains("NowCookingProbeDetailPage \"Grilled Ribeye\"", WaitFor(phone, "Grilled Ribeye"));
                Eventually("Grilled Ribeye", () => Sensor(session, 0).Name);
            }
        }

        [Fact]
        public void WatcherRefreshShowsTheNewReadingsOfActiveSessions()
        {
            MelderioCloud.LinkDevice("00000000C033", Me.UID).Wait();
            // The session is made on the cloud directly, so the phone learns of it only through
            // its watcher.
            var session = MelderioCloud.NewSession("00000000C033").Result;
            session.Title = "Ann brisket";
            MelderioCloud.EditSession(session).Wait();
            // Reading(serial, sensor, °C). 50 °C appears as 122.0° and 60 °C as 140.0°, so the
            // notification shows °F with one decimal.
            Reading("00000000C033", 0, 50);
            using (var phone = StartPrinting()) {
                Assert.True(Until(() => Saw(l => l == "[notification] Ann brisket: Red Probe: 122.0°")));
                Reading("00000000C033", 0, 60);
                // Awaiting UpdateActiveSessions makes the phone refresh now, so the test need not
                // wait for the watcher on its own.
                phone.App.UpdateActiveSessions().Wait();
                Assert.True(Until(() => Saw(l => l == "[notification] Ann brisket: Red Probe: 140.0°")));
                // An air alarm set before the red air sensor reports, and the green probe's air sensor reporting alone.
                MelderioCloud.EditSensor(session.SessionID, new MelderioSensor { ID = 1, OverAlertC = 150 }).Wait();
                Reading("00000000C033", 3, 120);
                Reading("00000000C033", 0, 70);
                phone.App.UpdateActiveSessions().Wait();
                // The notification must still move on to 158.0° (70 °C) and show only the red
                // probe, despite the alarm and the lone air reading.
                Assert.True(Until(() => Saw(l => l == "[notification] Ann brisket: Red Probe: 158.0°")));
            }
        }

        [Fact]
        public void WatcherRefreshDropsEverySessionThatEnded()
        {
            foreach (var sn in new[] { "00000000C034", "00000000C035" }) {
                MelderioCloud.LinkDevice(sn, Me.UID).Wait();
                MelderioCloud.NewSession(sn).Wait();
            }
            using (var phone = StartPrinting()) {
                // Both sessions must load before they are stopped.
                Assert.True(Until(() => phone.App.ActiveSessions.Count == 2));
                MelderioCloud.StopSession("00000000C034").Wait();
                MelderioCloud.StopSession("00000000C035").Wait();
                // One refresh must drop both ended sessions together.
                phone.App.UpdateActiveSessions().Wait();
                Assert.Empty(phone.App.ActiveSessions);
            }
        }

        [Fact]
        public void StallAlertAfterAGapInTheReadingsStillShowsTheNewReading()
        {
            MelderioCloud.LinkDevice("00000000C036", Me.UID).Wait();
            var session = MelderioCloud.NewSession("00000000C036").Result;
            (session.Title, session.Quickstart) = ("Ann ribs", true);
            MelderioCloud.EditSession(session).Wait();
            MelderioCloud.EditSensor(session.SessionID, new MelderioSensor { ID = 0, StallAlert = true }).Wait();
            // The first reading is 40 minutes old, leaving a gap before the fresh reading below.
            // With the stall alert on, the notification must still move from 158.0° (70 °C) to
            // 176.0° (80 °C).
            Reading("00000000C036", 0, 70, DateTime.UtcNow.AddMinutes(-40));
            using (var phone = StartPrinting()) {
                Assert.True(Until(() => Saw(l => l == "[notification] Ann ribs: Red Probe: 158.0°")));
                Reading("00000000C036", 0, 80);
                Assert.True(Until(() => Saw(l => l == "[notification] Ann ribs: Red Probe: 176.0°")));
                // Its detail page, without an air reading.
                Assert.Contains("label: --°", TapOn(phone, "RED PROBE"));
            }
        }
    }
}
