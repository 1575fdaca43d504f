/*
 * Registers a handler on the global InitServer event; when the event asks for an MSS server and no
 * earlier handler has filled e.Server, the handler creates a MessagingServer and hands it back
 * through the event arguments.
 */
namespace Galviren.Comm.Mss
{
  public class Factory
  {
    public static void Init()
    {
      GlobalGalviren.GalvirenEvents.InitServer += GalvirenEvents_InitServer;
    }

    internal static void GalvirenEvents_InitServer(object sender, GalvirenGlobalEvents.InitServerArgs e)
    {
      var serverType = e.ServerType;
      var server = e.Server;

      if (server != null)
        return;

      if (serverType == CommClientType.MSS)
        server = new Devices.ServerService.MessagingServer();
      else
        return;

      if (server != null)
        e.Server = server;
    }
  }
}
