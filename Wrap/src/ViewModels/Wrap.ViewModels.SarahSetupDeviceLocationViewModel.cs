/*
 * Backs a page where the user gives one of Sarah's output devices a location, as GPS coordinates,
 * a postal address or a free description. On navigation it fills the device list from the running
 * Sarah instance, then prefills the fields from the location saved in Settings. The GPS command
 * writes the phone's position into the latitude and longitude text fields. The set command checks
 * the fields for the chosen type, builds an EKasaLocation, sends it to the matching device and, if
 * that succeeds, stores it in Settings and navigates back. Validation and GPS failures travel as
 * MessageException and end as a displayed message.
 */
namespace Wrap.ViewModels;

using Wrap.Models;
using Wrap.Properties;
using Wrap.Services;
using Tools;
using Sarah;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Wrap.Helpers;

public partial class SarahSetupDeviceLocationViewModel : BaseViewModel
{    

    #region HELP SUPPORT
    /// <inheritdoc />
    public override string HelpKeyRef => HelpKeys.ForSlug("sarah-device-location");
    #endregion HELP SUPPORT


    /// <summary>
    /// Starts with Address selected; going through the DeviceLocationTypeSelected setter also sets
    /// the visibility flags, so the address fields show at once.
    /// </summary>
    public SarahSetupDeviceLocationViewModel()
    {
        Title = AppResources.TitleSarahDeviceLocation;
        DeviceLocationTypeList = new ObservableCollection<string>
        {
            AppResources.DeviceListAddress,
            AppResources.DeviceListGPS,
            AppResources.DeviceListOther
        };
        DeviceLocationTypeSelected = AppResources.DeviceListAddress;
    }


    /// <summary>
    /// Created anew for each GPS lookup and cancelled in OnNavigatedFrom, so a pending lookup stops
    /// when the page is left.
    /// </summary>
    private CancellationTokenSource cts;
    private bool serviceStarted = false;

