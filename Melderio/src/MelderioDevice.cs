/*
 * Models one device: its address, an identity kept as a UUID built from a serial number,
 * cloud-held info and the three firmware version parts. Instance methods pull the name, info and
 * version through MelderioCloud or Client; most of them catch and log failures, so callers see
 * null or unchanged values. UpdateFirmware compares the device's versions with the latest or saved
 * set, gathers only the differing images, disconnects, then uploads while a one-second timer
 * reports estimated progress. Static helpers pick a first local device from discovery or the
 * park-mode service, preferring the user's own serials, and use it for the connection check and
 * the duty calls.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
	public class MelderioDevice : System.ComponentModel.INotifyPropertyChanged
	{
		private string name;

		public const int WifiModeClient = 0;
		public const int WifiModeAP = 1;
		public const int WifiModeConcurrent = 2;

		/// <summary>
		/// Receives percent values from updateProgress during UpdateFirmware, from 0 at the start
		/// to 100 at the end or on failure.
		/// </summary>
		public event FirmwareUpdateProgressHandler FirmwareUpdateProgressChanged;

		public string IP { get; set; }
		public int Port { get; set; }
		public string UUID { get; set; }
		public MelderioClient Client { get; set; }
		
		public bool AskedToPair { get; set; }
		
		public MelderioDeviceInfo DeviceInfo { get; set; }

		public bool UpdateNeeded { get; set; }

		/// <summary>
		/// Falls back to "Melderio" when the stored name is null, empty or whitespace; the setter
		/// raises PropertyChanged on every set, even when the value is unchanged.
		/// </summary>
		public string Name
		{
			get
			{
				if (string.IsNullOrWhiteSpace(name))
				{
					return "Melderio";
				}
                
                return name;
			}

			set
			{
				name = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name)));
			}
		}
		public string FirmwareVersion { get; set; }

		public static string HostingIP = "192.168.0.1";

		/// <summary>
		/// True only when IP exactly equals the static HostingIP; a null IP gives false.
		/// </summary>
		public bool Hosting { 
			get
			{
				return IP != null && IP.Equals(HostingIP);
			}
        }

		/// <summary>
		/// FirmwareVersion is read as three semicolon-separated parts, bootloader;main;wifi, and
		/// this getter and the two below pick parts 0, 1 and 2. For "a;b;c" they give "a", "b" and
		/// "c"; for "a;b" or a null version all three give null.
		/// </summary>
		public string BootloaderVersion
		{
			get
			{
				if(FirmwareVersion != null)
				{
                    var versions = FirmwareVersion.Split(';');
					if(versions.Count() == 3)
					{
						return versions[0];
					}
				}
				return null;
			}
		}

        public string MainVersion
        {
            get
            {
                if (FirmwareVersion != null)
                {
                    var versions = FirmwareVersion.Split(';');
                    if (versions.Count() == 3)
                    {
                        return versions[1];
                    }
                }
                return null;
            }
        }

        public string WifiVersion
        {
            get
            {
                if (FirmwareVersion != null)
                {
                    var versions = FirmwareVersion.Split(';');
                    if (versions.Count() == 3)
                    {
                        return versions[2];
                    }
                }
                return null;
            }
        }

		/// <summary>
		/// There is no separate serial field: the getter derives the serial from UUID and the
		/// setter overwrites UUID.
		/// </summary>
		public string SerialNumber
		{
			get
			{
				return UuidToSerialNumber(UUID);
			}

			set
			{
				UUID = SerialNumberToUUID(value);
			}
		}

		/// <summary>
		/// Returns the last 12 characters, or null for blank or shorter input. Because
		/// SerialNumberToUUID only appends the serial to a fixed prefix, the round trip gives back
		/// the same serial only when it is exactly 12 characters long.
		/// </summary>
		public static string UuidToSerialNumber(string uuid)
		{
			if(string.IsNullOrWhiteSpace(uuid) || 12 > uuid.Length)
			{
				return null;
			}
			return uuid.Substring(uuid.Length - 12);
		}

		public static string SerialNumberToUUID(string serial)
		{
			if(string.IsNullOrWhiteSpace(serial))
			{
				return null;
			}
			return string.Format("5A765D85-2B4B-4B96-9BBB-{0}", serial);
		}

		/// <summary>
		/// The user's local list is changed only after the cloud call succeeds; any failure is
		/// logged and swallowed, so callers cannot tell whether linking worked.
		/// </summary>
		public async Task LinkDevice(MelderioUser user)
		{
			try
			{
				await MelderioCloud.LinkDevice(SerialNumber, user.UID);
				user.AddMelderio(SerialNumber);
			}
			catch (Exception e)
			{
                Log.WriteLine($"LinkDevice failed {e.Message}");
			}
		}

		public async Task UnlinkDevice(MelderioUser user)
		{
			try
			{
				await MelderioCloud.UnlinkDevice(SerialNumber, user.UID);
				user.RemoveMelderio(SerialNumber);
			}
			catch (Exception e)
			{
				Log.WriteLine($"UnlinkDevice failed {e.Message}");
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Does nothing without a serial; on failure Name keeps its previous value.
		/// </summary>
		public async Task LookupName()
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(SerialNumber))
				{
					Name = await MelderioCloud.GetDeviceName(SerialNumber);
				}
			}
			catch(Exception e)
			{
				Log.WriteLine($"GetName failed {e.Message}");
			}
		}

		/// <summary>
		/// On success, both DeviceInfo and Name are replaced from the cloud record; on failure both
		/// keep their previous values.
		/// </summary>
		public async Task UpdateDeviceInfo()
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(SerialNumber))
				{
					DeviceInfo = await MelderioCloud.GetDevice(SerialNumber);
					Name = DeviceInfo.Name;
				}
			}
			catch (Exception e)
			{
				Log.WriteLine($"GetDevice failed {e.Message}");
			}
		}
		
		/// <summary>
		/// LastContact is converted from a JS time and compared with UTC now; older than two
		/// minutes counts as too long. With no DeviceInfo this is false, so LastContactOk is then
		/// true.
		/// </summary>
		public bool LastContactTooLong
		{
			get
			{
				return DeviceInfo != null && (DateTime.UtcNow - DateUtil.FromJsTime(DeviceInfo.LastContact) > TimeSpan.FromMinutes(2));
			}
		}

        public bool LastContactOk
        {
            get
            {
                return !LastContactTooLong;
            }
        }

		/// <summary>
		/// On failure returns null and leaves FirmwareVersion as it was.
		/// </summary>
		public async Task<string> LookupDeviceVersion()
		{
			try
			{
				FirmwareVersion = await Client.GetVersion();
				Log.WriteLine("Got version:" + FirmwareVersion);
				return FirmwareVersion;
			}
			catch (Exception e)
			{
				Log.WriteLine($"Get version failed {e.Message}");
			}
			return null;
		}

		static public bool HasLotus()
		{
			MelderioDevice d = GetFirstLocalDevice();
			if(d != null && d.DeviceInfo != null && d.DeviceInfo.Period > 0)
			{
				return true;
			}
			return false;
		}

        /// <summary>
        /// Returns -1 when there is no local device or it has no cloud info.
        /// </summary>
        static public int LotusGetPWMDuty()
        {
            MelderioDevice d = GetFirstLocalDevice();
            if (d == null || d.DeviceInfo == null)
            {
                return -1;
            }
            return d.DeviceInfo.Duty;
        }

        /// <summary>
        /// Sends the duty to the device first, then to the cloud; with no local device nothing is
        /// sent.
        /// </summary>
        static public async Task LotusSetPWMDuty(int duty)
        {
            var d = MelderioDevice.GetFirstLocalDevice();
			if(d != null)
			{
				await d.Client.LotusSetPWMDuty(duty);
                await MelderioCloud.LotusSetPWMDuty(d.SerialNumber, duty);
			}
        }

        /// <summary>
        /// Without a local device, takes the serial of the first active session that has one and,
        /// if the user's Lokis list contains it, builds a bare device from it. The result is true
        /// only when fresh cloud info was fetched and its last contact is within two minutes.
        /// </summary>
        static public async Task<bool> ConnectionOK()
        {
            var dev = MelderioDevice.GetFirstLocalDevice();
            if (dev == null)
            {
                var app = (App)Application.Current;
                string activeMelderioSN = null;
                foreach (var s in app.ActiveSessions.Values)
                {
                    if (s.MelderioSerialNumber != null)
                    {
                        activeMelderioSN = s.MelderioSerialNumber;
                        break;
                    }
                }
                if (activeMelderioSN != null)
                {
                    var melderioSN = app.User?.Lokis.FirstOrDefault(arg => arg.Equals(activeMelderioSN));
                    if (melderioSN != null)
                    {
                        dev = CreateDevice(melderioSN);
                    }
                }
            }
            if (dev != null)
            {
                await dev.UpdateDeviceInfo();
                return dev.DeviceInfo != null && dev.LastContactOk;
            }
            return false;
        }

		/// <summary>
		/// Compares only main and WiFi, not the bootloader. When the cloud fetch fails or the
		/// device version is unknown it returns false and leaves UpdateNeeded untouched.
		/// </summary>
		public async Task<bool> CheckUpdateNeeded()
		{
			MelderioFirmware cloudVersions = null;
			try
			{
				cloudVersions = await MelderioCloud.GetFirmware();
			}
			catch(Exception e)
			{
				Log.WriteLine($"failed to get fw from cloud {e.Message}");
			}
			if (cloudVersions == null || FirmwareVersion == null)
			{
				return false;
			}
			UpdateNeeded = (!cloudVersions.Main.Equals(MainVersion) || !cloudVersions.WiFi.Equals(WifiVersion));
			return UpdateNeeded;
		}

		void updateProgress(int progress)
		{
			Log.WriteLine(string.Format("fw update progress {0}", progress));
			FirmwareUpdateProgressChanged?.Invoke(progress);
		}

		/// <summary>
		/// Progress runs in phases: downloads report each part's progress divided by ten and offset
		/// by 0, 10 or 20, and the upload estimate then fills 30 to 100.
		/// </summary>
		public async Task<bool> UpdateFirmware(bool force = false)
		{
            bool useSaved = false;

            Log.WriteLine("starting fw update");
            
            updateProgress(0);

			if (null == await LookupDeviceVersion())
			{
				Log.WriteLine("failed to get current version");
				updateProgress(100);
				return false;
			}

			var latestVersions = await MelderioFirmware.GetLatestVersions();
            if (latestVersions == null)
            {
                // When the latest versions cannot be fetched, the saved version set is used and
                // images are taken from saved copies instead of downloaded.
                latestVersions = MelderioFirmware.GetSavedVersions();
                if (latestVersions == null)
                {
                    Log.WriteLine("no saved versions");
                    updateProgress(100);
                    return false;
                }
                useSaved = true;
            }

			byte[] bootloader_fw = null;
			byte[] main_fw = null;
			byte[] wifi_fw = null;

			// Estimated upload seconds: 5 for the bootloader, 5 for main, 170 for WiFi, plus 20 if
			// any part is sent. Main plus WiFi gives 5 + 170 + 20 = 195.
			int time_left = 0;

			if (!latestVersions.Bootloader.Equals(BootloaderVersion))
			{
				Log.WriteLine($"downloading bootloader.fw");
				time_left += 5;

                if (useSaved)
                {
                    bootloader_fw = MelderioFirmware.GetSavedBootloader();
                }
                else
                {
                    bootloader_fw = await MelderioCloud.DownloadBootloader(latestVersions.Bootloader, progress =>
                            {
                                updateProgress(progress / 10);
                            });
                }
			}

			// With force set, the main image is sent even when its version already matches.
			if (!latestVersions.Main.Equals(MainVersion) | force)
			{
				Log.WriteLine($"downloading main.fw");
				time_left += 5;

                if (useSaved)
                {
                    main_fw = MelderioFirmware.GetSavedMain();
                }
                else
                {
                    main_fw = await MelderioCloud.DownloadMain(latestVersions.Main,
                            progress =>
                            {
                                updateProgress((progress / 10) + 10);
                            });
                }
			}


			if (!latestVersions.WiFi.Equals(WifiVersion))
			{
				Log.WriteLine($"downloading wifi.fw");
				time_left += 170;

                if (useSaved)
                {
                    wifi_fw = MelderioFirmware.GetSavedWifi();
                }
                else
                {
                    wifi_fw = await MelderioCloud.DownloadWifi(latestVersions.WiFi,
                            progress =>
                            {
                                updateProgress((progress / 10) + 20);
                            });
                }
			}

			if (time_left > 0)
			{
				time_left += 20;
			}

			// The client is disconnected before the upload, including when no image was gathered.
			await Client.Disconnect();

			if (null != bootloader_fw || null != main_fw || null != wifi_fw)
			{
				int total_time = time_left;
				// Each tick removes one second and reports 30 + 70 × elapsed/total; with a total
				// of 195, after 39 ticks that is 30 + 14 = 44. The timer stops when time_left
				// reaches zero, which reports 100, and it runs on after this method has returned.
				Device.StartTimer(TimeSpan.FromSeconds(1), () =>
				{
					--time_left;
					var progress = (((double)total_time - (double)time_left) / ((double)total_time)) * (70);
					Device.BeginInvokeOnMainThread(() => updateProgress((int)(progress + 30.0)));
					return (time_left > 0);
				});

				Log.WriteLine("uploading fw");
				await Client.UploadFirmware(bootloader_fw, main_fw, wifi_fw);

				return true;
			}
			// Nothing differed, so progress is closed at 100 and false tells the caller no upload
			// happened.
			updateProgress(100);
			return false;
		}

		public bool Active { get; set; }


	    /// <summary>
	    /// Only the serial is set, which fills UUID; IP, Client and DeviceInfo stay unset.
	    /// </summary>
	    public static MelderioDevice CreateDevice(string sn)
	    {
	        return new MelderioDevice {SerialNumber = sn};
	    }

		/// <summary>
		/// Among discovered devices, returns the first whose serial appears in the user's Lokis,
		/// checked in Lokis order, else the first discovered device. In park mode with park-mode
		/// devices, that result is replaced by the same choice over the park-mode list. Returns
		/// null when neither list supplies a device.
		/// </summary>
		public static MelderioDevice GetFirstLocalDevice()
		{
			var app = ((App)Application.Current);
			MelderioDevice dev = null;
			if (app.Discover.Devices.Count > 0)
			{
				if (null != app.User)
				{
					foreach (var melderio_id in app.User.Lokis)
					{
						dev = app.Discover.Devices.FirstOrDefault(d => d.SerialNumber == melderio_id);
						if (dev != null)
						{
							break;
						}
					}
				}
				if (null == dev)
				{
					dev = app.Discover.Devices.First();
				}
			}
			if (app.ParkMode && app.ParkModeService.Devices.Count > 0)
			{
				dev = null;
				if (null != app.User)
				{
					foreach (var melderio_id in app.User.Lokis)
					{
						dev = app.ParkModeService.Devices.FirstOrDefault(d => d.SerialNumber == melderio_id);
						if (dev != null)
						{
							break;
						}
					}
				}
				if (null == dev)
				{
					dev = app.ParkModeService.Devices.First();
				}
			}
			return dev;
		}
		

	}
}
