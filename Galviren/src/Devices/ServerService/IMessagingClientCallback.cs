/*
 * Callback contract the hub uses to push packet text to a connected client. MSSClient implements
 * it, and the wire operation is named OnReceivePacket.
 */
using System.Threading.Tasks;

namespace Galviren.Devices.ServerService
{
  [System.ServiceModel.ServiceContractAttribute(CallbackContract = typeof(IMessagingClientCallback), SessionMode = System.ServiceModel.SessionMode.Allowed)]
  public interface IMessagingClientCallback
  {
    [System.ServiceModel.OperationContractAttribute(Name = "OnReceivePacket")]
    Task OnReceivePacketAsync(string packetData);
  }
}
