/*
 * Guides the user through putting a Melderio device on a Wi-Fi network by swapping the page
 * Content between four layouts: searching, connecting, retry and the network form. OnAppearing
 * starts a BLE scan and a Wi-Fi scan and subscribes to app messages. A BLE device that is found
 * gets connected and associated through melderioBleDev, whose scan results open the form. A
 * discovered device that is hosting its own network instead supplies its SSID list through
 * getSSIDList. saveNetwork sends the SSID and password, then either a DevicesChanged message leads
 * to WifiSetupDonePage or the timer leads to the retry or how-to screen. The searching and
 * connecting flags decide which handlers act.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace Melderio
{

	public class WifiSettingsPage : ContentPage
	{
		private ListView networkListView;
		/// <summary>
		/// Spinner shown while an SSID list is being fetched; hideNetworks shows it and
		/// showNetworks hides it again.
		/// </summary>
		private readonly ActivityIndicator gettingNetworks = new ActivityIndicator { IsRunning = true, Color = MelderioColor.DarkGrey };
		private readonly Label selectedNetworkLabel = new Label {FontSize = 14, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center};
		/// <summary>
		/// Shows the currently chosen network and starts hidden. Tapping it reopens the list, but
		/// only when the list has entries.
		/// </summary>
		private readonly Frame selectedNetworkFrame = new Frame
		{
			IsVisible = false, HeightRequest = 32, Padding = new Thickness(5), Margin=new Thickness(10), BackgroundColor = Color.White, HasShadow = false, BorderColor = MelderioColor.CoolGrey
		};
		/// <summary>
		/// Each layout has its own Skip button. A button is disabled when clicked so a second tap
		/// can't repeat the reload, and it is re-enabled when its layout is shown again.
		/// </summary>
		private readonly MelderioButton skipSearchButton = new MelderioButton
		{
			Text = AppResources.Skip.ToUpper(), Theme = MelderioButton.ButtonTheme.Light, VerticalOptions = LayoutOptions.EndAndExpand, Margin = new Thickness(30, 20)
		};
		private readonly MelderioButton skipConnectButton = new MelderioButton
		{
			Text = AppResources.Skip.ToUpper(), Theme = MelderioButton.ButtonTheme.Light, VerticalOptions = LayoutOptions.EndAndExpand, Margin = new Thickness(30, 0, 30, 20)
		};
		/// <summary>
		/// Disabled on click; saveNetwork re-enables it when the name is missing, and
		/// showPasswordEntry re-enables it when the form returns.
		/// </summary>
		private readonly MelderioButton saveButton = new MelderioButton
		{
			Text = AppResources.SaveButtonText.ToUpper(),
			Theme = MelderioButton.ButtonTheme.Dark,
			VerticalOptions = LayoutOptions.EndAndExpand,
			Margin = new Thickness(30, 0)
		};
		private readonly MelderioButton cancelButton = new MelderioButton
		{
			Text = AppResources.Cancel.ToUpper(), Theme = MelderioButton.ButtonTheme.Light, VerticalOptions = LayoutOptions.End, Margin = new Thickness(30, 0, 30, 20)
		};
		private readonly MelderioButton retryButton = new MelderioButton
		{
			Text = AppResources.Retry.ToUpper(), Theme = MelderioButton.ButtonTheme.Dark, VerticalOptions = LayoutOptions.EndAndExpand, Margin = new Thickness(30, 0)
		};

		private readonly MelderioButton skipRetryButton = new MelderioButton
		{
			Text = AppResources.Skip.ToUpper(), Theme = MelderioButton.ButtonTheme.Light, VerticalOptions = LayoutOptions.End, Margin = new Thickness(30, 0, 30, 20)
		};
		private Entry networkName;
		private Entry networkPassword;
		private Switch useManualNameSwitch;
		private Switch showPasswordSwitch;
		private StackLayout searchingLayout;
		private StackLayout connectingLayout;
		private View setNetworkLayout;
		private StackLayout networkListLayout;
		private StackLayout retryLayout;
		/// <summary>
		/// True from a successful send in saveNetwork until the device shows up, an error status
		/// arrives or the form is shown again; several message handlers act differently while it is
		/// set.
		/// </summary>
		private bool connecting = false;
		/// <summary>
		/// Keeps BLE status errors from stacking several alerts when more than one error status
		/// arrives.
		/// </summary>
		private bool showing_status_popup = false;
		/// <summary>
		/// True while startSearch's scanning is in effect; the BLE discovery and timeout handlers
		/// only act while it is set.
		/// </summary>
		private bool searching = false;
		/// <summary>
		/// Re-entry guard for getSSIDList, so reload taps and DevicesChanged messages don't overlap
		/// their requests.
		/// </summary>
		private bool gettingSsids = false;
		/// <summary>
		/// Bound as the list's ItemsSource, so it is changed only inside main-thread callbacks.
		/// </summary>
		private ObservableCollection<string> networks = new ObservableCollection<string>();
		private Timer timer;
		private readonly MelderioBleDevice melderioBleDev = new MelderioBleDevice();
		
		public WifiSettingsPage ()
		{
			var app = (App) Application.Current;
			Padding = new Thickness(30, 0);
			// Created with a 40 second span, not recurring and not started; startSearch and
			// saveNetwork start it and handleTimeout is its callback.
			timer = new Timer( handleTimeout, TimeSpan.FromSeconds(40), isRecurring: false, start: false);
			
			
			// The frame gets a shadow only on Android.
			if( Device.RuntimePlatform .Equals( "Android"))
			{
				selectedNetworkFrame.HasShadow = true;
			}

			networkName = new Entry{IsVisible = false, Margin=new 	Thickness(10)};
			useManualNameSwitch = new Switch {HorizontalOptions = LayoutOptions.Start, IsToggled = false, Margin = new Thickness(10)};
			// Switches between the typed-name entry and the scanned list, so only one source of
			// SSID is visible at a time.
			useManualNameSwitch.Toggled += (sender, e)=>{ 
				networkName.IsVisible = useManualNameSwitch.IsToggled; 
				networkListLayout.IsVisible = !useManualNameSwitch.IsToggled;
				if (useManualNameSwitch.IsToggled) {
					networkName.Focus ();
				}
			};
			var useManualLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
				Text = AppResources.ManualNetwork,
				TextColor = MelderioColor.DarkGrey
			};
			// Flipping the switch raises Toggled, so tapping the label runs the same handler as
			// tapping the switch.
			useManualLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					useManualNameSwitch.IsToggled = !useManualNameSwitch.IsToggled;
				})
			});
			
			networkPassword = new Entry { IsPassword = true,  Margin =new Thickness(10)};
			// Pressing return in the password field saves directly, without disabling the Save
			// button first.
			networkPassword.Completed += async (sender, e) => {
				await saveNetwork ();
			};
			showPasswordSwitch = new Switch {HorizontalOptions = LayoutOptions.Start, IsToggled = false, Margin = new Thickness(10)};
			showPasswordSwitch.Toggled += (sender, e) => { networkPassword.IsPassword = !showPasswordSwitch.IsToggled; };
			var showPasswordLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
				Text = AppResources.ShowPassword,
				TextColor = MelderioColor.DarkGrey
			};
			showPasswordLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					showPasswordSwitch.IsToggled = !showPasswordSwitch.IsToggled;
				})
			});
			selectedNetworkFrame.Content = selectedNetworkLabel;
			selectedNetworkFrame.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					// With an empty list the frame keeps showing the "none found" text instead of
					// opening an empty list.
					if( networks.Count() > 0) {
						selectedNetworkFrame.IsVisible = false;
						networkListView.IsVisible = true;
					}
				})
			});	
			
			networkListView = new ListView
			{
				HeightRequest = 144, IsVisible = false, ItemsSource = networks, ItemTemplate = new DataTemplate(typeof(WifiNetworkListElement)),
				Margin = new Thickness(10)
			};
			// The "." path binds each element itself, the SSID string, to the cell.
			networkListView.ItemTemplate.SetBinding (WifiNetworkListElement.SsidProperty, ".");
			networkListView.ItemTapped += (sender, e) => {
				// saveNetwork reads the ListView's SelectedItem, not this label text; the label
				// only mirrors the choice.
				selectedNetworkLabel.Text = (string) e.Item;
				networkListView.IsVisible = false;
				selectedNetworkFrame.IsVisible = true;
				networkPassword.Focus ();
			};
			saveButton.Clicked += async (sender, e) => {
				saveButton.IsEnabled = false;
				await saveNetwork();
			};
			// Same exit sequence as every Skip button: mark first run done, leave the device's
			// network, wait one second, then reload the app.
			cancelButton.Clicked += async (sender, e) => { 
				cancelButton.IsEnabled = false;
				Settings.FirstRunDone = true;
				app.WifiConfig.DisconnectDeviceNetwork();
				await Task.Delay(1000);
				app.Reload();
			};
			var reloadButton = new Image { Source = "icon_refresh.png", HorizontalOptions = LayoutOptions.End, HeightRequest = 32 };
			reloadButton.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command =  new Command( async () => {
					
						hideNetworks();
						// When associated over BLE, fresh results arrive later through
						// NewScanResults. Otherwise the list is fetched from the discovered
						// device's client on a background task.
						if( melderioBleDev.Associated)
						{
							await melderioBleDev.QueryScanResults();
						}
						else
						{
							Task.Factory.StartNew(getSSIDList);
						}
					
				})
			});
			// Hidden while a manual name is in use (see the switch handler).
			networkListLayout = new StackLayout
			{
				Children =
				{
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new Label {Text = AppResources.WiFiSetupHelpText, TextColor = MelderioColor.CoolGrey, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center},
							reloadButton
						}
					},
					selectedNetworkFrame,
					networkListView,
					gettingNetworks
				}
			};
			// The form that showPasswordEntry puts on screen.
			setNetworkLayout = new ScrollView
			{ 
				Content = new StackLayout
				{
					Children =
					{
						new Label
						{
							Text = AppResources.YourWifiNetwork, FontSize=MelderioFont.Large, Margin = new Thickness(30, 0, 30, 10), 
							HorizontalTextAlignment = TextAlignment.Center, TextColor = MelderioColor.DarkGrey, 
						},
						new Label
						{
							Text = AppResources.WeNeedToConnectMelderio, TextColor = MelderioColor.CoolGrey, HorizontalTextAlignment = TextAlignment.Center, 
							FontSize = MelderioFont.Medium, Margin = new Thickness(40, 0, 40, 40)
						},
						networkListLayout,
						networkName,
						new StackLayout
						{
							Orientation = StackOrientation.Horizontal,
							Children = { useManualNameSwitch, useManualLabel }
						},
						new Label{ Text = AppResources.WiFiPasswordPlaceholder, TextColor =MelderioColor.CoolGrey},
						networkPassword,
						new StackLayout
						{
							Orientation = StackOrientation.Horizontal,
							Children = { showPasswordSwitch, showPasswordLabel }
						},
						saveButton,
						cancelButton
					}
				}
			};
			skipSearchButton.Clicked += async (sender, e) => {
				skipSearchButton.IsEnabled =false;
				Settings.FirstRunDone = true;
				app.WifiConfig.DisconnectDeviceNetwork();
				await Task.Delay(1000);
				app.Reload();
			};
			searchingLayout = new StackLayout
			{
				Children =
				{
					new Label
					{
						Text = AppResources.LookingForYourMelderio, FontSize=MelderioFont.Large, Margin = new Thickness(30, 10, 30, 10), 
						HorizontalTextAlignment = TextAlignment.Center, TextColor = MelderioColor.DarkGrey, 
					},
					new Label
					{
						Text = AppResources.PleaseWaitWhileWeFindYourMelderio, TextColor = MelderioColor.CoolGrey, HorizontalTextAlignment = TextAlignment.Center, 
						FontSize = MelderioFont.Medium, Margin = new Thickness(40, 0, 40, 40)
					},
					new ActivityIndicator { IsRunning = true, Color = MelderioColor.DarkGrey },
					skipSearchButton
				}
			};
			skipConnectButton.Clicked += async (sender, e) => {
				skipConnectButton.IsEnabled = false;
				Settings.FirstRunDone = true;
				app.WifiConfig.DisconnectDeviceNetwork();
				await Task.Delay(1000);
				app.Reload();
			};
			connectingLayout = new StackLayout
			{
				Children =
				{
					new Label
					{
						Text = AppResources.Connecting, FontSize=MelderioFont.Large, Margin = new Thickness(30, 10, 30, 10), 
						HorizontalTextAlignment = TextAlignment.Center, TextColor = MelderioColor.DarkGrey, 
					},
					new Label
					{
						Text = AppResources.PleaseWaitWhileWeConnectYourMelderio, TextColor = MelderioColor.CoolGrey, HorizontalTextAlignment = TextAlignment.Center, 
						FontSize = MelderioFont.Medium, Margin = new Thickness(40, 0, 40, 40)
					},
					new ActivityIndicator { IsRunning = true, Color = MelderioColor.DarkGrey },
					skipConnectButton
				}
			};
			
			// Retry disables itself and restarts the whole search, which re-enables the Skip
			// button of the searching layout.
			var retryCommand = new Command(async () => {
				retryButton.IsEnabled = false;
				await startSearch();
			});
			retryButton.Command =  retryCommand;
			skipRetryButton.Clicked += async (sender, e) => {
				skipRetryButton.IsEnabled = false;
				Settings.FirstRunDone = true;
				app.WifiConfig.DisconnectDeviceNetwork();
				await Task.Delay(1000);
				app.Reload();
			};
			retryLayout = new StackLayout
			{
				Children =
				{
					new Label
					{
						Text = AppResources.NoMelderioFound, FontSize=MelderioFont.Large, Margin = new Thickness(30, 10, 30, 10), 
						HorizontalTextAlignment = TextAlignment.Center, TextColor = MelderioColor.DarkGrey, 
					},
					new Label
					{
						Text = AppResources.PleaseTurnOnYourMelderio, TextColor = MelderioColor.CoolGrey, HorizontalTextAlignment = TextAlignment.Center, 
						FontSize = MelderioFont.Medium, Margin = new Thickness(40, 0, 40, 40)
					},
					retryButton,
					skipRetryButton
				}
			};
		}

		/// <summary>
		/// Acts only while searching and with at least one unpaired device. If the phone isn't yet
		/// on a device's network, discovery is stopped and cleared and the first unpaired device's
		/// network is joined. If it already is, discovery restarts from an empty list.
		/// </summary>
		private void connectToFirstUnpaired()
		{
			var app = (App) Application.Current;
			if (app.WifiConfig.UnpairedDevices.Count > 0 && searching)
			{
				if (!app.WifiConfig.ConnectedToDeviceNetwork)
				{
					app.Discover.Stop();
					var device = app.WifiConfig.UnpairedDevices[0];
					Log.WriteLine("connecting to device network");
					app.Discover.Clear();
					app.WifiConfig.ConnectToDeviceNetwork(device);
				}
				else
				{
					app.Discover.Clear();
					app.Discover.Start();
				}
			}
		}
		
		/// <summary>
		/// Does nothing once searching and connecting are both cleared, so a late timer firing
		/// after success or the form has no effect. After the BLE scan stops, Android shows the
		/// retry layout and iOS pushes the how-to page in its not-found mode.
		/// </summary>
		private async void handleTimeout()
		{
			var app = (App) Application.Current;
			if (searching || connecting )
			{
				Log.WriteLine("timeout, stopping scan");
				await app.Ble.StopScan();
				
				switch (Device.RuntimePlatform)
				{
					case "Android":
						showRetry();
						break;
					case "iOS":
						await app.Navigation.PushAsync(new WifiHowtoPage { ShowNotFound = true });
						break;
				}
			}
		}
		
		/// <summary>
		/// Takes the SSID from the list selection, or from the typed name when the manual switch is
		/// on. A blank result shows an alert and re-enables Save. If neither send path set
		/// connecting (no discovered device, or the send threw), the app reloads at the end.
		/// </summary>
		private async Task saveNetwork()
		{
			string ssid = (string) networkListView.SelectedItem;
			var password = networkPassword.Text;
			if (useManualNameSwitch.IsToggled)
			{
				ssid = networkName.Text;
			}
			if (string.IsNullOrWhiteSpace(ssid))
			{
				await DisplayAlert(AppResources.Error, AppResources.MissingNetworkName, AppResources.OK );
				saveButton.IsEnabled = true;
				return;
			}

			var app = (App) Application.Current;

			// BLE path: connecting is set before the send so StatusChanged errors are reported.
			// The serial read afterwards is saved as LastWifiSetupDevice. Clearing Devices means
			// the next device DevicesChanged reports counts as the device coming up on the home
			// network.
			if (melderioBleDev.Associated)
			{
				connecting = true;
				skipConnectButton.IsEnabled = true;
				Content = connectingLayout;
				await melderioBleDev.SetNetwork(ssid, password);
				var serial = await melderioBleDev.GetSerialNumber();
				app.LastWifiSetupDevice = serial;
				Log.WriteLine($"saving serial {app.LastWifiSetupDevice}");
				Settings.FirstRunDone = true;
				app.Discover.Devices.Clear();
				timer.Start();
			}
			else
			{
				if (app.Discover.Devices.Count > 0)
				{
					// Device-network path: the first discovered device gets the credentials. On an
					// exception connecting is reset, so the method falls through to the reload.
					try
					{
						var dev = app.Discover.Devices.First();
						app.LastWifiSetupDevice = dev.SerialNumber;
						connecting = true;
						Content = connectingLayout;
						await dev.Client.SetNetwork(ssid, password);
						Settings.FirstRunDone = true;
						app.Discover.Devices.Clear();
						app.WifiConfig.DisconnectDeviceNetwork();
						timer.Start();
					}
					catch (Exception e)
					{
						await DisplayAlert(AppResources.Error, AppResources.FailedSetNetwork, AppResources.OK);
						connecting = false;
						Log.WriteLine($"failed to set network {e.Message}");
					}
				}
				else
				{
					Log.WriteLine("no current device");
				}
			}

			if (!connecting)
			{
				app.Reload();
			}
		}
		
		/// <summary>
		/// Sets the flag and layout before awaiting the scan, so BleDevicesChanged messages that
		/// arrive during the scan are already handled. The timer bounds how long the search waits.
		/// </summary>
		private async Task startSearch()
		{
			var app = (App) Application.Current;
			searching = true;
			app.WifiConfig.Scan();
			skipSearchButton.IsEnabled = true;
			Content = searchingLayout;
			timer.Start();
			await app.Ble.Scan();
		}

		/// <summary>
		/// Clearing both flags stops the search and connect handlers and handleTimeout; the timer
		/// stops as well.
		/// </summary>
		private void showPasswordEntry()
		{
			searching = false;
			connecting = false;
			cancelButton.IsEnabled = true;
			saveButton.IsEnabled = true;
			Content = setNetworkLayout;	
			timer.Stop();
		}

		/// <summary>
		/// Preselects the first network both in the ListView and in the label, so Save works
		/// without a tap. An empty list shows an italic placeholder instead.
		/// </summary>
		private void showNetworks()
		{
			gettingNetworks.IsVisible = false;
			networkListView.IsVisible = false;
			selectedNetworkFrame.IsVisible = true;
			if (networks.Count() > 0) {
				networkListView.SelectedItem = networks[0];
				selectedNetworkLabel.Text = networks[0];
				selectedNetworkLabel.FontAttributes = FontAttributes.None;
			} else {
				selectedNetworkLabel.Text = $" - {AppResources.NoneFound} - ";
				selectedNetworkLabel.FontAttributes = FontAttributes.Italic;
			}
		}

		private void hideNetworks()
		{
			networkListView.IsVisible = false;
			gettingNetworks.IsVisible = true;
			selectedNetworkFrame.IsVisible = false;
		}
		
		/// <summary>
		/// Clears both flags so late discovery messages don't pull the page away from the retry
		/// screen.
		/// </summary>
		private void showRetry()
		{
			searching = false;
			connecting = false;
			retryButton.IsEnabled = true;
			skipRetryButton.IsEnabled = true;
			Content = retryLayout;
		}

		/// <summary>
		/// The device is taken from the discovered devices; requests made while another is running
		/// return at once. Discovery is disabled during the query and enabled again on both the
		/// success and the failure path. UI updates are marshalled to the main thread because
		/// callers run this on a background task.
		/// </summary>
		private async Task getSSIDList()
		{
			var app = (App) Application.Current;
			var device = app.Discover.Devices.FirstOrDefault();
			if( gettingSsids) { return;}
			gettingSsids = true;
			try
			{
				app.Discover.Disable();
			}
			catch (Exception e)
			{
				Log.WriteLine($"failed to get wifi mode {e.Message}");
			}
			try
			{
				Log.WriteLine("asking for ssid list");
				var ssids = await device.Client.GetWifiSSIDs();
				// Orders by ascending rssi; for example, -70 sorts before -40, so showNetworks
				// preselects the -70 entry.
				Array.Sort(ssids, (x,y) => x.rssi.CompareTo(y.rssi));
				if ( ssids != null)
				{
					Device.BeginInvokeOnMainThread(()=>{
						networks.Clear();
						foreach (var ssid in ssids)
						{
							networks.Add(ssid.ssid);
						}
						showNetworks();
					});
				}
			}
			catch (Exception e)
			{
				Log.WriteLine($"failed to get ssids {e.Message}");
				// On failure the frame still shows, with the "none found" text if the list is
				// empty.
				Device.BeginInvokeOnMainThread(()=>{
					showNetworks();
				});
			}
			gettingSsids=false;
			app.Discover.Enable();
		}
		
		/// <summary>
		/// Runs on every OnAppearing; OnDisappearing removes the listeners through
		/// RemoveEventListeners.
		/// </summary>
		private void setupBleListeners()
		{
			melderioBleDev.StatusChanged += status =>
			{
				Log.WriteLine($"melderio status {status}");
				// Statuses only matter after credentials were sent. The four error codes become
				// alert text, the idle and connected codes are ignored, and any other code is only
				// logged.
				if (connecting)
				{
					string userMessage = null;
					switch (status)
					{
						case "ssid_not_found":
							userMessage = "Network not found.";
							break;
						case "join_failed":
							userMessage = "Failed to join network.";
							break;
						case "invalid_psk":
							userMessage = "Invalid Passphrase";
							break;
						case "set_network_failed":
							userMessage = "Failed to set network on Melderio device.";
							break;
						case "idle":
						case "connected_dhcp":
						case "connected_no_ip":
						case "station_connected":
							break;
						default:
							Log.WriteLine($"BleStatus Changed: {status}");
							break;
					}

					if (userMessage != null)
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							if (!showing_status_popup)
							{
								showing_status_popup = true;
								await DisplayAlert(AppResources.Error, userMessage, AppResources.OK);
								showing_status_popup = false;
								// After the alert closes, the form returns so the user can fix the
								// SSID or password.
								showPasswordEntry();
							}
						});
					}
				}
			};
			melderioBleDev.NewScanResults += (ssids) =>
			{
				Log.WriteLine("new scan results");
				// Results that arrive while connecting are ignored, so a late scan doesn't drag
				// the user back to the form.
				if (!connecting)
				{
					Array.Sort(ssids, (x, y) => x.rssi.CompareTo(y.rssi));
					Device.BeginInvokeOnMainThread(() =>
					{
						showPasswordEntry();
						networks.Clear();
						foreach (var ssid in ssids)
						{
							// The same SSID seen from several access points is listed once, at its
							// first position in the sorted order.
							if (!networks.Contains(ssid.ssid))
							{
								networks.Add(ssid.ssid);
							}
						}

						showNetworks();
					});
				}
			};
		}
		
		/// <summary>
		/// Order matters: Wi-Fi and BLE are brought up first, then a queued main-thread step checks
		/// Bluetooth on iOS and starts the search. Every subscription is removed before it is added
		/// again, so repeated appearances don't run handlers twice.
		/// </summary>
		protected override void OnAppearing ()
		{
			var app = (App) Application.Current;
			app.WifiConfig.EnableWifi();
			app.Ble.Init();
			Device.BeginInvokeOnMainThread(async () => {
				if (Device.RuntimePlatform.Equals("iOS"))
				{
					if (!app.Ble.State.Equals(Plugin.BLE.Abstractions.Contracts.BluetoothState.On))
					{
						await DisplayAlert(AppResources.Bluetooth, AppResources.BluetoothIsRequired, AppResources.OK );
					}
				}
				await startSearch();
			});
			
			if (Device.RuntimePlatform.Equals("iOS"))
			{
				app.Discover.Start ();
			}

			connectToFirstUnpaired();
			
			MessagingCenter.Unsubscribe<App>(this, "DevicesChanged");
			MessagingCenter.Unsubscribe<App>(this, "UnpairedDevicesChanged");
			MessagingCenter.Unsubscribe<App>(this, "BleDevicesChanged");
			
			MessagingCenter.Unsubscribe<App, IDevice>(this, "BleDisconnected");

			MessagingCenter.Unsubscribe<App, Plugin.BLE.Abstractions.Contracts.BluetoothState>(this, "BleStateChanged");
			

			// While connecting, any discovered device means the device has joined the network, so
			// setup is done. Otherwise a device that is not hosting is already on a network and
			// also finishes setup. A hosting device gets the form, and its SSIDs are fetched after
			// a one second delay.
			MessagingCenter.Subscribe<App>(this, "DevicesChanged", (obj) =>{
				Device.BeginInvokeOnMainThread(()=>{
					if( connecting) 
					{
						if (app.Discover.Devices.Count > 0)
						{
							connecting = false;
							timer.Stop();
							app.Navigation.PushAsync(new WifiSetupDonePage());
						}
					}
					else
					{
						if (app.Discover.Devices.Count > 0)
						{
							var dev = app.Discover.Devices.First();
							if (!dev.Hosting)
							{
								connecting = false;
								searching = false;
								timer.Stop();
								app.Navigation.PushAsync(new WifiSetupDonePage());
							}
							else
							{
								showPasswordEntry();
								hideNetworks();
								Task.Factory.StartNew(async () => { 
									await Task.Delay(1000);
									await getSSIDList();
								});
							}
						}
					}
				});
			});
				
	
			MessagingCenter.Subscribe<App>(this, "UnpairedDevicesChanged", (obj) =>
			{
				if (!connecting)
				{
					connectToFirstUnpaired();
				}
			});
			setupBleListeners();
			MessagingCenter.Subscribe<App>(this, "BleDevicesChanged", obj => {
				Device.BeginInvokeOnMainThread(async () =>{
					
					// Only reacts while searching. One device is taken directly; with several, the
					// user picks one by name.
					if( searching && app.Ble.Devices.Count > 0 ) {
						IDevice dev;
						if (app.Ble.Devices.Count() == 1)
						{
							dev = app.Ble.Devices.First();
						}
						else
						{
							var deviceNames = app.Ble.Devices.Select(d => d.Name);
							var action = await this.DisplayActionSheet( "Connect to which Melderio?", AppResources.Cancel, null, deviceNames.ToArray());
							// Cancel, or a name that matches no device, leaves dev null, and the
							// search restarts.
							dev = app.Ble.Devices.FirstOrDefault( d => d.Name.Equals(action));
						}
				
						if( dev != null) 
						{
							// Clearing searching before the awaits makes further BleDevicesChanged
							// messages during the connect a no-op.
							searching = false;
							await app.Ble.StopScan();
							Log.WriteLine($"starting connect to {dev.Id}");
							var connected = await app.Ble.Connect(dev);
							var associated = await melderioBleDev.AssociateDevice(dev, getScanResults: true, getStatus: true);
							// A failed connect or association disconnects and searches again. On
							// success, NewScanResults later shows the form.
							if( !connected || !associated)
							{
								await app.Ble.Disconnect(dev);
								await startSearch();
							} 
						}
						else
						{
							await startSearch();
						}
					}
				});
			});
			
			MessagingCenter.Subscribe<App, IDevice>(this, "BleDisconnected", (obj, dev) => {
				Device.BeginInvokeOnMainThread(async () =>{
					if( dev != null && melderioBleDev.Device != null)
					{
						// Only the disconnect of the associated device counts; other BLE devices
						// dropping are ignored.
						if (dev.Id.Equals(melderioBleDev.Device.Id))
						{
							await melderioBleDev.Disassociate();
							await startSearch();
						}
					}
				});
			});
			
			MessagingCenter.Subscribe<App, Plugin.BLE.Abstractions.Contracts.BluetoothState>(this, "BleStateChanged", (obj, state) =>
			{
				Device.BeginInvokeOnMainThread(async () => {
					// A Bluetooth state change during the search restarts the scan.
					if (searching)
					{
						await app.Ble.Scan();
					}
				});
			});
			base.OnAppearing ();
		}

		
		/// <summary>
		/// Undoes OnAppearing. The device is captured before ClearDevice so the queued main-thread
		/// step can still stop scanning and disconnect it.
		/// </summary>
		protected override void OnDisappearing () 
		{
			Log.WriteLine("wifisettingpage disappearing");
			searching = false;
			timer.Stop();
			var app = (App) Application.Current;
			MessagingCenter.Unsubscribe<App>(this, "DevicesChanged");
			MessagingCenter.Unsubscribe<App>(this, "UnpairedDevicesChanged");
			MessagingCenter.Unsubscribe<App>(this, "BleDevicesChanged");
			MessagingCenter.Unsubscribe<App, IDevice>(this, "BleDisconnected");
			MessagingCenter.Unsubscribe<App, Plugin.BLE.Abstractions.Contracts.BluetoothState>(this, "BleStateChanged");
			melderioBleDev.RemoveEventListeners ();
			var dev = melderioBleDev.Device;
			melderioBleDev.ClearDevice ();
			Device.BeginInvokeOnMainThread(async () => {
				await app.Ble.StopScan();
				await app.Ble.Disconnect(dev);
			});
			app.Discover.Stop ();
			app.WifiConfig.DisconnectDeviceNetwork ();
			base.OnDisappearing ();
		}
		
	}
}
