using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Melderio.Tests
{
    /// <summary>
    /// The cloud jobs as the app runs them: MelderioCloud against the cloud stand-in.
    /// </summary>
    public class CloudTests : IClassFixture<CloudFixture>
    {
        [Fact]
        public async Task NewUserThenGetUser()
        {
            var user = await MelderioCloud.NewUser();
            var fetched = await MelderioCloud.GetUser(user.UID, false);
            Assert.NotNull(user.AuthToken);
            Assert.Empty(user.Lokis);
            Assert.Equal(user.UID, fetched.UID);
            Assert.Null(fetched.AuthToken);
            Assert.False(fetched.IsRegistered);
        }

        [Fact]
        public async Task SignupUpgradesTheAnonymousUserAndLoginChecksThePassword()
        {
            var anonymous = await MelderioCloud.NewUser();
            var email = anonymous.UID + "@example.org";
            var user = await MelderioCloud.SignupUser("Ann", email, "secret", anonymous.UID);
            Assert.Equal(anonymous.UID, user.UID);
            Assert.True(user.IsRegistered);
            Assert.Null(await MelderioCloud.LoginUser(email, "wrong"));
            Assert.Null(await MelderioCloud.SignupUser("Bob", email, "other"));
            Assert.Equal(user.AuthToken, (await MelderioCloud.LoginUser(email.ToUpper(), "secret")).AuthToken);
        }

        [Fact]
        public async Task RecipeIsLikedCommentedAndFoundBySearch()
        {
            var cook = await MelderioCloud.NewUser();
            var fan = await MelderioCloud.NewUser();
            var recipe = await MelderioCloud.NewRecipe(new MelderioRecipe { Title = "Brisket " + cook.UID, Meat = "beef", Cut = "brisket", MinCookingTemp = 110, MaxCookingTemp = 120, FinalTemp = 93, Public = true }, cook);
            await MelderioCloud.LikeRecipe(recipe.ID, fan);
            var comment = await MelderioCloud.AddCommentRecipe(recipe.ID, "Juicy", fan);
            var found = (await MelderioCloud.Search(fan.UID, cook.UID, false, true)).Single().Recipe;
            Assert.Equal(new[] { fan.UID }, found.Likes);
            Assert.Equal(comment.CommentID, found.Comments.Single().CommentID);
            var notifications = await MelderioCloud.GetNotifications(cook.UID, false);
            Assert.Equal(new[] { "recipeComment", "recipeLike" }, notifications.Select(n => n.Type));
        }

        [Fact]
        public async Task RecipeIsEditedOnlyByItsOwnerWithItsToken()
        {
            var cook = await MelderioCloud.NewUser();
            var other = await MelderioCloud.NewUser();
            var recipe = await MelderioCloud.NewRecipe(new MelderioRecipe { Title = "Ribs", Meat = "pork", Cut = "ribs" }, cook);
            recipe.Title = "Mine now";
            Assert.Null(await MelderioCloud.EditRecipe(recipe, other));
            Assert.Null(await MelderioCloud.EditRecipe(recipe, new MelderioUser { UID = cook.UID, AuthToken = other.AuthToken }));
            Assert.Equal("Mine now", (await MelderioCloud.EditRecipe(recipe, cook)).Title);
        }

        [Fact]
        public async Task SessionKeepsTheValuesTheDeviceAdds()
        {
            var user = await MelderioCloud.NewUser();
            var serial = user.UID.Substring(0, 12).ToUpper();
            await MelderioCloud.LinkDevice(serial, user.UID);
            var session = await MelderioCloud.NewSession(serial);
            foreach (var value in new[] { 20.0, 25.0 })
                await MelderioCloud.AddValues(serial, new Dictionary<int, MelderioValue[]> { [0] = new[] { new MelderioValue { Timestamp = 1000, ValueC = value } } });
            Assert.Equal(new[] { 20.0, 25.0 }, (await MelderioCloud.GetValues(session.SessionID, false)).Single().Data.Select(v => v.ValueC));
            var active = (await MelderioCloud.GetSessions(user.UID, true, cache: false)).Single();
            Assert.Equal(session.SessionID, active.SessionID);
            Assert.Equal(25.0, active.Sensors.Single().Last.ValueC);
            await MelderioCloud.StopSession(serial);
            Assert.Empty(await MelderioCloud.GetSessions(user.UID, true, cache: false));
        }

        [Fact]
        public async Task DraftSessionIsActiveUntilStopped()
        {
            var user = await MelderioCloud.NewUser();
            var draft = await MelderioCloud.DraftSession(user.UID, null);
            Assert.Equal(draft.SessionID, (await MelderioCloud.GetSessions(user.UID, true, cache: false)).Single().SessionID);
            await MelderioCloud.StopDraftSession(user.UID);
            Assert.Empty(await MelderioCloud.GetSessions(user.UID, true, cache: false));
        }

        [Fact]
        public async Task FollowNotifiesTheFollowedUser()
        {
            var fan = await MelderioCloud.NewUser();
            var cook = await MelderioCloud.NewUser();
            await MelderioCloud.FollowUser(fan, cook);
            var notification = (await MelderioCloud.GetNotifications(cook.UID, false)).Single();
            Assert.Equal(("follower", fan.UID, false), (notification.Type, notification.TypeID, notification.Read));
            Assert.True((await MelderioCloud.MarkNotificationsRead(cook.UID)).Single().Read);
            Assert.Equal(new[] { cook.UID }, (await MelderioCloud.GetUser(fan.UID, false)).Following);
        }

        [Fact]
        public async Task UploadedRecipePictureIsServedFromItsUrl()
        {
            var cook = await MelderioCloud.NewUser();
            var recipe = await MelderioCloud.NewRecipe(new MelderioRecipe { Title = "Wings", Meat = "poultry", Cut = "wings" }, cook);
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0xFF, 0xD8, 0x0D, 0x0A, 0x2D, 0x2D, 0x0D, 0x0A, 0xFF, 0xD9 });
            var url = await MelderioCloud.AddPictureRecipe(recipe, file);
            Assert.Equal(new[] { url }, (await MelderioCloud.GetRecipe(recipe.ID)).Pictures);
            Assert.Equal(File.ReadAllBytes(file), await new HttpClient().GetByteArrayAsync(url));
        }
    }
}
