/*
 * Drives Facebook and Google sign-in on the phone against the cloud fixture, getting each account
 * token by posting an email and name to the sign-in service's token endpoint. Facebook is fed
 * through App.PostSuccessFacebookAction, and Google through the helper below, which calls
 * AuthenticationHelper on the main thread. The tests check that one account reached through both
 * providers resolves to a single user, that a missing photo is accepted and that an unknown
 * account is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    /// <summary>
    /// Facebook and Google sign-up and sign-in on the phone, handed to the shared code as the
    /// Android renderers do, with tokens of the sign-in stand-in.
    /// </summary>
    public class SignInTests : PhoneFixture
    {
        readonly CloudFixture cloud;

        public SignInTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        string Token(string email, string name)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["name"] = name });
            // Blocks on Result, so the token text is ready before any page is driven.
            return new HttpClient().PostAsync(cloud.SignInUrl + "/token", form).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Taps SIGN IN on the start page, then signs in with Google as GoogleSignInPageRenderer.HandleSignIn does.</summary>
        Task Google(PhoneHost phone, string email, string name, bool withPhoto = true)
        {
            var token = Token(email, name);
            // Without a photo the picture URL is null, which the no-photo test relies on.
            var photo = withPhoto ? cloud.SignInUrl + "/v2.7/me/picture?access_token=" + token : null;
            phone.Show();
            Assert.Contains("== SignInWelcomePage", phone.Do("tap Sign in"));
            return phone.Main.Invoke(() => {
                var page = (GoogleSignInPage)phone.App.Navigation.NavigationStack.Last();
                // The page's Signup flag chooses between creating the account and logging in with
                // it.
                return page.Signup ? AuthenticationHelper.Signup(email, name, photo, token) : AuthenticationHelper.Login(email, name, photo, token);
            });
        }

        [Fact]
        public async Task FacebookSignUpThenGoogleSignInLogsTheSameUserIn()
        {
            var email = Guid.NewGuid().ToString("N") + "@example.org";
            MelderioUser user;
            using (var phone = Start()) {
                phone.Main.Invoke(() => phone.App.Navigation.PushAsync(new SignUpWelcomePage()));
                var token = Token(email, "Ann Lee");
                phone.Main.Invoke(() => App.PostSuccessFacebookAction(token));
                Assert.Contains("StartCookingPage", WaitFor(phone, "StartCookingPage"));
                user = MelderioUser.GetAppUser();
            }
            Assert.True(user.IsRegistered);
            Assert.Equal("Ann Lee", (await MelderioCloud.GetUser(user.UID, false)).Name);
            // The stored picture points at the cloud, not at the sign-in service's photo address.
            Assert.StartsWith(cloud.Url, user.Picture);

            // A new data folder makes the second phone start with no saved user, so a matching UID
            // can only come from the Google login.
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Directory.CreateTempSubdirectory("melderio").FullName);
            using (var phone = Start()) {
                await Google(phone, email, "Ann Lee");
                Assert.Equal(user.UID, MelderioUser.GetAppUser().UID);
            }
        }

        [Fact]
        public async Task GoogleSignInOfAnAccountWithoutAPhotoLogsTheUserIn()
        {
            var email = Guid.NewGuid().ToString("N") + "@example.org";
            var user = await MelderioCloud.SignupUser("Ann Lee", email, "secret");
            using (var phone = Start()) {
                await Google(phone, email, "Ann Lee", false);
                Assert.Equal(user.UID, MelderioUser.GetAppUser().UID);
            }
        }

        [Fact]
        public async Task UnknownAccountIsRefusedOnTheSignInPage()
        {
            using (var phone = Start()) {
                var error = await Assert.ThrowsAsync<Exception>(() => Google(phone, Guid.NewGuid().ToString("N") + "@example.org", "Bob"));
                // Logging in with an email that has no account fails with exactly this message.
                Assert.Equal("Failed to login", error.Message);
            }
        }
    }
}
