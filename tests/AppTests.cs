/*
 * Drives the app on a phone host through its text interface and checks both the printed screen and
 * what reached the cloud. phone.Do sends one command (tap, type, set, pull, back, or a bare word
 * that answers the prompt or alert a tap opened) and returns the screen; the asserts search its
 * lines, such as "== HomePage > HelpPage", "label: ..." and "[alert] ...". Settings is the state
 * shared with the app: SignedIn writes the user id, token and first-run flag, and must run before
 * the phone starts so that the app loads that user. The cloud fixture's Server then exposes the
 * diagnostic reports and push tokens the app sent. Most checks poll with SpinWait for up to 10
 * seconds, because these results can arrive after the command that caused them has returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MonkeyCache.LiteDB;
using Newtonsoft.Json.Linq;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// The app itself on the phone: first run, email sign-in, settings, help and diagnostics,
    /// home and menu, the start, the background watch and push registration.
    /// </summary>
    public class AppTests : PhoneFixture
    {
        /// <summary>
        /// The cloud fixture injected by xUnit; its Server is read to see the diagnostic reports
        /// and push tokens that the phone actually sent.
        /// </summary>
        readonly CloudFixture cloud;

        public AppTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes, so each call yields an address no earlier
        /// run has signed up. The domain can be changed, as the Developer test does with
        /// vendor.example.
        /// </summary>
        static string NewEmail(string domain = "example.org") => Guid.NewGuid().ToString("N") + "@" + domain;

        /// <summary>A registered user on the cloud, signed in on this phone (first run done).</summary>
        static MelderioUser SignedIn(string email = null)
        {
            // Blocks on .Result for the cloud sign-up. It then writes the new UID and token into
            // Settings, so a phone started afterwards loads this user, and sets FirstRunDone so
            // the first-run pages are skipped.
            var user = MelderioCloud.SignupUser("Ann Lee", email ?? NewEmail(), "secret").Result;
            Settings.UserID = user.UID;
            Settings.AuthToken = user.AuthToken;
            Settings.FirstRunDone = true;
            return user;
        }

        /// <summary>The phone started, once the app's user is loaded.</summary>
        static PhoneHost Started(Action<string> print = null)
        {
            // The two leading arguments are passed as null. Printed lines are dropped unless the
            // caller passes its own sink, as StalledProbeRaisesANoisyAlert does with a queue.
            var phone = PhoneHost.Start(null, null, print ?? (line => { }));
            // Waits up to 10 s until the app's loaded user has the UID now in Settings, so later
            // commands don't run against a half-started app. Assert.True fails the test on a
            // timeout.
            Assert.True(SpinWait.SpinUntil(() => phone.App.User != null && phone.App.User.UID == Settings.UserID, 10000));
            // Show returns the current screen text, as Open uses it; here the text is thrown away.
            phone.Show();
            return phone;
        }

        /// <summary>Opens the page on top of the app's navigation, as the page before it would; returns the screen.</summary>
        static string Open(PhoneHost phone, Xamarin.Forms.Page page)
        {
            // The push goes through phone.Main.Invoke, the same way SetAppUser is called in
            // SigningInMovesTheDeviceTokenToTheNewUser, instead of running directly on the test's
            // thread.
            phone.Main.Invoke(() => phone.App.Navigation.PushAsync(page));
            return phone.Show();
        }

        /// <summary>The number of the first element of a kind ("slider") printed after the label.</summary>
        static string After(string screen, string label, string kind)
        {
            var lines = screen.Split('\n');
            // Finds the label's line, then the first later line holding ". kind:", and returns the
            // text before its first dot. Example: for lines "3. label: Description" and "4.
            // editor: ", After(screen, "Description", "editor") gives "4". If the label is absent,
            // FindIndex gives -1 and Skip(-1) skips nothing, so the search starts at the top. If
            // no such element follows, First throws.
            return lines.Skip(Array.FindIndex(lines, l => l.EndsWith("label: " + label))).First(l => l.Contains($". {kind}:")).Split('.')[0].Trim();
        }

        /// <summary>An active session of the user's device, titled, with a reading of the probe and its air sensor.</summary>
        static async Task<MelderioSession> Cooking(MelderioUser user, string title)
        {
            // The first 12 characters of the UID, upper-cased, give each user a serial of its own;
            // a UID shorter than 12 would make Substring throw.
            var serial = user.UID.Substring(0, 12).ToUpper();
            await MelderioCloud.LinkDevice(serial, user.UID);
            var session = await MelderioCloud.NewSession(serial);
            session.Title = title;
            await MelderioCloud.EditSession(session);
            // The keys are sensor ids: 0 is the probe and 1 its air sensor. Both readings share
            // timestamp 1000 and are in °C, which is why
            // WatcherShowsAnOngoingNotificationPerActiveSession expects "70.0°" and "110.0°" under
            // metric units.
            await MelderioCloud.AddValues(serial, new Dictionary<int, MelderioValue[]> {
                [0] = new[] { new MelderioValue { Timestamp = 1000, ValueC = 70 } },
                [1] = new[] { new MelderioValue { Timestamp = 1000, ValueC = 110 } },
            });
            return session;
        }

        // Start

        [Fact]
        public void StartReplacesTheCachedUserWithTheCloudsCopy()
        {
            var user = SignedIn();
            // MonkeyCache needs Barrel.ApplicationId set before its barrel is used, so this is set
            // before SaveUser caches the user.
            Barrel.ApplicationId = "melderio";
            // The cloud copy is renamed Ann Smith while the cached copy keeps Ann Lee. Seeing Ann
            // Smith in the menu therefore shows the start replaced the cache with the cloud's
            // version.
            MelderioCloud.EditUser(new MelderioUser { UID = user.UID, AuthToken = user.AuthToken, Email = user.Email, Name = "Ann Smith" }).Wait();
            MelderioCache.SaveUser(user);
            // Uses the inherited Start rather than Started, and waits on the menu text itself.
            using (var phone = Start()) {
                phone.Show();
                phone.Do("tap menu");
                Assert.Contains("label: Ann Smith", WaitFor(phone, "label: Ann Smith"));
            }
        }

        [Fact]
        public void StartDownloadsTheFirmwareImages()
        {
            using (var phone = Start()) {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Polls up to 10 s for wifi.fw in the Personal folder. main.fw is then read as
                // ASCII and must begin with its header line.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "wifi.fw")), 10000));
                Assert.StartsWith("MELDERIO-FW main 1.1\n", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "main.fw"))));
            }
        }

        // First run and email sign-in

        [Fact]
        public void FirstRunGoesToSetUpOrSignInThenHome()
        {
            var email = NewEmail();
            MelderioCloud.SignupUser("Ann Lee", email, "secret").Wait();
            using (var phone = Start()) {
                // No SignedIn here: the account exists only on the cloud, and the test expects the
                // phone to open on the first-run StartPage.
                WaitFor(phone, "== StartPage");
                phone.Do("tap SET UP MELDERIO");
                Assert.Contains("== TurnOnMelderioPage", phone.Do("tap NEXT"));
                Assert.Contains("== WifiSettingsPage", phone.Do("tap NEXT"));
                // Two backs undo the two NEXT taps; the third must land on StartPage again.
                phone.Do("back");
                phone.Do("back");
                Assert.Contains("== StartPage", phone.Do("back"));
                phone.Do("tap SIGN IN");
                phone.Do("tap Sign in with email");
                phone.Do("type Email " + email);
                // Typing the password alone completes the sign-in; no button is tapped before
                // StartCookingPage appears.
                Assert.Contains("== StartCookingPage", phone.Do("type Password secret"));
                Assert.Contains("== HomePage", phone.Do("tap Next"));
            }
        }

        [Fact]
        public async Task EmailSignUpRegistersTheAnonymousUser()
        {
            var email = NewEmail();
            string uid;
            using (var phone = Started()) {
                // Keeps the UID of the user the app loaded before sign-up. The assert below checks
                // that the cloud account for the new email carries this same UID, not a fresh one.
                uid = phone.App.User.UID;
                phone.Do("tap SIGN IN");
                phone.Do("tap Sign in with email");
                phone.Do("tap CREATE AN ACCOUNT");
                phone.Do("type Name Ann Lee");
                phone.Do("type Email " + email);
                phone.Do("type Password secret");
                Assert.Contains("== StartCookingPage", phone.Do("type Verify secret"));
            }
            var user = await MelderioCloud.GetUserByEmail(email);
            Assert.Equal((uid, "Ann Lee"), (user.UID, user.Name));
        }

        [Fact]
        public void EmailSignInRefusesAWrongPassword()
        {
            var email = NewEmail();
            MelderioCloud.SignupUser("Ann Lee", email, "secret").Wait();
            using (var phone = Started()) {
                phone.Do("tap SIGN IN");
                phone.Do("tap Sign in with email");
                phone.Do("type Email " + email);
                var screen = phone.Do("type Password wrong");
                Assert.Contains("== EmailSignInPage", screen);
                Assert.Contains("label: Wrong email or password", screen);
                // Typing into the email field again must clear the error label.
                Assert.DoesNotContain("label: Wrong email or password", phone.Do("type Email " + email));
            }
        }

        [Fact]
        public void SignUpRefusesMismatchedPasswordsAndATakenEmail()
        {
            var email = NewEmail();
            MelderioCloud.SignupUser("Ann Lee", email, "secret").Wait();
            using (var phone = Started()) {
                Open(phone, new SignUpPage());
                phone.Do("type Name Bob");
                phone.Do("type Email " + email);
                phone.Do("type Password secret");
                // An entry is printed as "entry: <label> = <value>"; on a mismatch the error text
                // appears in that label position.
                Assert.Contains("entry: Passwords do not match = ", phone.Do("type Verify other"));
                // Addresses an element by its printed number rather than by its label text.
                phone.Do("type 5 secret");
                var screen = phone.Do("type Verify secret");
                Assert.Contains("== SignUpPage", screen);
                Assert.Contains("entry: Email already in use = ", screen);
            }
        }

        [Fact]
        public void ForgotPasswordAsksForAnEmailThenConfirms()
        {
            var email = NewEmail();
            MelderioCloud.SignupUser("Ann Lee", email, "secret").Wait();
            using (var phone = Started()) {
                Open(phone, new ForgotPasswordPage());
                // Tapping with the email field empty gives the Invalid email error. The
                // confirmation is expected as soon as the address is typed into element 1, with no
                // second tap.
                Assert.Contains("entry: Invalid email = ", phone.Do("tap Reset password"));
                Assert.Contains("label: Check your email for instructions", phone.Do("type 1 " + email));
            }
        }

        // Settings

        [Fact]
        public async Task SettingsAreSavedWithTheUserAndShownAgain()
        {
            var user = SignedIn();
            using (var phone = Started()) {
                phone.Do("tap menu");
                phone.Do("tap Settings");
                // The tap opens the choice of units; the bare word on the next line answers it.
                phone.Do("tap Imperial");
                phone.Do("Metric");
                phone.Do("tap Share my sessions");
                // Each slider is found by the label above it. Minutes set here are saved as
                // milliseconds: 5 × 60000 = 300000 for the interval and 10 × 60000 = 600000 for
                // the padding.
                var screen = phone.Do($"set {After(phone.Show(), "Repeat alerts every (minutes)", "slider")} 5");
                phone.Do($"set {After(screen, "Wait before first alert (minutes)", "slider")} 10");
                // Polls the cloud until the last change, the padding, has arrived, so the final
                // comparison does not read a partly saved user.
                Assert.True(SpinWait.SpinUntil(() => MelderioCloud.GetUser(user.UID, false).Result.NotifyPadding == 600000, 10000));
                Assert.Contains("label: Ann Lee", phone.Do("tap menu"));
                Assert.Contains("label: Metric", phone.Do("tap Settings"));
            }
            var saved = await MelderioCloud.GetUser(user.UID, false);
            // PublicByDefault is true because Share my sessions was tapped once.
            Assert.Equal(("metric", true, 300000L, 600000L), (saved.Units, saved.PublicByDefault, saved.NotifyInterval, saved.NotifyPadding));
        }

        [Fact]
        public void UnitsArePickedWhileNoUserIsLoaded()
        {
            // With the cloud unreachable no user can be loaded, so this checks that the units
            // choice still works and shows the picked value.
            Offline(() => {
                using (var phone = Start()) {
                    Open(phone, new SettingsPage());
                    phone.Do("tap Imperial");
                    Assert.Contains("label: Metric", phone.Do("Metric"));
                }
            });
        }

        // Help and diagnostics

        [Fact]
        public void HelpSendsADiagnosticReport()
        {
            var user = SignedIn();
            using (var phone = Started()) {
                phone.Do("tap menu");
                phone.Do("tap Settings");
                phone.Do("tap Help");
                phone.Do("tap Submit diagnostic");
                // The bare number answers the ticket prompt opened by the previous tap. The
                // description editor is then addressed by the number After finds for it.
                var screen = phone.Do("12345");
                phone.Do($"type {After(screen, "Description", "editor")} The probe reads 0");
                Assert.Contains("label: Thank you! Your diagnostic report was sent.", phone.Do("tap Submit diagnostic"));
            }
            // Reports holds the JSON bodies the server received; the last one for this user is
            // checked. If bleDevices is missing, ?.Type gives null and the assert fails, the same
            // as when it is present but not an array.
            var report = cloud.Server.Reports.Last(r => (string)r["uid"] == user.UID);
            Assert.Equal(("12345", "The probe reads 0"), ((string)report["ticket"], (string)report["description"]));
            Assert.Equal(JTokenType.Array, report["bleDevices"]?.Type);
        }

        [Fact]
        public void DiagnosticReportIsSentDuringACookWithAnEmptyProbeSlot()
        {
            var user = SignedIn();
            var session = Cooking(user, "Ann brisket").Result;
            // Adds a slot with id 2 and no readings to the session. The phone is awaited until its
            // copy of the session includes that slot, so the report is built from it.
            MelderioCloud.EditSensor(session.SessionID, new MelderioSensor { ID = 2 }).Wait();
            using (var phone = Started()) {
                Assert.True(SpinWait.SpinUntil(() => phone.App.ActiveSessions.Values.Any(s => s.Sensors.Any(x => x.ID == 2)), 10000));
                // The DiagnosticPage is opened directly with a ticket, so no ticket prompt
                // appears.
                Open(phone, new DiagnosticPage("4711"));
                phone.Do($"type {After(phone.Show(), "Description", "editor")} No readings");
                phone.Do("tap Submit diagnostic");
            }
            // LastOrDefault and report?[...] make a missing report fail at the ticket assert
            // instead of throwing; the next line then expects two entries in activeProbes.
            var report = cloud.Server.Reports.LastOrDefault(r => (string)r["uid"] == user.UID);
            Assert.Equal("4711", (string)report?["ticket"]);
            Assert.Equal(2, report["activeProbes"].Count());
        }

        [Fact]
        public void DiagnosticReportThatFailsToSendCanBeSentAgain()
        {
            var user = SignedIn();
            using (var phone = Started()) {
                Open(phone, new DiagnosticPage("4712"));
                phone.Do($"type {After(phone.Show(), "Description", "editor")} No readings");
                // Only the submit runs offline, and the alert is awaited inside the block. OK and
                // the second submit then run with the cloud reachable, and the page must still
                // hold ticket 4712.
                Offline(() => {
                    phone.Do("tap Submit diagnostic");
                    Assert.Contains("[alert] Error: Could not reach the server", WaitFor(phone, "[alert]"));
                });
                phone.Do("OK");
                phone.Do("tap Submit diagnostic");
                Assert.Contains("label: Thank you! Your diagnostic report was sent.", WaitFor(phone, "Thank you"));
            }
            Assert.Equal("4712", (string)cloud.Server.Reports.Last(r => (string)r["uid"] == user.UID)["ticket"]);
        }

        [Fact]
        public void HelpRefusesATicketNumberTooShortAndACancelledPromptShowsNoError()
        {
            SignedIn();
            using (var phone = Started()) {
                Open(phone, new HelpPage());
                phone.Do("tap Submit diagnostic");
                // Cancelling the ticket prompt must leave the user on HelpPage with no alert.
                var screen = phone.Do("Cancel");
                Assert.Contains("== HomePage > HelpPage", screen);
                Assert.DoesNotContain("[alert]", screen);
                phone.Do("tap Submit diagnostic");
                // A two-digit ticket is refused with an alert, and the page stays open.
                screen = phone.Do("12");
                Assert.Contains("== HomePage > HelpPage", screen);
                Assert.Contains("[alert] Error: That ticket number is not valid.", screen);
            }
        }

        [Fact]
        public void DeveloperPageListsTheLogAndRefreshesOnPull()
        {
            // Signs in with a vendor.example address; this test expects a Developer button on
            // DiagnosticPage for that user.
            SignedIn(NewEmail("vendor.example"));
            using (var phone = Started()) {
                Open(phone, new DiagnosticPage("12345"));
                Assert.Contains("== HomePage > DeveloperPage", phone.Do("tap Developer"));
                // The line is logged after the page opened, so it can appear only if the pull
                // re-reads the log. The second assert checks the refresh indicator has cleared.
                Log.WriteLine("after the page opened");
                var screen = phone.Do("pull 1");
                Assert.Contains("after the page opened", screen);
                Assert.DoesNotContain("(refreshing)", screen);
            }
        }

        // Home and menu

        [Fact]
        public void MenuOpensEachPageAndTheHeaderTheProfile()
        {
            SignedIn();
            using (var phone = Started()) {
                // Each pair is a menu item and the page it must open. WaitFor is used because the
                // page can appear after the tap returns.
                foreach (var (item, page) in new[] { ("The feed", "FeedsTabbedPage"), ("Profile", "ProfilePage"), ("Settings", "SettingsPage"), ("Set up new Melderio", "WifiSettingsPage"), ("Now cooking", "MeatPickerPage") }) {
                    phone.Do("tap menu");
                    phone.Do("tap " + item);
                    Assert.Contains("== HomePage > " + page, WaitFor(phone, page));
                }
                phone.Do("tap menu");
                // Element 1 on the open menu is expected to be the header, which opens the
                // profile.
                Assert.Contains("== HomePage > ProfilePage", phone.Do("tap 1"));
            }
        }

        [Fact]
        public void MenuSendsAnUnregisteredUserToSignIn()
        {
            // Only the first-run flag is set; no user id or token is written in this test, and The
            // feed must send the user to sign in.
            Settings.FirstRunDone = true;
            using (var phone = Started()) {
                phone.Do("tap menu");
                Assert.Contains("== HomePage > SignInWelcomePage", phone.Do("tap The feed"));
            }
        }

        // Background watch and push registration

        [Fact]
        public async Task WatcherShowsAnOngoingNotificationPerActiveSession()
        {
            // Metric units make the notification show the stored °C values unchanged: 70.0 for the
            // probe and 110.0 for air.
            Settings.Units = Settings.UnitsValue.Metric;
            await Cooking(SignedIn(), "Sunday brisket");
            var lines = new ConcurrentQueue<string>();
            // The phone's printed lines go into a ConcurrentQueue, so the test can poll Contains
            // while the phone keeps appending to it.
            using (var phone = PhoneHost.Start(null, null, lines.Enqueue)) {
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("[notification] Sunday brisket: Red Probe: 70.0° Air: 110.0°"), 10000));
            }
        }

        [Fact]
        public async Task StalledProbeRaisesANoisyAlert()
        {
            var session = await Cooking(SignedIn(), "Ribs");
            var lines = new ConcurrentQueue<string>();
            using (var phone = Started(lines.Enqueue)) {
                Assert.True(SpinWait.SpinUntil(() => phone.App.ActiveSessions.ContainsKey(session.SessionID), 10000));
                var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Seven readings 5 minutes apart, ending now, all at 80 °C. For i = 0 the
                // timestamp is now − 6 × 5 × 60000 = now − 1,800,000 ms, so the series is a flat
                // line over 30 minutes.
                var data = Enumerable.Range(0, 7).Select(i => new MelderioValue { Timestamp = now - (6 - i) * 5 * 60000, ValueC = 80 }).ToArray();
                // The flat series is handed straight to the app with StallAlert on. The noisy
                // alert must report 176°F, which is 80 × 9/5 + 32.
                phone.App.UpdateSessionValues(session.SessionID, new[] { new MelderioSensor { ID = 0, StallAlert = true, Data = data, Last = data.Last() } });
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("[notification, noisy] Cooking has stalled!: The temperature is stalled at 176°F"), 10000));
            }
        }

        [Fact]
        public void PushTokenOfThisInstallIsSubscribedForTheUserAndKept()
        {
            var user = SignedIn();
            using (var phone = Started()) {
                // The first start must subscribe exactly one token for the user.
                Assert.True(SpinWait.SpinUntil(() => cloud.Server.PushTokens(user.UID).Length == 1, 10000));
            }
            using (var phone = Started()) {
                Assert.True(SpinWait.SpinUntil(() => phone.App.DeviceToken != null, 10000));
                // A second start of the same install must leave that single token, equal to the
                // app's DeviceToken, with no duplicate added.
                Assert.Equal(new[] { phone.App.DeviceToken }, cloud.Server.PushTokens(user.UID));
            }
        }

        [Fact]
        public void SigningInMovesTheDeviceTokenToTheNewUser()
        {
            using (var phone = Started()) {
                // No SignedIn, so this is the user the app loaded by itself; its token must be
                // registered before the switch.
                var anonymous = phone.App.User.UID;
                Assert.True(SpinWait.SpinUntil(() => cloud.Server.PushTokens(anonymous).Length == 1, 10000));
                var user = MelderioCloud.SignupUser("Ann Lee", NewEmail(), "secret").Result;
                // The switch runs through phone.Main.Invoke. Afterwards the token must be counted
                // under the new user and gone from the old one.
                phone.Main.Invoke(() => MelderioUser.SetAppUser(user));
                Assert.True(SpinWait.SpinUntil(() => cloud.Server.PushTokens(user.UID).Length == 1 && cloud.Server.PushTokens(anonymous).Length == 0, 10000));
            }
        }
    }
}
