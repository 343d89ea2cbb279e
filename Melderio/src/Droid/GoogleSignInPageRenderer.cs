/*
 * Hooks Google sign-in into a Forms page on Android. When the renderer first receives its page, it
 * builds a Google API client that requests an ID token and the email, connects it, registers
 * itself on MainActivity.SharedInstance, and binds the page's login button to launch the sign-in
 * activity with RC_SIGN_IN. HandleSignIn reads the sign-in result from the returned intent. On
 * success it passes the account's email, name, photo URL and ID token to the helper's Signup or
 * Login, chosen by the page's Signup flag; otherwise it shows an error alert. The connection
 * callbacks only write to the log.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.OS;
using Android.Runtime;

[assembly: ExportRenderer(typeof(Melderio.GoogleSignInPage), typeof(Melderio.Droid.GoogleSignInPageRenderer))]
namespace Melderio.Droid
{
    public class GoogleSignInPageRenderer : PageRenderer, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener
    {
        public static int RC_SIGN_IN = 9001;
        GoogleApiClient googleApiClient;

        public void OnConnected(Bundle connectionHint)
        {
            Log.WriteLine("GoogleSignInPageRenderer connected");
        }

        public GoogleSignInPageRenderer(Android.Content.Context context) : base(context) { }

        public void OnConnectionFailed(Android.Gms.Common.ConnectionResult result)
        {
            Log.WriteLine("GoogleSignInPageRenderer connection failed");
        }

        public void OnConnectionSuspended(int cause)
        {
            Log.WriteLine("GoogleSignInPageRenderer connection suspended");
        }

        public void HandleSignIn(Intent data)
        {
            // The result may be null; the null-conditional accesses keep the log line from
            // throwing in that case.
            GoogleSignInResult result = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
            Log.WriteLine("GoogleSignInPageRenderer handleSignInResult:" + result?.IsSuccess + " " + result?.Status);
            if (result != null && result.IsSuccess)
            {
                GoogleSignInAccount acct = result.SignInAccount;
                // The page's Signup flag chooses between creating an account and logging in with
                // the same four values; a missing photo URL is passed as null.
                if (((GoogleSignInPage)Element).Signup)
                AuthenticationHelper.Signup(acct.Email, acct.DisplayName, acct.PhotoUrl?.ToString(), acct.IdToken);
                else AuthenticationHelper.Login(acct.Email, acct.DisplayName, acct.PhotoUrl?.ToString(), acct.IdToken);
            }
            else
            {
                Element.DisplayAlert(AppResources.Error, AppResources.CouldNotLogin, AppResources.Cancel);
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // A null OldElement means the renderer is being attached fresh, so the client, the
            // registration on the main activity and the button command are created here.
            if (e.OldElement == null)
            {
                GoogleSignInOptions options = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
                        .RequestIdToken("YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com")
                            .RequestEmail()
                                .Build();
                googleApiClient = new GoogleApiClient.Builder(Context)
                        .AddConnectionCallbacks(this)
                            .AddOnConnectionFailedListener(this)
                                .AddApi(Auth.GOOGLE_SIGN_IN_API, options)
                                    .Build();
                googleApiClient.Connect();

                Droid.MainActivity.SharedInstance.GoogleSignInPageRenderer = this;


                ((GoogleSignInPage)e.NewElement).googleLoginButton.Command = new Command(() =>
                {
                    try
                    {
                        // The renderer's context is cast to an Activity so it can start the
                        // sign-in screen for a result; any exception while launching it is logged
                        // rather than thrown.
                        Activity activity = Context as Activity;
                        Intent intent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);
                        activity.StartActivityForResult(intent, RC_SIGN_IN);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine($"GoogleSignInPageRenderer failed to start intent {ex}");
                    }
                });

            }

            // A non-null OldElement means the previous page is being replaced or removed, so the
            // client built at the first attachment is disconnected.
            if (e.OldElement != null)
            {
                googleApiClient.Disconnect();
            }
        }
    }
}
