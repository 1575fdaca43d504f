/*
 * Registers a factory with the server manager that builds the mDNS service. Each build disposes
 * the previous instance under a lock, ignoring dispose errors, so one instance is current at a
 * time.
 */
using Sarah;
using Galviren.Comm.mDNS;

namespace Wrap.Helpers;

/// <summary>mDNS publish/browse provider.</summary>
internal static class MdnsServiceFactory
{
    private static mDNSService? _current;
    private static readonly object _lock = new();

    public static void Register(Func<object?> getPlatformContext)
    {
        GlobalSarah.ServerManager.SetPublishService(() => Create(getPlatformContext));
    }

    private static mDNSService Create(Func<object?> getPlatformContext)
    {
        lock (_lock)
        {
            if (_current != null)
            {
                try { _current.Dispose(); } catch { }
                _current = null;
            }
            _current = new mDNSService(SarahLanIdentity.InstanceId, () => Settings.AppIdent, getPlatformContext);
            return _current;
        }
    }
}
