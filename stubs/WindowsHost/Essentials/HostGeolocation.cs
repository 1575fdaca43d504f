// Stands in for MAUI's Windows Geolocation: this machine has no location fix. A location request
// answers null (as the Windows locator does when it gets no fix in time), there is no last known
// location, and listening does not start.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Devices.Sensors;

namespace WindowsHost;

internal sealed class HostGeolocation : IGeolocation
{
    public bool IsListeningForeground => false;

    public bool IsEnabled => false;

    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }

    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult<Location?>(null);

    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult<Location?>(null);

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

    public void StopListeningForeground()
    {
    }
}
