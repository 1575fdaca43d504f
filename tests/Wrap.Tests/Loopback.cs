using System.Net;
using System.Net.Sockets;

namespace Wrap.Tests;

/// <summary>Addresses on this machine for the servers the tests start.</summary>
internal static class Loopback
{
    /// <summary>A loopback port that is free now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
