/*
 * Client-side transport contract that MSSClient implements. Initialize takes the server URL, a
 * handler for received packet text, a factory for the registration packet and a reconnect interval
 * in milliseconds.
 */
using System;
using System.Threading.Tasks;

namespace Galviren.Devices.ServerService
{
  interface IMessagingHubTransportLayerProvider
  {
    bool IsListening { get; }
    bool IsConnected { get; }
    bool IsDisconnected { get; }

    void Dispose();

    // Client side
    void Initialize(String serverUrl, Action<String> onReceivePacket, Func<Packet> getRegistrationPacketMethod, Int32? reconnectIntervalMiliseconds = null);

    Task SendPacket(Packet packet);
  }
}
