using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Microsoft.Extensions.Logging;
using Wrap.Helpers;

namespace Wrap.Services;

/// <summary>
/// This device for the cloud API: its id and store from Settings, where the API is, and the device
/// credentials in use. At first use they are the ones LocalAuthService stored for the device
/// ("token." + device id), so a registered device stays signed in across starts.
/// </summary>
public class DeviceSettings : IApiConfigBaseProvider
{
    private readonly object _lock = new();
    private CredentialsTokenBase? _credentials;
    private bool _loaded;

    public string DeviceId => Settings.DeviceID;

    public string? AppIdent => Settings.AppIdent;

    public CredentialsTokenBase? Credentials
    {
        get
        {
            lock (_lock)
            {
                if (!_loaded)
                {
                    _loaded = true;
                    try
                    {
                        _credentials = Settings.CustomPreferences.GetItemAsync<CredentialsTokenBase>("token." + DeviceId, true).AsTask().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogTools.Log.LogWarning(ex, "Ulozene prihlasenie zariadenia sa nepodarilo nacitat.");
                    }
                }
                return _credentials;
            }
        }
    }

    public string? AccessToken => Credentials?.AccessToken;

    public string ApiBaseUrl => Settings.ArtemisApiUrl;

    public void UpdateCredentials(CredentialsTokenBase credentials) => Set(credentials);

    public void ClearCredentials() => Set(null);

    private void Set(CredentialsTokenBase? credentials)
    {
        lock (_lock)
        {
            _loaded = true;
            _credentials = credentials;
        }
    }
}
