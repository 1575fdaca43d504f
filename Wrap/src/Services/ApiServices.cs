/*
 * Connects the app to its remote service by wrapping an ApiRequest client. The service address,
 * store ident and device id come from Settings, the user token comes from the injected
 * IAuthPerson, and the device token comes from a local auth service resolved from the app's
 * service provider. Most calls share one lazily built CoreRequest, which is rebuilt whenever the
 * address or store ident changes. Each operation returns a TaskResultModel: ErrorNo 1 marks a
 * non-success response, 999 marks a caught exception, and an early guard return leaves Response
 * false with no message. The venue lookups cache their results for the read-only properties, and
 * the refresh methods write new tokens back either to the config provider (device) or to the
 * person service (user).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Callisto.Api.Core;
using Callisto.Api.Data.Response;
using Artemis.Shared.Api;
using Sarah;
using Wrap.Models;
using Wrap.Properties;
using Wrap.Services;
using Wrap.Helpers;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Extensions.DependencyInjection;

namespace Wrap.Services;

public class ApiServices
{
    private static IApiConfigBaseProvider _apiConfigBaseProvider;
    /// <summary>
    /// While the backing field is null, each access resolves the provider again from
    /// AppServices.ServiceProvider, and yields null if that provider is not available yet.
    /// </summary>
    private static IApiConfigBaseProvider _apiConfig => _apiConfigBaseProvider ?? AppServices.ServiceProvider?.GetService<IApiConfigBaseProvider>();

    private static ILocalAuthService _localAuthServiceProvider;
    /// <summary>
    /// This is resolved the same lazy way as the config provider, so the device token properties
    /// read empty or MinValue until the service can be resolved.
    /// </summary>
    private static ILocalAuthService _localAuthService => _localAuthServiceProvider ?? AppServices.ServiceProvider?.GetService<ILocalAuthService>();
    
    private ApiRequest _coreRequest;
    /// <summary>
    /// This is the (URL, AppIdent) pair the cached request was built for. DeviceID is not part of
    /// it, so a device id change alone does not rebuild the request.
    /// </summary>
    private (string Url, string AppIdent) _coreRequestFor;
    /// <summary>
    /// Both venue fields stay null until FillVenueIdentAsync or FillVenueInformationAsync gets a
    /// success response. A later success overwrites them, even with a null body.
    /// </summary>
    private Callisto.Api.Data.Response.ApiGetVenueIdentResponse venueInformationIdent;
    private Callisto.Api.Data.Response.ApiGetVenueInformationResponse venueInformation;

    /// <summary>
    /// Interface to access authentication of current user
    /// </summary>
    private readonly IAuthPerson _personService;

    /// <summary>
    /// A null person service throws here, so every instance has a non-null _personService.
    /// </summary>
    public ApiServices(IAuthPerson personService)
    {
        // Validate and assign the person service
        _personService = personService ?? throw new ArgumentNullException(nameof(personService), "Person service cannot be null");
    }

    private ApiRequest CoreRequest
    {
        // Value tuple inequality compares URL and AppIdent element by element with string
        // equality. For example, a cached pair (u, "a") against the current (u, "b") forces a new
        // ApiRequest carrying the current DeviceID.
        get
        {
            // Rebuilt when the service address or the store changed (a sign-in to another store).
            if (_coreRequest == null || _coreRequestFor != (URL, this.AppIdent))
            {
                // The key is stored before the request is built, so later reads with unchanged
                // settings reuse this instance.
                _coreRequestFor = (URL, this.AppIdent);
                _coreRequest = new(URL, this.AppIdent,this.DeviceID);
                // The user agent is applied only when the request is created here, so it reflects
                // settings as they were at that moment.
                SetUserAgent();
            }

            return _coreRequest;
        }
        set
        {
            // An injected request, for example the one IsValidToken has just checked, is bound to
            // the current URL and AppIdent and stays in use until either setting changes.
            _coreRequestFor = (URL, this.AppIdent);
            _coreRequest = value;
        }
    }

    public void SetUserAgent(ApiRequest apiRequest = null)
    {
        // The default is the backing field, not the CoreRequest property, so calling this method
        // never builds a request. With nothing built yet, it does nothing.
        apiRequest = apiRequest == null ? _coreRequest : apiRequest;

        if (apiRequest is null) return;

        var ua = new StringBuilder();

        // A user-set device name takes priority. Otherwise the manufacturer and model stand in for
        // it.
        if(!string.IsNullOrEmpty(Settings.DeviceName))
        {
            ua.Append("Name:" + Settings.DeviceName + "; ");
        }
        else
        {
            ua.Append("Name:" + DeviceInfo.Manufacturer + ", " + DeviceInfo.Model + "; ");
        }        
                                
        // The version and name reported are those of the assembly that contains ApiRequest, not
        // the app's own assembly.
        var nameAPI = typeof(ApiRequest)
                .Assembly.GetName();
        ua.Append("APIv:"+nameAPI.Version.ToString() + "; ");
        ua.Append("API:" + nameAPI.Name.ToString() + "; ");

        ua.Append("Web:"+Settings.ServiceURL+ "; ");

        ua.Append("Application:" + AppInfo.Name + ", " + AppInfo.VersionString + "." + AppInfo.BuildString + "; ");

        // Screen size is written height first, then width, followed by the current orientation.
        // Every segment ends with "; ".
        ua.Append("Device:" + DeviceInfo.Manufacturer + ", "
            + DeviceInfo.Model 
            + "; Version: "
            + DeviceInfo.VersionString
            + " "
            + DeviceInfo.DeviceType.ToString()
            + "; Screen: "
            + DeviceDisplay.MainDisplayInfo.Height.ToString()
            + "x"
            + DeviceDisplay.MainDisplayInfo.Width.ToString()
            + " | "
            + DeviceDisplay.MainDisplayInfo.Orientation.ToString()
            +"; "
            );        
                
        apiRequest.UserAgent = ua.ToString();
    }


    /// <summary>
    /// Token user and metadata
    /// </summary>
    public string TokenUser
    {
        get
        {
            // Without credentials, an empty token is returned, so IsActiveUser and every guard
            // that checks TokenUser treat the user as signed out.
            if(_personService == null)
            {
                return string.Empty;
            }

            if((_personService.UserCredentials != null))
            {
                return _personService.UserCredentials?.AccessToken ?? string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }
    }
    /// <summary>
    /// Expired date of token
    /// </summary>
    public DateTime TokenUserExpiration
    {
        get
        {
            // MinValue stands for no expiration, so any comparison with the current time in
            // IsActiveUser fails.
            if (_personService == null)
            {
                return DateTime.MinValue;
            }

            if ((_personService.UserCredentials != null))
            {
                return _personService.UserCredentials?.TokenExpirationLocalDateTime ?? DateTime.MinValue;
            }
            else
            {
                return DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Token device and metadata
    /// </summary>
    public static string TokenDevice
    {
        get
        {
            // The null-conditional only covers an unresolved auth service, which yields an empty
            // string.
            return _localAuthService?.ConfigDeviceAuth.AccessToken ?? string.Empty;
        }
    }
    /// <summary>
    /// Expired date of token
    /// </summary>
    public static DateTime TokenDeviceExpiration
    {
        get
        {
            // The same null-conditional rule applies; an unresolved service yields MinValue, so
            // IsActiveDevice is false.
            return _localAuthService?.ConfigDeviceAuth.Credentials.TokenExpirationLocalDateTime ?? DateTime.MinValue;
        }
    }

    /// <summary>
    /// URL service
    /// </summary>
    public string URL
    {
        get
        {
            // The address lives in Settings, so setting it also changes the key CoreRequest
            // compares against and triggers a rebuild on its next use.
            return Settings.ServiceURL;
        }

        set
        {
            Settings.ServiceURL = value;
        }
    }
    /// <summary>
    /// Ident for selected application
    /// </summary>
    public string AppIdent
    {
        get
        {
            return Settings.Subdomain;
        }

        set
        {
            // Changing the subdomain, for example after signing in to another store, causes
            // CoreRequest to build a new request.
            Settings.Subdomain = value;
        }
    }
    /// <summary>
    /// Device ident for service, uniq per device
    /// </summary>
    public string DeviceID
    {
        get
        {
            return Settings.DeviceID;
        }
    }

    /// <summary>
    /// Last service message response
    /// </summary>
    public string Message { get; set; }

    public int ErrorNo { get; set; }

    public bool IsActiveUser
    {
        get
        {
            // Both a token and an unexpired time are needed. A token that expired yesterday makes
            // this false even though TokenUser is non-empty.
            return !string.IsNullOrEmpty(TokenUser) && (TokenUserExpiration >= DateTime.Now);
        }
    }

    public bool IsActiveDevice
    {
        get
        {
            // The same rule applies to the device. UpdateDeviceNameAsync and
            // SetDeviceConfigurationAsync use this stricter check, while the other device calls
            // only test that the token is non-empty.
            return !string.IsNullOrEmpty(TokenDevice) && (TokenDeviceExpiration >= DateTime.Now);
        }
    }
    /// <summary>
    /// Send status phone to server
    /// </summary>
    /// <param name="phoneState"></param>
    /// <param name="phoneNo"></param>
    /// <param name="phoneDirection"></param>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> PhoneStateAsync(EnumPhoneState phoneState, string phoneNo, EnumPhoneDirection phoneDirection)
    {
        TaskResultModel<bool> ret = new(){ Response = false };

        // The guard does not check expiry, so an expired device token is still sent and the
        // server's answer decides the outcome.
        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenDevice))
        {
            return ret;
        }
               

        try
        {
            // The enum values are sent as their integer values.
            var phoneResponse = await CoreRequest.SetPhoneStateAsync(TokenDevice,(int)phoneState, phoneNo, (int)phoneDirection);
            // A null response counts as failure through the ?? false.
            if ((phoneResponse?.IsSuccessStatusCode ?? false))
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "Phone state sent ";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Error phone state to send.";
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Can't send phone state. Exception " + e.ToString();
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Send device location to server
    /// </summary>
    /// <param name="location"></param>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> LocationDeviceAsync(Location location)
    {
        TaskResultModel<bool> ret = new() { Response = false };

        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenDevice))
        {
            return ret;
        }


        try
        {
            // Latitude and longitude are rounded to 4 decimals (48.148596 becomes 48.1486) and
            // altitude to 2 decimals, with a missing altitude sent as 0. Timestamp.DateTime keeps
            // the clock time but drops the offset.
            var locResponse = await CoreRequest.SetGPSPositionAsync(TokenDevice, Math.Round(location.Latitude,4,MidpointRounding.AwayFromZero), Math.Round(location.Longitude,4, MidpointRounding.AwayFromZero), Math.Round(location.Altitude ?? 0.0, 2, MidpointRounding.AwayFromZero), location.Timestamp.DateTime);
            if ((locResponse?.IsSuccessStatusCode ?? false))
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "Location sent ";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Error location to send.";
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Can't send location. Exception " + e.ToString();
            ret.ErrorNo = 999;
        }

        return ret;
    }
    /// <summary>
    /// Get link to open app
    /// </summary>
    /// <returns></returns>
    public string GetCustomerDisplayURL()
    {
        // This URL is built with the user token, while the path variant below uses the device
        // token.
        return CoreRequest.GetOpenDisplayAppUrl(TokenUser);
    }
    /// <summary>
    /// Get clean URL path 
    /// </summary>
    /// <returns></returns>
    public string GetCustomerDisplayURLPath()
    {
        return CoreRequest.GetOpenDisplayAppUrlPath(TokenDevice);
    }


    /// <summary>
    /// Refresh token if need regarding time to expiration. If is older then 15 days refresh need
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> RefreshDeviceTokenIfNeedAsync()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        // When the guard fails or no refresh is due, Response is false with no error set, so false
        // alone does not mean the refresh failed.
        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenDevice))
        {
            return ret;
        }

        // A refresh happens only within 15 days of expiry. An expiration 20 days away returns at
        // once, while one 10 days away (or already past) refreshes.
        if (TokenDeviceExpiration > DateTime.Now.AddDays(15))
        {
            // Je to v poriadku
            return ret;
        }

        // Only the device token is passed, so RefreshTokenAsync takes its device branch, which
        // uses the config provider's credentials.
        ret = await RefreshTokenAsync(TokenDevice);

        return ret;
    }
    /// <summary>
    /// Ident on server for savings for DB process
    /// Fill object for login
    /// </summary>
    public Callisto.Api.Data.Response.ApiGetVenueIdentResponse VenueInformationIdent
    {
        get
        {
            return venueInformationIdent;            
        }
    }
    /// <summary>
    /// Detail informations about venue, company, headquaters
    /// Fill object for login
    /// </summary>
    public Callisto.Api.Data.Response.ApiGetVenueInformationResponse VenueInformation
    {
        get
        {
            return venueInformation;
        }
    }
    /// <summary>
    /// Fill information about venue.
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> FillVenueInformationAsync()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenDevice))
        {
            return ret;
        }


        try
        {
            var apiResponse = await CoreRequest.GetVenueInformationAsync(TokenDevice);
            // A null apiResponse throws here and is reported through the catch with ErrorNo 999.
            if (apiResponse.IsSuccessStatusCode)
            {
                venueInformation = apiResponse.Response;
                
                // Response is true whenever the server answered with success, even without a body.
                // ErrorType is what tells an empty body (Error) from a filled one (Information).
                if(VenueInformation == null)
                {
                    ret.Response = true;
                    ret.ErrorType = TraceEventType.Error;
                    ret.Message = "Can´t get venue information " + apiResponse.Message ;
                }
                else
                {
                    ret.Response = true;
                    ret.ErrorType = TraceEventType.Information;
                }
                
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Api not response succes code when get venue information" + apiResponse.Message;
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Error to get venue information";
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Fill identifieer for venue into database.
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> FillVenueIdentAsync()
    {
        // The result starts as an error with a message, so the early guard return and the
        // non-success path keep that message unless they replace it.
        TaskResultModel<bool> ret = new() { ErrorType = TraceEventType.Error, Message = "Can´t get venue identDB" };

        // This lookup uses the user token, unlike the venue information lookup, which uses the
        // device token.
        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenUser))
        {
            return ret;
        }


        try
        {
            var apiResponse = await CoreRequest.GetVenueIdentAsync(TokenUser);
            if (apiResponse.IsSuccessStatusCode)
            {
                // The cache is overwritten before the body is checked, so a success with no body
                // clears a previously cached ident.
                venueInformationIdent = apiResponse.Response;

                ret.Response = true;

                if(apiResponse.Response == null)
                {                
                    ret.ErrorType = TraceEventType.Error;
                    ret.Message = "Can´t get venue identDB " + apiResponse.Message;                
                }
                else
                {
                    ret.Message = apiResponse.Response.Message;                    
                    ret.ErrorType = TraceEventType.Information;
                }
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Api not response succes code when get venue identDB " + apiResponse.Message;
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Error to get venue identDB";
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// This is a blocking counterpart of FillVenueIdentAsync that returns the ident instead of
    /// caching it. Response stays null unless a body arrives.
    /// </summary>
    public TaskResultModel<Callisto.Api.Data.Response.ApiGetVenueIdentResponse> GetVenueIdent()
    {
        TaskResultModel<Callisto.Api.Data.Response.ApiGetVenueIdentResponse> ret = new() { ErrorType = TraceEventType.Error, Message = "Can´t get venue identDB" };

        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenUser))
        {
            return ret;
        }

        try
        {
            var apiResponse = CoreRequest.GetVenueIdent(TokenUser);
            if (apiResponse.IsSuccessStatusCode)
            {                
                if (apiResponse.Response == null)
                {
                    ret.ErrorType = TraceEventType.Error;
                    ret.Message = "Can´t get venue identDB " + apiResponse.Message;
                }
                else
                {
                    ret.Response = apiResponse.Response;
                    ret.Message = apiResponse.Response.Message;
                    ret.ErrorType = TraceEventType.Information;
                }
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Api not response succes code when get venue identDB " + apiResponse.Message;
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Error to get venue identDB";
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Refresh token if need regarding time to expiration. If is older then 15 days refresh need
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> RefreshUserTokenIfNeedAsync()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        // The device token must also be present, because its presence is what sends
        // RefreshTokenAsync down the user branch.
        if (string.IsNullOrEmpty(URL) || string.IsNullOrEmpty(TokenDevice) || string.IsNullOrEmpty(this.TokenUser))
        {
            return ret;
        }

        if (TokenUserExpiration > DateTime.Now.AddDays(15))
        {
            // Je to v poriadku
            return ret;
        }

        // Passing the device token selects the user branch. Its value is not sent to the server;
        // only whether it is null matters.
        ret = await RefreshTokenAsync(TokenUser, TokenDevice);

        return ret;
    }

    /// <summary>
    /// deviceToken works as a switch. When it is null, the device credentials from the config
    /// provider are refreshed and stored back there. When it is non-null, the user credentials are
    /// refreshed and stored on the person service.
    /// </summary>
    public async Task<TaskResultModel<bool>> RefreshTokenAsync(string token, string deviceToken = null)
    {
        TaskResultModel<bool> ret = new() { Response = false };


        if (string.IsNullOrEmpty(URL))
        {
            return ret;
        }

        // Called with the user token and the device token, or with the device token alone; the refresh token is sent when there is one.
        var credentials = deviceToken == null ? _apiConfig?.Credentials : _personService.UserCredentials;
        // The stored refresh token is preferred. The token argument is sent only when no refresh
        // token is known, for example when credentials are null or their RefreshToken is empty.
        var refreshed = await _localAuthService.RefreshAccessToken(string.IsNullOrEmpty(credentials?.RefreshToken) ? token : credentials.RefreshToken, DeviceID, credentials?.AppIdent);
        // No exception handling surrounds this call, so a failure inside RefreshAccessToken
        // propagates to the caller instead of becoming ErrorNo 999.
        if (refreshed == null)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Can´t refresh token";
            ret.ErrorNo = 1;
            return ret;
        }

        // On the user branch, the current User is kept and only its credentials are replaced with
        // the refreshed ones.
        if (deviceToken == null) _apiConfig.UpdateCredentials(refreshed);
        else _personService.SetUser(_personService.User, refreshed);
        ret.Response = true;
        ret.ErrorType = TraceEventType.Information;
        return ret;
    }

    /// <summary>
    /// Clear device token for create new secure remote device wrap api account
    /// </summary>
    public void ClearTokenDevice()
    {
        // Only the config provider's credentials are cleared here. The device token read through
        // the local auth service is not touched by this call.
        _apiConfig?.ClearCredentials(); 
    }

    /// <summary>
    /// Logout token
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> LogoutUserAsync()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        // An inactive user, meaning one with no token or an expired token, is reported as a
        // successful logout without contacting the server.
        if (!this.IsActiveUser)
        {
            ret.Response = true;
            ret.ErrorType = TraceEventType.Information;
            ret.Message = "User already loged out ";
            return ret;
        }

        var token = this.TokenUser;

        try
        {
            var dataResponse = await CoreRequest.LogoutUserAsync(token);
            if (dataResponse.IsSuccessStatusCode)
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "User logout";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Bad logout data";
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Can't logout user";
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Call register device for apiRegisterApp
    /// </summary>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> RegisterDeviceAsync()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        // A device that is already active counts as registered and skips the server call, so
        // re-registering requires ClearTokenDevice or an expired token first.
        if(IsActiveDevice)
        {
            ret.Response = true;
            ret.ErrorType = TraceEventType.Information;
            ret.Message = AppResources.DeviceRegMsg1;
            return ret;
        }

        // Registration is authorised by the user's session, so an active, unexpired user token is
        // required.
        if (string.IsNullOrEmpty(URL) || !this.IsActiveUser)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = AppResources.DeviceRegMsg3;
            ret.ErrorNo = 1;
            return ret;
        }       

        
        try
        {
            var dataResponse = await CoreRequest.RegisterDeviceAsync(TokenUser);
            if (dataResponse.IsSuccessStatusCode)
            {
                // The device credentials are kept as the sign-in keeps them (LocalAuthService.RegisterDevice).
                await _localAuthService.SetCredentialsToPreferences(DeviceID, dataResponse.Response.DeviceCredentials);
                // The returned credentials are written both to preferences and to the config
                // provider, and the preferences write is awaited first.
                _apiConfig.UpdateCredentials(dataResponse.Response.DeviceCredentials);
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;                
                ret.Message = AppResources.DeviceRegMsg2;
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                // The server's own message, when present, is appended on a new line after the
                // localized text.
                ret.Message = AppResources.DeviceRegMsg3 + "\n" + dataResponse?.Response?.Message;
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = AppResources.UnknowErrorExecution;
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Update device name
    /// </summary>
    /// <param name="deviceName"></param>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> UpdateDeviceNameAsync(string deviceName)
    {
        TaskResultModel<bool> ret = new() { Response = false };

        // An expired device token stops the call here, unlike the location and phone calls, which
        // only check that the token is non-empty.
        if (string.IsNullOrEmpty(URL) || !IsActiveDevice)
        {
            return ret;
        }

        try
        {
            var dataResponse = await CoreRequest.UpdateDeviceNameAsync(TokenDevice, deviceName);
            if (dataResponse.IsSuccessStatusCode)
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "Device name updated";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Can´t update device name. " + dataResponse.Message;
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = AppResources.UnknowErrorExecution;
            ret.ErrorNo = 999;
        }

        return ret;
    }

    /// <summary>
    /// Upload current devices configuration
    /// </summary>    
    public void UploadDevicesConfigs(ICollection<ConfigDevice> configDevices)
    {
        try
        {
            // Vytvoríme celý task pre upload info do WEBU

            var taskUploadConfig = Task.Run(async () =>
            {
                foreach (ConfigDevice device in configDevices)
                {
                    // Each device is serialized as indented JSON and uploaded separately. The
                    // awaits inside the loop send the devices one after another.
                    string serializeConfig = JsonConvert.SerializeObject(device, Formatting.Indented);

                    // The device codes are joined with "; ", so codes A1 and B2 are sent as "A1;
                    // B2".
                    var configResponse = await SetDeviceConfigurationAsync(string.Join("; ", device.Codes), serializeConfig);

                    if (!configResponse.IsOk())
                    {
                        // A failed upload is only logged, and the loop moves on to the next
                        // device.
                        LogTools.Log?.LogWarning("Can´t upload device configuration. " + configResponse.Message);
                    }                    
                }
            });
        }
        catch (Exception e)
        {
            LogTools.Log?.LogError("Can´t upload devices configurations", e);
        }
    }

    public async Task<TaskResultModel<bool>> SetDeviceConfigurationAsync(string deviceCodes, string deviceConfiguration)
    {
        TaskResultModel<bool> ret = new() { Response = false };

        if (string.IsNullOrEmpty(URL) || !IsActiveDevice)
        {
            return ret;
        }

        try
        {
            var dataResponse = await CoreRequest.SetDeviceConfigurationAsync(TokenDevice, deviceCodes, deviceConfiguration);
            if (dataResponse.IsSuccessStatusCode)
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "Device configuration uploaded";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Can´t upload device configuration";
                ret.ErrorNo = 1;
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = AppResources.UnknowErrorExecution;
            ret.ErrorNo = 999;
        }

        return ret;
    }
    /// <summary>
    /// Try open link after logged in
    /// </summary>
    /// <returns></returns>
    public string GetOpenAppUrlPath()
    {
        string uri;

        // This is built from the cached CoreRequest and the user token, with no guard, so an empty
        // token is passed through unchanged.
        uri = CoreRequest.GetOpenAppUrlPath(TokenUser);


        return uri;
    }
    /// <summary>
    /// Try open link after logged in
    /// </summary>
    /// <returns></returns>
    public string GetOpenAppUrl()
    {
        string uri;

        uri = CoreRequest.GetOpenAppUrl(TokenUser);


        return uri;
    }

    #region "API Control token"

    public async Task<TaskResultModel<bool>> IsValidToken()
    {
        TaskResultModel<bool> ret = new() { Response = false };

        if (string.IsNullOrEmpty(this.TokenUser) || string.IsNullOrEmpty(this.URL))
        {
            return ret;
        }


        try
        {
            // A fresh request is built and checked, so the cached CoreRequest is replaced only
            // once this one has proved the token valid.
            ApiRequest apiRequest = new(URL,this.AppIdent,this.DeviceID);

            SetUserAgent(apiRequest);

            // This is a blocking call, even though the method itself is async.
            ApiResponse<Callisto.Api.Data.Response.ApiTokenResponse> response = apiRequest.ValidAccessToken(this.TokenUser);
            if(response.IsSuccessStatusCode)
            {
                // The token counts as valid only if the server returns an expiration later than
                // the local current time.
                if ((response?.Response?.TokenExpiration != null) && (response?.Response?.TokenExpiration ?? DateTime.MinValue) > DateTime.Now)
                {
                    // Make ful initalizace new Request class
                    ret.Response = true;
                    ret.ErrorType = TraceEventType.Information;
                    ret.Message = "Access token is valid." + response?.Response?.TokenExpiration.ToString();
                    // The property setter is used so that the cache key is updated along with the
                    // request.
                    this.CoreRequest = apiRequest;
                    return ret;
                }
                else
                {
                    ret.ErrorType = TraceEventType.Error;
                    ret.Message = "Access token expired, need relogin";
                    ret.ErrorNo = 1;
                }
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                // A non-success status leaves ErrorNo at 0, unlike the other methods, which set 1.
                ret.Message = "Get error status code.";
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Can't determinate token validation";
            ret.ErrorNo = 999;
        }

        return ret;
    }
    #endregion

    #region "API Control"
    /// <summary>
    /// Validate URL
    /// </summary>
    /// <param name="url"></param>
    /// <param name="appIdent"></param>
    /// <returns></returns>
    public TaskResultModel<bool> IsValidURL(string url, string appIdent)
    {
        TaskResultModel<bool> ret = new() { Response = false };

        if (string.IsNullOrEmpty(url))
        {
            return ret;
        }

        try
        {

            // The url and appIdent arguments are used as given. Settings are not changed, so an
            // address can be checked before it is saved.
            ApiRequest apiRequest = new(url, appIdent, this.DeviceID);

            // The ping is a blocking request; success depends only on its status code.
            if(apiRequest.Ping().IsSuccessStatusCode)
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "URL success Ping";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Invalid URL";
                ret.ErrorNo = 1;
            }
        }
        catch(Exception ex)
        {
            ret.ErrorType = TraceEventType.Error;                        
            ret.Message = "Can't valit URL";
            ret.ErrorNo = 999;
        }

        return ret;
    }
    /// <summary>
    /// Validate API URL and APP.
    /// Return true for correctly Ping
    /// </summary>
    /// <returns></returns>
    public TaskResultModel<bool> IsAPIAvailable()
    {
        return IsValidURL(this.URL, this.AppIdent);
    }
    #endregion

    #region "Log"
    /// <summary>
    /// Simple log subject(name) message, data to web.
    /// </summary>
    /// <param name="logSubject"></param>
    /// <param name="eventData"></param>
    /// <param name="traceEventType"></param>
    /// <param name="eventTime"></param>
    /// <returns></returns>
    public async Task<TaskResultModel<bool>> LogToWebAsync(string logSubject, string eventData = null, TraceEventType? traceEventType = null, DateTime? eventTime = null)
    {
        TaskResultModel<bool> ret = new() { Response = false };

        try
        {

            // A subject longer than 150 characters with no separate data is split. The full text
            // goes into eventData and the subject is cut to its first 150 characters, so a
            // 200-character subject is sent as 150 plus the 200-character original. A null subject
            // throws here and is reported with ErrorNo 999.
            if((eventData == null) && (logSubject.Length > 150)) 
            {
                eventData = logSubject;
                logSubject = logSubject.Substring(0, 150);
            }
                        
            // There is no URL or token guard. The user token is sent even when empty, and a null
            // trace type stays null after the cast.
            var resp = await this.CoreRequest.LogEventAsync(this.TokenUser, logSubject, eventData, (int?)traceEventType, eventTime);
            if (resp.IsSuccessStatusCode)
            {
                ret.Response = true;
                ret.ErrorType = TraceEventType.Information;
                ret.Message = "Log to web success";
            }
            else
            {
                ret.ErrorType = TraceEventType.Error;
                ret.Message = "Invalid log to web.";
            }
        }
        catch (Exception e)
        {
            ret.ErrorType = TraceEventType.Error;
            ret.Message = "Invalid log to web. Exception: " + e.ToString();
            ret.ErrorNo = 999;
        }

        return ret;
    }
    #endregion

    public async Task<bool> DeviceSetup()
    {
        // The task completes with true without doing any work.
        return true;
    }
}
