/*
 * Shows the Bluetooth devices that IBtAdapter reports, without scanning, and sends the chosen one
 * back under the key "btDevice". The list is rebuilt by RefreshBTDeviceList on navigation, on
 * adapter StateChanged events, on BTAdapterMessage messages and by the refresh command. It is also
 * rebuilt after a permission request once the check passes. Permission checks are skipped on
 * Android versions below 10.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Collections.ObjectModel;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

public partial class SarahSetupBTDevicesViewModel : BaseViewModel
{
    public override string HelpKeyRef => HelpKeys.ForSlug("sarah-btdevices");
    /// <summary>
    /// Stays null when AppServices yields no IBtAdapter; IsBTAvailable turns false and a refresh
    /// reports the adapter as not enabled.
    /// </summary>
    private IBtAdapter btAdapter = null;
    private BtDeviceItem selectedBTDevice;
    private bool isBTAdapterNotEnable;
    private bool isBTAdapterNoPermission;
    private ObservableCollection<BtDeviceItem> _btDevices;

    public SarahSetupBTDevicesViewModel()
    {
        this.btAdapter = AppServices.GetService<IBtAdapter>();
        if (this.btAdapter != null)
        {
            btAdapter.StateChanged += BtAdapter_StateChanged; ;
        }

        Title = AppResources.TitleBTDevices;
    }
    public bool IsBTAvailable => btAdapter != null;
    private void BtAdapter_StateChanged(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Rebuilds the list on the main thread, since BTDevices and the bound flags change
            // there.
            RefreshBTDeviceList(sender, e);
        });
    }
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        var c_Command = parameters.GetNavigationCommand();

        // Each BTAdapterMessage rebuilds the list until OnNavigatedFrom unregisters this instance.
        WeakReferenceMessenger.Default.Register<BTAdapterMessage>(this, (r, m) =>
        {
            RefreshData();
        });

        if (IsBTAvailable)
        {
            CheckPermissionsBT();
        }

        RefreshData();
    }

    private bool CheckPermissionsBT()
    {
        // On Android below 10 it returns true without checking and leaves IsBTAdapterNoPermission
        // unchanged.
        if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major < 10)
        {
            return true;
        }

        IsBTAdapterNoPermission = false;
        App.Log?.LogInformation("CheckPerrmisions for BLUETOOTH");

        // Blocks on the async check; a refused check sets the no-permission flag, and the method
        // returns the opposite.
        IsBTAdapterNoPermission = !App.Services.CheckPermissionAndRequest<Permissions.Bluetooth>(checkOnly: true).GetAwaiter().GetResult();

        return !IsBTAdapterNoPermission;
    }

    [RelayCommand]
    private async Task CheckPermissionsAndRequestBT()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major < 10)
        {
            return;
        }

        IsBTAdapterNoPermission = false;

        App.Log?.LogInformation("CheckPerrmisions for BLUETOOTH");

        // Unlike the check-only call, this one may ask the user. A false result raises the warning
        // and shows a toast.
        var showSystem = await App.Services.CheckPermissionAndRequest<Permissions.Bluetooth>();

        if (!showSystem)
        {
            IsBTAdapterNoPermission = true;
            ToastMessage.MakeText(AppResources.BluetoothDisableMsg);
        }
        // CheckPermissionsBT overwrites the flag with a fresh check, and the list is rebuilt only
        // if that check passes.
        if (CheckPermissionsBT())
        {
            this.RefreshData();
        }
    }
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        if (this.btAdapter is IDisposable)
        {
            (btAdapter as IDisposable)?.Dispose();
        }
        base.OnNavigatedFrom(parameters);
    }

    public BtDeviceItem SelectedBTDevice
    {
        get => this.selectedBTDevice;
        set => SetProperty(ref this.selectedBTDevice, value);
    }

    public bool IsBTAdapterNotEnable
    {
        get => this.isBTAdapterNotEnable;
        set => SetProperty(ref this.isBTAdapterNotEnable, value);
    }

    public bool IsBTAdapterNoPermission
    {
        get => this.isBTAdapterNoPermission;
        set => SetProperty(ref this.isBTAdapterNoPermission, value);
    }

    [RelayCommand]
    public void ChooseDevice()
    {
        if (this.SelectedBTDevice == null)
        {
            return;
        }

        // The previous page receives the selection under "btDevice".
        var NavigationParameters = new NavigationParameters { { "btDevice", this.SelectedBTDevice } };

        NavigationService.GoBackAsync(NavigationParameters);
    }

    public ObservableCollection<BtDeviceItem> BTDevices
    {
        get
        {
            if (this._btDevices == null)
            {
                this._btDevices = new ObservableCollection<BtDeviceItem>();
            }
            return this._btDevices;
        }
        set => SetProperty(ref this._btDevices, value);
    }

    [RelayCommand]
    void RefreshData()
    {
        RefreshBTDeviceList(this, EventArgs.Empty);
    }

    private void RefreshBTDeviceList(object sender, EventArgs e)
    {
        // Clears the list first, so a missing or disabled adapter leaves it empty rather than
        // stale.
        BTDevices.Clear();

        if (this.btAdapter == null)
        {
            this.IsBTAdapterNotEnable = true;
            return;
        }

        try
        {

            // The devices are fetched before the enabled check, but they are added only while the
            // adapter reports itself enabled.
            var devices = this.btAdapter.GetBtDeviceItems();

            this.IsBTAdapterNotEnable = !this.btAdapter.IsEnabledBTAdapter;

            if (!this.IsBTAdapterNotEnable)
            {
                devices.ForEach(o => BTDevices.Add(o));
            }


        }
        catch (Exception)
        {
        }
    }

}
