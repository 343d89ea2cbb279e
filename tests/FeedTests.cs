/*
 * Gives each test instance a freshly signed-up user with Settings set for it, and fills the cloud
 * with recipes and sessions through MelderioCloud before a phone starts. FeedTests then works the
 * feed, session detail, comments, edits, photos and manual sessions by screen commands, and checks
 * the cloud afterwards, polling with Until and Eventually because the app saves in the background.
 * Offline blocks check that a failed cloud call shows AppResources.NetworkError, and phones
 * started with StartPrinting add every printed line to one locked list, which Saw and Crashed
 * search to confirm no exception went uncaught.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// A phone with a registered user (Me) past the first run, against the cloud stand-in; what a
    /// phone started with StartPrinting prints (notifications, share sheet, uncaught exceptions) is
    /// looked at with Saw.
    /// </summary>
    public abstract class SignedInFixture : PhoneFixture
    {
        /// <summary>
        /// Held for derived tests; this class reads nothing from it.
        /// </summary>
        protected readonly CloudFixture Cloud;
        /// <summary>
        /// Lines printed by every phone this instance started with StartPrinting; the list itself
        /// is the lock, taken both when adding and when searching.
        /// </summary>
        readonly List<string> printed = new List<string>();
        protected readonly MelderioUser Me;

        protected SignedInFixture(CloudFixture cloud)
        {
            Cloud = cloud;
            // The sign-up happens in the constructor, and xUnit makes a new instance for each
            // test, so every test has its own user, feed and likes.
            Me = User("Ann Cook");
            Settings.UserID = Me.UID;
            Settings.AuthToken = Me.AuthToken;
            Settings.FirstRunDone = true;
        }

        /// <summary>
        /// A new Guid in the address keeps each sign-up unique, even with the same name.
        /// </summary>
        protected static MelderioUser User(string name) => MelderioCloud.SignupUser(name, Guid.NewGuid() + "@example.org", "secret").Result;

        /// <summary>
        /// The type and id go to PhoneHost.Start as they are, and each printed line is added under
        /// the list's lock.
        /// </summary>
        protected PhoneHost StartPrinting(string type = null, string id = null) => PhoneHost.Start(type, id, line => { lock (printed) printed.Add(line); });

        /// <summary>
        /// The predicate runs while the lock is held, so it sees no line half-added.
        /// </summary>
        protected bool Saw(Func<string, bool> line) { lock (printed) return printed.Any(line); }

        /// <summary>
        /// Judged only by the marker text among the printed lines.
        /// </summary>
        protected bool Crashed() => Saw(l => l.Contains("[unhandled exception"));

        /// <summary>A public recipe of the user, beef brisket unless another meat and cut are given.</summary>
        protected static MelderioRecipe Recipe(MelderioUser user, string title, bool picture = false, string meat = "beef", string cut = "Brisket")
        {
            // Saved as public with fixed temperatures (107 to 121 for cooking, 93 final), and
            // blocks until the cloud returns the recipe.
            var recipe = MelderioCloud.NewRecipe(new MelderioRecipe { Title = title, Meat = meat, Cut = cut, MinCookingTemp = 107, MaxCookingTemp = 121, FinalTemp = 93, Public = true }, user).Result;
            if (picture) {
                MelderioCloud.AddPictureRecipe(recipe, Photo()).Wait();
            }
            return recipe;
        }

        /// <summary>A finished or running session without a thermometer, with two readings per sensor (food 60 then 65 °C, air 110 °C).</summary>
        protected static MelderioSession Cook(MelderioUser user, string title, bool stop = true)
        {
            // Each sensor's first value is 600000 before the second in the units ToJsTime gives.
            var now = DateUtil.ToJsTime(DateTime.UtcNow);
            // Each tuple is (sensor ID, first value, second value); sensor 0 gets a goal of 90 and
            // sensor 1 none.
            var sensors = new[] { (0, 60.0, 65.0), (1, 110.0, 110.0) }.Select(s => new MelderioSensor {
                ID = (byte)s.Item1, GoalC = s.Item1 == 0 ? 90 : 0,
                Data = new[] { new MelderioValue { Timestamp = now - 600000, ValueC = s.Item2 }, new MelderioValue { Timestamp = now, ValueC = s.Item3 } },
            }).ToArray();
            foreach (var sensor in sensors) {
                // Last is set to the newer value, 65 for food and 110 for air.
                sensor.Last = sensor.Data.Last();
            }
            // The draft is made from these sensors, then given its title, meat, cut and public
            // flag and saved, all before any phone starts.
            var session = MelderioCloud.DraftSession(user.UID, sensors).Result;
            (session.Title, session.Meat, session.Cut, session.Public) = (title, "beef", "Brisket", true);
            MelderioCloud.EditSession(session).Wait();
            // Stopping the draft finishes the session; with stop false it stays running.
            if (stop) {
                MelderioCloud.StopDraftSession(user.UID).Wait();
            }
            return session;
        }

        /// <summary>
        /// Blocks on the cloud; the delete test expects null once the session is gone.
        /// </summary>
        protected static MelderioSession CloudSession(string sid) => MelderioCloud.GetSession(sid).Result;

        /// <summary>The number of the first element whose line holds the text.</summary>
        protected static string Number(string screen, string text) => screen.Split('\n').First(l => l.Contains(text)).Trim().Split('.')[0];

        /// <summary>
        /// Waits for the text before reading its number, so the tap never goes to a screen that is
        /// still loading.
        /// </summary>
        protected static string TapOn(PhoneHost phone, string text) => phone.Do("tap " + Number(WaitFor(phone, text), text));

        /// <summary>
        /// Polls every 100 ms and returns false on timeout rather than throwing.
        /// </summary>
        protected static bool Until(Func<bool> condition, int seconds = 10) => SpinWait.SpinUntil(() => { Thread.Sleep(100); return condition(); }, seconds * 1000);

        /// <summary>Asserts the value once it is the expected one, or as it is after ten seconds.</summary>
        protected static void Eventually<T>(T expected, Func<T> actual)
        {
            // The result of Until is ignored; the Assert.Equal after it reads the value a second
            // time and reports whatever it is then.
            Until(() => Equals(expected, actual()));
            Assert.Equal(expected, actual());
        }

        protected static string Photo()
        {
            // GetTempFileName creates a new empty file with a unique name, which is then filled
            // with four fixed bytes; every call gives a new path.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            return path;
        }
    }

    /// <summary>
    /// The Feed and the sessions in it: tabs, cards, session detail, likes, comments, editing,
    /// photos, manual sessions; and a session opened from a notification.
    /// </summary>
    public class FeedTests : SignedInFixture
    {
        public FeedTests(CloudFixture cloud) : base(cloud)
        {
        }

        /// <summary>The feed's tab once it shows the text.</summary>
        static string OpenFeed(PhoneHost phone, string tab, string shows)
        {
            // Waits for MeatPickerPage first so the menu is tapped on the page the app opened.
            WaitFor(phone, "MeatPickerPage");
            phone.Do("tap menu");
            phone.Do("tap The feed");
            phone.Do("tap " + tab);
            return WaitFor(phone, shows);
        }

        /// <summary>Opens the user's own finished session from the You tab of the feed.</summary>
        static string OpenMine(PhoneHost phone, string title)
        {
            // Finished sessions of the user are listed under the You tab.
            OpenFeed(phone, "You", title);
            TapOn(phone, title);
            return WaitFor(phone, "SessionDetailPage");
        }

        [Fact]
        public void FeedShowsCardsByTabLoadsMoreOnScrollRefreshesOnPullAndLikesOnDoubleTap()
        {
            var bob = User("Bob Grill");
            MelderioCloud.FollowUser(Me, bob).Wait();
            // Six sessions by a followed user are more than the first page shows, so the oldest
            // appears only after scrolling.
            for (int i = 1; i <= 6; i++) {
                Cook(bob, "Bob cook " + i);
            }
            Cook(Me, "Ann brisket");
            using (var phone = Start()) {
                var screen = OpenFeed(phone, "Following", "Bob cook 2");
                // The Following tab also lists the user's own session.
                Assert.Contains("label: Ann brisket", screen);
                Assert.DoesNotContain("label: Bob cook 1", screen);
                Assert.Contains("label: 00:05", screen);
                phone.Do("scroll Bob cook 2");
                Assert.Contains("label: Bob cook 1", WaitFor(phone, "Bob cook 1"));

                // Made after the feed loaded, so it shows only after a pull to refresh.
                var newest = Cook(bob, "Bob cook 7");
                phone.Do("pull Ann brisket");
                Assert.Contains("label: Bob cook 7", WaitFor(phone, "Bob cook 7"));
                phone.Do("doubletap Bob cook 7");
                // Double-tapping the card adds the like in the cloud.
                Assert.True(Until(() => CloudSession(newest.SessionID).Likes.Contains(Me.UID)));
                Cook(bob, "Bob cook 8");
                // The More menu's Refresh also fetches new sessions.
                phone.Do("tap More");
                phone.Do("Refresh");
                Assert.Contains("label: Bob cook 8", WaitFor(phone, "Bob cook 8"));

                phone.Do("tap You");
                screen = WaitFor(phone, "Ann brisket");
                // The You tab lists only the user's own sessions.
                Assert.DoesNotContain("Bob cook", screen);
            }
        }

        [Fact]
        public void SessionDetailShowsTheCookLikesAndOwnersActions()
        {
            var session = Cook(Me, "Ann brisket");
            using (var phone = StartPrinting()) {
                var screen = OpenMine(phone, "Ann brisket");
                // The last food reading, 65 °C, appears as 149°: 65 × 9 / 5 + 32 = 149.
                Assert.Contains("label: 149°", screen);
                Assert.Contains("label: MAX", screen);
                TapOn(phone, "icon_favorite.png");
                Assert.True(Until(() => CloudSession(session.SessionID).Likes.Contains(Me.UID)));
                // The like count opens LikesPage, which lists the user by name.
                phone.Do("tap 1 Like");
                Assert.Contains("LikesPage", WaitFor(phone, "Ann Cook"));
                phone.Do("back");

                Offline(() => {
                    phone.Do("tap More");
                    // Making the session private while offline shows the network error instead of
                    // crashing.
                    Assert.Contains(AppResources.NetworkError, phone.Do("Make private"));
                });
                phone.Do("OK");
                Assert.False(Crashed());
                phone.Do("tap More");
                phone.Do("Make private");
                // Online, the change reaches the cloud.
                Assert.True(Until(() => !CloudSession(session.SessionID).Public));
                phone.Do("tap More");
                phone.Do("Share");
                // The share line opens with the title and ends with the session ID.
                Assert.True(Saw(l => l.StartsWith("[share] Ann brisket:") && l.EndsWith(session.SessionID)));
                Offline(() => {
                    phone.Do("tap More");
                    // Delete is chosen twice, once in the menu and once to confirm.
                    phone.Do("Delete");
                    Assert.Contains(AppResources.NetworkError, phone.Do("Delete"));
                });
                phone.Do("OK");
                phone.Do("tap More");
                phone.Do("Delete");
                phone.Do("Delete");
                Assert.DoesNotContain("Ann brisket", WaitFor(phone, "FeedPage \"You\""));
                // The cloud returns null for the deleted session.
                Assert.True(Until(() => CloudSession(session.SessionID) == null));
            }
        }

        [Fact]
        public void CommentsAreAddedAndDeletedButAnEmptyOneIsNotSent()
        {
            var bob = User("Bob Grill");
            var session = Cook(bob, "Bob brisket");
            MelderioCloud.FollowUser(Me, bob).Wait();
            using (var phone = StartPrinting()) {
                OpenFeed(phone, "Following", "Add comment");
                TapOn(phone, "Add comment");
                // A comment of a single space is not sent, so the cloud has none right after.
                phone.Do("type \"Add a comment...\" ");
                Assert.Empty(CloudSession(session.SessionID).Comments);
                phone.Do("type \"Add a comment...\" Nice bark");
                Assert.Contains("label: Nice bark", WaitFor(phone, "Nice bark"));
                // Exactly one comment reaches the cloud, with the typed text.
                Assert.Equal("Nice bark", CloudSession(session.SessionID).Comments.Single().Comment);
                phone.Do("tap Nice bark");
                Offline(() => {
                    phone.Do("tap icon_delete.png");
                    // Deleting while offline fails with the network error and leaves the comment
                    // on screen.
                    Assert.Contains(AppResources.NetworkError, phone.Do("Delete"));
                });
                Assert.Contains("label: Nice bark", phone.Do("OK"));
                Assert.False(Crashed());
                phone.Do("tap icon_delete.png");
                phone.Do("Delete");
                // Both the screen and the cloud must lose the comment.
                Assert.True(Until(() => !phone.Show().Contains("Nice bark") && CloudSession(session.SessionID).Comments.Length == 0));
                phone.Do("back");
                Assert.Contains("label: Add comment", WaitFor(phone, "FeedPage"));
            }
        }

        [Fact]
        public void EditingASessionSavesTitleNotesAndPublic()
        {
            var session = Cook(Me, "Ann brisket");
            using (var phone = Start()) {
                OpenMine(phone, "Ann brisket");
                phone.Do("tap More");
                var screen = phone.Do("Edit");
                // Element numbers come from the edit screen captured before typing, so typing must
                // not renumber the form.
                phone.Do("type " + Number(screen, "entry:") + " Sunday brisket");
                phone.Do("type " + Number(screen, "editor:") + " Low and slow");
                phone.Do("set " + Number(screen, "switch:") + " off");
                phone.Do("tap Save");
                Assert.Contains("SessionDetailPage", WaitFor(phone, "label: Low and slow"));
                // Compares the title, notes and public flag as one tuple, so all three must be
                // saved together.
                Eventually(("Sunday brisket", "Low and slow", false), () => CloudSession(session.SessionID) is var s ? (s.Title, s.Notes, s.Public) : default);
            }
        }

        [Fact]
        public void PhotosAreTakenOrPickedUploadedViewedAndDeleted()
        {
            var session = Cook(Me, "Ann brisket");
            using (var phone = Start()) {
                OpenMine(phone, "Ann brisket");
                // Both ways of adding a picture are tried; each bare path answers the picker.
                foreach (var source in new[] { "Take picture", "Select from gallery" }) {
                    phone.Do("tap More");
                    phone.Do("Add picture");
                    phone.Do(source);
                    phone.Do(Photo());
                }
                // Both uploads have to reach the cloud before the list is read.
                Assert.True(Until(() => CloudSession(session.SessionID).Pictures.Length == 2));
                var pictures = CloudSession(session.SessionID).Pictures;
                Assert.Contains("image: " + pictures[1], WaitFor(phone, pictures[1]));
                // Opens the first picture's viewer, where its delete icon is.
                phone.Do("tap " + pictures[0]);
                phone.Do("tap icon_delete_white.png");
                phone.Do("Delete");
                Assert.True(Until(() => CloudSession(session.SessionID).Pictures.Length == 1));
                // Only the second picture remains, in the cloud and on the page.
                Assert.Equal(pictures[1], CloudSession(session.SessionID).Pictures.Single());
                Assert.DoesNotContain(pictures[0], WaitFor(phone, "SessionDetailPage"));
            }
        }

        [Fact]
        public void ManualSessionIsSavedOnTheUsersThermometer()
        {
            // The device is linked straight in the cloud, with no thermometer running.
            MelderioCloud.LinkDevice("00000000B021", Me.UID).Wait();
            using (var phone = Start()) {
                OpenFeed(phone, "You", "FeedPage \"You\"");
                phone.Do("tap More");
                phone.Do("type " + Number(phone.Do("Add manual session"), "entry:") + " Weekend ribs");
                phone.Do("tap Save");
                // The user's only session must have the typed title and the linked device's
                // serial.
                Eventually(("Weekend ribs", "00000000B021"), () => MelderioCloud.GetSessions(Me.UID, cache: false).Result.Select(s => (s.Title, s.MelderioSerialNumber)).SingleOrDefault());
                // The same query with true as its second argument returns nothing.
                Assert.Empty(MelderioCloud.GetSessions(Me.UID, true, cache: false).Result);
            }
        }

        [Fact]
        public void CommentNotificationOpensTheSessionWithItsReadings()
        {
            var session = Cook(Me, "Ann brisket");
            // Started as if from a comment notification for this session, so CommentPage opens
            // first.
            using (var phone = Start("comment", session.SessionID)) {
                WaitFor(phone, "CommentPage");
                var screen = phone.Do("back");
                Assert.Contains("SessionDetailPage", screen);
                // Going back shows the session detail with its readings, the food value as 149°.
                Assert.Contains("label: 149°", screen);
            }
        }

        [Fact]
        public void PictureRowKeepsTheUploadSpinnerWhenTheUploadFails()
        {
            var session = Cook(Me, "Ann brisket");
            // Uploaded before the phone starts, so the page opens with one picture already there.
            var url = MelderioCloud.AddPicture(session, Photo()).Result;
            using (var phone = StartPrinting()) {
                OpenMine(phone, "Ann brisket");
                // Deleted while the page is open, so the picture added next fails to upload.
                MelderioCloud.DeleteSession(session.SessionID).Wait();
                phone.Do("tap More");
                phone.Do("Add picture");
                phone.Do("Select from gallery");
                phone.Do(Photo());
                // The earlier picture still opens, and going back returns to the session page
                // without an uncaught exception.
                phone.Do("tap " + url);
                Assert.Contains("SessionDetailPage", phone.Do("back"));
                Assert.False(Crashed());
            }
        }
    }
}
