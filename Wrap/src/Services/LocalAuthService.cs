/*
 * Handles user and device sign-in against the remote auth API, falling back to the local user
 * database when the server cannot be reached. Token credentials are kept in preferences under the
 * key "token." plus a user or device guid. Login, registration, refresh and migration all read and
 * write that same store, and the active device credentials are pushed into the shared API config
 * provider. EnsureDeviceAuthAsync runs one caller at a time behind a semaphore: it validates the
 * config credentials, reloads them from preferences when the config is empty, and refreshes them
 * through RefreshTokensIfNeedAsync and RefreshAccessToken.
 */
using Artemis.Shared;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Microsoft.Extensions.Logging;
using Tools;
using Wrap.Helpers;
using ICredentialsTokenBase = global::Artemis.Shared.Data.CredentialsTokenBase;

namespace Wrap.Services;

public class LocalAuthService : ILocalAuthService
{
	private readonly ILogger<LocalAuthService> _logger;
	private readonly IApiAuthService ApiAuth;
	private readonly ICustomPreferences Preferences;
	private readonly IAuthDataProvider DataProvider;
	private readonly IApiConfigBaseProvider _apiConfig;
	/// <summary>
	/// Initial and maximum count of 1, so only one EnsureDeviceAuthAsync call at a time can check
	/// or refresh the shared credentials; the others wait instead of starting duplicate refreshes.
	/// </summary>
	private readonly SemaphoreSlim _ensureDeviceAuthLock = new(1, 1);

	/// <summary>
	/// Key prefix for stored credentials, so a guid "abc" is stored under "token.abc"; the get,
	/// remove and set methods must build the key the same way.
	/// </summary>
	private readonly string loginStorageName = "token.";

	public LocalAuthService(
		IApiAuthService apiAuth,
		IAuthDataProvider dataProvider,
		IApiConfigBaseProvider apiConfigBaseProvider,
		ICustomPreferences artemisPreferences,
		ILogger<LocalAuthService> logger
	)
	{
		// Every dependency is checked here, so the methods below use the fields without null
		// checks, apart from the defensive _apiConfig?. reads.
		DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
		Preferences = artemisPreferences ?? throw new ArgumentNullException(nameof(artemisPreferences));
		ApiAuth = apiAuth ?? throw new ArgumentNullException(nameof(apiAuth));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_apiConfig = apiConfigBaseProvider ?? throw new ArgumentNullException(nameof(apiConfigBaseProvider));
	}

	/// <summary>
	/// Information about current device authentication and setup everything with that.
	/// </summary>
	public IApiConfigBaseProvider ConfigDeviceAuth => _apiConfig;

	/// <summary>
	/// Check if device is authenticated for Artemis.API.
	/// </summary>
	public bool IsActiveConfigDeviceAuth => !string.IsNullOrEmpty(_apiConfig?.Credentials?.AccessToken);


	public async Task<ApiResponseBase> IsValidUrlAsync(string appIdent, CancellationToken token = default)
	{
		var apiAuthTest = await ApiAuth.IsValidUrlAsync(appIdent, token);
		if (apiAuthTest is not null) return apiAuthTest;

		return null;
	}

	public async Task<User> LoadUserFromDB(string guid, bool loadFromServer, CancellationToken token = default)
	{
		var userLoad = await DataProvider.GetUserFromLocal(guid, token).ConfigureAwait(false);
		if (userLoad is not null && userLoad.Active) return userLoad;

		return null;
	}

