/*
 * Checks what the app shows at launch. A fresh install gets a new cloud user and the start page, a
 * finished first run goes to the home page, and a launch from a like notification opens the liked
 * session.
 */
using System.Threading;
using Xunit;

namespace Melderio.Tests
{
    public class StartTests : PhoneFixture
    {
        [Fact]
        public void FreshStartGetsNewUserFromCloudAndShowsStartPage()
        {
            using (var phone = Start()) {
                Assert.Contains("== StartPage", phone.Show());
                // The user appears in the background, so the test waits up to 10 seconds for
                // UserID before asking the cloud for it.
                Assert.True(SpinWait.SpinUntil(() => Settings.UserID != null, 10000));
                Assert.Equal(Settings.UserID, MelderioCloud.GetUser(Settings.UserID, false).Result.UID);
            }
        }

        [Fact]
        public void AfterFirstRunShowsHomePage()
        {
            Settings.FirstRunDone = true;
            using (var phone = Start()) {
                Assert.Contains("== HomePage", phone.Show());
            }
        }

        [Fact]
        public void StartedFromLikeNotificationOpensThatSession()
        {
            var user = MelderioCloud.NewUser().Result;
            Settings.UserID = user.UID;
            Settings.AuthToken = user.AuthToken;
            Settings.FirstRunDone = true;
            // A draft session is created and given a title in the cloud, so the launched app has a
            // known session to open.
            var session = MelderioCloud.DraftSession(user.UID, null).Result;
            session.Title = "Sunday brisket";
            MelderioCloud.EditSession(session).Wait();

            // Launched with the like arguments, the app must stack SessionDetailPage on HomePage
            // and show the edited title.
            using (var phone = Start("like", session.SessionID)) {
                var screen = WaitFor(phone, "SessionDetailPage");
                Assert.Contains("== HomePage > SessionDetailPage", screen);
                Assert.Contains("label: Sunday brisket", screen);
            }
        }
    }
}
