/*
 * Finds devices on the local Wi-Fi by SSDP: Start binds a UDP client to the Wi-Fi IP and keeps
 * multicasting an M-SEARCH, while a receive loop on the same client parses each reply into a
 * device. New devices, kept unique by UUID, are added to Devices on the main thread and then get
 * their info, pairing prompt and update check in the background, while known ones only take the
 * new IP and port. After the first Start, connectivity changes drive Start and Stop. One
 * cancellation source ends the send loop, the receiver and any pending restart together.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;

namespace Melderio
{
    public class Discover
    {
        const int SHORT_TIMEOUT = 500;
        const int TIMEOUT = 5000;
        const int INITIAL_FAST_TIMEOUT = 30000;

        /// <summary>
        /// Set when a send loop is launched and cleared when it ends or on Stop, so a second Start
        /// cannot launch a parallel loop.
        /// </summary>
        bool started = false;
        /// <summary>
        /// While true Start returns at once; Disable sets it and only Enable clears it.
        /// </summary>
        bool discovery_disabled = false;

        public ObservableCollection<MelderioDevice> Devices { get; } = new ObservableCollection<MelderioDevice>();
        /// <summary>
        /// Times the fast polling window; Stop resets it, and Start resumes it without resetting.
        /// </summary>
        readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        CancellationTokenSource _cts;
        /// <summary>
        /// Makes the connectivity subscription happen once, on the first Start.
        /// </summary>
        bool registeredConnectivityChanged;

        public Discover()
        {
        }

        void checkConnectivity(object sender, ConnectivityChangedEventArgs e)
        {
            // A WiFi or Other connection counts as a local network; with neither, discovery stops
            // and the device list is emptied.
            var wifiOn = false;
            foreach (var ct in CrossConnectivity.Current.ConnectionTypes)
            {
                if (ct == Plugin.Connectivity.Abstractions.ConnectionType.WiFi || ct == Plugin.Connectivity.Abstractions.ConnectionType.Other)
                {
                    wifiOn = true;
                    break;
                }
            }
            if (!wifiOn)
            {
                Log.WriteLine("no wifi active");
                Clear();
                Stop();
            }
            else
            {
                Log.WriteLine("wifi active, starting discovery");
                Start();
            }
        }

        MelderioDevice parseLocation(string result) {
            MelderioDevice device = new MelderioDevice();
            // Reads the reply line by line; a device comes back only if a LOCATION header and a
            // matching USN with a UUID were both found, otherwise null.
            var lines = result.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines) {

                var header = line.ToLowerInvariant().Trim();

                if (header.StartsWith("location:", StringComparison.CurrentCulture)) {
                    var parts = line.Substring(9).Split('/')[2].Split(':');
                    device.IP = parts[0];
                    if (parts.Length > 1) {
                        device.Port = Convert.ToInt32(parts[1]);
                    } else {
                        device.Port = 3000;
                    }
                    device.Client = new MelderioClient(device.IP, device.Port);
                } else if (header.StartsWith("usn", StringComparison.CurrentCulture)) {
                    // The USN must name this service type before a UUID is taken; the second
                    // pattern takes the first 8-4-4-4-12 group, upper-cased so replies with
                    // different casing match the same known device.
                    Regex regex = new Regex(@".*urn:welsatix-com:melderio:1.*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                    Match match = regex.Match(line);
                    if (match.Success) {
                        regex = new Regex(@".*?([A-Z0-9]{8}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{12})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                        match = regex.Match(line);
                        if (match.Success) {
                            device.UUID = match.Groups[1].ToString().ToUpper();
                        }
                    }
                }
            }

            if (device.IP == null || device.UUID == null) {
                return null;
            }
            return device;
        }

        void lookupNameAndLink(MelderioDevice device)
        {
            Task.Factory.StartNew(async () => {
                var app = (App)Application.Current;
                try {
                    await device.UpdateDeviceInfo();
                    // Only a logged-in user and a device not yet in the user's Lokis go through
                    // pairing: a user with no devices links a non-hosting device automatically,
                    // the device just set up over Wi-Fi links silently, and any other device
                    // prompts once unless Wi-Fi setup is in progress.
                    if (app.User != null && !app.User.Lokis.Contains(device.SerialNumber)) {
                        if (app.User.Lokis.Count == 0 && !device.Hosting) {
                            await device.LinkDevice(app.User);
                        } else if (app.LastWifiSetupDevice != null && device.SerialNumber.Equals(app.LastWifiSetupDevice)) {
                            await device.LinkDevice(app.User);
                            app.LastWifiSetupDevice = null;
                        } else if (!device.AskedToPair && !app.InWifiSetup) {
                            Device.BeginInvokeOnMainThread(async () => {
                                if (await app.MainPage.DisplayAlert(AppResources.NewMelderio, $"{AppResources.NewMelderio} '{device.Name}' {AppResources.LikeToLink}", AppResources.Yes, AppResources.No)) {
                                    await device.LinkDevice(app.User);
                                } else {
                                    // Stored on this device object, so the prompt is not shown
                                    // again while it stays in the list; Clear drops the object and
                                    // with it this flag.
                                    device.AskedToPair = true;
                                }
                            });
                        }
                    }
                    // The version and update checks run whether or not linking happened.
                    await device.LookupDeviceVersion();
                    if (await device.CheckUpdateNeeded()) {
                        app.SyncUpdatePending();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine($"failed to get name or version {e.Message}");
                }
            });
        }

        void addDevice(MelderioDevice device)
        {
            var app = (App)Application.Current;
            Devices.Add(device);
            lookupNameAndLink(device);
        }

        /// <summary>
        /// Receive loop for one UDP client; runs until its start's token is cancelled by Stop or by
        /// the next Start, then closes the client. Errors are logged and the loop continues.
        /// </summary>
        async void runReceiver(UdpClient client, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try {
                    var app = (App)Application.Current;
                    // WithCancellation lets the token end a receive that would otherwise wait for
                    // a packet; the cancellation is caught below and the while condition then ends
                    // the loop.
                    var result = await client.ReceiveAsync().WithCancellation(token);
                    var response = Encoding.UTF8.GetString(result.Buffer, 0, result.Buffer.Length);

                    var device = parseLocation(response);
                    if (device != null) {
                        // The UUID decides whether a reply is a new device or a repeat of a known
                        // one.
                        var knownDevice = Devices.FirstOrDefault(z => z.UUID == device.UUID);
                        if (knownDevice == null) {
                            Log.WriteLine("[discover] Found device: " + device.UUID + " IP: " + device.IP);
                            await Device.InvokeOnMainThreadAsync(() => addDevice(device));
                            // Skips the update branch, since the new object already holds the
                            // reply's IP and port.
                            continue;
                        } else {
                            // A known device may have moved to another address or port; only these
                            // two fields are refreshed.
                            knownDevice.IP = device.IP;
                            knownDevice.Port = device.Port;
                        }
                    }
                } catch (OperationCanceledException) {
                    Log.WriteLine("[discover] receiver cancelled");
                } catch (Exception e) {
                    Log.WriteLine($"[discover] recv failed {e}");
                }
            }
            client.Dispose();
        }

        void scheduleStart(int ms, CancellationToken token)
        {
            Task.Factory.StartNew(async () => {
                // The token belongs to the failed run, so a Stop during the delay prevents the
                // restart.
                await Task.Delay(ms);
                if (!token.IsCancellationRequested)
                    Start();
            });
        }

        public void Clear()
        {
            Log.WriteLine("clearing device list");
            Devices.Clear();
        }

        public void Start()
        {
            // The immediate check may itself call Start or Stop before the rest of this method
            // runs.
            if (!registeredConnectivityChanged) {
                registeredConnectivityChanged = true;
                CrossConnectivity.Current.ConnectivityChanged += checkConnectivity;
                checkConnectivity(null, null);
            }

            if (started || discovery_disabled)
                return;
            started = true;

            var app = (App)Application.Current;
            // Read once per start; the client is bound to this address for the whole run.
            var localIP = app.WifiConfig.IP;
            // A start after a failed one cancels it, so its receiver stops.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Stopwatch.Start resumes rather than restarts, so after a failure-driven restart the
            // 30 second fast window keeps counting from the earlier run.
            timer.Start();
            Task.Run(async () => {
                Log.WriteLine("[discover] Start");
                try {
                    byte[] msearch = Encoding.UTF8.GetBytes(
                        "M-SEARCH * HTTP/1.1\r\n" +
                        "HOST: 239.255.255.250:1900\r\n" +
                        "ST: urn:welsatix-com:melderio:1\r\n" +
                        "MAN: \"ssdp:discover\"\r\n" +
                        "MX: 1\r\n\r\n"
                    );


                    int port = 1900;
                    string multicastAddress = "239.255.255.250";
                    if (localIP == null) {
                        throw new Exception("no local IP");
                    }
                    IPEndPoint localEp = new IPEndPoint(IPAddress.Parse(localIP), 0);
                    // Port 0 takes any free local port; SSDP replies come back unicast to it,
                    // which is why the receiver uses this same client.
                    var client = new UdpClient(localEp) { Ttl = 5 };

                    // Started before the first send so early replies are not missed.
                    runReceiver(client, token);

                    while (!token.IsCancellationRequested) {
                        // With Wi-Fi off the loop keeps waiting without sending, so searching
                        // resumes once it is back.
                        if (app.WifiConfig.IsWifiEnabled) {
                            await client.SendAsync(msearch, msearch.Length, multicastAddress, port).WithCancellation(token);
                        }
                        var timeout = TIMEOUT;
                        // Polls every 500 ms while no device has an IP and under 30000 ms have
                        // passed, otherwise every 5000 ms; at 12 s with nothing found the wait is
                        // 500 ms, and at 31 s it is 5000 ms.
                        if (Devices.FirstOrDefault(z => z.IP != null) == null && timer.ElapsedMilliseconds < INITIAL_FAST_TIMEOUT)
                        {
                            timeout = SHORT_TIMEOUT;
                        }
                        await Task.Delay(timeout).WithCancellation(token);
                    }
                } catch (OperationCanceledException) { // Need this so token cancel in Task.Delay doesn't go to the generic exception handler
                    // Clearing started lets the next Start launch a new loop.
                    started = false;
                    Log.WriteLine("[discover] Stopped");
                } catch (Exception e) {
                    started = false;
                    Log.WriteLine($"[discover] failed {e.Message}");
                    Log.WriteLine("[discover] scheduling another start");
                    // Any other failure, such as a socket error, restarts discovery after one
                    // second unless Stop comes first.
                    scheduleStart(1000, token);
                }
            }, _cts.Token);
        }

        public void Stop()
        {
            // Cancelling ends the send loop, its receiver and any pending restart, since all share
            // this token.
            if (_cts != null) {
                Log.WriteLine("[discover] Stopping");
                _cts.Token.ThrowIfCancellationRequested();
                _cts.Cancel();
                _cts = null;
            }
            timer.Reset();
            started = false;
        }

        public void Disable()
        {
            // The flag is set only when discovery is running, so Disable on a stopped instance
            // leaves Start still able to run.
            if (started) {
                Stop();
                this.discovery_disabled = true;
            }
        }

        public void Enable()
        {
            // Only lifts the block; discovery starts again on the next Start call.
            this.discovery_disabled = false;
        }
    }
}
