/*
 * Implements IAuthDataProvider by passing user lookup, password and PIN login, and user saving
 * straight to LocalDbIndex, and stores device settings through ICustomPreferences. The
 * pass-through members hand over the caller's token and return the index's task unchanged.
 */
using Artemis.Shared.Data;
using Microsoft.Extensions.Logging;
using Wrap.Helpers;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>
/// Tenký wrapper okolo <see cref="LocalDbIndex"/> — lokálny login a prístup k lokálnej DB.
/// </summary>
internal class AuthDataProvider : IAuthDataProvider
{
    private readonly LocalDbIndex _dbFactory;
    private readonly ILogger<AuthDataProvider> _logger;
    private readonly ICustomPreferences _preferences;

    public AuthDataProvider(
        LocalDbIndex localDB,
        ILogger<AuthDataProvider> logger,
        ICustomPreferences preferences)
    {
        // Null dependencies are rejected at construction, so the members use the fields without
        // checks.
        _dbFactory = localDB ?? throw new ArgumentNullException(nameof(localDB));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }

    public bool ExistLocalDatabase() => _dbFactory.ExistDatabase();

    public Task<User?> GetUserFromLocal(string guid, CancellationToken token = default)
        => _dbFactory.GetUserByGuid(guid, token);

    public Task<User?> LoginUserFromLocal(string email, string password, CancellationToken token = default)
        => _dbFactory.GetLoginUser(email, password, token);

    public Task<User?> LoginUserPinFromLocal(string pin, CancellationToken token = default)
        => _dbFactory.GetLoginUserPin(pin, token);

    public Task<bool> SaveUserToLocal(User user, CancellationToken token = default)
        => _dbFactory.UpdateUser(user, token);

    public async Task<bool> UpdateDeviceSettingsToLocal(DeviceItem device, CancellationToken token = default)
    {
        try
        {
            // Stores the device under the key "device"; any exception, including cancellation
            // through the token, is logged and reported as false instead of thrown.
            await _preferences.SetItemAsync("device", device, false, token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
        return false;
    }
}
