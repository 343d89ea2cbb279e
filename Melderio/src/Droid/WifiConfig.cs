/*
 * Implements IWifiConfig on Android for finding and joining open Wi-Fi networks whose SSID starts
 * with "melderio-". As a broadcast receiver it rebuilds the SSID list and UnpairedDevices on scan
 * results, and turns Wi-Fi state changes into NetworkStatusChanged events. While the phone is on
 * such a device network, it requests a Wi-Fi network from ConnectivityManager and binds the whole
 * process to it once that network is available. DisconnectDeviceNetwork clears the binding and
 * forgets the network. Start registers the receiver and Stop unregisters it, so events arrive only
 * between the two calls.
 */
using System;
using Android.Net.Wifi;
using Android.Content;
using Android.Net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Android.Util;
using Android.OS;
using System.Threading.Tasks;
using Plugin.CurrentActivity;
using Android.Widget;
using System.Linq;
using Plugin.Settings;

[assembly: Xamarin.Forms.Dependency(typeof(Melderio.Droid.WifiConfig))]
namespace Melderio.Droid {
	public class WifiConfig : BroadcastReceiver, IWifiConfig {
		const string MELDERIO_SSID_PREFIX = "melderio-";
		const string TAG = "WifiConfig";
		WifiManager wifiManager;
		IntentFilter intentFilter;
        ConnectivityManager connectivityManager;
		List<String> ssids = new List<string>();
		public event NetworkStatusChangedHandler NetworkStatusChanged;

		/// <summary>
		/// API 23 and later use the instance BindProcessToNetwork, and older versions use the
		/// static SetProcessDefaultNetwork; passing null clears the binding.
		/// </summary>
		void BindNetwork (Network network) {
				if ((int)Build.VERSION.SdkInt >= 23) {
					connectivityManager.BindProcessToNetwork(network);
				} else {
					ConnectivityManager.SetProcessDefaultNetwork(network);
				}
		}

		/// <summary>
		/// The status starts as UNKNOWN, so the first state broadcast only records the state and
		/// raises no event.
		/// </summary>
		NetworkStatus networkStatus = NetworkStatus.UNKNOWN;

		private class NetworkCallback : ConnectivityManager.NetworkCallback {
			WifiConfig wifiConfig;

			public NetworkCallback (WifiConfig config) {
				wifiConfig = config;
			}

			public override void OnAvailable(Network network)
			{
                Log.WriteLine("network available " + network.ToString());
				try {
					wifiConfig.BindNetwork(network);
				} catch (Exception e) {
					Log.WriteLine($"failed to bind network {e.Message}");
				}
				// The callback unregisters itself after the first available network, so each
				// request binds at most once.
				wifiConfig.connectivityManager.UnregisterNetworkCallback(this);
				base.OnAvailable(network);
			}
		}

		public WifiConfig() {
			wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);

            connectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);

