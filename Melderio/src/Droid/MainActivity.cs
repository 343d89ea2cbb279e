/*
 * Hosts the Xamarin.Forms app on Android. OnCreate sets up the plugins and renderers, builds App
 * from the launch intent's "type" and "id" extras, starts WatcherService, and starts
 * RegistrationIntentService when Google Play Services are available. It also turns App's
 * MessagingCenter messages into service start and stop calls and a Facebook logout. Permission
 * results go to the Permissions plugin. Activity results go to the Google sign-in renderer or to
 * the Facebook callback manager.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Refractored.XamForms.PullToRefresh.Droid;
using FFImageLoading.Forms.Platform;
using Acr.UserDialogs;
using Xamarin.Facebook;
using Plugin.CurrentActivity;
using Xamarin.Facebook.Login;
using Android.Content;
using Plugin.Permissions;
using FFImageLoading.Forms;
using Android.Bluetooth;
using Android.Gms.Common;
using System;
using Android.Support.V7.App;

namespace Melderio.Droid
{
    /// <summary>
    /// ConfigurationChanges keeps rotation and screen-size changes from recreating the activity.
    /// Portrait is fixed here, and OnCreate switches devices that are not phones to sensor
    /// orientation.
    /// </summary>
    [Activity(Label = "Melderio", Icon = "@drawable/melderio_app_alpha"
        , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize
        , ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Gets Google sign-in results in OnActivityResult. While it is null, a sign-in result
        /// falls through to the Facebook callback manager.
        /// </summary>
        public GoogleSignInPageRenderer GoogleSignInPageRenderer;

        /// <summary>
        /// Request code for the Bluetooth enable request. OnActivityResult passes results with this
        /// code only to the base class.
        /// </summary>
        public const int REQUEST_ENABLE_BT = 2;
        public static MainActivity SharedInstance { get; set; }
        /// <summary>
        /// A single Facebook callback manager for the process. It receives every activity result
        /// not claimed by Bluetooth or Google sign-in.
        /// </summary>
        public static ICallbackManager CallbackManager = CallbackManagerFactory.Create();
        public static readonly string[] PERMISSIONS = new string[] { "publish_actions" };

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Forwarding the result lets the Permissions plugin complete its pending permission
            // requests.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Returns true only when the availability check reports Success. A user-resolvable error
        /// shows the service's own error text. Any other error shows a fixed toast and finishes the
        /// activity. Both error paths return false.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Toast.MakeText(this, GoogleApiAvailability.Instance.GetErrorString(resultCode), ToastLength.Long).Show();
                else
                {
                    Toast.MakeText(this, "Google Play Services are required to use this app", ToastLength.Long).Show();
                    Finish();
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Set before base.OnCreate so that anything reached during setup can find this
            // activity through SharedInstance.
            SharedInstance = this;

            // Both layout resources must be assigned before base.OnCreate, which reads them.
            ToolbarResource = Resource.Layout.toolbar;
            TabLayoutResource = Resource.Layout.tabs;

            base.OnCreate(bundle);

            // An extra that is missing gives null, and the value is passed to App unchanged.
            string id = Intent.GetStringExtra("id");
            string type = Intent.GetStringExtra("type");
            Log.WriteLine(string.Format("OnCreate type {0} id {1}", type, id));

            // The flags only take effect when set before Forms.Init.
            Forms.SetFlags("FastRenderers_Experimental", "Shapes_Experimental", "Brush_Experimental");

            Forms.Init(this, bundle);
            CrossCurrentActivity.Current.Init(this, bundle);

            PullToRefreshLayoutRenderer.Init();
            CachedImageRenderer.Init(false);
            CachedImage.FixedOnMeasureBehavior = true;
            UserDialogs.Init(() => this);

            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            if (Device.Idiom != TargetIdiom.Phone)
            {
                RequestedOrientation = ScreenOrientation.Sensor;
            }

            // The local app is captured by the UserChanged handler below, which reads its User.
            App app = new App(type, id);
            LoadApplication(app);

            // Subscriptions are keyed to this activity and accept messages only from an App
            // sender.
            MessagingCenter.Subscribe<App>(this, "WatcherStartMessage", (message) =>
            {
                Intent intent = new Intent(this, typeof(WatcherService));
                StartService(intent);
            });
            MessagingCenter.Subscribe<App>(this, "WatcherStopMessage", (message) =>
            {
                Intent intent = new Intent(this, typeof(WatcherService));
                StopService(intent);
            });
            MessagingCenter.Subscribe<App>(this, "UserChanged", (obj) =>
            {
                // A null User means signed out, so the Facebook session is closed as well.
                if (app.User == null)
                {
                    LoginManager.Instance.LogOut();
                }
            });

            // The watcher service is started on every create, whether or not a start message
            // arrives.
            Intent watcherIntent = new Intent(this, typeof(WatcherService));
            StartService(watcherIntent);

            if (IsPlayServicesAvailable())
            {
                Intent intent = new Intent(this, typeof(RegistrationIntentService));
                StartService(intent);
            }
        }
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == REQUEST_ENABLE_BT)
            {
                return;
            }

            if (requestCode == GoogleSignInPageRenderer.RC_SIGN_IN && GoogleSignInPageRenderer != null)
            {
                GoogleSignInPageRenderer.HandleSignIn(data);
            }
            else
            {
                CallbackManager.OnActivityResult(requestCode, (int)resultCode, data);
            }
        }
        protected override void OnDestroy()
        {
            // Exceptions from the base teardown are logged and not rethrown.
            try
            {
                base.OnDestroy();
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("Failed to destroy activity {0}", e.Message));
            }
        }
        protected override void OnResume()
        {
            base.OnResume();
        }
        protected override void OnPause()
        {
            base.OnPause();
        }
    }
}
