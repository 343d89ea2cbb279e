// Stands in for Plugin.BLE (Plugin.BLE): the phone's Bluetooth LE radio. It reaches the
// thermometer stand-ins over the radio link: MELDERIO_RADIO lists their `127.0.0.1:<port>`
// endpoints, and each request is one JSON line answered by one JSON line (hello, read, write).
// A thermometer in set-up mode advertises its BLE name, and its service holds the five
// characteristics 1aa1..1ee1; the status one is polled every 500 ms for updates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    /// <summary>
    /// CrossBluetoothLE.Current holds one BluetoothLE whose Adapter finds thermometers with a hello
    /// round over the radio link and keeps one Device per serial; each Device's single Service
    /// hands out five Characteristics that read, write and poll through Radio.Ask.
    /// </summary>
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    static class Radio
    {
        public static string[] Endpoints => (Environment.GetEnvironmentVariable("MELDERIO_RADIO") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public static async Task<JObject> Ask(string endpoint, object request)
        {
            var hostPort = endpoint.Split(':');
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(hostPort[0], int.Parse(hostPort[1]));
                var stream = client.GetStream();
                var line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request) + "\n");
                await stream.WriteAsync(line, 0, line.Length);
                return JObject.Parse(await new StreamReader(stream).ReadLineAsync());
            }
        }
    }

    class BluetoothLE : IBluetoothLE
    {
        BluetoothState state = BluetoothState.Off;

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public IAdapter Adapter { get; } = new Adapter();

        /// <summary>
        /// Settable here, unlike the plugin, whose State is read-only and follows the phone's
        /// radio; a set raises StateChanged only when the value actually changes.
        /// </summary>
        public BluetoothState State
        {
            get => state;
            set
            {
                if (state == value)
                    return;
                state = value;
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs(value));
            }
        }
    }

    class Adapter : IAdapter
    {
        readonly List<IDevice> connectedDevices = new List<IDevice>();
        // One IDevice per thermometer, so a scan finds the same object that is connected.
        readonly Dictionary<Guid, Device> devices = new Dictionary<Guid, Device>();

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public IReadOnlyList<IDevice> ConnectedDevices => connectedDevices.ToArray();

        public ScanMode ScanMode { get; set; }

        public bool IsScanning { get; private set; }

        // One round: each thermometer on the link is asked `hello`; one in set-up mode answers with
        // its BLE name. Its Id is made from its serial, as a phone makes one from a radio address.
        public async Task StartScanningForDevicesAsync(Func<IDevice, bool> deviceFilter = null, CancellationToken cancellationToken = default)
        {
            IsScanning = true;
            try
            {
                foreach (var endpoint in Radio.Endpoints)
                {
                    if (!IsScanning || cancellationToken.IsCancellationRequested)
                        break;
                    JObject hello;
                    try
                    {
                        hello = await Radio.Ask(endpoint, new { op = "hello" });
                    }
                    catch (Exception)
                    {
                        // A thermometer that is not running is out of range.
                        continue;
                    }
                    var name = (string)hello["ble"];
                    if (name == null)
                        continue;
                    var id = Guid.Parse("00000000-0000-0000-0000-" + (string)hello["serial"]);
                    if (!devices.TryGetValue(id, out var device))
                        devices[id] = device = new Device(this, endpoint, id, name);
                    if (deviceFilter == null || deviceFilter(device))
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs(device));
                }
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        // The thermometer must still answer and advertise; one that left set-up mode has no BLE.
        public async Task ConnectToDeviceAsync(IDevice device)
        {
            var d = (Device)device;
            if ((string)(await Radio.Ask(d.Endpoint, new { op = "hello" }))["ble"] == null)
                throw new DeviceConnectionException($"{d.Name} does not advertise");
            d.State = DeviceState.Connected;
            if (!connectedDevices.Contains(d))
                connectedDevices.Add(d);
            DeviceConnected?.Invoke(this, new DeviceEventArgs(d));
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (connectedDevices.Remove(device))
            {
                ((Device)device).State = DeviceState.Disconnected;
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs(device));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Not part of the plugin's adapter: a characteristic's polling loop calls it when its
        /// thermometer stops answering, and it raises DeviceConnectionLost only for a device still
        /// listed as connected.
        /// </summary>
        public void Lose(Device device)
        {
            if (connectedDevices.Remove(device))
            {
                device.State = DeviceState.Disconnected;
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs(device));
            }
        }
    }

    class Device : IDevice
    {
        static readonly Guid ServiceId = Guid.Parse("9e40e882-7f66-e711-6c96-0c11082611d2");

        readonly Service service;

        public Device(Adapter adapter, string endpoint, Guid id, string name)
        {
            Adapter = adapter;
            Endpoint = endpoint;
            Id = id;
            Name = name;
            service = new Service(this);
        }

        public Adapter Adapter { get; }
        public string Endpoint { get; }
        public Guid Id { get; }
        public string Name { get; }
        public DeviceState State { get; set; }

        public Task<IService> GetServiceAsync(Guid id) => Task.FromResult<IService>(id == ServiceId ? service : null);

        /// <summary>
        /// The plugin negotiates with the device and may return a smaller MTU; this stub always
        /// grants the requested value.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue) => Task.FromResult(requestValue);
    }

    class Service : IService
    {
        readonly IReadOnlyList<ICharacteristic> characteristics;

        public Service(Device device)
        {
            characteristics = new[] { "1aa1", "1bb1", "1cc1", "1dd1", "1ee1" }.Select(c => new Characteristic(device, c)).ToArray();
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult(characteristics);
    }

    // 1aa1 set network (written), 1bb1 status (notifies), 1cc1 scan results, 1dd1 serial, 1ee1 sensors.
    class Characteristic : ICharacteristic
    {
        readonly Device device;
        readonly string shortId;
        bool polling;

        public Characteristic(Device device, string shortId)
        {
            this.device = device;
            this.shortId = shortId;
            Id = Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb");
        }

        public Guid Id { get; }
        public string StringValue { get; private set; }
        public bool CanRead => true;
        public bool CanWrite => shortId == "1aa1";
        public bool CanUpdate => shortId == "1bb1";

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        async Task<string> Read()
        {
            return (string)(await Radio.Ask(device.Endpoint, new { op = "read", @char = shortId }))["value"];
        }

        public async Task<byte[]> ReadAsync()
        {
            StringValue = await Read();
            return Encoding.UTF8.GetBytes(StringValue);
        }

        /// <summary>
        /// Unlike the plugin, which throws when CanWrite is false, any characteristic is written
        /// here, and StringValue takes the written value even when the answer's ok is false.
        /// </summary>
        public async Task<bool> WriteAsync(byte[] data)
        {
            var value = Encoding.UTF8.GetString(data);
            var ok = (bool)(await Radio.Ask(device.Endpoint, new { op = "write", @char = shortId, value }))["ok"];
            StringValue = value;
            return ok;
        }

        // Polls while the device stays connected and raises ValueUpdated on each change; a
        // thermometer that stops answering is a lost connection.
        public Task StartUpdatesAsync()
        {
            // Unlike the plugin, which throws when CanUpdate is false, any characteristic can
            // start polling here; a second call while one loop runs returns at once.
            if (polling)
                return Task.CompletedTask;
            polling = true;
            Task.Run(async () =>
            {
                while (device.State == DeviceState.Connected)
                {
                    await Task.Delay(500);
                    string value;
                    try
                    {
                        value = await Read();
                    }
                    catch (Exception)
                    {
                        device.Adapter.Lose(device);
                        break;
                    }
                    if (value != StringValue)
                    {
                        StringValue = value;
                        ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                    }
                }
                polling = false;
            });
            return Task.CompletedTask;
        }
    }
}
