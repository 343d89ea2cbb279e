/*
 * Runs the social features end to end on a signed-in phone while checking the cloud directly. It
 * covers recipe creation, editing, pictures and deletion, likes and comments, following, profile
 * edits and log out, search and notifications. Other users, recipes and cooks are created in the
 * cloud before the phone starts. Phone actions are plain text commands whose returned screen text
 * is searched. Cloud changes land asynchronously, so checks poll with Until or Eventually instead
 * of reading once.
 */
using System.Linq;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// Recipes, their likes and comments, profiles and follows, search and notifications on the phone.
    /// </summary>
    public class SocialTests : SignedInFixture
    {
        public SocialTests(CloudFixture cloud) : base(cloud)
        {
        }

        /// <summary>
        /// Blocks on the cloud call; a null result is how the tests detect a deleted recipe.
        /// </summary>
        static MelderioRecipe CloudRecipe(string id) => MelderioCloud.GetRecipe(id).Result;

        /// <summary>Opens the recipe lists of beef brisket from a new cook.</summary>
        static string OpenBrisketRecipes(PhoneHost phone)
        {
            WaitFor(phone, "beef_menu.png");
            phone.Do("tap beef_menu.png");
            phone.Do("tap Brisket");
            phone.Do("tap RECIPES");
            return WaitFor(phone, "RecipePickerPage");
        }

        static string Menu(PhoneHost phone, string item)
        {
            // The side menu is opened only once MeatPickerPage is on screen. The returned text is
            // the screen after the item is tapped.
            WaitFor(phone, "MeatPickerPage");
            phone.Do("tap menu");
            return phone.Do("tap " + item);
        }

        [Fact]
        public void RecipeIsCreatedWithAPhotoEditedAndDeleted()
        {
            using (var phone = Start()) {
                OpenBrisketRecipes(phone);
                // The returned screen supplies the element numbers of the title and source entries
                // that the type commands need.
                var screen = phone.Do("tap Refresh");
                phone.Do("type " + Number(screen, "entry: Recipe title") + " Ann's brisket");
                phone.Do("type " + Number(screen, "entry: Source") + " Grandma's notebook");
                // Saving offline must raise an alert. Cancel dismisses it, and the form stays
                // filled for the online save further down.
                Offline(() => Assert.Contains("[alert]", phone.Do("tap Save")));
                phone.Do("Cancel");
                phone.Do("tap icon_add_picture.png");
                phone.Do("Select from gallery");
                phone.Do(Photo());
                phone.Do("tap Save");
                Assert.Contains("== HomePage > RecipePage", WaitFor(phone, "label: Ann's brisket"));
                // cache: false reads the cloud directly, so the check sees the saved recipe with
                // its one uploaded picture.
                var recipe = MelderioCloud.GetRecipes(Me.UID, "beef", "Brisket", cache: false).Result.Single();
                Assert.Equal(("Ann's brisket", "Grandma's notebook", 1), (recipe.Title, recipe.Source, recipe.Pictures.Length));

                phone.Do("tap More");
                screen = phone.Do("Edit");
                phone.Do("type " + Number(screen, "entry: Recipe title") + " Ann's best brisket");
                phone.Do("type " + Number(screen, "entry: Source") + " Grandpa's notebook");
                phone.Do("tap Save");
                Assert.Contains("== HomePage > RecipePage", WaitFor(phone, "label: Ann's best brisket"));
                // Title and Source are read together and compared as a pair until the cloud shows
                // both edits.
                Eventually(("Ann's best brisket", "Grandpa's notebook"), () => (CloudRecipe(recipe.ID).Title, CloudRecipe(recipe.ID).Source));

                phone.Do("tap More");
                phone.Do("Delete");
                phone.Do("Delete");
                // Deletion is confirmed by polling until the cloud returns null for the recipe id.
                Assert.True(Until(() => CloudRecipe(recipe.ID) == null));
            }
        }

        [Fact]
        public void RecipeIsLikedAndCommentedAndItsLikesListed()
        {
            // The recipe belongs to another user, so it can be liked and commented on from the
            // phone.
            var recipe = Recipe(User("Bob Grill"), "Bob's brisket");
            using (var phone = Start()) {
                OpenBrisketRecipes(phone);
                TapOn(phone, "Bob's brisket");
                TapOn(phone, "icon_favorite.png");
                Assert.True(Until(() => CloudRecipe(recipe.ID).Likes.Contains(Me.UID)));
                // After one like the count label reads 1 Like, and tapping it opens the list of
                // likers.
                phone.Do("tap 1 Like");
                Assert.Contains("label: Ann Cook", WaitFor(phone, "RecipeLikesPage"));
                phone.Do("back");
                phone.Do("tap Add comment");
                phone.Do("type \"Add a comment...\" Juicy");
                Assert.True(Until(() => CloudRecipe(recipe.ID).Comments.Any(c => c.Comment == "Juicy" && c.UserID == Me.UID)));
            }
        }

        [Fact]
        public void ProfileFollowsListsEditsAndLogsOut()
        {
            var bob = User("Bob Grill");
            // The follow is set up in the cloud before the phone starts, so the FOLLOWERS list has
            // an entry to tap.
            MelderioCloud.FollowUser(bob, Me).Wait();
            using (var phone = Start()) {
                Menu(phone, "Profile");
                // Reopening the profile while offline must show None found instead of the lists.
                Offline(() => {
                    phone.Do("tap menu");
                    phone.Do("tap Profile");
                    Assert.Contains("label: None found", WaitFor(phone, "None found"));
                });
                TapOn(phone, "FOLLOWERS");
                TapOn(phone, "Bob Grill");
                TapOn(phone, "button: FOLLOW");
                // Follow and unfollow are each checked against the cloud user's Following list
                // until they take effect.
                Assert.True(Until(() => MelderioCloud.GetUser(Me.UID, false).Result.Following.Contains(bob.UID)));
                TapOn(phone, "button: UNFOLLOW");
                Assert.True(Until(() => MelderioCloud.GetUser(Me.UID, false).Result.Following.Length == 0));
                phone.Do("back");
                phone.Do("back");

                phone.Do("tap Edit");
                phone.Do("tap editprofile.png");
                phone.Do("Select from gallery");
                phone.Do(Photo());
                phone.Do("type \"City, country\" Austin");
                // An offline save shows the network error. OK returns to EditProfilePage with the
                // edits kept, and the next Save runs online.
                Offline(() => Assert.Contains(AppResources.NetworkError, phone.Do("tap Save")));
                Assert.Contains("EditProfilePage", phone.Do("OK"));
                phone.Do("tap Save");
                Assert.Contains("ProfilePage", WaitFor(phone, "label: Austin"));
                var me = MelderioCloud.GetUser(Me.UID, false).Result;
                Assert.Equal("Austin", me.Location);
                Assert.NotNull(me.Picture);

                phone.Do("tap Log out");
                Assert.Contains("SignInWelcomePage", WaitFor(phone, "SignInWelcomePage"));
                // Logging out must leave no stored user ID.
                Assert.Null(Settings.UserID);
            }
        }

        [Fact]
        public void SearchFindsUsersAndRecipes()
        {
            Recipe(User("Bob Grill"), "Bob's brisket");
            using (var phone = Start()) {
                Menu(phone, "The feed");
                phone.Do("tap More");
                phone.Do("Search");
                // A query that matches nothing leaves no label lines on screen.
                Assert.DoesNotContain("label:", phone.Do("type Search nobody"));
                phone.Do("type Search bob");
                Assert.Contains("label: Bob's brisket", WaitFor(phone, "Bob's brisket"));
                Assert.Contains("label: Bob Grill", WaitFor(phone, "Bob Grill"));
                // Each result must open its own page: first the recipe, then, after going back,
                // the profile.
                Assert.Contains("== HomePage > RecipePage", phone.Do("tap Bob's brisket"));
                phone.Do("back");
                Assert.Contains("== HomePage > ProfilePage", phone.Do("tap Bob Grill"));
            }
        }

        [Fact]
        public void NotificationsOpenTheirTargetAndAreReadAfterLeaving()
        {
            var bob = User("Bob Grill");
            // A cook, a follow and a comment on that cook are created in the cloud so the
            // notification list has a follow entry and a comment entry.
            var session = Cook(Me, "Ann brisket");
            MelderioCloud.FollowUser(bob, Me).Wait();
            MelderioCloud.AddComment(session.SessionID, "Looks great", bob).Wait();
            using (var phone = Start()) {
                Menu(phone, "The feed");
                phone.Do("tap More");
                phone.Do("3");
                Assert.Contains("label: Bob Grill is following you", WaitFor(phone, "following you"));
                TapOn(phone, "Bob Grill: Looks great");
                Assert.Contains("label: Ann brisket", WaitFor(phone, "SessionDetailPage"));
                // Opening one notification's target must leave every notification marked read in
                // the cloud.
                Assert.True(Until(() => MelderioCloud.GetNotifications(Me.UID, false).Result.All(n => n.Read)));
            }
        }

        [Fact]
        public void OwnRecipeOpenedFromTheProfileIsEdited()
        {
            // picture: true gives the recipe one picture. The gallery upload below therefore makes
            // two, and the new one sits at index 1.
            var recipe = Recipe(Me, "Ann's brisket", picture: true);
            using (var phone = Start()) {
                var screen = Menu(phone, "Profile");
                // Screen lines start with a number and a dot, so the number of the last line
                // holding the RECIPES label is cut out and tapped.
                phone.Do("tap " + screen.Split('\n').Last(l => l.Contains("label: RECIPES")).Trim().Split('.')[0]);
                TapOn(phone, "Ann's brisket");
                phone.Do("tap More");
                phone.Do("type " + Number(phone.Do("Edit"), "entry: Recipe title") + " Ann's best brisket");
                phone.Do("tap Save");
                Assert.Contains("label: Ann's best brisket", WaitFor(phone, "== HomePage > RecipePage"));
                Eventually("Ann's best brisket", () => CloudRecipe(recipe.ID).Title);
                phone.Do("back");
                phone.Do("tap icon_add_picture.png");
                phone.Do("Select from gallery");
                phone.Do(Photo());
                Assert.True(Until(() => CloudRecipe(recipe.ID).Pictures.Length == 2));
                var added = CloudRecipe(recipe.ID).Pictures[1];
                // The screen must show the uploaded picture under its cloud URL.
                Assert.Contains("image: " + added, WaitFor(phone, added));
            }
        }

        [Fact]
        public void RecipeDeletedWhileRecipeListsAreOpen()
        {
            var recipe = Recipe(Me, "Ann's brisket");
            // The recipe is deleted while RecipePickerPage is still in the stack. That page must
            // then no longer list it, the cloud must drop it, and Crashed must stay false.
            using (var phone = StartPrinting()) {
                OpenBrisketRecipes(phone);
                TapOn(phone, "Ann's brisket");
                phone.Do("tap More");
                phone.Do("Delete");
                phone.Do("Delete");
                Assert.DoesNotContain("Ann's brisket", WaitFor(phone, "RecipePickerPage"));
                Assert.True(Until(() => CloudRecipe(recipe.ID) == null));
                Assert.False(Crashed());
            }
        }
    }
}
