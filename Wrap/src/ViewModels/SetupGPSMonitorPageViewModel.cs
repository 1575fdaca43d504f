/*
 * Backs the GPS broadcast setup page: the constructor loads the saved settings, turning the stored
 * interval in seconds into minutes, and Save writes them back in seconds with a minimum distance
 * of 25 m before navigating back. Switching PositionGPS on asks for the when-in-use location
 * permission when Settings.CheckPerrmisions is set, and switches it off again if permission is
 * refused. Separate commands toggle the background service and request permission, and
 * OnNavigatedTo refreshes the device registration flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Wrap.Helpers;
using Wrap.Services;
using Wrap.Properties;


namespace Wrap.ViewModels;

public partial class SetupGPSMonitorPageViewModel : BaseViewModel
{
    public override string HelpKeyRef => HelpKeys.ForSlug("setup-gps");

    private bool _visibleGPS;
    public bool VisibleGPS
    {
        get => _visibleGPS;
        set => SetProperty(ref _visibleGPS, value);
    }

    private bool _positionGPS;
    public bool PositionGPS
    {
        get => _positionGPS;
        set
        {
            SetProperty(ref _positionGPS, value);
            // Every assignment starts the permission check, including the one made in the
            // constructor.
            PositionGPSChangedMethodAsync();
        }
    }

    private int _intervalGPS;
    public int IntervalGPS
    {
        get => _intervalGPS;
        set => SetProperty(ref _intervalGPS, value);
    }

    private int _distanceGPS;
    public int DistanceGPS
    {
        get => _distanceGPS;
        set => SetProperty(ref _distanceGPS, value);
    }

    bool deviceNameChanged;
    string deviceName;
    public string DeviceName
    {
        get => deviceName;
        set
        {
            SetProperty(ref deviceName, value);
            deviceNameChanged = true;
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    private bool _isDeviceNotRegistered;
    public bool IsDeviceNotRegistered
    {
        get => _isDeviceNotRegistered;
        set => SetProperty(ref _isDeviceNotRegistered, value);
    }

    [RelayCommand]
    private void Save()
    {
        Settings.UseGPSBroadcast = PositionGPS;
        // Minutes are stored as seconds: 5 becomes 300.
        Settings.IntervalGPSBroadcast = IntervalGPS * 60;
        // Distances below 25 m are raised to 25: 10 is saved as 25, while 40 stays 40.
        Settings.MetersGPSBroadcast = DistanceGPS < 25 ? 25 : DistanceGPS;
        var parameter = new NavigationParameters { { "command", NavigationCommand.New } };
        NavigationService.GoBackAsync(parameter);
    }

    [RelayCommand]
    private void WrapService()
    {
        // Toggles the service: Started leads to Stop, and any other state leads to Start; the
        // state is then read again and logged.
        var ret = App.Services.WrapServiceState();
        if (ret == ServiceStateEnum.Started)
        {
            App.Services.WrapServiceAction(ServiceAction.Stop);
        }
        else
        {
            App.Services.WrapServiceAction(ServiceAction.Start);
        }
        ret = App.Services.WrapServiceState();
        App.Log.LogInformation($"Service Wrap {ret}");
    }

    public SetupGPSMonitorPageViewModel()
    {
        Title = AppResources.TitleSetupGPSMonitor;
        PositionGPS = Settings.UseGPSBroadcast;
        // Reverses the conversion done by Save: 300 seconds becomes 5 minutes.
        IntervalGPS = (int)Math.Round((decimal)(Settings.IntervalGPSBroadcast / 60), 0, MidpointRounding.AwayFromZero);
        DistanceGPS = Settings.MetersGPSBroadcast;
        VisibleGPS = Settings.IsGPSAwailable;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        // Re-evaluated on every visit, so registration changes made elsewhere show up here.
        IsDeviceNotRegistered = !App.ApiService.IsActiveDevice;
    }

    async Task PositionGPSChangedMethodAsync()
    {
        // Works only when tracking was just switched on and checks are enabled; after a refusal it
        // sets PositionGPS to false, which calls this method again, and that second call does
        // nothing.
        if (PositionGPS && Settings.CheckPerrmisions)
        {
            if (!await CheckPermissionAndRequest())
            {
                PositionGPS = false;
                Settings.UseGPSBroadcast = false;
                ToastMessage.MakeText($"{AppResources.PositionGPSDisableMsg}\n{AppResources.PositionGPSPermissionSetupMsg}", true);
            }
        }
    }

    /// <summary>
    /// Checks the when-in-use location permission, asks the user only when onlyCheck is false and
    /// the permission is not yet granted, and returns whether it ends up granted.
    /// </summary>
    public async Task<bool> CheckPermissionAndRequest(bool onlyCheck = false)
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (!onlyCheck && status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        return status == PermissionStatus.Granted;
    }


    [RelayCommand]
    private async Task AskPermission()
    {
        if (!await CheckPermissionAndRequest())
        {
            ToastMessage.MakeText($"{AppResources.PositionGPSDisableMsg}\n{AppResources.PositionGPSPermissionSetupMsg}", true);
        }
        else
        {
            // Once permission is granted, goes back and asks the previous page to open
            // SetupGPSMonitorPage.
            await NavigationService.GoBackAsync(new NavigationParameters
                {
                    { "command", NavigationCommand.Navigate },
                    { "navigate", "SetupGPSMonitorPage" }
                });
        }
    }

    /// <summary>
    /// Returns true without querying the platform when permission checks are off; otherwise it
    /// waits synchronously for a check-only query that never prompts the user.
    /// </summary>
    public bool IsAllowGPSPermission()
    {
        if (Settings.CheckPerrmisions)
        {
            return CheckPermissionAndRequest(onlyCheck: true).GetAwaiter().GetResult();
        }
        else
        {
            return true;
        }
    }
}
