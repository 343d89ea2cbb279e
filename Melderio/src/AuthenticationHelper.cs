/*
 * Completes a third-party sign-in by finding or creating the account through MelderioCloud, saving
 * its profile picture, making it the app user and moving the app on. Signup looks the email up
 * first and registers a new account only when that lookup throws or returns null; otherwise it
 * logs in. Login needs an existing account and pushes the sign-in name to the server. Both end in
 * the same order: picture, then SetAppUser, then NextPage, so the user is stored before the app
 * advances.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;

namespace Melderio
{
    public static class AuthenticationHelper
    {
        /// <summary>
        /// Downloads the picture at url, following redirects, and hands the raw bytes to the user.
        /// Any network failure propagates to the caller. A null url (no picture) saves nothing.
        /// </summary>
        static async Task SaveProfileImage(string url, MelderioUser user)
        {
            if (url == null) return;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            using (WebResponse response = await request.GetResponseAsync())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    // The whole body is buffered in memory because SetPicture takes a byte array.
                    MemoryStream ms = new MemoryStream();

                    stream.CopyTo(ms);

                    await user.SetPicture(ms.ToArray());
                }
            }
        }
        public async static Task Signup(string email, string name, string picture, string token)
        {
            App app = (App)Xamarin.Forms.Application.Current;
            MelderioUser user = null;
            try
            {
                // A lookup that throws is logged and treated like a missing account, so Signup
                // falls through to registration.
                user = await MelderioCloud.GetUserByEmail(email);
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("no user for email {0} {1}", email, e.Message));
            }
            if (user == null)
            {
                string oldUid = null;
                MelderioUser prevUser = MelderioUser.GetAppUser();
                // The current app user's UID, if any, goes to SignupUser as oldUid so the server can
                // link the new account to it.
                if (prevUser != null) oldUid = prevUser.UID;
                // A null result becomes an exception, so Signup never reaches NextPage without a
                // user.
                user = await MelderioCloud.SignupUser(name, email, null, oldUid, token);
                if (user == null)
                {
                    throw new Exception("Failed to signup");
                }
            }
            else
            {
                user.Email = email;
                user.Name = name;
                user = await MelderioCloud.LoginUser(email, null, token);
            }

            // A null picture skips the download; a failed download throws before SetAppUser, so no
            // app user is stored.
            await SaveProfileImage(picture, user);
            await MelderioUser.SetAppUser(user);
            app.NextPage();
        }
        public async static Task Login(string email, string name, string picture, string token)
        {
            MelderioUser user = null;
            try
            {
                // Errors from LoginUser are logged and folded into the null check below, so every
                // login failure surfaces as the same "Failed to login" exception.
                user = await MelderioCloud.LoginUser(email, null, token);
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to login {0}", e.Message));
            }
            if (user == null)
            {
                throw new Exception("Failed to login");
            }
            user.Name = name;
            // The name from the sign-in provider replaces the server's copy before the picture is
            // saved.
            await MelderioCloud.EditUser(user);

            await SaveProfileImage(picture, user);
            await MelderioUser.SetAppUser(user);
            ((App)Xamarin.Forms.Application.Current).NextPage();
        }
    }
}
