/*
 * Signs a user in or up with a Facebook access token. It asks the Graph API's me endpoint for the
 * user's name and email and builds a profile-picture URL from the same token. It then hands the
 * email, the name, that URL and the token to AuthenticationHelper.Signup or Login, depending on
 * the signup flag. Any failure along the way is logged and the app is moved on with NextPage.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Maps the name and email fields requested in the query; a reply without email leaves Email
    /// null.
    /// </summary>
    [JsonObject]
    public class FacebookUser
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public static class FacebookAuthenticationHelper
    {
        public static string GraphHost = "https://graph.facebook.com";

        public static async Task LoginOrSignup(string access_token, bool signup)
        {
            try
            {
                Log.WriteLine("access token received");
                var request = (HttpWebRequest)WebRequest.Create(
                    new Uri(string.Format("{0}/v2.7/me?access_token={1}&fields=name,email", GraphHost, access_token)));
                request.ContentType = "application/json";
                request.Method = "GET";

                using (var response = await request.GetResponseAsync())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (JsonReader reader = new JsonTextReader(new StreamReader(responseStream)))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            FacebookUser decodedUser = serializer.Deserialize<FacebookUser>(reader);
                            // Only built as a string and passed on; nothing here fetches the
                            // picture.
                            var imageUri = string.Format("{0}/v2.7/me/picture?access_token={1}&type=normal&width=300", GraphHost, access_token);
                            Log.WriteLine(String.Format("User: {0} {1}", decodedUser.Name, decodedUser.Email));
                            // The early return ensures only one of the two AuthenticationHelper
                            // calls runs.
                            if (signup)
                            {
                                await AuthenticationHelper.Signup(decodedUser.Email, decodedUser.Name, imageUri, access_token);
                                return;
                            }

                            await AuthenticationHelper.Login(decodedUser.Email, decodedUser.Name, imageUri, access_token);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This covers request failures, HTTP error statuses (which GetResponseAsync throws
                // as WebException), JSON errors and helper failures alike; NextPage runs in every
                // case.
                Log.WriteLine(String.Format("failed to login or signup {0}",
                                                 e.Message));
                var currentApp = (App)App.Current;
                currentApp.NextPage();
            }
        }
    }
}
