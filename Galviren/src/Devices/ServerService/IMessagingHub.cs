/*
 * Service contract a client calls to hand packet text to the hub, which answers with a string.
 * Server pushes come back through IMessagingClientCallback.
 */
using System.Threading.Tasks;

namespace Galviren.Devices.ServerService
{

  [System.ServiceModel.ServiceContractAttribute(CallbackContract = typeof(IMessagingClientCallback), SessionMode = System.ServiceModel.SessionMode.Allowed)]
  public interface IMessagingHub
  {
    [System.ServiceModel.OperationContractAttribute(Name = "OnSendPacket")]
    Task<string> OnSendPacketAsync(string packetData);
  }
}