			intentFilter = new IntentFilter();
			intentFilter.AddAction(WifiManager.ScanResultsAvailableAction);
			intentFilter.AddAction(WifiManager.NetworkStateChangedAction);
		}

		void requestWifiNetwork () {
			if (connectivityManager != null && (int)Build.VERSION.SdkInt >= 21) {
				NetworkRequest.Builder builder = new NetworkRequest.Builder();
				builder.AddTransportType(Android.Net.TransportType.Wifi);
				connectivityManager.RequestNetwork(builder.Build(), new NetworkCallback(this));
			}
		}


		void IWifiConfig.Start() {
			// Registration routes scan-result and network-state broadcasts to OnReceive.
			Android.App.Application.Context.RegisterReceiver(this, intentFilter);

			if (ConnectedToDeviceNetwork) {
				Log.WriteLine("initial request for network");
				requestWifiNetwork();
			}
		}

		public void Scan()
		{
			Log.WriteLine("wifi Starting scan");
			updateScanResults();
			// Cached results are shown at once, and fresh results arrive later through OnReceive.
			wifiManager.StartScan();
		}

		public void Stop()
		{
            try{
                Android.App.Application.Context.UnregisterReceiver(this);
            }
            catch(Exception ex){
                Log.WriteLine(String.Format("wifi Failed to unregister receiver {0}", ex.Message));
            }
			UnpairedDevices.Clear();
		}

		public void DisconnectDeviceNetwork()
		{
            try {
                BindNetwork(null);
            }
            catch(Exception e) {
                Log.WriteLine($"wifi disconnect failed {e.Message}");
            }

			// Only a melderio- network is forgotten. It is disconnected, disabled and removed,
			// then the phone reconnects to another saved network.
			if (ConnectedToDeviceNetwork) {
				var info = wifiManager.ConnectionInfo;
				wifiManager.Disconnect();
				wifiManager.DisableNetwork(info.NetworkId);
				wifiManager.RemoveNetwork(info.NetworkId);
				wifiManager.Reconnect();
				wifiManager.SaveConfiguration();
			}
		}

		public bool ConnectedToDeviceNetwork
		{
			get {
				string connected = CurrentSSID;

				return connected != null && connected.StartsWith(MELDERIO_SSID_PREFIX, StringComparison.InvariantCulture);
			}
		}

		public string CurrentSSID {
			get {
				WifiInfo connectionInfo = wifiManager.ConnectionInfo;
				// ConnectionInfo.SSID is wrapped in quotes, for example "\"melderio-1\"" becomes
				// "melderio-1"; values of two characters or fewer give null.
				if (connectionInfo != null && connectionInfo.SSID != null && connectionInfo.SSID.Length > 2) {
					return connectionInfo.SSID.Substring(1, connectionInfo.SSID.Length - 2);
				}
				return null;
			}
		}

		public List<string> SSIDs
		{
			get {
				return ssids;
			}
		}

		public bool ConnectToDeviceNetwork(UnpairedDevice device)
		{
			// The work runs on a background task and the method returns true at once, so true only
			// means the attempt started; failures are only logged.
			new Task(() => {
				int networkId = -1;
				// The configured list is null while Wi-Fi is off.
				foreach (var config in wifiManager.ConfiguredNetworks ?? new List<WifiConfiguration>()) {
					// Saved SSIDs are wrapped in quotes, so the quotes are stripped before
					// comparing with device.Ssid.
					if (config.Ssid.Substring(1, config.Ssid.Length-2).Equals(device.Ssid)) {
						networkId = config.NetworkId;
						break;
					}
				}
				// network doesn't exist, create new one
				if (networkId < 0) {
					// Creates an open network with no key management, with the SSID quoted as the
					// configuration expects.
					var config = new WifiConfiguration();
					config.Ssid = "\"" + device.Ssid + "\"";
					config.StatusField = Android.Net.Wifi.WifiStatus.Enabled;
					config.AllowedKeyManagement.Set((int)KeyManagementType.None);
					networkId = wifiManager.AddNetwork(config);
				}

				if (networkId < 0) {
					Log.WriteLine($"Failed to add network {device.Ssid} {networkId}");
					return;
				}

				// Passing true disables the other configured networks, so the device connects to
				// this one.
				if (!wifiManager.EnableNetwork(networkId, true))
				{
					Log.WriteLine("Failed to enable network");
					return;
				}

				wifiManager.SaveConfiguration();

				Log.WriteLine("wifi config saved");
				wifiManager.SetWifiEnabled(true);
            }).Start();
          return true;
        }

	    public void EnableWifi() {
            if(!wifiManager.IsWifiEnabled) {
                Toast.MakeText(Android.App.Application.Context, "Enabling Wifi", ToastLength.Long).Show();
                wifiManager.SetWifiEnabled(true);
            }
		}

		public bool IsWifiEnabled {
			get {
				return wifiManager.IsWifiEnabled;
			}
		}


		void updateScanResults() {
			UnpairedDevices.Clear();
			ssids.Clear();

			foreach (var result in wifiManager.ScanResults) {

				ssids.Add(result.Ssid);

				// When several access points share an SSID, only one UnpairedDevice is created for
				// it.
				if (result.Ssid.StartsWith(MELDERIO_SSID_PREFIX) && UnpairedDevices.FirstOrDefault(z => z.Ssid == result.Ssid) == null) {
					Log.WriteLine("found unpaired device: " + result.Ssid);
					UnpairedDevices.Add(new UnpairedDevice() { Ssid = result.Ssid });
				}
			}
		}

		public ObservableCollection<UnpairedDevice> UnpairedDevices { get; } = new ObservableCollection<UnpairedDevice>();

		public override void OnReceive(Context c, Intent intent)
		{
			if (intent.Action.Equals(WifiManager.ScanResultsAvailableAction))
			{
				updateScanResults();
			}

			if (intent.Action.Equals(WifiManager.NetworkStateChangedAction)) {
				var networkInfo = (NetworkInfo)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo);
				NetworkStatus status;
				if (networkInfo.GetState() == NetworkInfo.State.Connected) {
					status = NetworkStatus.CONNECTED;
				}
				else {
					status = NetworkStatus.DISCONNECTED;
				}

				// An event fires only on a real change after the first known state. Connecting to
				// a device network again requests the network binding again.
				if (status != networkStatus && networkStatus != NetworkStatus.UNKNOWN) {
					Log.WriteLine("network state " + networkInfo.GetState());
					NetworkStatusChanged?.Invoke(status);
					if (ConnectedToDeviceNetwork && status.Equals(NetworkStatus.CONNECTED)) {
						requestWifiNetwork();
					}
				}
				networkStatus = status;
			}
		}

		public string IP {
			get {
				int ipAddress = ((WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService)).ConnectionInfo.IpAddress;
				// An address of 0 means none and is returned as null; any other value is formatted
				// as a dotted address.
				if (ipAddress == 0) {
					return null;
				}

				return Android.Text.Format.Formatter.FormatIpAddress(ipAddress);
			}
		}
	}

}