	/// <summary>
	/// Tries the server first when loadFromServer is set. A 404 from the server ends the login with
	/// null and skips the local database. Any other server error while online also gives null,
	/// because the local fallback runs only when login is offline-only or the API reported it was
	/// offline.
	/// </summary>
	public async Task<LoginUserCredentials> LoginUser(string email, string password, bool loadFromServer, string appIdent, string deviceId = null, CancellationToken token = default)
	{
		// Online login first
		LoginUserCredentials dataLogin = null;
		var isOffline = false;
		if (loadFromServer)
		{
			var userLoginOnlineResult = await ApiAuth.LoginUserAsync(email, password, ApiLoginGrantTypes.Password, appIdent, deviceId, token).ConfigureAwait(false);
			// Records whether the API call failed for lack of a connection; this value alone
			// decides whether a failed online attempt may fall back to the local database.
			isOffline = userLoginOnlineResult.IsOffline;

			if (userLoginOnlineResult.IsOk())
			{
				dataLogin = userLoginOnlineResult.Response;
				if (dataLogin is not null && dataLogin.User is not null) dataLogin.IsOffline = userLoginOnlineResult.IsOffline;
				// The local DB keeps the password's hash for the offline login below.
				if (dataLogin?.User is not null) dataLogin.User.PasswordHash = Wrap.Maui.Data.LocalDbIndex.HashSecret(password);
			}
			else if (userLoginOnlineResult.Error?.Code == 404)
			{
				return null; // not found
			}
		}

		// Example: loadFromServer true, server unreachable, so isOffline is true and dataLogin is
		// null, and the local login runs; with loadFromServer true and a 500 error, isOffline is
		// false, so no fallback.
		if (dataLogin is null && (!loadFromServer || isOffline))
		{
			// Offline login , load user from local
			var user = await LoginUserFromDB(email, password, appIdent, token).ConfigureAwait(false);
			if (user is not null)
			{
				// Offline logins reuse whatever token was last stored for this user guid; it may
				// be null if none was ever stored.
				var stored = await GetCredentialsFromPreferences(user.Guid).ConfigureAwait(false);
				dataLogin = new LoginUserCredentials { User = user, UserCredentials = stored, IsOffline = true };
			}
		}

		// Both online and offline results must carry an active user; an inactive or missing user
		// turns the result into null.
		return dataLogin is not null && dataLogin.User?.Active == true ? dataLogin : null;
	}

	/// <summary>
	/// Returns null when there is no local database at all, so a device that has never synced
	/// cannot log in offline.
	/// </summary>
	private async Task<User> LoginUserFromDB(string email, string password, string appIdent, CancellationToken token = default)
	{
		// check if is user in local DB
		if (!DataProvider.ExistLocalDatabase())
			return null;

		User user = null;
		user = await DataProvider.LoginUserFromLocal(email, password, token).ConfigureAwait(false);
		if (user is not null && user.Active)
			return user;

		return null;
	}

	/// <summary>
	/// Follows the same online-then-offline flow as LoginUser, but authenticates with a PIN plus an
	/// existing access token and stores the PIN hash instead of the password hash.
	/// </summary>
	public async Task<LoginUserCredentials> LoginUserPin(string pin, string accessToken, bool loadFromServer, string appIdent, string deviceId = null, CancellationToken token = default)
	{
		LoginUserCredentials dataLogin = null;
		var isOffline = false;
		if (loadFromServer)
		{
			var userLoginOnlineResult = await ApiAuth.LoginUserPinAsync(pin, accessToken, appIdent, deviceId, token).ConfigureAwait(false);
			isOffline = userLoginOnlineResult.IsOffline;

			if (userLoginOnlineResult.IsOk())
			{
				dataLogin = userLoginOnlineResult.Response;
				if (dataLogin is not null && dataLogin.User is not null) dataLogin.IsOffline = userLoginOnlineResult.IsOffline;
				// Keeps the PIN's hash on the user so that LoginUserPinFromDB can later check the
				// PIN offline.
				if (dataLogin?.User is not null) dataLogin.User.PinHash = Wrap.Maui.Data.LocalDbIndex.HashSecret(pin);
			}
			else if (userLoginOnlineResult.Error?.Code == 404)
			{
				return null; // not found
			}
		}

		if (dataLogin is null && (!loadFromServer || isOffline))
		{
			var user = await LoginUserPinFromDB(pin, appIdent, token).ConfigureAwait(false);
			if (user is not null)
			{
				var stored = await GetCredentialsFromPreferences(user.Guid).ConfigureAwait(false);
				dataLogin = new LoginUserCredentials { User = user, UserCredentials = stored, IsOffline = true };
			}
		}

		return dataLogin is not null && dataLogin.User?.Active == true ? dataLogin : null;
	}

	private async Task<User> LoginUserPinFromDB(string pin, string appIdent, CancellationToken token = default)
	{
		// check if is user in local DB
		if (!DataProvider.ExistLocalDatabase())
			return null;

		User user = null;
		user = await DataProvider.LoginUserPinFromLocal(pin, token).ConfigureAwait(false);
		if (user is not null && user.Active)
			return user;

		return null;
	}

