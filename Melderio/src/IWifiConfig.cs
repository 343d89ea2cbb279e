/*
 * Declares the three-state network status that the Wi-Fi layer passes to NetworkStatusChanged
 * listeners, and its contract: start and stop, scan, turn Wi-Fi on, join or leave a device's own
 * network (joining reports success as a bool), and read the current SSID, IP, scanned SSIDs and
 * the observable list of unpaired devices.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melderio
{
    public enum NetworkStatus { UNKNOWN, CONNECTED, DISCONNECTED }

    public delegate void NetworkStatusChangedHandler(NetworkStatus status);

    /// <summary>
    /// The phone's Wi-Fi, implemented by the platform head.
    /// </summary>
    public interface IWifiConfig
    {
        event NetworkStatusChangedHandler NetworkStatusChanged;
        void Start();
        void Stop();
        void Scan();
        void EnableWifi();
        void DisconnectDeviceNetwork();
        bool ConnectToDeviceNetwork(UnpairedDevice device);
        bool ConnectedToDeviceNetwork { get; }
        bool IsWifiEnabled { get; }
        string IP { get; }
        List<string> SSIDs { get; }
        ObservableCollection<UnpairedDevice> UnpairedDevices { get; }
        string CurrentSSID { get; }
    }
}
