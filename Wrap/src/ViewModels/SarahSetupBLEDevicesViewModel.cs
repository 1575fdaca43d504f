/*
 * Lets the user scan for nearby BLE devices and send the chosen one back to the previous page
 * under the key "bleDevice". Adapter state changes, BTAdapterMessage messages, navigation and the
 * refresh command all go through RefreshData. RefreshData reads the enabled state from the
 * injected IBLEAdapter and then starts or stops a scan. Scanning itself runs on the plugin's
 * CrossBluetoothLE adapter. Each discovered device is filtered, converted through
 * IPluginBleNativeDevice and merged into BTDevices by Guid. IsBTScanning drives the scan button
 * label and is cleared by a stop or by the 15-second scan timeout.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Collections.ObjectModel;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

public partial class SarahSetupBLEDevicesViewModel : BaseViewModel
{
    public override string HelpKeyRef => HelpKeys.ForSlug("sarah-btdevices");
    /// <summary>
    /// Stays null when AppServices yields no IBLEAdapter; IsBLEAvailable and RefreshData treat null
    /// as no usable Bluetooth.
    /// </summary>
    private IBLEAdapter btAdapter = null;
    private BtDeviceItem selectedBTDevice;
    private bool isBTAdapterNotEnable;
    private bool isBTScanning;
    /// <summary>
    /// Starts with the start label; from then on the IsBTScanning setter keeps it matched to the
    /// scan state.
    /// </summary>
    private string scanBtnText = AppResources.BtnScanBleDevicesStart;
    private bool isBTAdapterNoPermission;
    /// <summary>
    /// Nothing in this class changes it, so discovered devices with an empty name are always
    /// skipped.
    /// </summary>
    private bool filterNotNamedevice = true;
    private ObservableCollection<BtDeviceItem> _btDevices;
    public SarahSetupBLEDevicesViewModel()
    {
        this.btAdapter = AppServices.GetService<IBLEAdapter>();
        if (this.btAdapter != null)
        {
            // Hooked only when an adapter exists, so that turning Bluetooth on or off re-runs
            // RefreshData.
            btAdapter.StateChanged += BtAdapter_StateChanged; ;
        }
        Title = AppResources.TitleBTDevices;
    }

    public bool IsBLEAvailable => btAdapter != null;

    private void BtAdapter_StateChanged(object sender, EventArgs e)
    {
        // Runs RefreshData on the main thread, because it changes bound properties and may start
        // or stop a scan.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            RefreshData();
        });
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        var c_Command = parameters.GetNavigationCommand();

        // Each BTAdapterMessage re-runs RefreshData until OnNavigatedFrom calls UnregisterAll.
        WeakReferenceMessenger.Default.Register<BTAdapterMessage>(this, (r, m) =>
        {
            RefreshData();
        });

        if (IsBLEAvailable)
        {
            // Runs before RefreshData so that StartScanBLEDevices sees the current permission
            // flag; with no adapter the check is skipped and RefreshData reports the adapter as
            // not enabled.
            CheckPermissionsBLE();
        }

        RefreshData();

    }

    [RelayCommand]
    private async Task CheckPermissionsAndRequestBLE()
    {
        // Clears the warning before asking again; this command does not set the flag afterwards.
        IsBTAdapterNoPermission = false;

        await App.Services.CheckPermissionAndRequest<Permissions.Bluetooth>();
    }

    private bool CheckPermissionsBLE()
    {
        // Blocks on the async check and stores the negated result, so a refused check sets
        // IsBTAdapterNoPermission and StartScanBLEDevices then declines to scan.
        IsBTAdapterNoPermission = !App.Services.CheckPermissionAndRequest<Permissions.Bluetooth>(checkOnly: true).GetAwaiter().GetResult();

        return !IsBTAdapterNoPermission;
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        // Drops the message subscription and disposes the adapter if it implements IDisposable.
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

    public bool IsBTScanning
    {
        get => this.isBTScanning;
        set
        {
            // Sets the label before the flag, so scanning shows the stop text and idle shows the
            // start text.
            this.ScanBtnText = value ? AppResources.BtnScanBleDevicesStop : AppResources.BtnScanBleDevicesStart;
            SetProperty(ref this.isBTScanning, value);
        }
    }

    public string ScanBtnText
    {
        get => this.scanBtnText;
        set => SetProperty(ref this.scanBtnText, value);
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

        // The previous page receives the selection under "bleDevice".
        var NavigationParameters = new NavigationParameters { { "bleDevice", this.SelectedBTDevice } };

        NavigationService.GoBackAsync(NavigationParameters);
    }

    /// <summary>
    /// A missing adapter is shown as not enabled; a disabled one returns with the scan untouched;
    /// an enabled one toggles the scan, so it stops a running scan and starts one when idle.
    /// </summary>
    [RelayCommand]
    void RefreshData()
    {
        if (this.btAdapter == null)
        {
            this.IsBTAdapterNotEnable = true;
            return;
        }

        this.IsBTAdapterNotEnable = !this.btAdapter.IsEnabledBTAdapter;

        if (this.IsBTAdapterNotEnable)
        {
            return;
        }

        if (this.isBTScanning)
        {
            this.StopScanBLEDevices();
        }
        else
        {
            this.StartScanBLEDevices();
        }
    }
    /// <summary>
    /// Created on first read so bindings never see null; the setter can swap in a whole new
    /// collection.
    /// </summary>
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

    /// <summary>
    /// Returns false at once when permission is flagged missing; otherwise it queues the scan on
    /// the main thread and returns true before scanning has begun.
    /// </summary>
    public bool StartScanBLEDevices()
    {
        if (this.isBTAdapterNoPermission)
        {
            return false;
        }

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {

                App.Log?.LogInformation("BLE Start Scan");

                IAdapter adapter = this.GetDefaultAdapter();

                // Handlers are removed before being added on each start, since the adapter is shared,
                // so each discovery runs once; the Guid check below keeps the
                // list from gaining duplicates.
                adapter.DeviceDiscovered -= this.Adapter_DeviceDiscovered;
                adapter.ScanTimeoutElapsed -= this.Adapter_ScanTimeoutElapsed;
                adapter.DeviceDiscovered += this.Adapter_DeviceDiscovered;
                adapter.ScanTimeoutElapsed += this.Adapter_ScanTimeoutElapsed;
                // Plugin.BLE reads this in milliseconds, so a scan ends after 15 seconds and
                // raises ScanTimeoutElapsed.
                adapter.ScanTimeout = 15000;

                // Set before the await so the button shows the stop label while the scan runs.
                this.IsBTScanning = true;

                await adapter.StartScanningForDevicesAsync();

            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "BLE Start Scan");
            }
        });

        return true;
    }

    /// <summary>
    /// Clears the scanning state when the timeout ends the scan, which puts back the start label.
    /// </summary>
    private void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {

                App.Log?.LogInformation("BLE Timeout Scan");

                this.IsBTScanning = false;

            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "BLE Timout Scan");
            }
        });
    }

    public void StopScanBLEDevices()
    {

        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {

                App.Log?.LogInformation("BLE Stop Scan");

                IAdapter adapter = this.GetDefaultAdapter();
                // Cleared before the IsScanning check, so the UI shows idle even when the adapter
                // had already stopped.
                this.IsBTScanning = false;

                if (!adapter.IsScanning)
                {
                    return;
                }
                adapter.StopScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "BLE Stop Scan");
            }

        });
    }

    private void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
    {
        var device = e.Device;

        // A null device yields a null string here and is dropped.
        if (string.IsNullOrEmpty(device?.Id.ToString()))
        {
            return;
        }

        if (this.filterNotNamedevice && string.IsNullOrEmpty(device.Name))
        {
            return;
        }

        // A missing converter or a null conversion drops the device without adding anything.
        BtDeviceItem newDevice = this.Converter?.ConvertToBtDeviceItem(device);

        if (newDevice == null)
        {
            return;
        }

        // Matches on Guid, so repeat sightings only refresh the signal: a device seen at -70 and
        // then at -60 stays as one entry showing -60.
        var existingDevice = this.BTDevices.Where(c => c.Guid == newDevice.Guid).FirstOrDefault();

        if (existingDevice != null)
        {
            existingDevice.Rssi = newDevice.Rssi;
        }
        else
        {
            this.BTDevices.Add(newDevice);
        }

    }

    /// <summary>
    /// Resolved from the service provider on every access rather than cached.
    /// </summary>
    private IPluginBleNativeDevice Converter
    {
        get
        {
            var converter = AppServices.ServiceProvider.GetService<IPluginBleNativeDevice>();

            return converter;
        }
    }

    /// <summary>
    /// Used only for scanning; whether Bluetooth is enabled is still read from btAdapter.
    /// </summary>
    public IAdapter GetDefaultAdapter()
    {
        return CrossBluetoothLE.Current.Adapter;
    }

}
