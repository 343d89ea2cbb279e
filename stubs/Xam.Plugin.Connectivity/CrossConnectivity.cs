// Stands in for Xam.Plugin.Connectivity (Plugin.Connectivity): the network state of this machine,
// from System.Net.NetworkInformation. Every interface that is up counts, loopback included; a
// wireless one is WiFi, any other is Other.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType { WiFi, Other }

    public class ConnectivityChangedEventArgs : EventArgs
    {
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);
}

namespace Plugin.Connectivity
{
    public class CrossConnectivity
    {
        public static CrossConnectivity Current { get; } = new CrossConnectivity();

        CrossConnectivity()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs());
        }

        public event ConnectivityChangedEventHandler ConnectivityChanged;

        static IEnumerable<NetworkInterface> Up => NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up);

        public bool IsConnected => Up.Any();

        public IEnumerable<ConnectionType> ConnectionTypes => Up.Select(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionType.WiFi : ConnectionType.Other).ToList();
    }
}