	/// <summary>
	/// Register device with given user
	/// In syncGuidDbTo - is guid of selected database, work only in app frontend, from device to server
	/// 
	/// Example :
	/// 
	/// 		var guidDb = _settings.GuidServerDb;
	/// 		var registerDevice = await _localAuthService.RegisterDevice(accessToken, deviceId, AppGlobal.AppIdent, Settings.DeviceName, _settings.GuidDataDeviceDBFromServer);
	/// </summary>
	/// <param name="accessToken"> Access token in valid state from ApiAuthService.LoginUserAsync() custom override</param>
	/// <param name="deviceId">  </param>
	/// <param name="appIdent"> Valid ident of API system  </param>
	/// <param name="deviceName"> Device name</param>
	/// <param name="guidDB">Guid of device database GUID</param>
	/// <param name="token">  </param>
	public async Task<bool> RegisterDevice(string accessToken, string deviceId, string appIdent, string deviceName = null, string guidDB = null, CancellationToken token = default)
	{
		// All three values are needed by the API call, so a blank one returns false without a
		// network request.
		if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(appIdent) || string.IsNullOrWhiteSpace(deviceId))
			return false;

		try
		{
			var loginDevice = await ApiAuth.RegisterDeviceAsync(accessToken, deviceId, appIdent, deviceName, token).ConfigureAwait(false);
			// An offline result or an empty response counts as a failed registration, and nothing
			// is stored.
			if (loginDevice.IsOffline || loginDevice.Response is null)
				return false;

			if (loginDevice.Response.DeviceCredentials is not null)
			{
				var stored = loginDevice.Response.DeviceCredentials;
				// Device credentials are stored under their own guid and also set as the active
				// API credentials, so EnsureDeviceAuthAsync finds them in the config provider.
				await SetCredentialsToPreferences(loginDevice.Response.DeviceCredentials.Guid, stored).ConfigureAwait(false);
				_apiConfig.UpdateCredentials(stored);
			}

			// Load device settings from API
			await DataProvider.UpdateDeviceSettingsToLocal(loginDevice.Response.Device, token).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Any failure in the API call, storage or settings update is logged and reported as
			// false, so callers cannot tell which step failed.
			_logger.LogException(ex);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns null for a blank guid, a missing entry or a read error; read errors are logged, not
	/// thrown.
	/// </summary>
	public async ValueTask<ICredentialsTokenBase> GetCredentialsFromPreferences(string userGuid)
	{
		if (string.IsNullOrWhiteSpace(userGuid)) return null;

		ICredentialsTokenBase userToken;
		try
		{
			userToken = await Preferences.GetItemAsync<ICredentialsTokenBase>($"{loginStorageName + userGuid}", true).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			_logger.LogException(e);
			userToken = null;
		}

		return userToken;
	}

	/// <summary>
	/// Returns false for a blank guid, so a logout with no user guid leaves storage untouched.
	/// </summary>
	public async ValueTask<bool> RemoveCredentialsFromPreferences(string userGuid)
	{
		if (string.IsNullOrWhiteSpace(userGuid)) return false;

		try
		{
			await Preferences.RemoveItemAsync($"{loginStorageName + userGuid}", true).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			_logger.LogException(e);
			return false;
		}

		return true;
	}

	public async ValueTask<bool> SetCredentialsToPreferences(string userGuid, ICredentialsTokenBase userCredentials)
	{
		// A null credentials object is rejected, so this method never writes an empty entry.
		if (string.IsNullOrWhiteSpace(userGuid) || userCredentials is null) return false;

		try
		{
			await Preferences.SetItemAsync($"{loginStorageName + userGuid}", userCredentials, true).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			_logger.LogException(e);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Whether the user counts as logged in is decided by personService.IsPersonLogin after
	/// SetUser; if it is false, even after a caught exception, the person is cleared so no half-set
	/// user is left behind.
	/// </summary>
	public async Task<bool> SetUserByLoginUserCredentials(
			IAuthPerson personService,
			LoginUserCredentials loginUserCredentials,
			bool saveUserToDB = false,
			CancellationToken token = default)
	{
		try
		{
			var user = loginUserCredentials?.User;
			if (user is not null)
			{
				personService.SetUser(user, loginUserCredentials?.UserCredentials);

				// The user is written to the local database only after the person service accepts
				// it, keeping the offline-login data in line with the signed-in user.
				if (personService.IsPersonLoaded && user is not null && saveUserToDB)
				{
					await DataProvider.SaveUserToLocal(user, token).ConfigureAwait(false);
				}
			}
		}
		catch (Exception e)
		{
			_logger.LogException(e);
		}

		if (!personService.IsPersonLogin)
		{
			personService.ClearUser();
		}

		return personService.IsPersonLogin;
	}

	public async Task<bool> SetUserByUserCredentials(
			IAuthPerson personService,
			ICredentialsTokenBase userCredentials = null,
			CancellationToken token = default)
	{
		// An already loaded person is left as is; otherwise the user is looked up in the local
		// database by the guid of the credentials.
		if (!personService.IsPersonLoaded)
		{
			if (userCredentials is null || string.IsNullOrWhiteSpace(userCredentials.Guid))
				return false;

			try
			{
				var user = await LoadUserFromDB(userCredentials.Guid, true).ConfigureAwait(false);
				if (user is not null)
				{
					personService.SetUser(user, userCredentials);
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
			}
		}

		if (!personService.IsPersonLogin)
		{
			personService.ClearUser();
		}

		return personService.IsPersonLogin;
	}

	/// <summary>
	/// Logout user from system
	/// </summary>
	/// <param name="personService">My service to logout user</param>
	public async Task LogOutUser(IAuthPerson personService)
	{
		// An empty guid makes the remove call return false at once, so the person is still cleared
		// even without a user.
		await RemoveCredentialsFromPreferences(personService.User?.Guid ?? string.Empty).ConfigureAwait(false);
		personService.ClearUser();
	}

	public Task<ICredentialsTokenBase> RefreshAccessToken(string accessToken, string deviceId, string appIdent, CancellationToken token = default)
		=> RefreshAccessToken(accessToken, deviceId, appIdent, null, token);

	/// <param name="storedUnderGuid">
	/// Ak je nastaveny a API na refresh odpovie 401 (refresh token uz neplati),
	/// skusany (zle ulozeny) token sa zmaze zo storage — RefreshTokensIfNeedAsync
	/// by inak volal znova a znova do nekonecnej slucky 401.
	/// </param>
	public async Task<ICredentialsTokenBase> RefreshAccessToken(string accessToken,
	string deviceId,
	string appIdent,
	string storedUnderGuid,
	CancellationToken token = default)
	{
		// Without an access token, device id or app ident no request is sent and null is returned.
		if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(appIdent) || string.IsNullOrWhiteSpace(deviceId)) return null;

		try
		{
			var jwtRefreshResult = await ApiAuth.RefreshAccessTokenAsync(accessToken, deviceId, appIdent, token).ConfigureAwait(false);
			// A 401 for a token stored under a user guid deletes that entry, so later refresh
			// attempts stop reusing a token the server has rejected.
			if (jwtRefreshResult.Error?.Code == 401 && !string.IsNullOrWhiteSpace(storedUnderGuid))
			{
				_logger.LogWarning("Refresh tokenu {Guid} server odmietol (401) — ulozeny token sa maze, vyzaduje sa nove prihlasenie.", storedUnderGuid);
				await RemoveCredentialsFromPreferences(storedUnderGuid).ConfigureAwait(false);
				return null;
			}

			// Offline or empty responses leave the stored credentials unchanged and give null,
			// which callers treat as no refresh.
			if (jwtRefreshResult.IsOffline || jwtRefreshResult.Response is null) return null;
			if (jwtRefreshResult.Response is not null)
			{
				// The new credentials are stored under the guid from the response, not the guid
				// passed in by the caller.
				await SetCredentialsToPreferences(jwtRefreshResult.Response.Guid, jwtRefreshResult.Response).ConfigureAwait(false);
			}

			return jwtRefreshResult.Response;
		}
		catch (Exception e)
		{
			_logger.LogException(e);
		}

		return null;
	}

	public async Task<bool> TryMigrateLegacyUserTokenAsync(CancellationToken token = default)
	{
		// Settings is read and written directly; an empty legacy token means there is nothing to
		// migrate.
		var oldToken = Settings.AccessTokenUserOld;
		if (string.IsNullOrEmpty(oldToken)) return false;

		var appIdent = Settings.AppIdent;
		var deviceId = Settings.DeviceID;
		if (string.IsNullOrWhiteSpace(appIdent) || string.IsNullOrWhiteSpace(deviceId)) return false;

		try
		{
			var validation = await ApiAuth.ValidateAccessTokenAsync(oldToken, deviceId, appIdent, token).ConfigureAwait(false);
			// Offline or no answer keeps the legacy token, so migration is tried again on a later
			// call.
			if (validation is null || validation.IsOffline) return false;

			var user = validation.Response?.User;
			if (user is null || string.IsNullOrEmpty(user.Guid) || !user.Active)
			{
				// Server token nepozna / neplati — zahodit natrvalo, inak by sa probe opakovala pri kazdom starte.
				_logger.LogWarning("Migracia user tokenu z 1.9.x: server stary token neprijal — token sa zahadzuje, treba jedno rucne prihlasenie.");
				// Clearing the legacy token makes a server rejection permanent, so the check does
				// not run again on every later start.
				Settings.AccessTokenUserOld = string.Empty;
				return false;
			}

			// Uloz profil uzivatela do lokalnej DB.
			await DataProvider.SaveUserToLocal(user, token).ConfigureAwait(false);

			// Uses the server's expiry if it returned one, otherwise now plus 15 days as a Unix
			// timestamp. The token is stored before the refresh, so the validated token stays
			// available even if the refresh fails.
			var stored = new ICredentialsTokenBase
			{
				AccessToken = oldToken,
				TokenExpiration = validation.Response?.ValidToTimestamp ?? DateTime.Now.AddDays(15).ToUnixTimestampInt(),
				AppIdent = appIdent,
				Guid = user.Guid
			};
			await SetCredentialsToPreferences(user.Guid, stored).ConfigureAwait(false);

			// The legacy token is passed as the token to refresh; a success replaces the stored
			// entry through RefreshAccessToken, and a failure only shows up as Refreshed=false in
			// the log.
			ICredentialsTokenBase rotated = await RefreshAccessToken(oldToken, deviceId, appIdent, token).ConfigureAwait(false);

			// A user already chosen for automatic login is kept; the migrated user is set only
			// when none is chosen.
			if (string.IsNullOrEmpty(Settings.AlwaysLoginUserGuid)) Settings.AlwaysLoginUserGuid = user.Guid;
			Settings.AccessTokenUserOld = string.Empty;

			_logger.LogInformation("Migracia user tokenu z 1.9.x: token preneseny na uzivatela {UserGuid} (refresh={Refreshed}).", user.Guid, rotated is not null);
			return true;
		}
		catch (Exception e)
		{
			_logger.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Returns null both when no refresh was needed and when the refresh failed, so callers must
	/// keep their current credentials on null.
	/// </summary>
	public async Task<ICredentialsTokenBase> RefreshTokensIfNeedAsync(
	string appIdent,
	string tokenId,
	string deviceId,
	ICredentialsTokenBase credentialsTokenBase = null,
	CancellationToken token = default)
	{
		if (string.IsNullOrEmpty(tokenId) || string.IsNullOrWhiteSpace(appIdent))
			return null;

		// Credentials passed in take priority over the stored entry, so EnsureDeviceAuthAsync can
		// refresh what it already holds.
		var tokenPreferences = credentialsTokenBase ?? await GetCredentialsFromPreferences(tokenId).ConfigureAwait(false);

		if (tokenPreferences is not null
		&& tokenPreferences.NeedsRefreshToken())
		{
			// When the token id is the device id, compared ignoring case (for example "D1" and
			// "d1"), no guid is passed, so a 401 never deletes the device entry; user entries are
			// deleted.
			var storedUnderGuid = string.Equals(tokenId, deviceId, StringComparison.OrdinalIgnoreCase) ? null : tokenId;
			// Uses the refresh token when there is one, otherwise the access token itself.
			var tokenRefreshResult = await RefreshAccessToken(string.IsNullOrEmpty(tokenPreferences.RefreshToken) ? tokenPreferences.AccessToken : tokenPreferences.RefreshToken, deviceId, appIdent, storedUnderGuid, token).ConfigureAwait(false);
			return tokenRefreshResult;
		}

		return null;
	}

	/// <summary>
	/// Serializuje a deduplikuje obnovu tokenov naprieč volajúcimi (AppDevice, AppUser, warmup).
	/// </summary>
	public async Task<EnsureCredentialsResult> EnsureDeviceAuthAsync(string appIdent, string deviceId, string subjectId, CancellationToken token = default)
	{
		// A blank input counts as TokenMissing, with no lock taken and no storage read.
		if (string.IsNullOrWhiteSpace(appIdent) || string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(subjectId))
			return new EnsureCredentialsResult(null, EnsureCredentialsStatus.TokenMissing);

		// Waiting honours the cancellation token; a cancelled wait throws before the try block, so
		// Release is not called for a lock that was never taken.
		await _ensureDeviceAuthLock.WaitAsync(token).ConfigureAwait(false);
		try
		{
			// Fast path: credentials already in the config that match this app and are still valid
			// are returned without a storage read or network call.
			var fast = _apiConfig?.Credentials;
			if (!string.IsNullOrWhiteSpace(fast?.AccessToken)
			   && string.Equals(fast.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase)
			   && fast.IsValidToken())
			{
				return new EnsureCredentialsResult(fast, EnsureCredentialsStatus.AlreadyValid);
			}

			var current = _apiConfig?.Credentials;
			if (string.IsNullOrWhiteSpace(current?.AccessToken))
			{
				// An empty config is reloaded from the entry stored under the device id, which is
				// where RegisterDevice stores device credentials under their guid.
				var hydrated = await GetCredentialsFromPreferences(deviceId).ConfigureAwait(false);
				if (hydrated is null)
					return new EnsureCredentialsResult(null, EnsureCredentialsStatus.TokenMissing);
				if (!string.Equals(hydrated.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase))
					return new EnsureCredentialsResult(hydrated, EnsureCredentialsStatus.AppIdentMismatch);

				// Stored credentials are put into the config before the refresh, so the config
				// holds them even if the refresh fails.
				_apiConfig.UpdateCredentials(hydrated);
				current = hydrated;

				var refreshed = await RefreshTokensIfNeedAsync(appIdent, subjectId, deviceId, current, token).ConfigureAwait(false);
				if (refreshed is not null && refreshed.IsValidToken()
				   && string.Equals(refreshed.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase))
				{
					_apiConfig.UpdateCredentials(refreshed);
					return new EnsureCredentialsResult(refreshed, EnsureCredentialsStatus.Refreshed);
				}

				// In this branch a null from RefreshTokensIfNeedAsync, including the
				// no-refresh-needed case, is reported as RefreshFailed with the reloaded
				// credentials.
				return new EnsureCredentialsResult(current, EnsureCredentialsStatus.RefreshFailed);
			}

			if (!string.Equals(current.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase))
				return new EnsureCredentialsResult(current, EnsureCredentialsStatus.AppIdentMismatch);

			var refreshedForward = await RefreshTokensIfNeedAsync(appIdent, subjectId, deviceId, current, token).ConfigureAwait(false);
			if (refreshedForward is not null && refreshedForward.IsValidToken()
			   && string.Equals(refreshedForward.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase))
			{
				_apiConfig.UpdateCredentials(refreshedForward);
				return new EnsureCredentialsResult(refreshedForward, EnsureCredentialsStatus.Refreshed);
			}

			// If no valid refresh came back, the credentials already in the config are still
			// returned as AlreadyValid when they have not expired, and as Expired otherwise.
			if (current.IsValidToken())
				return new EnsureCredentialsResult(current, EnsureCredentialsStatus.AlreadyValid);

			return new EnsureCredentialsResult(current, EnsureCredentialsStatus.Expired);
		}
		catch (Exception ex)
		{
			_logger.LogException(ex);
			return new EnsureCredentialsResult(null, EnsureCredentialsStatus.Exception, ex);
		}
		finally
		{
			// Released in finally, so a return or an exception cannot leave other callers waiting
			// forever.
			_ensureDeviceAuthLock.Release();
		}
	}
}
