/*
 * Runs park mode, a loop that ties the app to one BLE device. When enabled, it scans and connects
 * to the first discovered device. It keeps one MelderioDevice per serial number and links devices
 * the user doesn't yet have. Every five seconds it uploads that device's current sensor readings
 * to MelderioCloud. The Enabled flag lives in Settings, and the association lives in bleDev.
 * Messages from App drive reconnects: "BleDevicesChanged" triggers a connect, while
 * "BleDisconnected" and "BleStateChanged" trigger a rescan. All BLE work is queued onto the main
 * thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    public class ParkModeService
    {
        /// <summary>
        /// Created in the constructor with a five-second interval; Start restarts it and Stop halts
        /// it.
        /// </summary>
        Timer parkModeTimer;
        /// <summary>
        /// The single device wrapper. Its Associated flag gates both connecting and polling.
        /// </summary>
        MelderioBleDevice bleDev = new MelderioBleDevice();

        public ObservableCollection<MelderioDevice> Devices { get; } = new ObservableCollection<MelderioDevice>();

        /// <summary>
        /// Backed by the persisted Settings.ParkMode. Every assignment runs Start or Stop, even
        /// when the value hasn't changed.
        /// </summary>
        public bool Enabled
        {
            get => Settings.ParkMode;
            set
            {
                var app = Xamarin.Forms.Application.Current as App;
                Log.WriteLine($"set park mode {value}");
                Settings.ParkMode = value;
                if (Settings.ParkMode)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }

        public void Stop()
        {
            // The timer halts at once on the calling thread, while the BLE teardown below is
            // queued for the main thread.
            parkModeTimer.Stop();
            Device.BeginInvokeOnMainThread(async () =>
            {
                Log.WriteLine($"stop park mode");
                var app = Xamarin.Forms.Application.Current as App;
                // Disconnect only when associated; the association is cleared either way, unless
                // park mode was switched on again meanwhile and its start work resets and scans.
                if (bleDev.Associated)
                {
                    await app.Ble.Disconnect(bleDev.Device);
                }
                if (Enabled)
                {
                    return;
                }
                await bleDev.Disassociate();
                await app.Ble.StopScan();
            });
        }

        /// <summary>
        /// Order matters here: any old association is cleared, and the scan is stopped before it is
        /// started again. The timer restarts only after scanning has begun.
        /// </summary>
        public void Start()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                Log.WriteLine($"start park mode");
                var app = Xamarin.Forms.Application.Current as App;
                app.Ble.Init();
                await bleDev.Disassociate();
                await app.Ble.StopScan();
                await app.Ble.Scan();
                parkModeTimer.Stop();
                parkModeTimer.Start();
            });
        }

        public ParkModeService()
        {
            var app = Xamarin.Forms.Application.Current as App;
            parkModeTimer = new Timer(async () => {
                await Poll();
            }, TimeSpan.FromSeconds(5), true);

            MessagingCenter.Subscribe<App>(this, "BleDevicesChanged", (App obj) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Acts only while nothing is associated, park mode is on and at least one
                    // device has been seen; otherwise the message is ignored.
                    if (!bleDev.Associated && app.Ble.Devices.Count > 0 && Enabled)
                    {
                        Plugin.BLE.Abstractions.Contracts.IDevice dev = null;
                        if (app.Ble.Devices.Count() > 0)
                        {
                            dev = app.Ble.Devices.First();
                        }
                        if (dev != null)
                        {
                            // Scanning stops before connecting. AssociateDevice runs even if
                            // Connect failed, and both must succeed; otherwise the device is
                            // dropped and scanning resumes.
                            await app.Ble.StopScan();
                            Log.WriteLine($"starting connect to {dev.Id}");
                            var connected = await app.Ble.Connect(dev);
                            var associated = await bleDev.AssociateDevice(dev);
                            if (connected && associated)
                            {
                                var serial = await bleDev.GetSerialNumber();
                                // One MelderioDevice per serial number, so a reconnect reuses the
                                // existing entry.
                                var melderio = Devices.FirstOrDefault(arg => arg.SerialNumber == serial);
                                if (melderio == null)
                                {
                                    melderio = new MelderioDevice { SerialNumber = serial };
                                    Devices.Add(melderio);
                                }
                                // A device is linked to the user only when its serial isn't
                                // already in the user's Lokis.
                                if (!app.User.Lokis.Contains(serial))
                                {
                                    await melderio.LinkDevice(app.User);
                                }
                            }
                            else
                            {
                                await app.Ble.Disconnect(dev);
                                await app.Ble.Scan();
                            }
                        }
                        else
                        {
                            await app.Ble.Scan();
                        }
                    }
                });
            });

            MessagingCenter.Subscribe<App, Plugin.BLE.Abstractions.Contracts.IDevice>(this, "BleDisconnected", (App obj, Plugin.BLE.Abstractions.Contracts.IDevice dev) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Reacts only when the disconnected device's Id matches the associated one. It
                    // clears the association and rescans if enabled, so a later BleDevicesChanged
                    // can connect again.
                    if (dev != null && bleDev.Device != null)
                    {
                        if (dev.Id.Equals(bleDev.Device.Id))
                        {
                            await bleDev.Disassociate();
                            if (Enabled)
                            {
                                await app.Ble.Scan();
                            }
                        }
                    }
                });
            });

            MessagingCenter.Subscribe<App, Plugin.BLE.Abstractions.Contracts.BluetoothState>(this, "BleStateChanged", (App obj, Plugin.BLE.Abstractions.Contracts.BluetoothState state) =>
            {
                Device.BeginInvokeOnMainThread(async () => {
                    // Rescans on any Bluetooth state change while enabled, whatever the new state
                    // is.
                    if (Enabled)
                    {
                        await app.Ble.Scan();
                    }
                });
            });
        }

        /// <summary>
        /// Called by the timer. It returns as soon as the work is queued, because the upload itself
        /// runs later on the main thread.
        /// </summary>
        public async Task Poll()
        {
            if (bleDev.Associated && Enabled)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var sensors = await bleDev.GetSensors();
                    var addValuesSensors = new System.Collections.Generic.Dictionary<int, MelderioValue[]>();
                    var serial = await bleDev.GetSerialNumber();

                    if (serial != null && sensors != null)
                    { // Null check in case device has disconnected
                        foreach (int sensor in sensors.Keys)
                        {
                            // Each sensor key maps to a one-element array holding its current
                            // reading.
                            addValuesSensors[sensor] = new MelderioValue[] { sensors[sensor] };
                        }
                        try
                        {
                            await MelderioCloud.AddValues(serial, addValuesSensors);
                        }
                        catch (Exception e)
                        {
                            // Upload failures are only logged, and the next poll sends fresh
                            // readings.
                            Log.WriteLine($"Failed to addValues {e.Message}");
                        }
                    }
                });
            }
        }
    }
}