    /// <summary>
    /// Only MessageException is caught here, which is enough because GetCurrentLocationFromDevice
    /// turns every failure into one. IsBusyGPS is reset in finally even when the lookup fails.
    /// </summary>
    [RelayCommand]
    private async Task GetGPSPosition()
    {
        try
        {
            IsBusyGPS = true;
            Microsoft.Maui.Devices.Sensors.Location location;
            location = await GetCurrentLocationFromDevice();
            // Null means both the live lookup and the last-known fallback returned nothing.
            if (location is null) throw new MessageException(AppResources.GetGPSMsgNoLocationNow);
            // "N5" keeps five decimals with the current culture's separator, e.g. 48.148159
            // becomes 48.14816.
            DeviceLatitude = location.Latitude.ToString("N5");
            DeviceLongitude = location.Longitude.ToString("N5");
        }
        catch (MessageException ex)
        {
            OnDisplayMessage("InfoGPSMsg", ex.Message);
        }
        finally
        {
            IsBusyGPS = false;
        }
    }
    /// <summary>
    /// The device list is loaded before the prefill; the prefill may then override the default
    /// Address type with the saved type.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)    
    {
        base.OnNavigatedTo(parameters);
        var navigationCommand = parameters.GetNavigationCommand();
        RefreshDeviceListMethod();                
        PreFillFromSettings();
    }    
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        // A cancelled lookup surfaces in GetCurrentLocationFromDevice, where the general catch
        // turns it into the "no location now" message.
        if (cts != null && !cts.IsCancellationRequested) cts.Cancel();
        base.OnNavigatedFrom(parameters);
    }    
    private async Task<Microsoft.Maui.Devices.Sensors.Location> GetCurrentLocationFromDevice()
    {
        try
        {            
            // Asks for high accuracy and waits at most 10 seconds.
            var request = new Microsoft.Maui.Devices.Sensors.GeolocationRequest(Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.High, TimeSpan.FromSeconds(10));
            cts = new CancellationTokenSource();
            var location = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLocationAsync(request, cts.Token);
            // Falls back to the last cached fix when no current one is available.
            if (location is null) location = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLastKnownLocationAsync();
            return location;            
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException fnsEx) { throw new MessageException(AppResources.GetGPSMsgNotSupported); }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotEnabledException fneEx) { throw new MessageException(AppResources.GetGPSMsgNoTurnedOn); }
        catch (Microsoft.Maui.ApplicationModel.PermissionException pEx) { throw new MessageException(AppResources.GetGPSMsgNoPermission); }
        catch (Exception ex) { throw new MessageException(AppResources.GetGPSMsgNoLocationNow); }
    }    

    /// <summary>
    /// RefreshDeviceList depends on this, because the device list comes from Sarah's loaded output
    /// devices.
    /// </summary>
    bool isServiceRunning => GlobalSarah.ServerManager.IsAnyServerListening;
    [RelayCommand]
    private async Task SetDeviceLocation()
    {
        // Inclusive bounds for degrees. For example, "91.5" parses to 91.5, which is above 90 and
        // gives the latitude range message. An unparsable string gives null and the same message.
        int? minLatitude = -90;
        int? maxLatitude = 90;
        int? minLongitude = -180;
        int? maxLongitude = 180;

        try
        {
            var newDeviceLocation = new Sarah.EKasaLocation();
            // The cases compare against the localized list entries, so only an exact entry
            // matches; any other value falls to default.
            switch (DeviceLocationTypeSelected)
            {
                case string s when s == AppResources.DeviceListGPS:
                    if (string.IsNullOrEmpty(DeviceLatitude)) throw new MessageException(AppResources.DevLocMsgNoLatitude);
                    if (string.IsNullOrEmpty(DeviceLongitude)) throw new MessageException(AppResources.DevLocMsgNoLongitude);
                    var latValue = DeviceLatitude.ToDecimal();
                    if (latValue is null || latValue < minLatitude || latValue > maxLatitude) throw new MessageException(AppResources.DevLocMsgRangeLatitude);
                    var lngValue = DeviceLongitude.ToDecimal();
                    if (lngValue is null || lngValue < minLongitude || lngValue > maxLongitude) throw new MessageException(AppResources.DevLocMsgRangeLongitude);

                    newDeviceLocation.Type = Sarah.EKasaLocationType.LongLat;
                    // The ?? 0 never applies, because null values were rejected above.
                    newDeviceLocation.Latitude = latValue ?? 0;
                    newDeviceLocation.Longitude = lngValue ?? 0;
                    break;
                // Only street and city are required; zip and both number fields may be empty and
                // are stored as empty strings.
                case string s when s == AppResources.DeviceListAddress:
                    if (string.IsNullOrEmpty(DeviceStreet)) throw new MessageException(AppResources.DevLocMsgNoStreet);
                    if (string.IsNullOrEmpty(DeviceCity)) throw new MessageException(AppResources.DevLocMsgNoCity);

                    newDeviceLocation.Type = Sarah.EKasaLocationType.RealEstateListing;
                    newDeviceLocation.StreetName = DeviceStreet?.Trim() ?? "";
                    newDeviceLocation.Municipality = DeviceCity?.Trim() ?? "";
                    newDeviceLocation.PostalCode = DeviceZip?.Trim() ?? "";
                    newDeviceLocation.BuildingNumber = DeviceStreetNo?.Trim() ?? "";
                    newDeviceLocation.PropertyRegNumber = DeviceStreetNoAdd?.Trim() ?? "";
                    break;
                case string s when s == AppResources.DeviceListOther:
                    if (string.IsNullOrEmpty(DeviceOther)) throw new MessageException(AppResources.DevLocMsgNoOther);

                    newDeviceLocation.Type = Sarah.EKasaLocationType.Opis;
                    newDeviceLocation.Description = DeviceOther?.Trim() ?? "";
                    break;
                default:
                    throw new MessageException(AppResources.DevLocMsgUnknowType);
            }

            // The device is checked after the location fields, so a missing field is reported
            // before a missing device.
            if (string.IsNullOrEmpty(DeviceSelected)) throw new MessageException(AppResources.DevLocMsgUnknowDevice);
            // Matches any of a device's codes, although the list shows only each device's first
            // code.
            var outputDevice = Sarah.GlobalSarah.OutputDevices.Where(e => e.ConfigDevice.Codes.Any(k => k == DeviceSelected)).FirstOrDefault();
            if (outputDevice == null) throw new MessageException(string.Format(AppResources.DevLocMsgNoSetupDevice, DeviceSelected));

            // SetLocation runs synchronously. IsBusy is also cleared in finally in case it throws.
            IsBusy = true;
            var answer = outputDevice.SetLocation(newDeviceLocation);
            IsBusy = false;

            // Settings is updated only after the device accepts the location; PreFillFromSettings
            // reads it back on the next visit.
            if(answer.IsError == false)
            {
                Settings.Sarah.EKasaLocation = newDeviceLocation;
                ToastMessage.MakeText(AppResources.DevLocMsgSetupDone + newDeviceLocation.ToString(), false);
                var parameters = new NavigationParameters { { "command", NavigationCommand.NoChange } };
                await NavigationService.GoBackAsync(parameters);
            }
            else
            {
                // Rethrowing the device's message sends it through the same display path as
                // validation errors.
                throw new MessageException(answer.Message);
            }
        }
        catch (MessageException ex)
        {
            OnDisplayMessage("InfoMsg", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Backing fields for the bound properties; each setter uses SetProperty so the bound view is
    /// notified.
    /// </summary>
    private bool _isBusyGPS;
    private bool _isBusy;
    private ObservableCollection<string> _deviceList;
    private string _deviceSelected;
    private ObservableCollection<string> _deviceLocationTypeList;
    private string _deviceLocationTypeSelected;
    private bool _visibleGPS;
    private bool _visibleOther;
    private bool _visibleAddress;
    private string _deviceLongitude;
    private string _deviceLatitude;
    private string _deviceOther;
    private string _deviceStreet;
    private string _deviceStreetNo;
    private string _deviceStreetNoAdd;
    private string _deviceCity;
    private string _deviceZip;

    public bool IsBusyGPS
    {
        get { return _isBusyGPS; }
        set { SetProperty(ref _isBusyGPS, value); }
    }
    public bool IsBusy
    {
        get { return _isBusy; }
        set { SetProperty(ref _isBusy, value); }
    }
    public ObservableCollection<string> DeviceList
    {
        get { return _deviceList; }
        set { SetProperty(ref _deviceList, value); }
    }
    public string DeviceSelected
    {
        get { return _deviceSelected; }
        set { SetProperty(ref _deviceSelected, value); }
    }
    public ObservableCollection<string> DeviceLocationTypeList
    {
        get { return _deviceLocationTypeList; }
        set { SetProperty(ref _deviceLocationTypeList, value); }
    }

    /// <summary>
    /// Each flag is recomputed on every set. A value from the list turns on exactly one flag; any
    /// other value hides all three field groups.
    /// </summary>
    public string DeviceLocationTypeSelected
    {
        get { return _deviceLocationTypeSelected; }
        set
        {
            VisibleGPS = value == AppResources.DeviceListGPS;
            VisibleOther = value == AppResources.DeviceListOther;
            VisibleAddress = value == AppResources.DeviceListAddress;
            SetProperty(ref _deviceLocationTypeSelected, value);

        }
    }
    public bool VisibleGPS
    {
        get { return _visibleGPS; }
        set { SetProperty(ref _visibleGPS, value); }
    }
    public bool VisibleOther
    {
        get { return _visibleOther; }
        set { SetProperty(ref _visibleOther, value); }
    }
    public bool VisibleAddress
    {
        get { return _visibleAddress; }
        set { SetProperty(ref _visibleAddress, value); }
    }
    public string DeviceLongitude
    {
        get { return _deviceLongitude; }
        set { SetProperty(ref _deviceLongitude, value); }
    }
    public string DeviceLatitude
    {
        get { return _deviceLatitude; }
        set { SetProperty(ref _deviceLatitude, value); }
    }
    public string DeviceOther
    {
        get { return _deviceOther; }
        set { SetProperty(ref _deviceOther, value); }
    }
    public string DeviceStreet
    {
        get { return _deviceStreet; }
        set { SetProperty(ref _deviceStreet, value); }
    }
    public string DeviceStreetNo
    {
        get { return _deviceStreetNo; }
        set { SetProperty(ref _deviceStreetNo, value); }
    }
    public string DeviceStreetNoAdd
    {
        get { return _deviceStreetNoAdd; }
        set { SetProperty(ref _deviceStreetNoAdd, value); }
    }
    public string DeviceCity
    {
        get { return _deviceCity; }
        set { SetProperty(ref _deviceCity, value); }
    }
    public string DeviceZip
    {
        get { return _deviceZip; }
        set { SetProperty(ref _deviceZip, value); }
    }
    /// <summary>
    /// Calls RefreshDeviceList, which has an event-handler signature, with this page as sender and
    /// empty arguments.
    /// </summary>
    private void RefreshDeviceListMethod()
    {
        RefreshDeviceList(this, EventArgs.Empty);
    }


    /// <summary>
    /// Restores the last location saved by SetDeviceLocation. If nothing is saved, the fields keep
    /// their defaults; a location type not listed below also leaves them unchanged.
    /// </summary>
    private void PreFillFromSettings()
    {
        var deviceLocationEkasa = Settings.Sarah.EKasaLocation;
        if(deviceLocationEkasa == null) return;
        switch(deviceLocationEkasa.Type)
        {
            case EKasaLocationType.LongLat:
                DeviceLocationTypeSelected = AppResources.DeviceListGPS;
                // Uses the default decimal format, not the five-decimal "N5" of the GPS button, so
                // the prefilled text can have more digits.
                DeviceLatitude = deviceLocationEkasa.Latitude.ToString();
                DeviceLongitude = deviceLocationEkasa.Longitude.ToString();
                break;
            case EKasaLocationType.RealEstateListing:
                DeviceLocationTypeSelected = AppResources.DeviceListAddress;
                DeviceStreet = deviceLocationEkasa.StreetName;
                DeviceStreetNo = deviceLocationEkasa.BuildingNumber;
                DeviceStreetNoAdd = deviceLocationEkasa.PropertyRegNumber;
                DeviceCity = deviceLocationEkasa.Municipality;
                DeviceZip = deviceLocationEkasa.PostalCode;
                break;
            case EKasaLocationType.Opis:
                DeviceLocationTypeSelected = AppResources.DeviceListOther;
                DeviceOther = deviceLocationEkasa.Description;
                break;
        }

    }

    /// <summary>
    /// Rebuilds DeviceList from Sarah's output devices; it needs a listening server.
    /// </summary>
    private void RefreshDeviceList(object sender, EventArgs e)
    {
        try
        {
            // The registers are Sarah's loaded devices; a stopped Sarah has none to offer.
            if (!isServiceRunning) throw new InvalidOperationException("Sarah is not running");
            // Only active devices with at least one code are listed, each by its first code; a
            // null first code becomes an empty entry.
            DeviceList = new ObservableCollection<string>(Sarah.GlobalSarah.OutputDevices.Where(h => h.ConfigDevice.Active == true && h.ConfigDevice.Codes.Count > 0)
                                                    .Select(h => h.ConfigDevice.Codes.FirstOrDefault() ?? string.Empty)
                                                    .ToList());
            // A selection already made is kept across refreshes; only an empty one is set to the
            // first device.
            if (string.IsNullOrEmpty(DeviceSelected)) if (DeviceList.Count > 0) DeviceSelected = DeviceList.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Every failure, not only a stopped Sarah, shows the same "run Sarah" message, while
            // the full exception goes to the log.
            OnDisplayMessage("InfoMsg", AppResources.DeviceLocationNeedRunSarah);
            LogTools.LogError("SarahSetupDeviceLocationViewModel", ex.ToString());
        }
    }

}
