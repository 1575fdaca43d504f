/*
 * Runs a first-run device setup wizard. On arrival it detects the hardware model, presets boolean
 * device flags from that model and the country, and builds a list of PropSetup switches whose
 * ValueChanged callbacks write back into those flags. When the user finishes, NavDone checks
 * permissions and any earlier configuration load failure. SaveDevicesWizard then writes server and
 * app settings, rebuilds GlobalSarah.Config.ConfigDevices from the flags, persists it and, outside
 * the local tenant, uploads it. Device roles are linked by code strings such as "bill1", "pay1"
 * and "displ1", which all share one normalised suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Microsoft.Maui.Controls;
using Wrap.Services;
using Wrap.Models;
using Wrap.Helpers;
using System.Diagnostics;
using System.Net.Http;

using Wrap.Properties;
using static Sarah.GlobalSarah;
using Wrap.Devices.Portos;
using Wrap.Devices.PayAeya;
using Galviren.Devices.PayTerm;
using Wrap.Devices.PayKverkom;
using Sarah.Core;
using Galviren.Devices.Display;
using Sarah;
using Galviren.Devices.Printers;
using Galviren.Devices.Drawer;
using Galviren.Devices.Scanner;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.Efox;
using Galviren.Devices.Aegas;
using Galviren.Devices.PayOnepos;
using Galviren.Devices.PayOnepos.Models;
using Microsoft.Extensions.Http;
using Callisto.Api.Core;
using Artemis.Shared;
using Tools;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Core;
using Wrap.Views;

namespace Wrap.ViewModels
{
    public partial class SarahSetupWizardPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the detected hardware model that SetDefaultsFromDeviceType, FillPropList and
        /// HelpDevice all switch on. It is assigned only in OnNavigatedTo, so until then it holds
        /// the enum's default value.
        /// </summary>
        public DeviceInfoTool.AndroidDevices DeviceType;
        /// <summary>
        /// Starts empty, so a save with no typed name falls back to the generated "device" plus
        /// code name in SaveDevicesWizard.
        /// </summary>
        private string newDeviceName = "";
        /// <summary>
        /// Starts empty, but OnNavigatedTo overwrites it with the stored Settings value before any
        /// switch is built.
        /// </summary>
        private string deviceCodeNo = "";
        private string deviceName;
        private string androidVersion;
        /// <summary>
        /// Set to true by SetDefaultsFromDeviceType on every arrival, and written to Settings only
        /// outside the local tenant.
        /// </summary>
        private bool alwaysOpenSale;
        private bool allowPINLogin;
        /// <summary>
        /// Free text from the TID switch. It is copied as typed into every payment config that has
        /// a TerminalID, and it can be empty.
        /// </summary>
        private string terminalTID = "";
        /// <summary>
        /// Free text from the OKP switch. It ends up as EKasaRegisterCode in the Portos config, and
        /// it is empty when the user leaves the field blank.
        /// </summary>
        private string eKasaOKP = "";
        private List<PropSetup> _propList;
        /// <summary>
        /// When true, OnNavigatedFrom leaves PropList and its callbacks in place.
        /// </summary>
        private bool notClearUI = false;
        /// <summary>
        /// Public so outside code can suppress RefreshTable. OnNavigatedFrom sets it to true when
        /// it tears the list down.
        /// </summary>
        public bool DoNotRefreshTable = false;
        /// <summary>
        /// Reentrancy guard that is true only while FillPropList runs. RefreshTable returns
        /// immediately while it is set.
        /// </summary>
        private bool fillProps = false;
        /// <summary>
        /// The initial country is read from the stored int setting when this view model is created.
        /// </summary>
        private Sarah.Core.CountryCode _countryCode = (Sarah.Core.CountryCode)Enum.ToObject(typeof(Sarah.Core.CountryCode), Settings.Sarah.CountryCode);
        /// <summary>
        /// Each flag from here on stands for one wizard choice. SaveDevicesWizard turns a set flag
        /// into one or more ConfigDevice entries, and some flags share a single device entry. Flags
        /// are preset by SetDefaultsFromDeviceType and changed by the switch callbacks.
        /// </summary>
        private bool _isEkasaPC3000;
        private bool _isEkasaFiskalPro;
        private bool _isEkasaPortos;
        private bool _isEkasaEFox;
        private bool _isEkasaPegas;
        private bool _isPayPegas;
        private bool _isPayBesteron;
        private bool _isPayMpos;
        private bool _isPayMposka;
        private bool _isPayFiskalPro;
        private bool _isPayTeya;
        private bool _isPayOnepos;
        private bool _isPayGP;
        private bool _isPrintiMinD1;
        private bool _isPrintiMinFalcon1;
        private bool _isPrintSunmiP2;
        private bool _isPrintEscLAN;
        private bool _isPrintFiskalPro;
        private bool _isDisplayiMinMatrix;
        private bool _isDisplaySwanSecDisplay;
        /// <summary>
        /// Display copies of the device name and OS version, filled in OnNavigatedTo. They start as
        /// empty strings rather than null.
        /// </summary>
        private string _deviceInfoModel = string.Empty;
        private string _deviceInfoOS = string.Empty ;
        /// <summary>
        /// NFC, autostart and LAN choices are not device entries. SaveDevicesWizard writes them
        /// straight to Settings, and NavDone also uses autostart and LAN to decide which
        /// permissions to request.
        /// </summary>
        private bool _isUseNfc;
        private bool _isUseAutostartService;
        private bool _isUseLanDevices;
        private bool _isSnimacSunmi;
        private bool _isSnimacFiskalPro;
        
        public bool FillUIPropsAfterNavigation = true;

        /// <summary>
        /// Uses the same slug as HelpDevice, which adds a device-specific anchor to it.
        /// </summary>
        public override string HelpKeyRef => HelpKeys.ForSlug("sarah-wizard");

        /// <summary>
        /// Only the title is set here. Device detection, defaults and the switch list all wait
        /// until OnNavigatedTo.
        /// </summary>
        public SarahSetupWizardPageViewModel() : base()
        {
            Title = AppResources.TitleSarahWizzard;
        }
                
        public string DeviceName { get => deviceName; set => SetProperty(ref deviceName, value);}
        public string NewDeviceName { get => newDeviceName; set => SetProperty(ref newDeviceName, value); }
        public string AndroidVersion { get => androidVersion; set => SetProperty(ref androidVersion, value); }
        public bool AlwaysOpenSale { get => alwaysOpenSale; set => SetProperty(ref alwaysOpenSale, value); }
        public bool AllowPINLogin { get => allowPINLogin; set => SetProperty(ref allowPINLogin, value); }
        /// <summary>
        /// Holds the raw text as typed. SaveDevicesWizard derives the normalised code suffix from
        /// it, so text like "abc" is kept here but produces codes ending in "1".
        /// </summary>
        public string DeviceCodeNo { get => deviceCodeNo; set => SetProperty(ref deviceCodeNo, value); }
        /// <summary>
        /// One TID value shared by every payment device type. Changing it affects whichever payment
        /// configs are created on save.
        /// </summary>
        public string TerminalTID { get => terminalTID; set => SetProperty(ref terminalTID, value); }
        public string EKasaOKP { get => eKasaOKP; set => SetProperty(ref eKasaOKP, value); }
        /// <summary>
        /// The getter never returns null. It creates an empty list on first access.
        /// </summary>
        public List<PropSetup> PropList
        {
            get
            {
                if (_propList == null)
                {
                    _propList = new List<PropSetup>();
                }
                return _propList;
			}
            // Assigning null is allowed. The next read of the getter then replaces it with a fresh
            // empty list.
            set
            {
                SetProperty(ref _propList, value);
            }
        }

        /// <summary>
        /// Runs on every arrival and rebuilds the wizard state in a fixed order: detect the model,
        /// show its info, load the stored code, apply defaults, set the LAN flag, then build
        /// switches. FillPropList only appends, so it relies on OnNavigatedFrom having cleared
        /// PropList on the previous exit.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // This must come first, because both SetDefaultsFromDeviceType and FillPropList switch
            // on DeviceType.
            DeviceType = DeviceInfoTool.GetDeviceType();

            DeviceName = DeviceInfoTool.GetDeviceName(true);
            AndroidVersion = DeviceInfoTool.GetDeviceOSVersion();

            // The info properties mirror the values just read, so the model and OS display match
            // what was detected on this arrival.
            DeviceInfoModel = DeviceName;
            DeviceInfoOS = AndroidVersion;
                        
            // Loading the stored raw text lets a code saved earlier reappear in the wizard,
            // whether it was typed as "3" or left empty.
            DeviceCodeNo = Settings.Sarah.DeviceCodeNo;
            // Defaults must be applied before FillPropList, because the switches copy the flag
            // values at the moment they are built.
            SetDefaultsFromDeviceType();
            // The LAN switch defaults to the stored discovery setting and is always off for a
            // local tenant.
            IsUseLanDevices = !IsLocalTenant && Settings.Sarah.DiscoveryServer;
            FillPropList();
            // The base call comes last, after the switch list is complete.
            base.OnNavigatedTo(parameters);
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // notClearUI keeps the list alive across navigation. Otherwise handlers are detached
            // before clearing, so the UI teardown cannot write stale values back into the flags.
            if(!notClearUI)
            {
                // This blocks RefreshTable while the page is being torn down.
                DoNotRefreshTable = true;
                foreach(var prop in PropList)
                {
                    // Setting the callback to null means any later value change from the view no
                    // longer reaches the flag properties.
                    prop.ValueChanged = null;
                }                
                // Runs the before-refresh hook ahead of clearing, the same order RefreshTable
                // uses, but no after-refresh hook follows here because the page is leaving.
                OnBeforeRefreshUI(this);
                PropList.Clear();
            }
            // This is set on every exit, whether the user saved or not, so the wizard is not
            // offered again automatically.
            Settings.Sarah.NoWizard = true;
            // The base implementation runs after the wizard's own teardown and the NoWizard flag.
            base.OnNavigatedFrom(parameters);            
        }

        /// <summary>
        /// Finishes the wizard in stages. It runs the permission gate, asks for confirmation if the
        /// earlier load failed, saves, then navigates back. Each early return leaves the user on
        /// the wizard page with the flags unchanged.
        /// </summary>
        [RelayCommand]
        async Task NavDone()
        {
            // Discovery permission is requested only outside the local tenant, matching how
            // SaveDevicesWizard applies discovery.
            var ctx = new Helpers.PermissionContext
            {
                SarahAutoStart   = IsUseAutostartService,
                DiscoveryServer  = !IsLocalTenant && IsUseLanDevices
            };
            // When permissions are denied, the method stops before anything is saved or navigated.
            if (!await PermissionsGate.EnsureGrantedInteractiveAsync(ctx)) return;

            // Stays false unless the user explicitly confirms overwriting a configuration that
            // failed to load.
            bool overrideLoadFailure = false;
            // If the existing configuration failed to load, saving would overwrite it. The user
            // must confirm, and that confirmation is passed on to SetSetting as
            // overrideLoadFailure.
            if (Wrap.Helpers.SarahSettingsMethods.IsLoadFailed)
            {
                // Answering No returns here, before anything is saved, so the failed configuration
                // is left untouched.
                if (!await DisplayConfirmSafeAsync(AppResources.SarahConfigLoadFailedTitle, AppResources.SarahConfigLoadFailedConfirm, AppResources.Yes, AppResources.No))
                    return;
                overrideLoadFailure = true;
            }
            // A false result means nothing was persisted. The page stays open and shows an error.
            if (!SaveDevicesWizard(overrideLoadFailure))
            {
                // The message has an empty title and is logged as an error. A false result can
                // only come from SetSetting refusing inside SaveDevicesWizard.
                OnDisplayMessage(string.Empty, AppResources.SarahConfigLoadFailed, TraceEventType.Error);
                return;
            }
            // The previous page receives "wizard"="save" so it can react to a completed wizard.
            NavigationParameters param = new NavigationParameters()
            {
                {"wizard", "save" },
                {"command", NavigationCommand.New }
            };
            // Navigation happens only after a successful save, so the previous page never receives
            // "wizard"="save" for a refused save.
            await NavigationService.GoBackAsync(param);
            return;
        }

        [RelayCommand]
        async Task HelpDevice()
        {
            // The help anchor is the lowercase enum name of the detected device.
            string devicetype = this.DeviceType.ToString().ToLower();
            if (string.IsNullOrEmpty(devicetype))
            {
                return;
            }
            // For example, a DeviceType of PaxA80 opens the help page for the "sarah-wizard" slug
            // at the anchor "#paxa80".
            await WebUrl.OpenURL(WebUrl.GetURL(HelpKeys.ForSlug("sarah-wizard") + "#" + devicetype));
        }

        /// <summary>
        /// Called only from FillPropList, in the two Pax cases, to decide whether the Onepos and GP
        /// switches are offered.
        /// </summary>
        private bool CheckLicenseAvailable(Sarah.DeviceType deviceType)
        {
            // This is true when at least one license exists for the device type. The type is
            // passed as its byte value.
            return GlobalSarah.LicensesManager.GetLicense((byte)deviceType).Any();
        }

        /// <summary>
        /// Writes settings, rebuilds the device list from the flags, persists it and uploads it, in
        /// that order. It returns false only when SetSetting refuses. The Settings assignments made
        /// before that point still take effect, while persisting the device list and uploading it
        /// are skipped.
        /// </summary>
        public bool SaveDevicesWizard(bool overrideLoadFailure = false)
        {
            // Start and end log entries bracket the per-device "Wizard add" entries, so the log
            // shows which devices one save produced.
            ServerManager.LogAction($"Wizard save start");
            // The model is read again here, not taken from the DeviceType field. It is used only
            // to choose the printer variant in the IsPrintSunmiP2 block.
            var deviceType = Wrap.Helpers.DeviceInfoTool.GetDeviceType();
            // Any code that parses to 2 or more is kept as typed. Empty, "0", "1" and non-numeric
            // input all become "1". For example, "3" gives the codes "bill3" and "pay3", while ""
            // gives "bill1".
            string devicecodeNo = DeviceCodeNo.ToInt(0) > 1 ? DeviceCodeNo : "1";

            if (!IsLocalTenant)
            {
                // Outside the local tenant the device profile is tied to the app identity.
                Settings.Sarah.Profile = Settings.AppIdent;
            }

            // A local tenant always runs a plain HTTP server without discovery or mDNS. Otherwise
            // discovery follows the LAN switch, and SignalR is turned on only if neither server
            // would be running.
            if (IsLocalTenant)
            {
                // These four assignments cover the local tenant case. The LAN switch is ignored
                // there, and NavDone never requests discovery permission for it.
                Settings.Sarah.SignalRServer = false;
                Settings.Sarah.HttpServer = true;
                Settings.Sarah.PublishHttpInMDns = false;
                Settings.Sarah.DiscoveryServer = false;
            }
            else
            {
                // LAN discovery needs the HTTP server. Without LAN, at least one server must stay
                // on, so SignalR is enabled when both are off.
                Settings.Sarah.DiscoveryServer = IsUseLanDevices;
                // For example, with LAN off, SignalR off and HTTP off, SignalR becomes true. With
                // LAN off and HTTP already on, both server settings stay as they were.
                if (IsUseLanDevices)
                {
                    Settings.Sarah.HttpServer = true;
                }
                else if (!Settings.Sarah.SignalRServer && !Settings.Sarah.HttpServer)
                {
                    Settings.Sarah.SignalRServer = true;
                }
            }
            // The NFC switch is not shown for every model, but its flag defaults to on and is
            // always written.
            Settings.UseNFCReader = IsUseNfc;
            if (!IsLocalTenant)
            {
                // AlwaysOpenSale is stored only outside the local tenant, so a local tenant keeps
                // its existing setting.
                Settings.AlwaysOpenSale = AlwaysOpenSale;
            }
            // AllowPINLogin has no switch in FillPropList, so whatever value the property holds at
            // save time is stored.
            Settings.AllowPINLogin = AllowPINLogin;
            // This matches the SarahAutoStart permission requested in NavDone, so autostart is
            // saved only after that permission was granted.
            Settings.Sarah.AutoStart = IsUseAutostartService;
            // The client key is cleared on every wizard save.
            Settings.Sarah.ClientKey = "";
            if (IsLocalTenant)
            {
                // A local tenant keeps the country from its legislation and does not write the
                // wizard's country. Other tenants store the chosen country code as its int value.
                TenantLegislation.PinActive();
            }
            else
            {
                // The enum is stored as its int value. That is the same stored value the field
                // initializer reads back when the view model is next created.
                Settings.Sarah.CountryCode = (int)CountryCode;
            }
            // LocalDevices is set on every save, for local and other tenants alike.
            Settings.Sarah.LocalDevices = true;
            // The raw DeviceCodeNo text is stored as typed, while device codes and the default
            // name use the normalised value. For example, "" is stored as "" but names the device
            // "device1".
            Settings.Sarah.DeviceCodeNo = DeviceCodeNo;
            // A blank name falls back to "device" plus the normalised code, for example "device1".
            Settings.DeviceName = string.IsNullOrWhiteSpace(NewDeviceName) ? "device" + devicecodeNo : NewDeviceName;
            // This is reset first, so only an added scanner turns it back on.
            Settings.Sarah.IsScannerReadData = false; //ano pokud je navoleno cteni externi ctecky

            // The device list is rebuilt from scratch on every save, so a device the user switched
            // off drops out entirely rather than being marked inactive. Every code below comes
            // only from the wizard flags.
            GlobalSarah.Config.ConfigDevices.Clear();
            //PayDevice
            if (IsEkasaEFox)
            {
                // Each device block follows the same pattern. It creates a ConfigDevice, marks it
                // active, sets the device type and routing codes, attaches a type-specific
                // internal config, adds it to the global list and logs the type.
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.EcrDevice;
                // eFox is reached over TCP at a fixed address and port, and the user can adjust
                // these later in device settings.
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigFPElcom()
                {
                    CommType = ElfpConnType.TCP_IP,
                    IpAddress = "192.168.0.10",
                    TcpPort = 49999,
                    SaleMode = SaleMode.Receipt,
                    DrawerNo = 0
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // The Portos device is registered under the "bill" code and talks to a host named
            // "localhost".
            if (IsEkasaPortos)
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.DisplayPortos;
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo };
                // EKasaRegisterCode is the OKP text as typed, so a blank OKP field produces an
                // empty register code.
                ConfigPortos configDevices = new ConfigPortos() {
                    IpAddress = "localhost",
                    EKasaRegisterCode = EKasaOKP
                };
                configDevice.ConfigDeviceInternal = configDevices;

                // IsPortos and the setup URL are written only inside this block, so a save without
                // Portos leaves their previous values in Settings.
                Settings.Sarah.IsPortos = true;
                // The setup URL is built from the Portos config values, with the host "localhost"
                // and the scheme and port taken from the config object.
                Settings.Sarah.PortosSetupUrl = $"{(configDevices.IsHttps ? "https" : "http")}://{configDevices.IpAddress}:{configDevices.Port}";
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // One FP device serves bill, print and pay together. Its Codes collect "bill" and/or
            // "pay", so routing for both roles points at the same device.
            if (IsEkasaFiskalPro || IsPayFiskalPro || IsPrintFiskalPro)
            {
                //FiskalPro BlueTooh
                ConfigDevice configDevice = new ConfigDevice();
                // A single FiskalPRO device is created, however many of its three flags are set.
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.FiskalPRO;
                string stringbill = "bill" + devicecodeNo;
                string stringpay = "pay" + devicecodeNo;

                // For example, with eKasa and pay both on and code "1", Codes become "bill1" and
                // "pay1". With only print on, Codes are just "bill1", because print and eKasa
                // share the bill code.
                if (IsEkasaFiskalPro || IsPrintFiskalPro)
                {
                    configDevice.Codes.Add(stringbill);
                }
                if (IsPayFiskalPro)
                {
                    configDevice.Codes.Add(stringpay);
                }
                // For example, with only IsPayFiskalPro set, AppMode is Terminal. As soon as eKasa
                // or print is also set, it becomes CashRegister while UsePayTerminal stays true.
                configDevice.ConfigDeviceInternal = new ConfigFiskalPRO()
                {
                    CommunicationType = Galviren.Devices.FiskalPRO.CommunicationType.WiFi,
                    IpAddress = "127.0.0.1",
                    AppMode = (IsPayFiskalPro && !IsEkasaFiskalPro && !IsPrintFiskalPro) ? FiskalPROMode.Terminal : FiskalPROMode.CashRegister,
                    AppProtocol = FiskalPROProtocol.Version2,
                    UsePayTerminal = IsPayFiskalPro,
                    OpenDrawerAfterPrint = false,
                    DrawerConnectionType = Galviren.Devices.FiskalPRO.ConfigFiskalPRO.FiskalPRODrawerConnectionType.BLEConnection //Pokud je pouzit scanner - chrani pred zapadnutim zasuvky!
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");

                // This scanner is nested here, so it is added only when some FiskalPro role was
                // selected. Its ExternScannerCodes reuses the same "bill" code, for example
                // "bill3".
                if(IsSnimacFiskalPro)
                {
                    // configDevice is reused for the scanner entry. The FiskalPRO entry was
                    // already added to the list just above.
                    configDevice = new ConfigDevice();
                    configDevice.Active = true;
                    configDevice.DeviceType = Sarah.DeviceType.Scanner;
                    configDevice.Codes.Add("scanner" + devicecodeNo);
                    configDevice.ConfigDeviceInternal = new ConfigScanner()
                    {
                        CommType = ScannerCommType.FiskalPro,
                        ScannerType = ScannerType.BASIC,
                        ExternScannerCodes = stringbill
                    };
                    GlobalSarah.Config.ConfigDevices.Add(configDevice);
                    // This tells the app that scanner data is read. It is reset to false at the
                    // top of every save, so only a scanner block can turn it on.
                    Settings.Sarah.IsScannerReadData = true;
                    ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
                }
                // With FiskalPro the home page shows the Sarah status instead of the per-device
                // status.
                Settings.HomePageDisplaySarahStatus = true;
                Settings.HomePageDisplayDevicesStatus = false;
            }
            // The PC3000 device takes only the "bill" code and sits beside any payment device that
            // holds "pay".
            if (IsEkasaPC3000)
            {
                //PC3000 BlueTooh
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.PC3000;
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new Galviren.Devices.PC3000.ConfigPC3000EKasa()
                {
                    CommunicationType = Galviren.Devices.PC3000.PtcCommType.WiFi,
                    IpAddress = "127.0.0.1",
                    Protocol = Galviren.Devices.PC3000.PtcCommProtocol.Version1
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // As with FiskalPRO, one Aegas device carries both roles when both Pegas flags are
            // set.
            if (IsEkasaPegas || IsPayPegas)
            {
                //Pegas
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.Aegas;
                string stringbill = "bill" + devicecodeNo;
                string stringpay = "pay" + devicecodeNo;
                if (IsEkasaPegas)
                {
                    configDevice.Codes.Add(stringbill);
                }
                if (IsPayPegas)
                {
                    configDevice.Codes.Add(stringpay);
                }
                // For example, with eKasa and pay both on, DeviceMode is eKasaAndPayTerminal. With
                // only eKasa it is eKasa, and with only pay it is PayTerminal. ExternDisplayCodes
                // becomes "displ" plus the code when the matrix display flag is on, and null
                // otherwise.
                configDevice.ConfigDeviceInternal = new ConfigAegas
                {
                    DeviceMode = (IsPayPegas && IsEkasaPegas) ? PegasDeviceMode.eKasaAndPayTerminal : (IsEkasaPegas ? PegasDeviceMode.eKasa : PegasDeviceMode.PayTerminal),
                    ExternalDislay = true,
                    OpenDrawerAfterPrint = false,
                    ExternDisplayCodes = IsDisplayiMinMatrix ? ("displ" + devicecodeNo) : null
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // CurrencyCode is CZK only when the wizard country is Czech. Slovakia and every other
            // country get EUR.
            if (IsPayBesteron)
            {
                //Besteron
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.P3Pay;
                configDevice.Codes = new List<string>() { "pay" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigPayTermNexo(Sarah.DeviceType.P3Pay)
                {
                    CommunicationType = PtcCommType.WiFi,
                    IpAddress = "127.0.0.1",
                    BankCommType = PtcBankCommType.Besteron,
                    Protocol = PtcCommProtocol.Version1,
                    CurrencyCode = isCZ ? "CZK" : "EUR",
                    TerminalID = TerminalTID
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // In CZ this block adds two devices: a printer holding "bill" and "print", then the
            // payment device holding "pay". Outside CZ only the payment device is added.
            if (IsPayTeya)
            {
                //Teya
                ConfigDevice configDevice;
                // Teya, Onepos and GP in CZ also get an Android-service printer with both the bill
                // and print codes. Outside CZ only the payment device is added.
                if (isCZ)
                {
                    // This printer config is identical in the Teya, Onepos and GP blocks, so a
                    // change to one of them normally needs to be made in all three.
                    configDevice = new ConfigDevice();
                    configDevice.Active = true;
                    configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                    configDevice.Codes = new List<string>() { "bill" + devicecodeNo, "print" + devicecodeNo };
                    configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                    {
                        SendDiscountItem = true,
                        PrintItemsHeader = true,
                        CommType = CashPrinterCommType.AndroidServices,
                        CommService = CashPrinterCommTypeAndroidServices.SarahDevicesAndroidService,
                        ControlPrinterState = false,
                        PrinterProtocol = PrinterProtocol.ESC_POS,
                        TextConvertType = TextConvertType.None,
                        CashPrinterType = CashPrinterType.Aeya_Sunmi,
                        FontALineLength = 32,
                        FontBLineLength = 32,
                        FooterEnterCount = 5,
                        SendDeviceInit = false,
                        DisableFormating = false,
                        BarCodePrint = false,
                        CutSequence = "",
                        OpenDrawerAfterPrint = false
                    };
                    GlobalSarah.Config.ConfigDevices.Add(configDevice);
                    ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
                }
                //Sarah send slip
                configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.DeviceIdAEYA;
                configDevice.Codes = new List<string>() { "pay" + devicecodeNo };
                // The payment device is configured to ask for the manager PIN and for a tip, and
                // it gets the shared TID.
                configDevice.ConfigDeviceInternal = new ConfigPayAeya
                {
                    CurrencyCode = isCZ ? "CZK" : "EUR",
                    TerminalID = TerminalTID,
                    AskForManagerPin = true,
                    AskForTip = true
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // Onepos follows the same CZ printer-plus-payment layout as Teya.
            if(IsPayOnepos)
            {
                //Onepos
                ConfigDevice configDevice;
                if (isCZ)
                {
                    configDevice = new ConfigDevice();
                    configDevice.Active = true;
                    configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                    configDevice.Codes = new List<string>() { "bill" + devicecodeNo, "print" + devicecodeNo };
                    configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                    {
                        SendDiscountItem = true,
                        PrintItemsHeader = true,
                        CommType = CashPrinterCommType.AndroidServices,
                        CommService = CashPrinterCommTypeAndroidServices.SarahDevicesAndroidService,
                        ControlPrinterState = false,
                        PrinterProtocol = PrinterProtocol.ESC_POS,
                        TextConvertType = TextConvertType.None,
                        CashPrinterType = CashPrinterType.Aeya_Sunmi,
                        FontALineLength = 32,
                        FontBLineLength = 32,
                        FooterEnterCount = 5,
                        SendDeviceInit = false,
                        DisableFormating = false,
                        BarCodePrint = false,
                        CutSequence = "",
                        OpenDrawerAfterPrint = false
                    };
                    GlobalSarah.Config.ConfigDevices.Add(configDevice);
                    ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
                }
                //Sarah send slip
                configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.OneposPay;
                configDevice.Codes = new List<string>() { "pay" + devicecodeNo };
                // The UI language follows the wizard country: Czech for CZ and English for every
                // other country.
                configDevice.ConfigDeviceInternal = new ConfigPayOnepos
                {
                    CurrencyCode = isCZ ? "CZK" : "EUR",
                    UILanguage = isCZ ? Language.Czech : Language.English,
                    AskForTip = true,
                    PrintCustomerSimple = true,
                    ReadConfig = false
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // GP also follows the CZ printer-plus-payment layout. Its payment config is an ECRv2
            // terminal on a fixed local TCP port and device ID.
            if (IsPayGP)
            {
                //GP
                ConfigDevice configDevice;
                if (isCZ)
                {
                    configDevice = new ConfigDevice();
                    configDevice.Active = true;
                    configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                    configDevice.Codes = new List<string>() { "bill" + devicecodeNo, "print" + devicecodeNo };
                    configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                    {
                        SendDiscountItem = true,
                        PrintItemsHeader = true,
                        CommType = CashPrinterCommType.AndroidServices,
                        CommService = CashPrinterCommTypeAndroidServices.SarahDevicesAndroidService,
                        ControlPrinterState = false,
                        PrinterProtocol = PrinterProtocol.ESC_POS,
                        TextConvertType = TextConvertType.None,
                        CashPrinterType = CashPrinterType.Aeya_Sunmi,
                        FontALineLength = 32,
                        FontBLineLength = 32,
                        FooterEnterCount = 5,
                        SendDeviceInit = false,
                        DisableFormating = false,
                        BarCodePrint = false,
                        CutSequence = "",
                        OpenDrawerAfterPrint = false
                    };
                    GlobalSarah.Config.ConfigDevices.Add(configDevice);
                    ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
                }
                //Sarah send slip
                configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.EcrECRv2;
                configDevice.Codes = new List<string>() { "pay" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigPayTermEcrv2(){
                    TerminalID = TerminalTID,
                    CommunicationType = PtcCommType.WiFi, 
                    IpAddress = "127.0.0.1", 
                    TcpPort = 20008, 
                    DeviceID = "ECR3",
                    AskForTip = true, 
                    CheckLine = 0,
                    BankCommType = PtcBankCommType.SarahLAN //Payments aplikace
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // Either Mpos flag, or both together, produces exactly one MPosPay device. Its
            // merchant and customer print codes point at the "bill" code, for example "bill1", so
            // slips go to whichever device holds that code.
            if (IsPayMpos || IsPayMposka)
            {
                //Mpos
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.MPosPay;
                configDevice.Codes = new List<string>() { "pay" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigPayTermNexo(Sarah.DeviceType.MPosPay)
                {
                    CommunicationType = PtcCommType.WiFi,
                    IpAddress = "127.0.0.1",
                    BankCommType = PtcBankCommType.NFCReader,
                    Protocol = PtcCommProtocol.Version1,
                    CurrencyCode = isCZ ? "CZK" : "EUR",
                    TerminalID = TerminalTID,
                    PrintMerchant = false,
                    PrintMerchantCodes = "bill" + devicecodeNo,
                    PrintCustomerCodes = "bill" + devicecodeNo
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // The LAN printer is added only when its switch was on. FillPropList offers that
            // switch only for an unrecognised model in CZ.
            if (IsPrintEscLAN)
            {
                //Printer
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                // A country code of 0 gets "kuchyna" as the kitchen code, and every other country
                // gets "kuchyn". These codes must match the routing names that orders use in that
                // locale.
                if (Settings.Sarah.CountryCode == 0)
                {
                    // This reads the stored setting, not the wizard's CountryCode. Outside the
                    // local tenant it is the value written earlier in this method, and for a local
                    // tenant it is whatever was already stored.
                    configDevice.Codes = new List<string>() { "kuchyna" + devicecodeNo, "bar" + devicecodeNo, "print" + devicecodeNo };
                }
                else
                {
                    configDevice.Codes = new List<string>() { "kuchyn" + devicecodeNo, "bar" + devicecodeNo, "print" + devicecodeNo };
                    // The LAN printer takes the bill role only in CZ and only when FiskalPro does
                    // not already print bills. This keeps "bill" from going to two printers.
                    if (isCZ && !IsPrintFiskalPro)
                    {
                        // For example, in CZ without the FiskalPro print flag and with code "1",
                        // the Codes are "kuchyn1", "bar1", "print1" and "bill1".
                        configDevice.Codes.Add("bill" + devicecodeNo);
                    }
                }
                // The IP address is left empty in this config and line lengths are fixed, unlike
                // the Android-service printers.
                configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                {
                    SendDiscountItem = true,
                    PrintItemsHeader = true,
                    CommType = CashPrinterCommType.LAN,
                    IpAddress = "",
                    ControlPrinterState = true,
                    PrinterProtocol = PrinterProtocol.ESC_POS,
                    TextConvertType = TextConvertType.CZ,
                    CashPrinterType = CashPrinterType.Rongta_RP58,
                    FontALineLength = 48,
                    FontBLineLength = 64,
                    FooterEnterCount = 6
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // When the matrix display flag is on, ExternDisplayCodes points at the same "displ"
            // code that the display block below registers, which links printer and display.
            if (IsPrintiMinD1) //iMin D1 M0 Matrix
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo};
                configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                {
                    SendDiscountItem = true,
                    PrintItemsHeader = true,
                    CommType = CashPrinterCommType.AndroidServices,
                    CommService = CashPrinterCommTypeAndroidServices.SunmiToolService,
                    ControlPrinterState = false,
                    PrinterProtocol = PrinterProtocol.ESC_POS,
                    TextConvertType = TextConvertType.CZ,
                    CashPrinterType = CashPrinterType.iMinD1_M0_Matrix,
                    FontALineLength = 32,
                    FontBLineLength = 48,
                    FooterEnterCount = 6,
                    SendDeviceInit = true,
                    ExternDisplayCodes = IsDisplayiMinMatrix ? ("displ" + devicecodeNo) : null
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // This block matches the iMin D1 block except for the printer type and a wider font B
            // line.
            if (IsPrintiMinFalcon1) //iMin Falcon 1
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                {
                    SendDiscountItem = true,
                    PrintItemsHeader = true,
                    CommType = CashPrinterCommType.AndroidServices,
                    CommService = CashPrinterCommTypeAndroidServices.SunmiToolService,
                    ControlPrinterState = false,
                    PrinterProtocol = PrinterProtocol.ESC_POS,
                    TextConvertType = TextConvertType.CZ,
                    CashPrinterType = CashPrinterType.iMinFalcon1,
                    FontALineLength = 48,
                    FontBLineLength = 64,
                    FooterEnterCount = 6,
                    SendDeviceInit = true,
                    ExternDisplayCodes = IsDisplayiMinMatrix ? ("displ" + devicecodeNo) : null
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // For example, on SunmiP3MIXSTD the printer type is iMinFalcon1 with 48 characters per
            // line for both fonts. Every other model gets Sunmi_p2 with 32 and 32.
            if (IsPrintSunmiP2)
            {
                //Printer
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                configDevice.Codes = new List<string>() { "bill" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new CashPrinterConfig()
                {
                    SendDiscountItem = true,
                    PrintItemsHeader = true,
                    CommType = CashPrinterCommType.AndroidServices,
                    CommService = CashPrinterCommTypeAndroidServices.SunmiCashBoxService,
                    ControlPrinterState = true,
                    PrinterProtocol = PrinterProtocol.ESC_POS,
                    TextConvertType = TextConvertType.CZ,
                    CashPrinterType = deviceType == DeviceInfoTool.AndroidDevices.SunmiP3MIXSTD ? CashPrinterType.iMinFalcon1 : CashPrinterType.Sunmi_p2,
                    FontALineLength = deviceType == DeviceInfoTool.AndroidDevices.SunmiP3MIXSTD ? 48 : 32,
                    FontBLineLength = deviceType == DeviceInfoTool.AndroidDevices.SunmiP3MIXSTD ? 48 : 32,
                    FooterEnterCount = 3,
                    SendDeviceInit = true
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // The display language comes from Country.IsSK rather than this view model's
            // CountryCode: "sk" when that is true, otherwise "cz".
            if (IsDisplayiMinMatrix)
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CPayMessages;
                configDevice.Codes = new List<string>() { "displ" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigDisplay()
                {
                    CommType = DisplayCommType.AndroidServices,
                    DisplayType = DisplayType.M0_Matrix_2Linestack,
                    CommService = DisplayCommServiceAndroid.SunmiCashBoxService,
                    DisplayLanguage = Country.IsSK ? "sk" : "cz"
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // Both display blocks register the same "displ" code. With both flags on, two display
            // entries share that code.
            if (IsDisplaySwanSecDisplay)
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.CPayMessages;
                configDevice.Codes = new List<string>() { "displ" + devicecodeNo };
                configDevice.ConfigDeviceInternal = new ConfigDisplay()
                {
                    CommType = DisplayCommType.ExternDisplayService,
                    DisplayType = DisplayType.SwanSecDisplay,
                    DisplayLanguage = Country.IsSK ? "sk" : "cz"
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }
            // This scanner is independent of the FiskalPro one. If both flags are on, both scanner
            // entries are added with the same "scanner" code.
            if (IsSnimacSunmi)
            {
                ConfigDevice configDevice = new ConfigDevice();
                configDevice.Active = true;
                configDevice.DeviceType = Sarah.DeviceType.Scanner;
                configDevice.Codes.Add("scanner" + devicecodeNo);
                configDevice.ConfigDeviceInternal = new ConfigScanner()
                {
                    CommType = ScannerCommType.AndroidDevice,
                    CommService = ScannerCommServiceAndroid.SarahDevicesAndroidService,
                    ScannerType = ScannerType.BASIC
                };
                GlobalSarah.Config.ConfigDevices.Add(configDevice);
                // This sets the same flag as the FiskalPro scanner block.
                Settings.Sarah.IsScannerReadData = true;
                ServerManager.LogAction($"Wizard add {configDevice.DeviceType.ToString()}");
            }

            // A device with LAN discovery and no devices of its own acts only as an HTTP proxy for
            // other terminals. SignalR and mDNS publishing are turned off here, overriding the
            // choices made earlier in this method.
            if (!IsLocalTenant && IsUseLanDevices && GlobalSarah.Config.ConfigDevices.Count == 0)
            {
                // The count test runs after all device blocks, so the proxy-only settings apply
                // only when every device flag left the list empty.
                Settings.Sarah.HttpServer = true;
                Settings.Sarah.SignalRServer = false;
                Settings.Sarah.PublishHttpInMDns = false;
                ServerManager.LogAction("Wizard: LAN proxy only (discovery on, no own devices) -> Http=true, SignalR=false, Publish=false");
            }

            // The configuration is persisted here. On refusal the method returns before the server
            // upload, so the server never receives a configuration that was not saved locally.
            if (!SarahSettingsMethods.SetSetting(GlobalSarah.Config, true, overrideLoadFailure))
            {
                ServerManager.LogAction("Wizard save refused - device configuration could not be loaded");
                // Returning false makes NavDone show the load-failed message and stay on the page.
                return false;
            }
            // The end log entry is written only after a successful persist, so a log without it
            // marks a refused save.
            ServerManager.LogAction($"Wizard save end");
            // Only devices outside the local tenant sync their device configuration to the server.
            if (!IsLocalTenant)
            {
                // The upload sends the same list that was just persisted.
                App.ApiService.UploadDevicesConfigs(GlobalSarah.Config.ConfigDevices);
            }
            // True means the local persist succeeded. Outside the local tenant the upload has also
            // been started.
            return true;
        }

        /// <summary>
        /// Rebuilds the switches from the current flags, for example after the country changes. The
        /// order matters: detach callbacks, run the before-refresh hook, clear, rebuild, then run
        /// the after-refresh hook.
        /// </summary>
        public void RefreshTable()
        {
            // This guard stops reentry while FillPropList is building switches, because setting
            // values can fire ValueChanged, and it also blocks refresh after leaving the page.
            if (fillProps || DoNotRefreshTable)
            {
                return;
            }

            // Old handlers are detached before the items are discarded, so they cannot fire into
            // the flags during the rebuild.
            foreach(PropSetup item in PropList)
            {
                item.ValueChanged = null;
            }
            // The hook runs before the list is cleared, so it still sees the old items.
            OnBeforeRefreshUI(this);
            _propList.Clear();
            // FillPropList sets its own guard, so changes fired while the switches are built
            // cannot start another refresh.
            FillPropList();
            OnRefreshUI(this);
        }

        /// <summary>
        /// Setting the country only raises a change notification. isEkasa and isCZ read it live,
        /// but flags and switches reflect it only when defaults are reapplied or the list is
        /// rebuilt.
        /// </summary>
        public CountryCode CountryCode { get => _countryCode; set => SetProperty(ref _countryCode, value); }
        public bool IsEkasaPC3000 { get => _isEkasaPC3000; set => SetProperty(ref _isEkasaPC3000, value); }
        public bool IsEkasaFiskalPro { get => _isEkasaFiskalPro; set => SetProperty(ref _isEkasaFiskalPro, value); }
        public bool IsEkasaPortos { get => _isEkasaPortos; set => SetProperty(ref _isEkasaPortos, value); }
        public bool IsEkasaEFox { get => _isEkasaEFox; set => SetProperty(ref _isEkasaEFox, value); }
        public bool IsEkasaPegas { get => _isEkasaPegas; set => SetProperty(ref _isEkasaPegas, value); }
        public bool IsPayPegas { get => _isPayPegas; set => SetProperty(ref _isPayPegas, value); }
        public bool IsPayBesteron { get => _isPayBesteron; set => SetProperty(ref _isPayBesteron, value); }
        public bool IsPayMpos { get => _isPayMpos; set => SetProperty(ref _isPayMpos, value); }
        public bool IsPayMposka { get => _isPayMposka; set => SetProperty(ref _isPayMposka, value); }
        public bool IsPayFiskalPro { get => _isPayFiskalPro; set => SetProperty(ref _isPayFiskalPro, value); }
        public bool IsPayTeya { get => _isPayTeya; set => SetProperty(ref _isPayTeya, value); }
        public bool IsPayOnepos { get => _isPayOnepos; set => SetProperty(ref _isPayOnepos, value); }
        public bool IsPayGP { get => _isPayGP; set => SetProperty(ref _isPayGP, value); }
        public bool IsPrintiMinD1 { get => _isPrintiMinD1; set => SetProperty(ref _isPrintiMinD1, value); }
        public bool IsPrintiMinFalcon1 { get => _isPrintiMinFalcon1; set => SetProperty(ref _isPrintiMinFalcon1, value); }
        public bool IsPrintSunmiP2 { get => _isPrintSunmiP2; set => SetProperty(ref _isPrintSunmiP2, value); }
        public bool IsPrintEscLAN { get => _isPrintEscLAN; set => SetProperty(ref _isPrintEscLAN, value); }
        public bool IsPrintFiskalPro { get => _isPrintFiskalPro; set => SetProperty(ref _isPrintFiskalPro, value); }
        public bool IsDisplayiMinMatrix { get => _isDisplayiMinMatrix; set => SetProperty(ref _isDisplayiMinMatrix, value); }
        public bool IsDisplaySwanSecDisplay { get => _isDisplaySwanSecDisplay; set => SetProperty(ref _isDisplaySwanSecDisplay, value); }
        public string DeviceInfoModel { get => _deviceInfoModel; set => SetProperty(ref _deviceInfoModel, value); }
        public string DeviceInfoOS { get => _deviceInfoOS; set => SetProperty(ref _deviceInfoOS, value); }
        public bool IsUseNfc { get => _isUseNfc; set => SetProperty(ref _isUseNfc, value); }
        public bool IsUseAutostartService { get => _isUseAutostartService; set => SetProperty(ref _isUseAutostartService, value); }
        public bool IsUseLanDevices { get => _isUseLanDevices; set => SetProperty(ref _isUseLanDevices, value); }
        /// <summary>
        /// eKasa applies only in Slovakia, so isEkasa and isSK are always equal.
        /// </summary>
        bool isEkasa => CountryCode == CountryCode.Slovakia;
        bool isSK => CountryCode == CountryCode.Slovakia;
        /// <summary>
        /// For a country that is neither Czech nor Slovakia, isCZ, isSK and isEkasa are all false,
        /// so every country-gated flag and switch is off.
        /// </summary>
        bool isCZ => CountryCode == CountryCode.Czech;
        public bool IsSnimacSunmi { get => _isSnimacSunmi; set => SetProperty(ref _isSnimacSunmi, value); }
        public bool IsSnimacFiskalPro { get => _isSnimacFiskalPro; set => SetProperty(ref _isSnimacFiskalPro, value); }

        /// <summary>
        /// Autostart, AlwaysOpenSale and NFC always default to on. The switch then only sets flags
        /// for the detected model. Flags it does not touch keep whatever value they already had.
        /// </summary>
        public void SetDefaultsFromDeviceType()
        {
            // These three are turned on at every arrival, so a choice the user switched off is
            // restored when the wizard is opened again.
            IsUseAutostartService = true;
            AlwaysOpenSale = true;
            IsUseNfc = true;
            switch (DeviceType)
            {
                // An unrecognised model gets only the three common defaults above. Every other
                // flag keeps its current value.
                case DeviceInfoTool.AndroidDevices.None:
                    break;
                case DeviceInfoTool.AndroidDevices.IngenicoUnknow:
                    // Assigning isEkasa also clears the flag outside Slovakia. For example, in CZ
                    // IsEkasaPC3000 becomes false even if it was true before.
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                        break;
                case DeviceInfoTool.AndroidDevices.IngenicoDX8000:
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiUnknow:
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiP2EU:
                    // For example, in CZ this model proposes IsPayTeya plus the Sunmi printer. In
                    // Slovakia it proposes Besteron plus PC3000.
                    IsPayTeya = isCZ;
                    IsPayBesteron = !isCZ;
                    IsEkasaPC3000 = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiP2SMARTPAD:
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                    break;
                // Together with the MIXSTD printer variant in SaveDevicesWizard, this case picks
                // Portos for Slovakia and both the Mposka and printer flags for CZ.
                case DeviceInfoTool.AndroidDevices.SunmiP3MIXSTD:
                    IsPayBesteron = true;
                    IsEkasaPortos = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    IsPayMposka = isCZ;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiP3HD:
                    IsPayBesteron = true;
                    IsEkasaPortos = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiP3:
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiD3:
                    IsPayBesteron = true;
                    IsEkasaPC3000 = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    // This is the only case that explicitly sets the secondary display flag to
                    // false.
                    IsDisplaySwanSecDisplay = false;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiD3MINI:
                    IsPayBesteron = true;
                    IsEkasaPortos = isEkasa;
                    IsPrintSunmiP2 = isCZ;
                    IsSnimacSunmi = true;
                    IsDisplaySwanSecDisplay = true;
                    IsPayMposka = isCZ;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinSwan1:
                    IsDisplaySwanSecDisplay = true;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinSwan2:
                    IsDisplaySwanSecDisplay = true;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinD1:
                    // The matrix display is proposed in every country, the iMin D1 printer only in
                    // CZ and Pegas eKasa only in Slovakia.
                    IsDisplayiMinMatrix = true;
                    IsPrintiMinD1 = isCZ;
                    IsEkasaPegas = isSK;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinFalcon1:
                    IsDisplayiMinMatrix = true;
                    IsPrintiMinFalcon1 = isCZ;
                    IsEkasaPegas = isSK;
                    break;
                case DeviceInfoTool.AndroidDevices.LandiA8:
                    // For example, in Slovakia this gives eKasa and pay, so the FiskalPRO device
                    // runs in CashRegister mode. In a country that is neither CZ nor SK only pay
                    // is set, so it runs in Terminal mode.
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    break;
                case DeviceInfoTool.AndroidDevices.XgdN5:
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    // The cases from XgdN5 through xxxN3 match LandiA8 but also propose the
                    // FiskalPro scanner.
                    IsSnimacFiskalPro = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SprdN86:
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    IsSnimacFiskalPro = true;
                    break;
                case DeviceInfoTool.AndroidDevices.SprdN92:
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    IsSnimacFiskalPro = true;
                    break;
                case DeviceInfoTool.AndroidDevices.EF60:
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    IsSnimacFiskalPro = true;
                    break;
                case DeviceInfoTool.AndroidDevices.xxxN3:
                    IsEkasaFiskalPro = isEkasa;
                    IsPayFiskalPro = true;
                    IsPrintFiskalPro = isCZ;
                    IsSnimacFiskalPro = true;
                    break;
                case DeviceInfoTool.AndroidDevices.FeitianF20:
                    // For example, in Slovakia both Pegas flags are set and the Aegas device gets
                    // mode eKasaAndPayTerminal. Elsewhere only pay is set, which gives
                    // PayTerminal.
                    IsEkasaPegas = isSK;
                    IsPayPegas = true;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinM2Max:
                    IsEkasaPegas = isSK;
                    IsPrintiMinD1 = isCZ;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinD4:
                    IsEkasaPegas = isSK;
                    IsPrintiMinFalcon1 = isCZ;
                    break;
                case DeviceInfoTool.AndroidDevices.PaxA920Pro:
                    // A PaxA920Pro is checked further. Pax firmware defaults to GP payment, with
                    // PC3000 in Slovakia, and any other firmware defaults to Teya.
                    if(DeviceInfoTool.IsPax())
                    {
                        // On Pax firmware GP payment is proposed in every country, and PC3000 only
                        // in Slovakia.
                        IsPayGP = true;
                        IsEkasaPC3000 = isEkasa;
                    }
                    else
                    {
                        IsPayTeya = true;
                    }
                    break;
                // A PaxA80 proposes both Teya and GP, and the user keeps whichever applies.
                case DeviceInfoTool.AndroidDevices.PaxA80:
                     IsPayTeya = true;
                     IsPayGP = true;
                     break;
                // Models with no case of their own, such as SunmiP3HD, keep only the three common
                // defaults.
                default: break;
            }
        }

        /// <summary>
        /// Builds every possible switch first, then adds only the subset that suits DeviceType and
        /// country. Switches that are not added are discarded. Each switch copies its flag's value
        /// at build time and writes back through its callback.
        /// </summary>
        private void FillPropList()
        {
            // This suppresses RefreshTable while the switches are built and bound to the current
            // flag values.
            fillProps = true;
            // Each switch writes straight back to its flag. ToBool(false) turns an unparsable
            // value into off.
            PropSetup propSetupAutostartService = new PropSetup() { Name = AppResources.AutostartService, Description = AppResources.AutostartService, ValueSwitch = IsUseAutostartService, IsSwitch = true, ValueChanged = (v) => { IsUseAutostartService = v.ToBool(false); } };
            // The NFC switch is built here but added only at the end, depending on the model case.
            PropSetup propSetupUseNfc = new PropSetup() { Name = AppResources.NFCReader, Description = AppResources.NFCReader, ValueSwitch = IsUseNfc, IsSwitch = true, ValueChanged = (v) => { IsUseNfc = v.ToBool(false); } };

            // The payment switches are offered per model below. Their flags are then consumed by
            // the matching blocks in SaveDevicesWizard.
            PropSetup propSetupPayBesteron = new PropSetup() { Name = AppResources.DeviceWizPayBesteron, Description = AppResources.DeviceWizPayBesteron, ValueSwitch = IsPayBesteron, IsSwitch = true, ValueChanged = (v) => { IsPayBesteron = v.ToBool(false); } };
            PropSetup propSetupPayTeya = new PropSetup() { Name = AppResources.DeviceWizPayTeya, Description = AppResources.DeviceWizPayTeya, ValueSwitch = IsPayTeya, IsSwitch = true, ValueChanged = (v) => { IsPayTeya = v.ToBool(false); } };
            PropSetup propSetupPayGP = new PropSetup() { Name = AppResources.DeviceWizPayGP, Description = AppResources.DeviceWizPayGPDesc, ValueSwitch = IsPayGP, IsSwitch = true, ValueChanged = (v) => { IsPayGP = v.ToBool(false); } };
            PropSetup propSetupPayOnepos = new PropSetup() { Name = AppResources.DeviceWizPayOnepos, Description = AppResources.DeviceWizPayOneposDesc, ValueSwitch = IsPayOnepos, IsSwitch = true, ValueChanged = (v) => { IsPayOnepos = v.ToBool(false); } };
            // The TID text is shared by every payment config that has a TerminalID, not only
            // Besteron.
            PropSetup propSetupPayBesteronTID = new PropSetup() { Name = AppResources.DeviceWizPayBesteronTID, Description = AppResources.DeviceWizPayBesteronTID, Value = TerminalTID, IsString = true, ValueChanged = (v) => { TerminalTID = v; } };

            // The eKasa PC3000 switch is offered only when isEkasa is true, and on Pax models only
            // with Pax firmware.
            PropSetup propSetupEkasaPC3000 = new PropSetup() { Name = AppResources.DeviceWizEkasaPC3000, Description = AppResources.DeviceWizEkasaPC3000, ValueSwitch = IsEkasaPC3000, IsSwitch = true, ValueChanged = (v) => { IsEkasaPC3000 = v.ToBool(false); } };

            PropSetup propSetupPrintSunmiP2 = new PropSetup() { Name = AppResources.DeviceWizPrintSunmiP2, Description = AppResources.DeviceWizPrintSunmiP2, ValueSwitch = IsPrintSunmiP2, IsSwitch = true, ValueChanged = (v) => { IsPrintSunmiP2 = v.ToBool(false); } };
            PropSetup propSetupPrintiMinD1 = new PropSetup() { Name = AppResources.DeviceWizPrintiMinD1, Description = AppResources.DeviceWizPrintiMinD1, ValueSwitch = IsPrintiMinD1, IsSwitch = true, ValueChanged = (v) => { IsPrintiMinD1 = v.ToBool(false); } };
            PropSetup propSetupPrintiMinFalcon1 = new PropSetup() { Name = AppResources.DeviceWizPrintiMinFalcon1, Description = AppResources.DeviceWizPrintiMinFalcon1, ValueSwitch = IsPrintiMinFalcon1, IsSwitch = true, ValueChanged = (v) => { IsPrintiMinFalcon1 = v.ToBool(false); } };
            PropSetup propSetupDispiMinD1 = new PropSetup() { Name = AppResources.DeviceWizDispiMinD1, Description = AppResources.DeviceWizDispiMinD1, ValueSwitch = IsDisplayiMinMatrix, IsSwitch = true, ValueChanged = (v) => { IsDisplayiMinMatrix = v.ToBool(false); } };
            // The OKP field is offered together with the Portos switch, because its text is used
            // only in the Portos config.
            PropSetup propSetupEKasaOKP = new PropSetup() { Name = AppResources.DeviceWizEKasaOKP, Description = AppResources.DeviceWizEKasaOKPDesc, Value = EKasaOKP, IsString = true, ValueChanged = (v) => { EKasaOKP = v; } };
            PropSetup propSetupEkasaPortos = new PropSetup() { Name = AppResources.DeviceWizEkasaPortos, Description = AppResources.DeviceWizEkasaPortos, ValueSwitch = IsEkasaPortos, IsSwitch = true, ValueChanged = (v) => { IsEkasaPortos = v.ToBool(false); } };
            PropSetup propSetupEkasaFiskalPro = new PropSetup() { Name = AppResources.DeviceWizEkasaFiskalPro, Description = AppResources.DeviceWizEkasaFiskalPro, ValueSwitch = IsEkasaFiskalPro, IsSwitch = true, ValueChanged = (v) => { IsEkasaFiskalPro = v.ToBool(false); } };
            PropSetup propSetupPayFiskalPro = new PropSetup() { Name = AppResources.DeviceWizPayFiskalPro, Description = AppResources.DeviceWizPayFiskalPro, ValueSwitch = IsPayFiskalPro, IsSwitch = true, ValueChanged = (v) => { IsPayFiskalPro = v.ToBool(false); } };
            PropSetup propSetupPrintFiskalPro = new PropSetup() { Name = AppResources.DeviceWizPrintFiskalPro, Description = AppResources.DeviceWizPrintFiskalPro, ValueSwitch = IsPrintFiskalPro, IsSwitch = true, ValueChanged = (v) => { IsPrintFiskalPro = v.ToBool(false); } };

            // The ESC/POS LAN printer switch is added only in the unrecognised-model case for CZ.
            PropSetup propSetupPrintEscLAN = new PropSetup() { Name = AppResources.DeviceWizPrintEscLan, Description = AppResources.DeviceWizPrintEscLan, ValueSwitch = IsPrintEscLAN, IsSwitch = true, ValueChanged = (v) => { IsPrintEscLAN = v.ToBool(false); } };
            PropSetup propSetupEKasaEFo = new PropSetup() { Name = AppResources.DeviceWizEKasaEFox, Description = AppResources.DeviceWizEKasaEFox, ValueSwitch = IsEkasaEFox, IsSwitch = true, ValueChanged = (v) => { IsEkasaEFox = v.ToBool(false); } };
            PropSetup propSetupEKasaPegas = new PropSetup() { Name = AppResources.DeviceWizEKasaPegas, Description = AppResources.DeviceWizEKasaPegas, ValueSwitch = IsEkasaPegas, IsSwitch = true, ValueChanged = (v) => { IsEkasaPegas = v.ToBool(false); } };
            PropSetup propSetupPayPegas = new PropSetup() { Name = AppResources.DeviceWizPayPegas, Description = AppResources.DeviceWizPayPegas, ValueSwitch = IsPayPegas, IsSwitch = true, ValueChanged = (v) => { IsPayPegas = v.ToBool(false); } };
            // Both Mpos switches are offered together on the Sunmi group, but either one produces
            // the same single MPosPay device.
            PropSetup propSetupPayMpos = new PropSetup() { Name = AppResources.DeviceWizPayMpos, Description = AppResources.DeviceWizPayMpos, ValueSwitch = IsPayMpos, IsSwitch = true, ValueChanged = (v) => { IsPayMpos = v.ToBool(false); } };
            PropSetup propSetupPayMposka = new PropSetup() { Name = AppResources.DeviceWizPayMposka, Description = AppResources.DeviceWizPayMposka, ValueSwitch = IsPayMposka, IsSwitch = true, ValueChanged = (v) => { IsPayMposka = v.ToBool(false); } };
            PropSetup propSetupDispSDisplay = new PropSetup() { Name = AppResources.DeviceWizSecDisplay, Description = AppResources.DeviceWizSecDisplay, ValueSwitch = IsDisplaySwanSecDisplay, IsSwitch = true, ValueChanged = (v) => { IsDisplaySwanSecDisplay = v.ToBool(false); } };
            PropSetup propSetupSnimacSunmi = new PropSetup() { Name = AppResources.DeviceWizSnimacSunmi, Description = AppResources.DeviceWizSnimacSunmi, ValueSwitch = IsSnimacSunmi, IsSwitch = true, ValueChanged = (v) => { IsSnimacSunmi = v.ToBool(false); } };
            PropSetup propSetupSnimacFiskalPro = new PropSetup() { Name = AppResources.DeviceWizSnimacFiskalPro, Description = AppResources.DeviceWizSnimacFiskalPro, ValueSwitch = IsSnimacFiskalPro, IsSwitch = true, ValueChanged = (v) => { IsSnimacFiskalPro = v.ToBool(false); } };

            // The NFC switch is shown only when this flag is set.
            bool addPropSetupUseLanSarah = true;
            // The list order follows the order of the Add calls in each case, and the NFC switch
            // is always placed last.
            switch (DeviceType)
            {

                // With no recognised device, CZ offers a LAN ESC/POS printer and other countries
                // offer eKasa choices. Payment options are always listed.
                case DeviceInfoTool.AndroidDevices.None:
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintEscLAN);
                    }
                    else
                    {
                        // For example, in Slovakia with an unrecognised model the list is Portos,
                        // OKP, eFox, FiskalPro eKasa, Besteron, TID, FiskalPro pay, then NFC. For
                        // a country that is neither CZ nor SK, only Besteron, TID, FiskalPro pay
                        // and NFC appear.
                        if (isEkasa)
                        {
                            PropList.Add(propSetupEkasaPortos);
                            PropList.Add(propSetupEKasaOKP);
                        }
                        if (isEkasa)
                        {
                            PropList.Add(propSetupEKasaEFo);
                        }
                        if (isEkasa)
                        {
                            PropList.Add(propSetupEkasaFiskalPro);
                        }
                    }
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    PropList.Add(propSetupPayFiskalPro);
                    break;
                // The two Ingenico cases list the same switches and hide the NFC switch.
                case DeviceInfoTool.AndroidDevices.IngenicoUnknow:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPortos);
                        PropList.Add(propSetupEKasaOKP);
                    }
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.IngenicoDX8000:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPortos);
                        PropList.Add(propSetupEKasaOKP);
                    }
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    addPropSetupUseLanSarah = false;
                    break;
                // For example, in CZ this lists the Sunmi printer, Teya, Besteron, TID and the
                // scanner, with no NFC switch.
                case DeviceInfoTool.AndroidDevices.SunmiP2EU:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintSunmiP2);
                    }
                    PropList.Add(propSetupPayTeya);
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    PropList.Add(propSetupSnimacSunmi);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.SunmiP2SMARTPAD:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    addPropSetupUseLanSarah = false;
                    break;
                // These four models share one list. In CZ it is the Sunmi printer, Mpos, Mposka,
                // Besteron, TID, scanner and NFC. SunmiP3HD is not part of this group.
                case DeviceInfoTool.AndroidDevices.SunmiP3MIXSTD:
                case DeviceInfoTool.AndroidDevices.SunmiP3:
                case DeviceInfoTool.AndroidDevices.SunmiD3:
                case DeviceInfoTool.AndroidDevices.SunmiD3MINI:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPortos);
                        PropList.Add(propSetupEKasaOKP);
                    }
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintSunmiP2);
                    }
                    PropList.Add(propSetupPayMpos);
                    PropList.Add(propSetupPayMposka);
                    PropList.Add(propSetupPayBesteron);
                    PropList.Add(propSetupPayBesteronTID);
                    PropList.Add(propSetupSnimacSunmi);
                    break;
                // The two Swan models offer only the secondary display switch, followed by NFC.
                case DeviceInfoTool.AndroidDevices.iMinSwan1:
                    PropList.Add(propSetupDispSDisplay);
                    break;
                case DeviceInfoTool.AndroidDevices.iMinSwan2:
                    PropList.Add(propSetupDispSDisplay);
                    break;
                case DeviceInfoTool.AndroidDevices.iMinD1:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEKasaPegas);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintiMinD1);
                    }
                    PropList.Add(propSetupDispiMinD1);
                    break;
                case DeviceInfoTool.AndroidDevices.iMinFalcon1:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEKasaPegas);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintiMinFalcon1);
                    }
                    PropList.Add(propSetupDispiMinD1);
                    break;
                // In CZ, SetDefaultsFromDeviceType turns on IsPrintFiskalPro for this model, but
                // no print switch is listed here, so that flag is saved as defaulted.
                case DeviceInfoTool.AndroidDevices.LandiA8:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    break;
                case DeviceInfoTool.AndroidDevices.XgdN5:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    PropList.Add(propSetupSnimacFiskalPro);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.SprdN86:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    PropList.Add(propSetupSnimacFiskalPro);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.SprdN92:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    PropList.Add(propSetupSnimacFiskalPro);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.EF60:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    PropList.Add(propSetupSnimacFiskalPro);
                    addPropSetupUseLanSarah = false;
                    break;
                // Unlike the other FiskalPro models, this case keeps the NFC switch.
                case DeviceInfoTool.AndroidDevices.xxxN3:
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEkasaFiskalPro);
                    }
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintFiskalPro);
                    }
                    PropList.Add(propSetupPayFiskalPro);
                    PropList.Add(propSetupSnimacFiskalPro);
                    break;
                // No switches are listed for this model, so its Pegas flags are saved exactly as
                // defaulted.
                case DeviceInfoTool.AndroidDevices.FeitianF20:
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.iMinM2Max:
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintiMinD1);
                    }
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEKasaPegas);
                    }
                    break;
                case DeviceInfoTool.AndroidDevices.iMinD4:
                    if (isCZ)
                    {
                        PropList.Add(propSetupPrintiMinFalcon1);
                    }
                    if (isEkasa)
                    {
                        PropList.Add(propSetupEKasaPegas);
                    }
                    break;
                // Which switches appear depends on the firmware checks and on licences, so two
                // units of the same model can show different lists.
                case DeviceInfoTool.AndroidDevices.PaxA920Pro:
                    // The eKasa PC3000 option is offered here only in Slovakia and only on Pax
                    // firmware.
                    if(isEkasa && DeviceInfoTool.IsPax())
                    {
                        PropList.Add(propSetupEkasaPC3000);
                    }
                    if (DeviceInfoTool.IsTeya())
                    {
                        PropList.Add(propSetupPayTeya);
                    }
                    // Onepos and GP appear only when a license for that device type exists and the
                    // firmware is Pax.
                    if (CheckLicenseAvailable(Sarah.DeviceType.OneposPay) && DeviceInfoTool.IsPax())
                    {
                        PropList.Add(propSetupPayOnepos);
                    }
                    if (CheckLicenseAvailable(Sarah.DeviceType.EcrECRv2) && DeviceInfoTool.IsPax())
                    {
                        PropList.Add(propSetupPayGP);
                    }
                    // The TID field is always offered on Pax models, even when none of the payment
                    // switches above was added.
                    PropList.Add(propSetupPayBesteronTID);
                    addPropSetupUseLanSarah = false;
                    break;
                case DeviceInfoTool.AndroidDevices.PaxA80:
                    if (DeviceInfoTool.IsTeya())
                    {
                        PropList.Add(propSetupPayTeya);
                    }
                    if (CheckLicenseAvailable(Sarah.DeviceType.EcrECRv2) && DeviceInfoTool.IsPax())
                    {
                        PropList.Add(propSetupPayGP);
                    }
                    PropList.Add(propSetupPayBesteronTID);
                    addPropSetupUseLanSarah = false;
                    break;
                // Unlisted models, such as SunmiUnknow and SunmiP3HD, get no device switches, but
                // their defaulted flags are still saved and the NFC switch is still shown.
                default: break;
            }
            if (addPropSetupUseLanSarah)
            {
                // NFC comes last, after the device switches of every case that keeps it.
                PropList.Add(propSetupUseNfc);
            }
            // The flag is cleared only after all switches exist, so refreshes triggered during
            // building are ignored.
            fillProps = false;
        }
    }
}
