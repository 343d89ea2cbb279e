/*
 * Holds the fixed OAuth2 settings for signing in with Google and Facebook as compile-time
 * constants: authorize, token and user-info endpoints, client identifiers, requested scopes and
 * the names of account properties, read by name elsewhere.
 */
namespace Melderio
{
    public class AuthConstants
    {
        public const string GoogleCallbackUrl = @"https://www.grillapp.example/oauth2callback";

        public const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID";
        public const string GoogleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        public const string GoogleOAuth2Scope = "email";
        public const string GoogleAuthorizeUrl = @"https://accounts.google.com/o/oauth2/auth";

        public const string GoogleAccessTokenUrl = @"https://accounts.google.com/o/oauth2/token";
        public const string GoogleUserInfoUrl = @"https://www.googleapis.com/oauth2/v2/userinfo";
        public const string GoogleEmailAccountProperty = "email";
        public const string GooglePhotoAccountProperty = "photo";

        public const string FacebookAuthorizeUrl = @"https://www.facebook.com/dialog/oauth/";
        /// <summary>
        /// Both providers redirect to the same callback address as Google.
        /// </summary>
        public const string FacebookCallbackUrl = @"https://www.grillapp.example/oauth2callback";
        public const string FacebookClientId = "YOUR_FACEBOOK_APP_ID";
        /// <summary>
        /// Facebook takes its scopes as one comma-separated string, here two permissions.
        /// </summary>
        public const string FacebookOAuth2Scope = "public_profile,email";
    }
}
