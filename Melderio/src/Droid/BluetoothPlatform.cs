/*
 * Asks for location permission and then, if the device's Bluetooth adapter is off, launches the
 * system prompt to turn it on. Enable is the entry point: it awaits the permission step first, so
 * any permission dialogs appear before the Bluetooth prompt. The permission step catches its own
 * exceptions, so the Bluetooth check runs whether or not location was granted. The class is
 * registered as the Xamarin.Forms dependency for IBluetoothPlatform.
 */
using System;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Acr.UserDialogs;
using Xamarin.Forms;
using Android.Content;
using Android.Bluetooth;

[assembly: Dependency(typeof(Melderio.Droid.BluetoothPlatform))]
namespace Melderio.Droid
{
    public class BluetoothPlatform : IBluetoothPlatform
    {
        /// <summary>
        /// Taken from MainActivity so the enable request uses the request code that activity
        /// defines.
        /// </summary>
        const int RC_ENABLE_BT = MainActivity.REQUEST_ENABLE_BT;

        public BluetoothPlatform()
        {
        }

        private async Task GetLocationCompatAsync()
        {
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                // Only a status other than Granted leads to the rationale alert and the permission
                // request; an already granted status skips straight to the logging below.
                if (status != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        Log.WriteLine("location denied");
                        await UserDialogs.Instance.AlertAsync("Location Permission is needed to use Bluetooth to connect to your Melderio",
                            "Need location");
                    }

                    // If the returned dictionary lacks the Location key, status keeps the value
                    // from the earlier check.
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                    //Best practice to always check that the key exists
                    if (results.ContainsKey(Permission.Location))
                        status = results[Permission.Location];
                }

                // Unknown stays silent, while any other status that is not Granted, such as
                // Denied, shows an alert asking the user to try again.
                if (status == PermissionStatus.Granted)
                {
                    Log.WriteLine("location permission granted");
                }
                else if (status != PermissionStatus.Unknown)
                {
                    Log.WriteLine("location permission denied");
                    await UserDialogs.Instance.AlertAsync("Location Permission is needed to use Bluetooth to connect to your Melderio. Try again.",
                   "Location denied");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so Enable still goes on to the Bluetooth
                // check.
                Log.WriteLine($"failed to get perm {ex}");
            }
        }

        public async Task Enable()
        {
            await GetLocationCompatAsync();
            // Check to see if it's enabled. If not, prompt to permit it to be enabled
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled)
            {
                var enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                // Enable returns without waiting for the user's answer; Android delivers the
                // outcome to the activity's result callback under RC_ENABLE_BT.
                Droid.MainActivity.SharedInstance.StartActivityForResult(enableIntent, RC_ENABLE_BT);
            }
        }

    }
}
