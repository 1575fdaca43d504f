/*
 * Backs the setup page for one Sarah device. OnNavigatedTo copies the ConfigDevice it is given
 * into bindable fields and builds PropList, the per-type list of setup rows, through FillPropList.
 * The Choose* commands open interface picker pages while notClearUI keeps that list alive, and a
 * serialPort navigation parameter is applied through FillDeviceSerialPort. The eKasa import
 * commands write certificate and identity data into the device configuration and rebuild the list
 * through RefreshTable. NavDone writes the edits back, applies type-specific settings and checks,
 * and returns the device with the pending command, while DeleteDevice returns it with a Delete
 * command.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Sarah;
using DeviceType = Sarah.DeviceType;
using Galviren.Devices.Display;
using Galviren.Devices.ServerService;
using Tools;
using Wrap.Helpers;
using Wrap.Models;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Picks the FillPropList branch and the type-specific handling in NavDone and DeleteDevice; it
    /// is set only in OnNavigatedTo when a device parameter arrives.
    /// </summary>
    public DeviceType DeviceType;
    private bool deviceActive;
    private bool deviceDynamic;
    private string codesDevice;
    private ConfigDevice device;
    private List<PropSetup> _propList;
    /// <summary>
    /// Command handed back by NavDone; OnNavigatedTo overwrites it only with a value other than
    /// None, so a later navigation that carries no command keeps the earlier one.
    /// </summary>
    private NavigationCommand navigationCommand;
    /// <summary>
    /// True only while a Choose* command is awaiting navigation, so that an OnNavigatedFrom raised
    /// by that navigation keeps PropList and its handlers in place.
    /// </summary>
    private bool notClearUI;

    /// <summary>
    /// Once OnNavigatedFrom has cleared the page, this stays true and makes RefreshTable a no-op;
    /// nothing shown here sets it back to false.
    /// </summary>
    public bool DoNotRefreshTable = false;
    public bool FillUIPropsAfterNavigation = true;
    /// <summary>
    /// Guard set for the duration of FillPropList so that RefreshTable requested while rows are
    /// being built does nothing instead of clearing the list mid-fill.
    /// </summary>
    private bool fillProps = false;

    public SarahSetupDevicePageViewModel() 
    {
        Title = AppResources.TitleSarahSetup;
    }

    public bool DeviceActive
    {
        get => deviceActive;
        set => SetProperty(ref deviceActive, value);
    }
    public bool DeviceDynamic
    {
        get => deviceDynamic;
        set => SetProperty(ref deviceDynamic, value);
    }
    public string DeviceCodes
    {
        get => codesDevice;
        set => SetProperty(ref codesDevice, value);
    }
    public ConfigDevice Device
    {
        get => device;
        set => SetProperty(ref device, value);
    }

    //tu su ulozene vsetky UI property
    public List<PropSetup> PropList
    {
        // Created lazily so callers such as OnNavigatedFrom and RefreshTable can iterate and clear
        // it without a null check.
        get
        {
            if (_propList == null)
            {
                _propList = new List<PropSetup>();
            }
            return _propList;
        }
        set => SetProperty(ref _propList, value);
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        if (parameters.GetNavigationCommand() != NavigationCommand.None)
        {
            navigationCommand = parameters.GetNavigationCommand();
        }
        var device = parameters.GetValue<ConfigDevice>("device");
        if (device != null)
        {
            DeviceActive = device.Active;
            Device = device;
            DeviceDynamic = device.Dynamic;
            // Codes are shown as one editable string, for example two codes "A" and "B" become "A;
            // B"; NavDone splits the string back into Device.Codes.
            DeviceCodes = string.Join("; ", Device.Codes);
            // The device type is read from the "devicetType" key, not from the device itself, and
            // it must be set before FillPropList because it selects the branch.
            DeviceType = parameters.GetValue<DeviceType>("devicetType");
            FillPropList();
        }
        var serialPort = parameters.GetValue<SerialPortItem>("serialPort");
        if (serialPort != null)
        {
            FillDeviceSerialPort(serialPort);
        }
        base.OnNavigatedTo(parameters);
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        // Leaving for a picker page keeps the rows; any other departure detaches every
        // ValueChanged handler before clearing, so rows removed from the list no longer call back
        // into this view model.
        if (!this.notClearUI)
        {
            this.DoNotRefreshTable = true;
            foreach (PropSetup propSetup in this.PropList)
            {
                propSetup.ValueChanged = null;
            }
            OnBeforeRefreshUI(null);
            this.PropList.Clear();
        }
        base.OnNavigatedFrom(parameters);
    }

    [RelayCommand]
    private async Task ChooseUSBDevice()
    {
        // The flag is reset after the await, so it covers the OnNavigatedFrom that this navigation
        // raises; the same pattern is used by the three commands below.
        notClearUI = true;
        await NavigationService.NavigateToAsync("SarahSetupUsbDevicesPage");
        notClearUI = false;
    }

    [RelayCommand]
    private async Task ChooseSerialPort()
    {
        notClearUI = true;
        await NavigationService.NavigateToAsync("SarahSetupSerialPortsPage");
        notClearUI = false;
    }

    [RelayCommand]
    private async Task ChooseBTDevice()
    {
        notClearUI = true;
        await NavigationService.NavigateToAsync("SarahSetupBTDevicesPage");
        notClearUI = false;
    }

    [RelayCommand]
    private async Task ChooseBLEDevice()
    {
        notClearUI = true;
        await NavigationService.NavigateToAsync("SarahSetupBLEDevicesPage");
        notClearUI = false;
    }

    /// <summary>
    /// usb false gives None; true gives Serial, with Bt and Ble added when bt and ble are set.
    /// </summary>
    private static ToolbarItemsMenu DiscoverableInterfaces(bool usb = false, bool bt = false, bool ble = false)
    {
        if (!usb)
        {
            return ToolbarItemsMenu.None;
        }
        return ToolbarItemsMenu.Serial | (bt ? ToolbarItemsMenu.Bt : 0) | (ble ? ToolbarItemsMenu.Ble : 0);
    }

    /// <summary>
    /// Plain auto-property without change notification; only some FillPropList branches assign it,
    /// and the others leave whatever value it already had.
    /// </summary>
    public ToolbarItemsMenu AvailableToolbarItems { get; set; } = ToolbarItemsMenu.None;

    [RelayCommand]
    private async Task ImportCertificateEkasa()
    {
        // Does nothing unless the device carries a ConfigPayKverkom configuration; a null picker
        // result also ends the command without a message.
        var config = Device.ConfigDeviceInternal as Wrap.Devices.PayKverkom.ConfigPayKverkom;
        if (config == null) return;

        string info = await EkasaImportHelper.FilePickCetificateEkasaXMLAsync();
        if (info != null)
        {
            var authData = EkasaImportHelper.LoadAuthFromString(info);
            if (authData == null)
            {
                OnDisplayMessage("Chyba pri načítaní certifikátu. Neplatný formát.", TraceEventType.Error);
                return;
            }
            // Only the exact string "PKCS12" is accepted; the comparison is case-sensitive.
            if(authData.KeyStoreType == "PKCS12")
            {
                // The raw text is stored under the configuration's auth key prefix before the
                // alias and certificate data are copied into the config.
                await EkasaImportHelper.SetAuthinfoEkasaAsync(config.PrefixKeyIdAuth, info);
                // DeviceORP is also written by ImportIdentityEkasa, so whichever import runs last
                // determines its value.
                config.DeviceORP = authData.CertificateAlias ?? string.Empty;
                config.ClientCertBase64 = authData.Data ?? string.Empty;
            }
            else
            {
                OnDisplayMessage($"Certifikát je iného formátu ako PKCS12. Formát je {authData.KeyStoreType}.", TraceEventType.Error);
                return;
            }
            // Rebuilds the rows so the new config values show; it is skipped if the page has
            // already been cleared.
            RefreshTable();
            OnDisplayMessage("Certifikát bol načítaný a bezpečne uložený.", TraceEventType.Information);
        }
    }

    [RelayCommand]
    private async Task ImportIdentityEkasa()
    {
        var config = Device.ConfigDeviceInternal as Wrap.Devices.PayKverkom.ConfigPayKverkom;
        if (config == null) return;


        string info = await EkasaImportHelper.FilePickerIdentityEkasaXMLAsync();
        if (info != null)
        {
            var identityData = EkasaImportHelper.LoadIdentityFromString(info);
            if (identityData != null)
            {
                await EkasaImportHelper.SetIdentityEkasaAsync(config.PrefixKeyIdIdentify, info);
                // Missing parts of the identity become empty strings rather than nulls, so each
                // store field is always assigned.
                config.DeviceORP = identityData.OrganizationUnit?.CashRegisterCode ?? string.Empty;
                // StoreAddress is reset first because the lines below append to it rather than
                // assign it.
                config.StoreAddress = string.Empty;
                config.StoreID = identityData.Dic ?? string.Empty;
                if(identityData.OrganizationUnit?.CashRegisterType != null && identityData.OrganizationUnit.CashRegisterType.Equals("PORTABLE", StringComparison.OrdinalIgnoreCase)) 
                {
                    //pri portabilnej pokladni povinná položka ADDRESS obsahuje mesto
                    config.StoreAddress = identityData.OrganizationUnit?.OrganizationUnitName ?? string.Empty;
                }
                config.StoreName = identityData.CorporateBodyFullName ?? string.Empty;
                // Parts are concatenated without a separator after the unit name, so name "U",
                // street "S", building "5" and registration number "12" give "US 5/12"; with every
                // part missing the result is a single space.
                config.StoreAddress += (identityData.PhysicalAddress?.StreetName ?? string.Empty) + " " +
                                          (identityData.PhysicalAddress?.BuildingNumber ?? string.Empty);
                if (identityData.PhysicalAddress?.PropertyRegistrationNumber != null)
                {
                    config.StoreAddress += "/" + identityData.PhysicalAddress.PropertyRegistrationNumber;
                }
                    
                // Municipality and postal code are joined by two spaces, so if both are missing
                // StoreCity is two spaces.
                config.StoreCity = (identityData.PhysicalAddress?.Municipality ?? string.Empty) + "  " +
                                      (identityData.PhysicalAddress?.DeliveryAddress?.PostalCode ?? string.Empty);
                RefreshTable();
                OnDisplayMessage("Identita bola načítaná a bezpečne uložená.", TraceEventType.Information);
            }
            else
            {
                OnDisplayMessage("Chyba pri načítaní identity. Neplatný formát", TraceEventType.Error);
            }
        }
    }

    [RelayCommand]
    private async Task NavDone()
    {
        // The edited values are written into Device before any check, so they stay on the object
        // even when a check below returns early.
        Device.Codes = DeviceCodes.SplitToString();
        Device.Active = DeviceActive;
        if (DeviceType == DeviceType.DisplayPortos) 
        { 
            Devices.Portos.ConfigPortos config = Device.ConfigDeviceInternal as Devices.Portos.ConfigPortos;
            if (config != null)
            { 
                Settings.Sarah.IsPortos = true; 
                Settings.Sarah.PortosSetupUrl = $"{(config.IsHttps ? "https" : "http")}://{config.IpAddress}:{config.Port}";
            }
        }
        if (DeviceType == DeviceType.POSClient && !DeviceDynamic)
        {
            POSClientConfig config = Device.ConfigDeviceInternal as POSClientConfig;
            if (config != null && !string.IsNullOrEmpty(config.ServerIP))
            {
                // A fresh GUID becomes the client key each time Done is pressed for a static POS
                // client with a server IP.
                string token = Guid.NewGuid().ToString();
                config.UseHttps = true;
                string str = $"{(config.UseHttps ? "https" : "http")}://{config.ServerIP}:{config.ServerPort}/api/v1";
                config.ClientType = CommClientType.PosApiClient;
                config.ServerPath = "/api/v1";
                config.ServerUrl = new Uri(str);
                config.UseHttp = str.StartsWith("http");
                config.TryTSClientIP = false;
                config.DnsBackup = false;
                config.ClientKey = token;
            }
        }
        if (DeviceType == DeviceType.CPayMessages)
        {
            ConfigDisplay config = Device.ConfigDeviceInternal as ConfigDisplay;
            if (config != null && config.DisplayType == DisplayType.Overlay && config.CommType == DisplayCommType.Network)
            {
                // An overlay display on a network link needs the draw-overlays permission; without
                // it the settings screen opens and the command returns without leaving the page,
                // so Done must be pressed again.
                if (!App.Services.CheckPermissionCanDrawOverlays())
                {
                    App.Services.OpenSettingsDrawOverlays(true);
                    return;
                }
            }
        }
        // Configuration checks run only for an active device; a MessageException shows its message
        // and keeps the user on the page, while any other exception is not caught here.
        if (DeviceActive)
        {
            if (DeviceType == DeviceType.EKasaCRPOS)
            {
                Wrap.Devices.PayKverkom.ConfigPayKverkom config = Device.ConfigDeviceInternal as Wrap.Devices.PayKverkom.ConfigPayKverkom;
                if (config != null)
                {
                    try
                    {
                        config.CheckConfigSettings(null);
                    }
                    catch (MessageException mex)
                    {
                        OnDisplayMessage($"{AppResources.SarahSetupDeviceCheckError}\n: {mex.Message}", TraceEventType.Error);
                        return;
                    }
                }
            }
            if (DeviceType == DeviceType.DisplayPortos)
            {
                Wrap.Devices.Portos.ConfigPortos config = Device.ConfigDeviceInternal as Wrap.Devices.Portos.ConfigPortos;
                if (config != null)
                {
                    try
                    {
                        config.CheckConfigSettings(null);
                    }
                    catch (MessageException mex)
                    {
                        OnDisplayMessage($"{AppResources.SarahSetupDeviceCheckError}\n: {mex.Message}", TraceEventType.Error);
                        return;
                    }
                }
            }            
        }
        // The caller receives the edited device together with the command captured in
        // OnNavigatedTo.
        NavigationParameters parameters = new NavigationParameters
        {
            {"device", Device },
            {"command", navigationCommand }
        };
        await NavigationService.GoBackAsync(parameters);
    }

    [RelayCommand]
    private async Task DeleteDevice()
    {
        NavigationParameters parameters = new NavigationParameters
        {
            {"device", Device },
            {"command", NavigationCommand.Delete }
        };
        await NavigationService.GoBackAsync(parameters);
        // The Portos flag is cleared only after the back navigation has been awaited.
        if (DeviceType == DeviceType.DisplayPortos) Settings.Sarah.IsPortos = false;
    }

    [RelayCommand]
    private async Task HelpCommandDevice()
    {
        // The help page key is built from the lowercased enum name appended to the "sarah-setup"
        // slug.
        string slug = DeviceType.ToString().ToLower();
        if (string.IsNullOrEmpty(slug))
        {
            return;
        }
        await WebUrl.OpenURL(WebUrl.GetURL(HelpKeys.ForSlug("sarah-setup") + "." + slug));
    }

    private void RefreshTable()
    {
        // A refresh is ignored while FillPropList is running or after the page has been cleared on
        // leave.
        if (fillProps || DoNotRefreshTable)
        {
            return;
        }
        foreach (var item in PropList)
        {
            // Handlers are detached before the list is cleared and rebuilt, so old rows cannot
            // raise changes against the new list.
            item.ValueChanged = null;
        }

        // OnBeforeRefreshUI and OnRefreshUI bracket the clear and rebuild so the view can drop and
        // then redraw its rows.
        OnBeforeRefreshUI(null);
        PropList.Clear();
        FillPropList();
        OnRefreshUI(null);
    }

    private void FillPropList()
    {
        // Dispatches on DeviceType through an ordered else-if chain; EcrECRv2 and PayTerm share
        // one builder, and a type with no branch leaves PropList empty.
        fillProps = true;
        if (DeviceType == DeviceType.EcrDevice)
        {
            // DiscoverableInterfaces(true) gives Serial only, while the printer and scanner
            // branches add Bt and Ble.
            AvailableToolbarItems = DiscoverableInterfaces(true);
            FillPropElcomFP();
        }
        else if (DeviceType == DeviceType.PC3000)
        {
            FillPC3000Config();
        }
        else if (DeviceType == DeviceType.POSClient)
        {
            FillPOSServerClient();
        }
        else if (DeviceType == DeviceType.Aegas)
        {
          FillAegasConfig();
        }
        else if (DeviceType == DeviceType.FiskalPRO)
        {
            FillFiskalProConfig();
        }
        else if (DeviceType == DeviceType.DisplayPortos)
        {
            FillPortosConfig();
        }
        else if (DeviceType == DeviceType.FiskalProPay)
        {
            FillFiskalProPayConfig();
        }
        else if (DeviceType == DeviceType.P3Pay)
        {
            FillPayP3PayConfig();
        }
        else if (DeviceType == DeviceType.MPosPay)
        {
            FillPayMPosConfig();
        }
        else if (DeviceType == DeviceType.OneposPay)
        {
            FillPayOneposConfig();
        }
        else if (DeviceType == DeviceType.EKasaCRPOS)
        {
            // EKasaCRPOS shows the two eKasa import actions instead of interface discovery.
            AvailableToolbarItems = ToolbarItemsMenu.ImportCertEKasa | ToolbarItemsMenu.ImportAuthEKasa;
            FillPayKverkom();
        }
        
        else if (DeviceType == DeviceType.DeviceIdAEYA)
        {
            FillPropPayAeya();
        }
        else if (DeviceType == DeviceType.EcrECRv2 || DeviceType == DeviceType.PayTerm)
        {
            FillPayTermEcrV2Config();
        }
        else if (DeviceType == DeviceType.EcrTBcloud)
        {
            FillPayTermEcrTBConfig();
        }
        else if (DeviceType == DeviceType.EcrECRclasic)
        {
            FillPayTermEcrConfig();
        }
        else if (DeviceType == DeviceType.CashPrinter)
        {
            AvailableToolbarItems = DiscoverableInterfaces(usb: true, bt: true, ble: true);
            FillCashPrinterConfig();
        }
        else if (DeviceType == DeviceType.CPayMessages)
        {
            AvailableToolbarItems = DiscoverableInterfaces(usb: true);
            FillDisplayConfig();
        }
        else if (DeviceType == DeviceType.Scanner)
        {
            AvailableToolbarItems = DiscoverableInterfaces(usb: true, bt: true, ble: true);
            FillScannerConfig();
        }
        else if (DeviceType == DeviceType.CashDrawer)
        {
            AvailableToolbarItems = DiscoverableInterfaces(usb: true);
            FillCashDrawerConfig();
        }
        else if (DeviceType == DeviceType.ElcomWeightScale)
        {
            AvailableToolbarItems = DiscoverableInterfaces(usb: true);
            FillWeightScaleConfig();
        }
        // Cleared only after the branch has finished, so refresh requests made while rows are
        // added stay suppressed until then.
        fillProps = false;
    }
}
