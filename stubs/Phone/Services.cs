using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Media.Abstractions;
using Plugin.Share.Abstractions;
using Xamarin.Forms;

namespace Melderio.Phone
{
	/// <summary>
	/// The phone's Wi-Fi on this machine: always on, at 127.0.0.1. The thermometer stand-ins' access
	/// points are reached over the radio link (MELDERIO_RADIO: one loopback endpoint per device).
	/// </summary>
	public class WifiConfig : IWifiConfig
	{
		const string MELDERIO_SSID_PREFIX = "melderio-";
		readonly List<string> ssids = new List<string>();
		readonly ConcurrentDictionary<string, string> endpoints = new ConcurrentDictionary<string, string>();
		volatile string currentSSID;
		volatile bool receiving;

		public event NetworkStatusChangedHandler NetworkStatusChanged;

		/// <summary>One radio request: a JSON line out, a JSON line back.</summary>
		public static async Task<JObject> Radio(string endpoint, object request)
		{
			var hostPort = endpoint.Split(':');
			using (var client = new TcpClient()) {
				await client.ConnectAsync(hostPort[0], int.Parse(hostPort[1]));
				var stream = client.GetStream();
				var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request) + "\n");
				await stream.WriteAsync(bytes, 0, bytes.Length);
				return JObject.Parse(await new StreamReader(stream).ReadLineAsync());
			}
		}

		/// <summary>Android's broadcasts reach the app only while its receiver is registered (Start to Stop).</summary>
		void Raise(NetworkStatus status)
		{
			Device.BeginInvokeOnMainThread(() => {
				if (receiving) {
					Log.WriteLine("network state " + status);
					NetworkStatusChanged?.Invoke(status);
				}
			});
		}

		public readonly System.Threading.ManualResetEventSlim Started = new System.Threading.ManualResetEventSlim();

		public void Start()
		{
			Started.Set();
			receiving = true;
		}

		public void Stop()
		{
			receiving = false;
			UnpairedDevices.Clear();
		}

		/// <summary>Asks every device in range for its access point; the results arrive later on the main thread.</summary>
		public void Scan()
		{
			Log.WriteLine("wifi Starting scan");
			Task.Run(async () => {
				var found = new List<string>();
				foreach (var endpoint in (Environment.GetEnvironmentVariable("MELDERIO_RADIO") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
					try {
						var ap = (string)(await Radio(endpoint, new { op = "hello" }))["ap"];
						if (ap != null) {
							endpoints[ap] = endpoint;
							found.Add(ap);
						}
					} catch (Exception e) {
						Log.WriteLine($"wifi no answer from {endpoint}: {e.Message}");
					}
				}
				Device.BeginInvokeOnMainThread(() => {
					UnpairedDevices.Clear();
					ssids.Clear();
					foreach (var ap in found) {
						ssids.Add(ap);
						if (ap.StartsWith(MELDERIO_SSID_PREFIX) && UnpairedDevices.FirstOrDefault(z => z.Ssid == ap) == null) {
							Log.WriteLine("found unpaired device: " + ap);
							UnpairedDevices.Add(new UnpairedDevice() { Ssid = ap });
						}
					}
				});
			});
		}

		public void EnableWifi()
		{
		}

		/// <summary>Leaves the device's network: Wi-Fi drops, then the phone is back on its home network.</summary>
		public void DisconnectDeviceNetwork()
		{
			var ssid = currentSSID;
			if (ConnectedToDeviceNetwork) {
				currentSSID = null;
				Task.Run(async () => {
					try {
						await Radio(endpoints[ssid], new { op = "ap", joined = false });
					} catch (Exception e) {
						Log.WriteLine($"wifi disconnect failed {e.Message}");
					}
					Raise(NetworkStatus.DISCONNECTED);
					Raise(NetworkStatus.CONNECTED);
				});
			}
		}

		/// <summary>Returns true at once; joining shows only through NetworkStatusChanged and the log.</summary>
		public bool ConnectToDeviceNetwork(UnpairedDevice device)
		{
			Task.Run(async () => {
				try {
					await Radio(endpoints[device.Ssid], new { op = "ap", joined = true });
				} catch (Exception e) {
					Log.WriteLine($"Failed to add network {device.Ssid} {e.Message}");
					return;
				}
				currentSSID = device.Ssid;
				Log.WriteLine("wifi config saved");
				Raise(NetworkStatus.DISCONNECTED);
				Raise(NetworkStatus.CONNECTED);
			});
			return true;
		}

		public bool ConnectedToDeviceNetwork => currentSSID != null && currentSSID.StartsWith(MELDERIO_SSID_PREFIX, StringComparison.InvariantCulture);

		public bool IsWifiEnabled => true;

		public string IP => "127.0.0.1";

		public List<string> SSIDs => ssids;

		public ObservableCollection<UnpairedDevice> UnpairedDevices { get; } = new ObservableCollection<UnpairedDevice>();

		public string CurrentSSID => currentSSID;
	}

	/// <summary>Notifications are printed; a cleared one says so.</summary>
	public class LocalNotifier : ILocalNotifier
	{
		readonly Phone phone;
		readonly ConcurrentDictionary<int, string> shown = new ConcurrentDictionary<int, string>();

		public LocalNotifier(Phone phone)
		{
			this.phone = phone;
		}

		public void Show(string title, string msg, int id = 0, bool noisy = false)
		{
			if (title != null && msg != null) {
				shown[id] = title;
				phone.Print($"[notification{(noisy ? ", noisy" : "")}] {title}: {msg}");
			}
		}

		public void ShowMultiline(string title, string[] lines, int id = 0, bool noisy = false)
		{
			if (title != null) {
				shown[id] = title;
				phone.Print($"[notification{(noisy ? ", noisy" : "")}] {title}: {string.Join(" / ", lines)}");
			}
		}

		public void Clear(int id)
		{
			if (shown.TryRemove(id, out string title)) {
				phone.Print($"[notification cleared] {title}");
			}
		}
	}

	public class Package : IPackage
	{
		public string Version() => typeof(App).Assembly.GetName().Version.ToString(3);
	}

	/// <summary>The user lets the app turn Bluetooth on.</summary>
	public class BluetoothPlatform : IBluetoothPlatform
	{
		public Task Enable()
		{
			CrossBluetoothLE.Current.State = BluetoothState.On;
			return Task.CompletedTask;
		}
	}

	/// <summary>The prompt dialog: the next line typed is the answer; the cancel button's text cancels.</summary>
	class Dialogs : IUserDialogs
	{
		readonly Phone phone;

		public Dialogs(Phone phone)
		{
			this.phone = phone;
		}

		public async Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default)
		{
			cancelText = cancelText ?? "Cancel";
			var line = await phone.Ask($"[prompt] {(title == null ? "" : title + ": ")}{message} ({placeholder})  type the answer, or {cancelText}");
			return new PromptResult(!string.Equals(line, cancelText, StringComparison.OrdinalIgnoreCase), line);
		}
	}

	/// <summary>The camera and the gallery ask for an image file's path; an empty line cancels.</summary>
	class Media : IMedia
	{
		readonly Phone phone;

		public Media(Phone phone)
		{
			this.phone = phone;
		}

		public Task<bool> Initialize() => Task.FromResult(true);
		public bool IsCameraAvailable => true;
		public bool IsTakePhotoSupported => true;
		public bool IsPickPhotoSupported => true;

		public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Photo("[camera] the path of an image file to take as the photo (empty: cancel)");

		public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Photo("[gallery] the path of an image file to pick (empty: cancel)");

		async Task<MediaFile> Photo(string question)
		{
			var path = await phone.Ask(question);
			return path == "" ? null : new MediaFile(path);
		}
	}

	/// <summary>The share sheet prints what is shared.</summary>
	class ShareSheet : IShare
	{
		readonly Phone phone;

		public ShareSheet(Phone phone)
		{
			this.phone = phone;
		}

		public Task<bool> Share(ShareMessage message)
		{
			phone.Print($"[share] {message.Title}: {message.Text} {message.Url}");
			return Task.FromResult(true);
		}
	}
}
