// Stands in for MAUI's Windows Connectivity: network access and profiles of this machine's
// network interfaces, with a change event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Maui.Networking;

namespace WindowsHost;

/// <summary>
/// NetworkAccess is Internet whenever any interface other than loopback or a tunnel is up, with no
/// check that the internet can be reached, unlike MAUI on Windows, which can also report Local or
/// ConstrainedInternet.
/// </summary>
internal sealed class HostConnectivity : IConnectivity
{
    private EventHandler<ConnectivityChangedEventArgs>? _changed;

    public NetworkAccess NetworkAccess =>
        Interfaces().Any() ? NetworkAccess.Internet : NetworkAccess.None;

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        Interfaces().Select(n => n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => ConnectionProfile.Ethernet,
            _ => ConnectionProfile.Unknown,
        }).Distinct().ToList();

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
    {
        add
        {
            if (_changed == null) NetworkChange.NetworkAvailabilityChanged += OnChanged;
            _changed += value;
        }
        remove
        {
            _changed -= value;
            if (_changed == null) NetworkChange.NetworkAvailabilityChanged -= OnChanged;
        }
    }

    private void OnChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        _changed?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));

    // Interfaces that are up, loopback and tunnels left out.
    private static IEnumerable<NetworkInterface> Interfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<NetworkInterface>();
        }
    }
}
