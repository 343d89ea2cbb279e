/*
 * Finds, lists and connects Bluetooth LE devices whose name begins with "Melderio-", through the
 * Plugin.BLE adapter. Init hooks the adapter's discovery, connection and state events once. Scan
 * clears the visible list and starts a scan, and each discovery flows through discoveredDevice
 * into addOrUpdateDevice. New matches wait in scanDevices behind a 3-second timer that every new
 * match restarts; when the timer fires, scanTimeout moves the whole batch into Devices. StopScan
 * cancels the scan and drops any waiting batch, while Connect and Disconnect log their failures
 * and return false.
 */
using System;
using System.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Wraps the Plugin.BLE adapter: scans for devices whose name starts with "Melderio-", collects
    /// them into Devices in batches, and connects or disconnects them with logging.
    /// </summary>
    public class BLE
    {
        /// <summary>
        /// Raised with the device once Init has subscribed to the adapter; DeviceDisconnected fires
        /// for both a normal disconnect and a lost link.
        /// </summary>
        public delegate void DeviceConnectionChangeHandler(IDevice dev);
        public event DeviceConnectionChangeHandler DeviceConnected;
        public event DeviceConnectionChangeHandler DeviceDisconnected;

		/// <summary>
		/// Passes on the adapter's new state from the plugin's StateChanged event, which Init hooks
		/// up.
		/// </summary>
		public delegate void BleStateChangedHandler(Plugin.BLE.Abstractions.Contracts.BluetoothState state);
        public event BleStateChangedHandler StateChanged;

        /// <summary>
        /// The list shown to callers: scanTimeout fills it only in batches, and each Scan empties
        /// it first.
        /// </summary>
        public ObservableRangeCollection<IDevice> Devices { get; } = new ObservableRangeCollection<IDevice>();
        /// <summary>
        /// Matching devices found since the last flush; addOrUpdateDevice adds to it on the main
        /// thread, and scanTimeout and StopScan empty it.
        /// </summary>
        private List<IDevice> scanDevices = new List<IDevice>();
        /// <summary>
        /// Cancels the awaited StartScanningForDevicesAsync; it is null before the first Scan and
        /// after StopScan.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private Timer scanTimer;

        public BLE()
        {
            // Calls scanTimeout 3 seconds after each (re)start, so a burst of discoveries shows up
            // as one batch.
            this.scanTimer = new Timer(scanTimeout, TimeSpan.FromSeconds(3), false, false);
        }

        bool inited;

        public void Init()
        {
            // Bluetooth is enabled on every call, before the guard, so calling Init again can turn
            // it back on without adding the handlers a second time.
            var platform = DependencyService.Get<IBluetoothPlatform>();
            platform.Enable();

            if (this.inited)
            {
                return;
            }

            this.inited = true;

            var ble = CrossBluetoothLE.Current;
            var adapter = CrossBluetoothLE.Current.Adapter;

            // check state changes
            ble.StateChanged += (sender, e) =>
            {
                Log.WriteLine($"ble adapter state changed {e.NewState}");
                this.StateChanged?.Invoke(e.NewState);
                };

            // check for new devices
            adapter.DeviceDiscovered += this.discoveredDevice;

            // check for connect event
            adapter.DeviceConnected += this.deviceConnected;
            // A lost link goes to the same handler as a normal disconnect, so subscribers cannot
            // tell the two apart.
            adapter.DeviceConnectionLost += this.deviceDisconnected;

            // check for disconnect event
            adapter.DeviceDisconnected += this.deviceDisconnected;
        }

        public BluetoothState State => CrossBluetoothLE.Current.State;

        private void scanTimeout()
        {
            // The whole pending batch reaches Devices in a single AddRange call, and is then
            // cleared so it is not added again.
            this.Devices.AddRange(this.scanDevices);
            this.scanDevices.Clear();
        }

        void deviceConnected(object sender, DeviceEventArgs e)
        {
            Log.WriteLine($"Connected to device {e.Device.Id}");
            this.DeviceConnected?.Invoke(e.Device);
        }

        void deviceDisconnected(object sender, DeviceEventArgs e)
        {
            Log.WriteLine($"Disconnected from device {e.Device.Id}");
            this.DeviceDisconnected?.Invoke(e.Device);
        }

        // adds it to the to-be-added scanDevices list, if it isn't already there
        void addOrUpdateDevice(IDevice device)
        {
            Log.WriteLine($"BLE Device add/update Name: {device.Name} ID: {device.Id}");

            // Only names starting with "Melderio-" in an ordinal, case-sensitive comparison pass;
            // devices with no name are ignored.
            if ((device.Name != null) && device.Name.StartsWith("Melderio-", StringComparison.Ordinal))
            {
                // The duplicate check and the add are posted to the main thread, so both lists are
                // read and changed there rather than on the adapter's callback thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    var scanDevice = this.scanDevices.FirstOrDefault(d => d.Id == device.Id);
                    var shownDevice = this.Devices.FirstOrDefault(d => d.Id == device.Id);

                    // A device already waiting or already shown is skipped, matched by Id, so
                    // repeated advertisements from one device add nothing.
                    if ((scanDevice == null) && (shownDevice == null))
                    {
                        Log.WriteLine($"melderio device discovered {device.Id}");
                        // add to collection with timeout
                        this.scanDevices.Add(device);
                        // Each new device pushes the flush back: devices found 1 s apart all wait
                        // until 3 s after the last one.
                        this.scanTimer.Restart();
                    }
                });
            }
        }

        void discoveredDevice(object sender, DeviceEventArgs e)
        {
            this.addOrUpdateDevice(e.Device);
        }

        public async Task Scan()
        {
            var adapter = CrossBluetoothLE.Current.Adapter;

            // be sure we don't have any old scan running
            await this.StopScan();

            Log.WriteLine($"Starting BLE Scan");

            // Devices reappear only after the batch timer fires, not at once.
            this.Devices.Clear();

            // Devices that are already connected go through the same name filter and batching, so
            // they are listed as well.
            foreach (var d in adapter.ConnectedDevices)
            {
                this.addOrUpdateDevice(d);
            }

            // A fresh source is needed for each scan, because StopScan disposed the previous one.
            this._cancellationTokenSource = new CancellationTokenSource();

			adapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.LowLatency;

            // seems this won't return until the scanning is stopped - will throw an exception if it gets cancelled (so no need to catch it above)
            await adapter.StartScanningForDevicesAsync(cancellationToken: this._cancellationTokenSource.Token);
        }

        public async Task StopScan()
        {
            var adapter = CrossBluetoothLE.Current.Adapter;

            // Devices found in the last 3 seconds that were never flushed are dropped here.
            this.scanTimer.Stop();
            this.scanDevices.Clear();

            if (this._cancellationTokenSource != null)
            {
                // Cancelling ends the await in Scan; nulling the source afterwards lets a second
                // StopScan skip this block.
                this._cancellationTokenSource.Cancel();
                this._cancellationTokenSource.Dispose();
            }
            this._cancellationTokenSource = null;

            if (adapter.IsScanning)
            {
                Log.WriteLine($"Stopping BLE Scan");
                await adapter.StopScanningForDevicesAsync();

                Log.WriteLine($"Stopped scan");
            }
            else
            {
                Log.WriteLine($"scan already stopped");
            }
        }

        public async Task<bool> Connect(IDevice dev)
        {
            if (dev != null)
            {
                // The post-decrement test passes for 3, 2 and 1, which gives three attempts.
                int retries = 3;
                while (retries-- > 0)
                {
                    try
                    {
                        var adapter = CrossBluetoothLE.Current.Adapter;

                        Log.WriteLine($"connect to device {dev.Id}");

                        // doesn't return until connected or it times out
                        await adapter.ConnectToDeviceAsync(dev);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // The exception is swallowed and the loop tries again; after the third
                        // failure the method returns false.
                        Log.WriteLine($"Failed to connect to device {dev.Id}: {ex.Message}");
                    }
                }
            }

            // This is also the result for a null device, where no attempt is made.
            return false;
        }

        public async Task<bool> Disconnect(IDevice dev)
        {
            if (dev != null)
            {
                try
                {
                    var adapter = CrossBluetoothLE.Current.Adapter;

                    Log.WriteLine($"disconnect from device {dev.Id}");

                    // doesn't return until disconnected or it times out
                    await adapter.DisconnectDeviceAsync(dev);
                    return true;
                }
                catch (Exception ex)
                {
                    // Unlike Connect there is only one attempt, and any exception becomes a false
                    // result.
                    Log.WriteLine($"Failed to disconnect from device {dev.Id}: {ex.Message}");
                    return false;
                }
            }

            return false;
        }
    }
}
