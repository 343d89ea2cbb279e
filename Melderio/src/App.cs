/*
 * Connects the platform services (Wi-Fi config, device discovery, BLE and park mode) to
 * Xamarin.Forms, keeps the active cooking sessions and shows local notifications with their sensor
 * readings. The constructor subscribes to service events and re-sends them through MessagingCenter
 * under the string constants below, with the App as sender. OnStart loads or creates the user on a
 * background task, starts discovery and Wi-Fi config, and builds the first page through Reload.
 * OnSleep and OnResume stop and restart those two services. UpdateActiveSessions merges sessions
 * fetched from the cloud into ActiveSessions, removes sessions no longer returned and refreshes
 * their notifications. UpdateSessionValues does the same update for a single session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MonkeyCache.LiteDB;
using Xamarin.Forms;

namespace Melderio
{
	public class App : Application
	{
		public INavigation Navigation { get; set; }
		public Discover Discover { get; set; }
		public BLE Ble { get; set; }
		public ParkModeService ParkModeService { get; set; }
        public string LastWifiSetupDevice;

        /// <summary>
        /// Keyed by SessionID. UpdateActiveSessions adds and removes entries, and
        /// UpdateSessionValues only reads them. The hash of the same key is the local notification
        /// id.
        /// </summary>
        public ConcurrentDictionary<string, MelderioSession> ActiveSessions { get; set; } = new ConcurrentDictionary<string, MelderioSession>();
        public IWifiConfig WifiConfig { get; set; }
        public bool InFirstRun { get; set; }
		public MelderioUser User { get; set; }
		public string NotificationId { get; set; }
		public string NotificationType { get; set; }
		public bool Sleeping { get; set; }

		public static Action<string> PostSuccessFacebookAction { get; set; }

		/// <summary>
		/// Forwards to ParkModeService.Enabled, so the constructor must have created the service
		/// before this is read or written.
		/// </summary>
		public bool ParkMode
		{
			get
			{
				return ParkModeService.Enabled;
			}
			set
			{
				ParkModeService.Enabled = value;
			}
		}

		public bool UpdatePending { get; set; }

		/// <summary>
		/// type and id wait here until Reload hands them to HomePage once. WifiConfig events are
		/// subscribed right away, so a platform IWifiConfig must be registered with
		/// DependencyService.
		/// </summary>
		public App (string type = null, string id = null)
		{
			WifiConfig = DependencyService.Get<IWifiConfig> ();
			Discover = new Discover ();
			Ble = new BLE ();
			ParkModeService = new ParkModeService ();

			Barrel.ApplicationId = "melderio";

			// Only CONNECTED is handled. Discovered devices are cleared before discovery restarts,
			// so devices seen on the previous network do not stay listed.
			WifiConfig.NetworkStatusChanged += (NetworkStatus obj) =>
			{
				switch (obj)
				{
					case NetworkStatus.CONNECTED:
						Log.WriteLine ("clearing devices");
						Discover.Devices.Clear ();
						Discover.Start ();
						break;
				}
			};

			// Collection changes are sent without a payload, so subscribers read the collection
			// from App again. Only the BLE disconnect and state messages carry the device or the
			// state as argument.
			WifiConfig.UnpairedDevices.CollectionChanged += (sender, e) =>
			{
				MessagingCenter.Send (this, UNPAIRED_DEVICES_CHANGED);
			};

			Discover.Devices.CollectionChanged += (sender, e) =>
			{
				MessagingCenter.Send (this, DEVICES_CHANGED);
			};
			Ble.Devices.CollectionChanged += (sender, e) =>
			{
				MessagingCenter.Send (this, BLE_DEVICES_CHANGED);
			};
			Ble.DeviceConnected += (dev) =>
			{
				MessagingCenter.Send (this, BLE_CONNECTED);
			};
			Ble.DeviceDisconnected += (dev) =>
			{
				MessagingCenter.Send (this, BLE_DISCONNECTED, dev);
			};
			Ble.StateChanged += (state) =>
			{
				MessagingCenter.Send (this, BLE_STATE_CHANGED, state);
			};

            NotificationType = type;
            NotificationId = id;
		}

		/// <summary>
		/// Message names for MessagingCenter. A subscriber must use the same string and the App
		/// type as sender.
		/// </summary>
		public const string DEVICES_CHANGED = "DevicesChanged";
		public const string UNPAIRED_DEVICES_CHANGED = "UnpairedDevicesChanged";
		public const string BLE_DEVICES_CHANGED = "BleDevicesChanged";
		public const string BLE_CONNECTED = "BleConnected";
		public const string BLE_DISCONNECTED = "BleDisconnected";
		public const string BLE_STATE_CHANGED = "BleStateChanged";
		public const string START_MESSAGE = "WatcherStartMessage";
		public const string STOP_MESSAGE = "WatcherStopMessage";
        public const string USER_CHANGED = "UserChanged";
        public const string SESSION_DELETED = "SessionDeleted";
        public const string RECIPE_DELETED = "RecipeDeleted";

        private string deviceToken;

		/// <summary>
		/// Assigning a non-null token while a User exists starts a background subscription that the
		/// setter does not await. NotifyUserChanged assigns the same value again to rerun this for
		/// a new user.
		/// </summary>
		public string DeviceToken
		{
			get { return deviceToken; }
			set
			{
				deviceToken = value;
				if (User != null && deviceToken != null)
				{
					Task.Factory.StartNew (async () =>
					{
						await User.SubscribeNotifications (deviceToken);
					});
				}
			}
		}

		/// <summary>
		/// Even sensor IDs are probes and ID+1 is that probe's air sensor. A probe whose air sensor
		/// has no reading gets its own line. Otherwise its text is held until the air sensor comes
		/// next in the array; an air reading whose probe has none is left out. Example: sensors 0
		/// and 1 give one line "title: 160.0° air-label: 225.0°".
		/// </summary>
		private void SendNotification (MelderioSession session)
		{
			MelderioSensor[] sensors = session.Sensors;
			// Same hash of SessionID that RemoveActiveSession passes to Clear, so a session keeps
			// updating one notification.
			int notificationId = session.SessionID.GetHashCode ();
			ILocalNotifier notifier = DependencyService.Get<ILocalNotifier> ();

			var labels = new List<string>();
			string txt = null;
			foreach (MelderioSensor sensor in sensors)
			{
				if (sensor != null && sensor.Last != null)
				{
					// Probe
					if ((sensor.ID % 2) == 0) {
						txt = $"{sensor.Title}: {sensor.Last.Value:F1}°";
						MelderioSensor airSensor = sensors.FirstOrDefault (arg => arg.ID == sensor.ID + 1);
						if (airSensor == null || airSensor.Last == null) {
							labels.Add (txt);
						}
					} else if (sensors.Any (arg => arg != null && arg.ID == sensor.ID - 1 && arg.Last != null)) {
						txt = txt + $" {AppResources.ProbeAirTempLabelText}: {sensor.Last.Value:F1}°";
						labels.Add (txt);
					}
				}
			}

			// When no probe has a reading, nothing is shown and any earlier notification for the
			// session stays as it was.
			if (labels.Count > 0)
			{
				notifier.ShowMultiline (session.Title, labels.ToArray(), notificationId, false);
			}
		}

		/// <summary>
		/// Sessions not already in ActiveSessions are ignored. After the new readings are applied,
		/// every sensor runs its stall check, and the notification is posted on the main thread.
		/// Exceptions are logged and swallowed.
		/// </summary>
		public void UpdateSessionValues(string SessionID, MelderioSensor[] sensors)
        {
            try
            {
                MelderioSession session = null;
                ActiveSessions.TryGetValue(SessionID, out session);

                if (session != null)
                {
                    session.UpdateSensors(sensors);
                    foreach (MelderioSensor sensor in session.Sensors)
                    {
                        sensor.CheckForStall();
                    }
                    
                    Device.BeginInvokeOnMainThread(new Action(() => {
                        SendNotification(session);
                    }));
                }

            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to update session values {0}", e.Message));
            }
        }

		/// <summary>
		/// TryRemove does nothing for an unknown id, but the notification clear still runs, on the
		/// main thread.
		/// </summary>
		public void RemoveActiveSession(String sessionId)
		{
			MelderioSession session = null;
			ActiveSessions.TryRemove (sessionId, out session);

			Device.BeginInvokeOnMainThread (new Action (()=>
			{
				DependencyService.Get<ILocalNotifier> ().Clear (sessionId.GetHashCode ());
			}));
		}

		/// <summary>
		/// ORs UpdateNeeded over all discovered devices, so an empty list gives false. The badge is
		/// only synced when the main page's type is exactly HomePage.
		/// </summary>
		public void SyncUpdatePending()
		{
			UpdatePending = false;
			foreach (MelderioDevice device in Discover.Devices)
			{
				UpdatePending |= device.UpdateNeeded;
			}
			Device.BeginInvokeOnMainThread (() =>
			{
				if (this.MainPage.GetType () == typeof (HomePage))
				{
					(this.MainPage as HomePage).SyncUpdateBadge (UpdatePending);
				}
			});
		}

		public async Task UpdateActiveSessions()
		{
			try
			{
				// Sessions of the stored user id, fetched with the cache turned off.
				var sessions = await MelderioCloud.GetSessions (Settings.UserID, true, 0, 4, cache: false);

				foreach (MelderioSession session in sessions)
				{
					// GetOrAdd returns the stored session when there is one. Otherwise it stores
					// the fetched one, and the merge below then compares that session with itself.
					MelderioSession activeSession = ActiveSessions.GetOrAdd (session.SessionID, session);

					if (activeSession != null)
					{
						// Update Sensors list
                        foreach (var sensor in session.Sensors)
                        {
                            // Sensors are matched by ID. A known sensor takes the fetched Last
                            // reading, an unknown one is appended, and sensors absent from the
                            // fetch are kept. Example: active {0,1}, fetched {0,2} gives sensor 0
                            // updated, 2 appended and 1 kept.
                            MelderioSensor activeSensor = activeSession.Sensors.FirstOrDefault(arg => arg.ID == sensor.ID);
                            if (activeSensor != null)
                            {
                                activeSensor.Last = sensor.Last;   
                            }
                            else
                            {
                                activeSession.Sensors = activeSession.Sensors.Append(sensor).ToArray();
                            }
                        }

                        activeSession.MelderioSerialNumber = session.MelderioSerialNumber;
                        // Users are combined without duplicates, using the users' Equals.
                        activeSession.Users = activeSession.Users.Union(session.Users).ToArray();
					}
				}

				
				// ConcurrentDictionary.Values returns a snapshot, so RemoveActiveSession can
				// remove entries inside this loop. Sessions still returned get a refreshed
				// notification.
				foreach (MelderioSession session in ActiveSessions.Values)
				{
					MelderioSession found = null;
					foreach (MelderioSession sess in sessions)
					{
						if (sess.SessionID.Equals (session.SessionID))
						{
							found = sess;
							break;
						}
					}
					
					if (found == null)
					{
						RemoveActiveSession (session.SessionID);
					}
					else
					{
						Device.BeginInvokeOnMainThread (new Action (() => {
							SendNotification (session);
						}));
					}
				}
				
				// Park mode is polled only after the sessions have been refreshed, and only while
				// it is enabled.
				if (ParkMode) {
					await ParkModeService.Poll ();
				}
			}
			catch (Exception e)
			{
				// A failure in the fetch or the poll is only logged, and ActiveSessions may then
				// be partly merged.
				Log.WriteLine (string.Format ("failed to update sessions {0}", e.Message));
			}
		}
		/// <summary>
		/// Before the first run is done, shows StartPage in a NavigationPage and keeps its
		/// Navigation, which NextPage and InWifiSetup use. Otherwise HomePage gets the pending
		/// notification type and id, which are cleared so a later Reload does not open them again.
		/// </summary>
		public void Reload ()
		{
			Log.WriteLine ("app Reload");
            if (!Settings.FirstRunDone) {
                InFirstRun = true;
                MainPage = (new NavigationPage(new StartPage()));
				
				Navigation = MainPage.Navigation;
            } else {
                InFirstRun = false;
                MainPage = new HomePage (NotificationType, NotificationId);
                NotificationType = null;
                NotificationId = null;
            }
		}

		/// <summary>
		/// During the first run, pushes StartCookingPage onto the stack Reload kept. Otherwise the
		/// selection is reloaded.
		/// </summary>
		public void NextPage ()
		{
			if (InFirstRun)
			{
				Navigation.PushAsync (new StartCookingPage ());
			}
			else
			{
				ReloadSelected ();
			}
		}

		/// <summary>
		/// When HomePage is shown, it ends first-run mode and lets the page reload its selection.
		/// Otherwise Reload picks the page again from Settings.FirstRunDone.
		/// </summary>
		public void ReloadSelected ()
		{
			if (this.MainPage.GetType () == typeof (HomePage))
			{
                InFirstRun = false;
				((HomePage)this.MainPage).ReloadSelected ();
			}
			else
			{
				Reload ();
			}
		}

		/// <summary>
		/// Has no effect unless the main page is a HomePage.
		/// </summary>
		public void NavigateTo (Type page)
		{
			if (this.MainPage.GetType () == typeof (HomePage))
			{
				((HomePage)this.MainPage).NavigateTo (page);
			}
		}

		/// <summary>
		/// True when the top page of the kept Navigation stack is one of the two Wi-Fi pages.
		/// Navigation must be set by Reload and the stack must not be empty.
		/// </summary>
		public bool InWifiSetup
		{
			get
			{
				var currentPage = Navigation.NavigationStack [Navigation.NavigationStack.Count - 1].GetType ();
				return (currentPage == typeof (WifiHowtoPage) || currentPage == typeof(WifiSettingsPage));
			}
		}

		public void NotifyUserChanged ()
		{
			MessagingCenter.Send (this, USER_CHANGED);
			// Assigning the same value reruns the setter, so the new User subscribes with the
			// current token.
			DeviceToken = DeviceToken;
		}

		// Handle when your app starts
		protected override void OnStart()
		{
			// The user setup, service start and firmware download run on a background task, while
			// Reload builds the page at once. The first page can therefore appear before the user
			// is loaded.
			Sleeping = false;
			
			Task.Factory.StartNew(async () =>
			{
				// With no stored user id, a new cloud user is created.
				if (string.IsNullOrWhiteSpace (Settings.UserID))
				{
					try
					{
						await MelderioUser.SetAppUser(await MelderioCloud.NewUser());
					}
					catch (Exception e)
					{
						Log.WriteLine(string.Format("NewUser failed {0}", e.Message));
					}
				}
				else
				{
					// load cache
					try
					{
						Log.WriteLine(string.Format("Looking up cached user"));
						// The first lookup passes true and sets an early user if one is found. The
						// second lookup passes false and replaces it, creates a new user when it
						// returns null, and copies a stored AuthToken onto the user it found.
						MelderioUser user = await MelderioCloud.GetUser(Settings.UserID, true);
						if (user != null)
						{
							await MelderioUser.SetAppUser(user);
						}
					}
					catch(Exception)
					{
						Log.WriteLine("failed to get cached user");
					}

					try
					{
						MelderioUser user = await MelderioCloud.GetUser(Settings.UserID, false);

                        if (user == null) {
                            user = await MelderioCloud.NewUser();
                        } else if (!String.IsNullOrWhiteSpace(Settings.AuthToken)) {
                            user.AuthToken = Settings.AuthToken;
                        }

						await MelderioUser.SetAppUser (user);
					}
					catch (Exception e)
					{
						Log.WriteLine(string.Format("GetUser failed {0}", e.Message));
					}
				}
					
				// Runs even when the user setup failed, because each failure is caught above. The
				// park mode service starts only when it is enabled.
				Discover.Start ();
				WifiConfig.Start ();
                
				MelderioCache.RemoveExpired ();
				if(ParkMode)
				{
					ParkModeService.Start ();
				}
                
				await MelderioFirmware.DownloadLatest();
			});
			
			Reload();
		}

		protected override void OnSleep()
		{
			// The Sleeping flag pairs OnSleep with OnResume, so repeated calls do not stop or
			// start the services twice.
			if(!Sleeping)
			{
				Sleeping = true;
				Discover.Stop ();
				WifiConfig.Stop ();
			}
		}

		protected override void OnResume()
		{
			if(Sleeping)
			{
				Sleeping = false;
				Discover.Start ();
				WifiConfig.Start ();
			}
		}
	}
}
