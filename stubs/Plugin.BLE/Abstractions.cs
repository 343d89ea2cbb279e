// Stands in for Plugin.BLE (Plugin.BLE.Abstractions and below): the shapes of the Bluetooth LE
// radio that the app calls. The radio itself is in CrossBluetoothLE.cs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Only Disconnected and Connected here; Plugin.BLE's DeviceState also has Connecting and
    /// Limited.
    /// </summary>
    public enum DeviceState { Disconnected, Connected }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Only Off and On here; Plugin.BLE's BluetoothState also has Unknown, Unavailable,
    /// Unauthorized, TurningOn and TurningOff.
    /// </summary>
    public enum BluetoothState { Off, On }

    /// <summary>
    /// Only LowLatency here; Plugin.BLE's ScanMode also offers Passive, LowPower and Balanced.
    /// </summary>
    public enum ScanMode { LowLatency }

    public interface IBluetoothLE
    {
        // Starts Off; the phone stand-in sets On (its IBluetoothPlatform.Enable).
        BluetoothState State { get; set; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        ScanMode ScanMode { get; set; }
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync(Func<IDevice, bool> deviceFilter = null, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        Task<IService> GetServiceAsync(Guid id);
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        string StringValue { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanUpdate { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task<byte[]> ReadAsync();
        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState)
        {
            NewState = newState;
        }

        public BluetoothState NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public DeviceErrorEventArgs(IDevice device) : base(device)
        {
        }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    // FeedPage.cs names this namespace in a using line; nothing in it is called.
    static class Unused
    {
    }
}
