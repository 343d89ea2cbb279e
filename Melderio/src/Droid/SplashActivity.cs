/*
 * Launcher activity shown with the splash theme. Each time it resumes it starts MainActivity.
 * NoHistory removes it from the back stack once the user leaves it, so Back does not return to the
 * splash.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;

namespace Melderio.Droid
{
    [Activity(Label = "Melderio"
        , MainLauncher = true
        , Icon = "@drawable/melderio_app_alpha", Theme = "@style/MyTheme.Splash"
        , NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {
        static readonly string TAG = "X:" + typeof(SplashActivity).Name;

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.WriteLine("SplashActivity.OnCreate");

        }

        protected override void OnResume()
        {
            base.OnResume();

            // Starting from OnResume rather than OnCreate means MainActivity is launched each time
            // the splash comes to the foreground.
            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
        }
    }
}
