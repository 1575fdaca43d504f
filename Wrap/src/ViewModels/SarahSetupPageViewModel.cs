/*
 * A settings page view model that loads the saved Sarah settings, the device list and the licence
 * count when it is constructed, and writes them back in Save. Device entries are created in
 * AddDevice or picked from the list, then edited on SarahSetupDevicePage. When that page navigates
 * back, OnNavigatedTo applies the returned command to DeviceList. RequestFregyChannel opens a
 * temporary MessagingServerHub connection to obtain a destination group. The licence count is
 * refreshed through a WeakReferenceMessenger registration. OnNavigatedFrom removes that
 * registration and OnNavigatedTo restores it, so the two calls must stay paired.
 */
using System.Collections.ObjectModel;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Sarah;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Services;

namespace Wrap.ViewModels
{
    public partial class SarahSetupPageViewModel : BaseViewModel
    {
        /// <summary>
        /// The base class reads this to find the help entry for the "sarah-setup" slug.
        /// </summary>
        public override string? HelpKeyRef => Wrap.Helpers.HelpKeys.ForSlug("sarah-setup");

        /// <summary>
        /// Holds the client key in unescaped form; it is unescaped when loaded in the constructor
        /// and escaped again in Save.
        /// </summary>
        private string clientKey;
        public string ClientKey
        {
            get => clientKey;
            set
            {
                // SetProperty returns true only when the value actually changed, so the dependent
                // IsClientKeyVisible notification is raised only on a real change.
                if (SetProperty(ref clientKey, value))
                    OnPropertyChanged(nameof(IsClientKeyVisible));
            }
        }

        /// <summary>
        /// The key field is shown when debug mode has been unlocked, or when a non-blank key
        /// already exists, so a configured key never disappears from view.
        /// </summary>
        public bool IsClientKeyVisible => IsDebugMode || !string.IsNullOrWhiteSpace(ClientKey);

        private bool autoStart;
        public bool AutoStart
        {
            get => autoStart;
            set => SetProperty(ref autoStart, value);
        }

        private string serviceURL;
        public string ServiceURL
        {
            get => serviceURL;
            set => SetProperty(ref serviceURL, value);
        }

        /// <summary>
        /// Holds the numeric country code; CountryCodeStr is derived from it only once, in the
        /// constructor, so later changes here do not update the text.
        /// </summary>
        private int countryCode;
        public int CountryCode
        {
            get => countryCode;
            set => SetProperty(ref countryCode, value);
        }

        /// <summary>
        /// Display text of CountryCode taken from the Sarah.Core.CountryCode enum name; an
        /// undefined number gives just its digits, following normal enum ToString behaviour.
        /// </summary>
        private string countryCodeStr;
        public string CountryCodeStr
        {
            get => countryCodeStr;
            set => SetProperty(ref countryCodeStr, value);
        }

        /// <summary>
        /// DebugMode is the value written back to Settings.Sarah.DebugMode in Save, while
        /// IsDebugMode only drives what the page shows. DebugModeClick can switch IsDebugMode on
        /// without changing DebugMode.
        /// </summary>
        private bool debugMode;
        public bool DebugMode
        {
            get => debugMode;
            set => SetProperty(ref debugMode, value);
        }

        private bool isDebugMode;
        public bool IsDebugMode
        {
            get => isDebugMode;
            set
            {
                // Like ClientKey, a change here re-evaluates IsClientKeyVisible, since that
                // property reads both values.
                if (SetProperty(ref isDebugMode, value))
                    OnPropertyChanged(nameof(IsClientKeyVisible));
            }
        }

        private bool localDevices;
        public bool LocalDevices
        {
            get => localDevices;
            set => SetProperty(ref localDevices, value);
        }

        private bool isScannerReadData;
        public bool IsScannerReadData
        {
            get => isScannerReadData;
            set => SetProperty(ref isScannerReadData, value);
        }

        private bool isDiscoveryServer;
        public bool IsDiscoveryServer
        {
            get => isDiscoveryServer;
            set
            {
                // Unlike the other setters, IsLanProxyMode is notified even when SetProperty
                // reports no change, so it is recomputed on every assignment.
                SetProperty(ref isDiscoveryServer, value);
                OnPropertyChanged(nameof(IsLanProxyMode));
            }
        }

        /// <summary>
        /// True when the discovery server is on and the list holds no configured entries, meaning
        /// only null or Dynamic devices are present. For example, with discovery on and one Dynamic
        /// output device, the result is true; adding one non-Dynamic printer makes it false.
        /// </summary>
        public bool IsLanProxyMode => IsDiscoveryServer
            && (DeviceList == null || !DeviceList.Any(d => d != null && !d.Dynamic));

        private bool isConnectToServer;
        public bool IsConnectToServer
        {
            get => isConnectToServer;
            set => SetProperty(ref isConnectToServer, value);
        }

        /// <summary>
        /// Set from the active tenant in the constructor; when true, the constructor and Save both
        /// force the server flags to a fixed local combination.
        /// </summary>
        private bool isLocalDb;
        public bool IsLocalDb
        {
            get => isLocalDb;
            set
            {
                SetProperty(ref isLocalDb, value);
                // IsCloudDb is the inverse of IsLocalDb and has no field of its own, so it must be
                // notified here by hand.
                OnPropertyChanged(nameof(IsCloudDb));
            }
        }

        public bool IsCloudDb => !IsLocalDb;

        private bool isHttpServer;
        public bool IsHttpServer
        {
            get => isHttpServer;
            set => SetProperty(ref isHttpServer, value);
        }

        private bool isPublishHttpServer;
        public bool IsPublishHttpServer
        {
            get => isPublishHttpServer;
            set => SetProperty(ref isPublishHttpServer, value);
        }

        /// <summary>
        /// Normally the number of licences; DoLicensesUpdateCheck(true) sets it to -1 instead of a
        /// count while an update check is triggered.
        /// </summary>
        private int licensesCount;

        public int LicensesCount
        {
            get => licensesCount;
            set => SetProperty(ref licensesCount, value);
        }

        private bool isFregyServer;
        public bool IsFregyServer
        {
            get => isFregyServer;
            set => SetProperty(ref isFregyServer, value);
        }

        /// <summary>
        /// Starts as an empty string rather than null, so HasFregyChannel and the Trim in Save are
        /// well defined before settings are loaded.
        /// </summary>
        private string fregyDestinationGroup = string.Empty;
        public string FregyDestinationGroup
        {
            get => fregyDestinationGroup;
            set
            {
                if (SetProperty(ref fregyDestinationGroup, value))
                {
                    // Re-evaluates HasFregyChannel, which gates CopyFregyChannel and the warning
                    // in Save.
                    OnPropertyChanged(nameof(HasFregyChannel));
                }
            }
        }

        /// <summary>
        /// Whitespace-only groups count as no channel.
        /// </summary>
        public bool HasFregyChannel => !string.IsNullOrWhiteSpace(FregyDestinationGroup);

        /// <summary>
        /// Always true; the channel is filled by RequestFregyChannel or from settings, not typed
        /// in.
        /// </summary>
        public bool IsFregyChannelReadOnly => true;

        /// <summary>
        /// Blank means RequestFregyChannel falls back to its built-in address; Save stores the
        /// trimmed value.
        /// </summary>
        private string fregyServerUrl = string.Empty;
        public string FregyServerUrl
        {
            get => fregyServerUrl;
            set => SetProperty(ref fregyServerUrl, value);
        }

        /// <summary>
        /// Busy flag for RequestFregyChannel, used both as a re-entry guard and to let the view
        /// reflect the pending request.
        /// </summary>
        private bool isFregyChannelRequesting;
        public bool IsFregyChannelRequesting
        {
            get => isFregyChannelRequesting;
            set => SetProperty(ref isFregyChannelRequesting, value);
        }

        /// <summary>
        /// Home page visibility options. In Save the devices flag is stored as true only when this
        /// status flag is also true.
        /// </summary>
        private bool homePageDisplaySarahStatus;
        public bool HomePageDisplaySarahStatus
        {
            get => homePageDisplaySarahStatus;
            set => SetProperty(ref homePageDisplaySarahStatus, value);
        }

        private bool homePageDisplayDevicesStatus;
        public bool HomePageDisplayDevicesStatus
        {
            get => homePageDisplayDevicesStatus;
            set => SetProperty(ref homePageDisplayDevicesStatus, value);
        }

        /// <summary>
        /// Counts DebugModeClick calls for the page's lifetime; it is never reset.
        /// </summary>
        private int clickCount;

        /// <summary>
        /// The constructor loads everything from GlobalSarah and Settings, then registers for
        /// licence count messages. If no licences are held yet, it starts an update check right
        /// away.
        /// </summary>
        public SarahSetupPageViewModel()
        {
            Title = Wrap.Properties.AppResources.TitleSarahSetup;

            GlobalSarah.ServerManager.LogAction($"Sarah setup open");

            GlobalSarah.ServerManager.LogAction($"Loading devices. Count {GlobalSarah.Config.ConfigDevices.Count}");
            // Copies the configured devices into a new collection, so edits on this page do not
            // reach GlobalSarah.Config until Save rebuilds its list.
            DeviceList = new ObservableCollection<Sarah.ConfigDevice>(GlobalSarah.Config.ConfigDevices);
            // Any add, remove or replace in the list can change whether a configured device
            // exists, so IsLanProxyMode is recomputed on every collection change.
            DeviceList.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(IsLanProxyMode));
            };
            try
            {
                // Dynamic devices are taken from the running output devices and appended after the
                // configured ones. Save later filters them out again with the Dynamic check, so
                // they are shown but not persisted.
                if (GlobalSarah.OutputDevices != null &&
                    GlobalSarah.OutputDevices.Count > 0)
                {
                    foreach (var device in GlobalSarah.OutputDevices)
                    {
                        if (device.ConfigDevice.Dynamic)
                        {
                            DeviceList.Add(device.ConfigDevice);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading output devices is logged and otherwise ignored, so the
                // page still opens with the configured devices.
                GlobalSarah.HandleException(ex, false, $"Loading devices error " + ex.ToString());
            }

            AutoStart = Settings.Sarah.AutoStart;
            // Stored keys are percent-escaped, so "a%20b" loads as "a b"; a null stored key
            // becomes an empty string.
            ClientKey = Uri.UnescapeDataString(Settings.Sarah.ClientKey ?? string.Empty);
            ServiceURL = Settings.Sarah.ServiceURL;
            CountryCode = Settings.Sarah.CountryCode;
            CountryCodeStr = ((Sarah.Core.CountryCode)CountryCode).ToString();
            DebugMode = Settings.Sarah.DebugMode;
            // The debug view starts from the saved flag; five clicks on DebugModeClick can turn it
            // on later.
            IsDebugMode = DebugMode;
            LocalDevices = Settings.Sarah.LocalDevices;
            IsScannerReadData = Settings.Sarah.IsScannerReadData;
            IsFregyServer = Settings.Sarah.FregyServer;
            FregyDestinationGroup = Settings.Sarah.FregyDestinationGroup;
            FregyServerUrl = Settings.Sarah.FregyServerUrl;
            // A null TenantRegistry.Current counts as not local, so the settings branch is used.
            IsLocalDb = TenantRegistry.Current?.IsActiveTenantLocal == true;
            // For a local database the server flags are fixed instead of being read from settings:
            // only the HTTP server stays on. Save applies the same combination again before
            // writing.
            if (IsLocalDb)
            {
                IsConnectToServer = false;
                IsHttpServer = true;
                IsPublishHttpServer = false;
                IsDiscoveryServer = false;
            }
            else
            {
                IsConnectToServer = Settings.Sarah.SignalRServer;
                IsDiscoveryServer = Settings.Sarah.DiscoveryServer;
                IsHttpServer = Settings.Sarah.HttpServer;
                IsPublishHttpServer = Settings.Sarah.PublishHttpInMDns;
            }
            // The initial count is read directly; later updates come through UpdateLicensesNo.
            LicensesCount = GlobalSarah.LicensesManager.GetLicenses().Count;
            HomePageDisplaySarahStatus = Settings.HomePageDisplaySarahStatus;
            HomePageDisplayDevicesStatus = Settings.HomePageDisplayDevicesStatus;

            // Registration with a weak reference, so the messenger does not keep this view model
            // alive. It is removed in OnNavigatedFrom and restored in OnNavigatedTo.
            WeakReferenceMessenger.Default.Register<SarahUpdateLicensesNoMessage>(this, (r, m) =>
            {
                UpdateLicensesNo(m.Value);
            });

            // With zero licences, the count is set to -1 and an update check is triggered
            // immediately instead of waiting for the user.
            if (!GlobalSarah.LicensesManager.GetLicenses().Any())
                DoLicensesUpdateCheck(true);
        }

        /// <summary>
        /// Messages can arrive from any thread, so the update is marshalled to the main thread. The
        /// count is read again from LicensesManager instead of using the message's value.
        /// </summary>
        private void UpdateLicensesNo(int licensesNo)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LicensesCount = GlobalSarah.LicensesManager.GetLicenses().Count;
            });
        }

        /// <summary>
        /// Command entry for the user; it passes false, so the current licence count stays on
        /// screen during the check.
        /// </summary>
        [RelayCommand]
        private void DoLicensesUpdateCheck()
            => DoLicensesUpdateCheck(false);

        /// <summary>
        /// The count update is posted to the main thread and not awaited, so the update check in
        /// CheckUpdateNow starts before that assignment has necessarily run.
        /// </summary>
        private void DoLicensesUpdateCheck(bool notClear = false)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // true writes -1, as the constructor does when there are no licences; false writes
                // the current licence count.
                if (notClear)
                    LicensesCount = -1;
                else
                    LicensesCount = GlobalSarah.LicensesManager.GetLicenses().Count;
            });
            this.CheckUpdateNow();
        }

        /// <summary>
        /// Starts the CheckUpdateJob from the service provider without awaiting it. A fault in the
        /// running task goes to GlobalSarah.HandleException. Exceptions thrown while resolving or
        /// starting the job end in the empty catch, so the caller never sees them.
        /// </summary>
        private void CheckUpdateNow()
        {
            try
            {
                // GetRequiredService throws when the job is not registered, and that exception is
                // caught below.
                var checkUpdateJob = AppServices.ServiceProvider.GetRequiredService<Jobs.CheckUpdateJob>();
                if (checkUpdateJob == null) return;

                // SafeFireAndForget runs the task without awaiting and passes any exception to the
                // callback.
                checkUpdateJob.TriggerCheck().SafeFireAndForget(ex =>
                {
                    GlobalSarah.HandleException(ex);
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Hidden unlock for the debug view: clicks one to four do nothing, and the fifth and every
        /// later click set IsDebugMode.
        /// </summary>
        [RelayCommand]
        private void DebugModeClick()
        {
            clickCount++;
            if (clickCount > 4) IsDebugMode = true;
        }

        /// <summary>
        /// Save runs its checks first, each of which may cancel the save: permissions, then the
        /// failed-load confirmation, then the printer rule. It then writes settings, rebuilds the
        /// persisted device list and stores the server mode. On success it uploads the device list
        /// when the database is not local, and navigates back.
        /// </summary>
        [RelayCommand]
        private async Task Save()
        {
            // The permissions gate gets the two options that need runtime permissions. If the user
            // does not grant them, nothing has been written yet.
            if (!await Wrap.Helpers.PermissionsGate.EnsureGrantedInteractiveAsync(new Wrap.Helpers.PermissionContext
                {
                    SarahAutoStart = AutoStart,
                    DiscoveryServer = IsDiscoveryServer,
                }))
                return;

            // Becomes true only after the user confirms overwriting a configuration that failed to
            // load. It is passed to SetSetting as overrideLoadFailure.
            var discardFailedLoad = false;
            if (Wrap.Helpers.SarahSettingsMethods.IsLoadFailed)
            {
                // Answering No cancels the whole save before any setting is changed.
                if (!await DisplayConfirmSafeAsync(
                        Wrap.Properties.AppResources.SarahConfigLoadFailedTitle,
                        Wrap.Properties.AppResources.SarahConfigLoadFailedConfirm,
                        Wrap.Properties.AppResources.Yes,
                        Wrap.Properties.AppResources.No))
                {
                    return;
                }
                discardFailedLoad = true;
            }

            // The printer rule applies only when an active DisplayPortos device is in the list.
            var pmsDevice = DeviceList?.FirstOrDefault(e =>
                e.DeviceType == Sarah.DeviceType.DisplayPortos && e.Active);
            if (pmsDevice != null)
            {
                // Inactive devices are skipped, so a disallowed printer may stay in the list if it
                // is switched off.
                foreach (var cfg in DeviceList)
                {
                    if (!cfg.Active)
                        continue;
                    // Rejects any active cash printer that uses Service_communication_type with
                    // one of the five listed CommService values. The first such printer stops the
                    // save with a message.
                    if (cfg.ConfigDeviceInternal is Galviren.Devices.Printers.CashPrinterConfig printerCfg &&
                        printerCfg.CommType == Galviren.Devices.Printers.CashPrinterCommType.Service_communication_type)
                    {
                        if (printerCfg.CommService == Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.HW_WiebetechWebCashBoxDriverService ||
                            printerCfg.CommService == Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.HW_EthernetTcpClientService ||
                            printerCfg.CommService == Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.HW_NetumPrinter_v2 ||
                            printerCfg.CommService == Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.P_Portos_Printer ||
                            printerCfg.CommService == Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.HW_WiebetechWebCashBoxNewDriverService)
                        {
                            OnDisplayMessage(string.Empty, Wrap.Properties.AppResources.SarahSetupPortosNoPrinterAllowed);
                            return;
                        }
                    }
                }
            }

            GlobalSarah.ServerManager.LogAction($"Setup saving");
            // The profile is tied to the app identity only for cloud tenants; local tenants keep
            // their existing profile.
            if (!IsLocalDb)
                Settings.Sarah.Profile = Settings.AppIdent;
            Settings.Sarah.AutoStart = AutoStart;
            // Trims the key and percent-escapes it, so " a b " is stored as "a%20b". A blank key
            // is stored as an empty string.
            Settings.Sarah.ClientKey = string.IsNullOrWhiteSpace(ClientKey)
                ? string.Empty
                : Uri.EscapeDataString(ClientKey.Trim());
            Settings.Sarah.CountryCode = CountryCode;
            Settings.Sarah.DebugMode = DebugMode;
            Settings.Sarah.LocalDevices = LocalDevices;
            Settings.Sarah.IsScannerReadData = IsScannerReadData;
            Settings.Sarah.FregyServer = IsFregyServer;
            // Trims both Fregy values; null becomes an empty string.
            Settings.Sarah.FregyDestinationGroup = FregyDestinationGroup?.Trim() ?? string.Empty;
            Settings.Sarah.FregyServerUrl = FregyServerUrl?.Trim() ?? string.Empty;
            // This is only a warning: the save continues even when the Fregy server is enabled
            // without a channel.
            if (IsFregyServer && !HasFregyChannel)
            {
                OnDisplayMessage(string.Empty, Wrap.Properties.AppResources.FregyChannelRequired,
                    System.Diagnostics.TraceEventType.Warning);
            }
            // Rebuilds the shared device list from this page's list. Only non-Dynamic entries are
            // kept, so the output devices added in the constructor are not saved.
            GlobalSarah.Config.ConfigDevices.Clear();
            GlobalSarah.ServerManager.LogAction($"Setup saving devices. Count {DeviceList.Count}");
            foreach (var device in DeviceList)
            {
                if (!device.Dynamic)
                    GlobalSarah.Config.ConfigDevices.Add(device);
            }
            // SetSetting may write an empty device list because of allowEmptyDevices. If it fails,
            // the method returns before the server-mode flags and home page options below are
            // written and before navigating back. Settings already assigned above keep their new
            // values.
            if (!Wrap.Helpers.SarahSettingsMethods.SetSetting(GlobalSarah.Config, allowEmptyDevices: true,
                    overrideLoadFailure: discardFailedLoad))
            {
                OnDisplayMessage(string.Empty, Wrap.Properties.AppResources.SarahConfigLoadFailed,
                    System.Diagnostics.TraceEventType.Error);
                return;
            }
            // The local-database combination is applied again, so settings from an earlier cloud
            // tenant cannot survive for a local one.
            if (IsLocalDb)
            {
                IsConnectToServer = false;
                IsHttpServer = true;
                IsPublishHttpServer = false;
                IsDiscoveryServer = false;
            }
            else if (IsDiscoveryServer && !IsHttpServer)
            {
                // Vysielanie LAN endpointu bez registrovaneho HTTP servera by ukazovalo na
                // nezaregistrovany mount — vysielanie zapne server automaticky.
                IsHttpServer = true;
                OnDisplayMessage(string.Empty,
                    Wrap.Properties.AppResources.SarahDiscoveryRequiresHttpServer,
                    System.Diagnostics.TraceEventType.Warning);
                GlobalSarah.ServerManager.LogAction("Setup: DiscoveryServer bez HttpServer — HttpServer automaticky zapnuty");
            }
            // SignalR is never used for a local database. Otherwise it is on when chosen
            // explicitly, or as a fallback when neither HTTP nor Fregy is enabled. For example,
            // with all three off it is stored as true; with only the HTTP server on it is false.
            Settings.Sarah.SignalRServer = !IsLocalDb && (IsConnectToServer || (!IsHttpServer && !IsFregyServer));
            Settings.Sarah.HttpServer = IsHttpServer;
            Settings.Sarah.UseHttps = true;
            Settings.Sarah.PublishHttpInMDns = IsPublishHttpServer;
            Settings.Sarah.DiscoveryServer = IsDiscoveryServer;
            Settings.HomePageDisplaySarahStatus = HomePageDisplaySarahStatus;
            // The devices status is shown only together with the Sarah status, so true with false
            // is stored as false.
            Settings.HomePageDisplayDevicesStatus = HomePageDisplayDevicesStatus && HomePageDisplaySarahStatus;
            GlobalSarah.ServerManager.LogAction($"Setup saved");

            // The whole list is uploaded, Dynamic entries included, and only for cloud tenants;
            // the call is not awaited.
            if (!IsLocalDb)
                App.ApiService.UploadDevicesConfigs(DeviceList);
            // Tells the previous page that settings changed, through the New command. The
            // navigation task is not awaited.
            NavigationParameters navParams = new NavigationParameters
            {
                { "command", NavigationCommand.New }
            };

            NavigationService.GoBackAsync(navParams);
        }

        /// <summary>
        /// Connects to the Fregy server with a temporary client hub and waits up to 15 seconds for
        /// a connection with server state. It then asks for a free destination group and waits up
        /// to 15 more seconds for the registration result, so the worst case is about 30 seconds.
        /// The group is written to the property and to Settings straight away, without going
        /// through Save.
        /// </summary>
        [RelayCommand]
        private async Task RequestFregyChannel()
        {
            // Ignores further taps while a request is already running.
            if (IsFregyChannelRequesting)
                return;

            IsFregyChannelRequesting = true;
            GlobalSarah.ServerManager.LogAction("Setup: ziadost o pridelenie cloud kanala (lorviTo Predajca)");

            // Declared outside try so the finally block can dispose it, whether the request
            // succeeds, times out or fails.
            Galviren.Devices.ServerService.MessagingServerHub hub = null;
            try
            {
                // A blank FregyServerUrl uses the fixed default address; otherwise the trimmed
                // value is used.
                var url = string.IsNullOrWhiteSpace(FregyServerUrl)
                    ? "https://pos-cloud.example:8080/"
                    : FregyServerUrl.Trim();

                // Creating and initializing the hub runs on a worker thread, which keeps the UI
                // thread free while it connects.
                await Task.Run(() =>
                {
                    hub = new Galviren.Devices.ServerService.MessagingServerHub(
                        Wrap.Helpers.SarahCloudIdentity.InstanceKey + ".reg");
                    hub.Initialize(isServer: false, destinationGroup: null, reconnectIntervalMiliseconds: null, serverUrl: url, config: null);
                });

                // Polls every 150 ms for up to 15 seconds, about 100 checks, and stops early once
                // the hub is connected and has server state data.
                var startTime = DateTime.Now;
                while ((DateTime.Now - startTime).TotalSeconds < 15)
                {
                    if (hub.IsConnected && hub.MMSServerStateData != null)
                        break;
                    await Task.Delay(150);
                }

                // Both conditions are checked again because the loop can also end by running out
                // of time.
                if (hub.IsConnected == false || hub.MMSServerStateData == null)
                    throw new TimeoutException(Wrap.Properties.AppResources.FregyChannelTimeout);

                // The outcome of the event-based reply is bridged into an awaitable task. TrySet
                // calls let the first event decide it and ignore any later ones.
                var registrationTcs = new TaskCompletionSource<string>();
                // Handlers are attached before GetFreeDestinationGroup is called, so a fast reply
                // is not missed.
                hub.ClientRegistrationSucessfullEvent += (s, args) =>
                {
                    registrationTcs.TrySetResult(args.NewDestinationGroup);
                };
                // Any answer event here fails the request, using the exception's message, or "?"
                // when no exception is given.
                hub.ReceiveAnswerEvent += (packet, job, ex) =>
                {
                    registrationTcs.TrySetException(new Exception(ex?.Message ?? "?"));
                };

                // Sends the request; the result arrives only through the events attached above.
                hub.GetFreeDestinationGroup();

                // If the 15-second delay finishes first, a timeout is thrown. A faulted
                // registration task still wins the race and is rethrown by the await below.
                if (await Task.WhenAny(registrationTcs.Task, Task.Delay(TimeSpan.FromSeconds(15))) != registrationTcs.Task)
                    throw new TimeoutException(Wrap.Properties.AppResources.FregyChannelTimeout);

                // Awaiting the finished task either returns the group or rethrows the exception
                // set by ReceiveAnswerEvent.
                var newDestGroup = await registrationTcs.Task;
                // Setting the property refreshes HasFregyChannel. The settings copy makes the
                // channel persist even if the user leaves without saving.
                FregyDestinationGroup = newDestGroup;
                Settings.Sarah.FregyDestinationGroup = newDestGroup;

                OnDisplayMessage(string.Empty,
                    string.Format(Wrap.Properties.AppResources.FregyChannelAssigned, newDestGroup),
                    System.Diagnostics.TraceEventType.Information);
                GlobalSarah.ServerManager.LogAction("Setup: kanal pridelen — " + newDestGroup);
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and failed registrations all end here with the
                // exception message shown to the user.
                OnDisplayMessage(string.Empty,
                    string.Format(Wrap.Properties.AppResources.FregyChannelRequestFailed, ex.Message),
                    System.Diagnostics.TraceEventType.Error);
                GlobalSarah.HandleException(ex);
            }
            finally
            {
                // Always disposes the hub, and the null check covers failures before the hub was
                // created. The busy flag is cleared last so the command can run again.
                hub?.Dispose();
                IsFregyChannelRequesting = false;
            }
        }

        /// <summary>
        /// Copies the assigned channel to the system clipboard and confirms with a message; a blank
        /// channel does nothing.
        /// </summary>
        [RelayCommand]
        private async Task CopyFregyChannel()
        {
            if (!HasFregyChannel)
                return;

            await Clipboard.Default.SetTextAsync(FregyDestinationGroup);
            OnDisplayMessage(string.Empty, Wrap.Properties.AppResources.FregyChannelCopied,
                System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// An explicit device takes priority; otherwise the current list selection is edited. With
        /// neither, nothing happens.
        /// </summary>
        private void ItemDeviceSlectedMethod(Sarah.ConfigDevice? selectedDevice = null)
        {
            if (selectedDevice != null)
            {
                EditDeviceSetup(selectedDevice);
                return;
            }

            if (SelectedConfigDevice == null)
                return;

            EditDeviceSetup(SelectedConfigDevice);
        }

        /// <summary>
        /// Builds a preset ConfigDevice from the numeric template code passed by the view and opens
        /// it in the device editor as New. Nothing is added to DeviceList here; the device is added
        /// only when the editor navigates back with New. An unknown code returns without opening
        /// the editor.
        /// </summary>
        [RelayCommand]
        private void AddDevice(string deviceNo)
        {
            // Convert.ToInt32 turns a null string into 0, which falls through to the default case.
            // Text that is not a number throws.
            var deviceNoInt = Convert.ToInt32(deviceNo);

            // The suffix for the new device codes is the last character of the first list device's
            // first code, but only when that character is a digit. For example "bill2" gives
            // "pay2". "bill12" gives suffix "2". "scanner" keeps the default "1".
            var deviceNoStr = "1";
            if (DeviceList.Count > 0)
            {
                string? code = DeviceList.FirstOrDefault()?.Codes?.FirstOrDefault();
                if (!string.IsNullOrEmpty(code) && char.IsNumber(code[^1]))
                {
                    deviceNoStr = code[^1].ToString();
                }
            }
            // Every template starts active; each case then sets the type, the codes and the
            // internal configuration.
            Sarah.ConfigDevice configDevice = new Sarah.ConfigDevice
            {
                Active = true
            };
            switch (deviceNoInt)
            {
                case 10: // Epson TM-B30
                    configDevice.DeviceType = Sarah.DeviceType.EcrDevice;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Efox.ConfigFPElcom
                    {
                        CommType = Galviren.Devices.Efox.ElfpConnType.LAN,
                        IpAddress = "192.168.0.10",
                        TcpPort = 49999,
                        SaleMode = Sarah.SaleMode.Display_RecName_Price,
                        DrawerNo = 0
                    };
                    break;
                case 11: // Datecs FPP21-WNUK
                    configDevice.DeviceType = Sarah.DeviceType.FiskalPRO;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.FiskalPRO.ConfigFiskalPRO
                    {
                        CommunicationType = Galviren.Devices.FiskalPRO.CommunicationType.TCP_Connection,
                        IpAddress = "127.0.0.1",
                        AppMode = Galviren.Devices.FiskalPRO.FiskalPROMode.Suspend,
                        UsePayTerminal = false,
                        OpenDrawerAfterPrint = false,
                        DrawerConnectionType = Galviren.Devices.FiskalPRO.ConfigFiskalPRO.FiskalPRODrawerConnectionType.NotConnected
                    };
                    break;
                case 14: // Portos
                    configDevice.DeviceType = Sarah.DeviceType.DisplayPortos;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Wrap.Devices.Portos.ConfigPortos();
                    break;
                case 15: // Bixolon
                    configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                    // The choice between code spellings depends on the saved
                    // Settings.Sarah.CountryCode, not on the CountryCode shown on this page.
                    if (Settings.Sarah.CountryCode == 0)
                        configDevice.Codes = new List<string> { "kuchyna" + deviceNoStr, "bar" + deviceNoStr, "print" + deviceNoStr };
                    else
                        configDevice.Codes = new List<string> { "kuchyn" + deviceNoStr, "bar" + deviceNoStr, "print" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Printers.CashPrinterConfig
                    {
                        SendDiscountItem = true,
                        PrintItemsHeader = true,
                        CommType = Galviren.Devices.Printers.CashPrinterCommType.Tcp,
                        IpAddress = "192.168.0.15",
                        ControlPrinterState = true,
                        PrinterProtocol = Sarah.PrinterProtocol.ESC_POS,
                        TextConvertType = Sarah.TextConvertType.Windows_CE_852,
                        CashPrinterType = Sarah.CashPrinterType.Bixolon,
                        FontALineLength = 48,
                        FontBLineLength = 64,
                        FooterEnterCount = 6
                    };
                    break;
                case 20: // Komunalna
                    configDevice.DeviceType = Sarah.DeviceType.EcrECRv2;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermEcrv2
                    {
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.Basic_KB,
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.LAN,
                        IpAddress = "192.168.0.20",
                        TcpPort = 53535,
                        ReadCustomerText = false
                    };
                    break;
                case 21: // Powercard
                    configDevice.DeviceType = Sarah.DeviceType.EcrECRclasic;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermEcr
                    {
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.Basic_Powercard,
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.LAN,
                        IpAddress = "192.168.0.21",
                        TcpPort = 53535,
                        ReadCustomerText = false
                    };
                    break;
                case 22: // MiniBanking
                    configDevice.DeviceType = Sarah.DeviceType.EcrTBcloud;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermEcr
                    {
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.Standard,
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.LAN,
                        IpAddress = "192.168.0.22",
                        TcpPort = 53535,
                        ReadCustomerText = false
                    };
                    break;
                case 23: // etBetaKasa
                    configDevice.DeviceType = Sarah.DeviceType.FiskalProPay;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.FiskalPRO.ConfigFiskalPRO
                    {
                        CommunicationType = Galviren.Devices.FiskalPRO.CommunicationType.TCP_Connection,
                        IpAddress = "127.0.0.1",
                        AppProtocol = Galviren.Devices.FiskalPRO.FiskalPROProtocol.ETC100K,
                        AppMode = Galviren.Devices.FiskalPRO.FiskalPROMode.Tcp,
                        UsePayTerminal = false
                    };
                    break;
                case 24: // etBetaKasa
                    configDevice.DeviceType = Sarah.DeviceType.FiskalProPay;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.FiskalPRO.ConfigFiskalPRO
                    {
                        CommunicationType = Galviren.Devices.FiskalPRO.CommunicationType.TCP_Connection,
                        IpAddress = "192.168.0.24",
                        AppProtocol = Galviren.Devices.FiskalPRO.FiskalPROProtocol.ETC100P,
                        AppMode = Galviren.Devices.FiskalPRO.FiskalPROMode.Tcp,
                        UsePayTerminal = false
                    };
                    break;
                case 30: // predajnydisplej
                    configDevice.DeviceType = Sarah.DeviceType.CPayMessages;
                    configDevice.Codes = new List<string> { "displ" + deviceNoStr };
                    var configDisplay = new Galviren.Devices.Display.ConfigDisplay
                    {
                        CommType = Galviren.Devices.Display.DisplayCommType.Disable_communication,
                        DisplayType = Galviren.Devices.Display.DisplayType.Protected,
                        UsbDriverType = Sarah.UsbDriverType.Ch340,
                        UsbVID = 1659,
                        UsbPID = 8963,
                        UsbPort = 0,
                        Port = 1,
                        Speed = 9600,
                        DataBits = 8,
                        StopBits = Galviren.Comm.UsbSerialPort.StopBits.One,
                        Parity = Galviren.Comm.UsbSerialPort.Parity.None,
                        DisplayLanguage = Sarah.Core.Country.IsSK ? "sk" : "cz"
                    };
                    // The display defaults are replaced for two specific Android device models; on
                    // any other device the protected-display defaults stay.
                    if (DeviceInfoTool.IsiMin())
                    {
                        if (DeviceInfoTool.GetDeviceType() == Wrap.Helpers.DeviceInfoTool.AndroidDevices.iMinD1)
                        {
                            configDisplay.DisplayType = Galviren.Devices.Display.DisplayType.Android_OSD;
                            configDisplay.CommType = Galviren.Devices.Display.DisplayCommType.Android_service_communication;
                            configDisplay.CommService = Galviren.Devices.Display.DisplayCommServiceAndroid.D1_VFD;
                        }
                        if (DeviceInfoTool.GetDeviceType() == Wrap.Helpers.DeviceInfoTool.AndroidDevices.iMinFalcon1)
                        {
                            configDisplay.DisplayType = Galviren.Devices.Display.DisplayType.Android_OSD;
                            configDisplay.CommType = Galviren.Devices.Display.DisplayCommType.Android_OSD_communication;
                            configDisplay.CommService = Galviren.Devices.Display.DisplayCommServiceAndroid.D1_VFD;
                        }
                    }
                    configDevice.ConfigDeviceInternal = configDisplay;
                    break;
                case 40: // skener
                    // The communication type is always USB serial; only the Android service choice
                    // depends on the detected device family, and it falls back to NotDefined.
                    var scannerCommType = Galviren.Devices.Scanner.ScannerCommType.USB_serial_port;
                    var scannerCommAndroidService = Galviren.Devices.Scanner.ScannerCommServiceAndroid.ApplicatiSunmi;
                    if (DeviceInfoTool.IsSunmi())
                    {
                        scannerCommAndroidService = Galviren.Devices.Scanner.ScannerCommServiceAndroid.ApplicatiSunmi;
                    }
                    else if (DeviceInfoTool.IsiMin())
                    {
                        scannerCommAndroidService = Galviren.Devices.Scanner.ScannerCommServiceAndroid.ApplicatiIMIN;
                    }
                    else
                    {
                        scannerCommAndroidService = Galviren.Devices.Scanner.ScannerCommServiceAndroid.NotDefined;
                    }
                    configDevice.DeviceType = Sarah.DeviceType.Scanner;
                    configDevice.Codes = new List<string> { "scanner" };
                    // The scanner and drawer templates use fixed codes without the numeric suffix.
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Scanner.ConfigScanner
                    {
                        CommType = scannerCommType,
                        ScannerType = Galviren.Devices.Scanner.ScannerType.Classic,
                        CommService = scannerCommAndroidService,
                        ScannerDataSendType = Galviren.Devices.Scanner.ScannerDataSendType.No_ending_sign,
                        UsbDriverType = Sarah.UsbDriverType.CdcAcm,
                        UsbVID = 3118,
                        UsbPID = 1824,
                        UsbPort = 0,
                        Port = 1,
                        Speed = 9600,
                        DataBits = 8,
                        StopBits = Galviren.Comm.UsbSerialPort.StopBits.One,
                        Parity = Galviren.Comm.UsbSerialPort.Parity.None
                    };
                    break;
                case 41: // zasuvka
                    configDevice.DeviceType = Sarah.DeviceType.CashDrawer;
                    configDevice.Codes = new List<string> { "drawer" };
                    var drawerConfig = new Galviren.Devices.Drawer.ConfigCashDrawer
                    {
                        CommType = Galviren.Devices.Drawer.DrawerCommType.USB_to_COM_port,
                        DrawerType = Galviren.Devices.Drawer.DrawerType.Standard,
                        UsbDriverType = Sarah.UsbDriverType.Ch340,
                        UsbVID = 1659,
                        UsbPID = 8963,
                        UsbPort = 0,
                        Port = 1,
                        Speed = 9600,
                        DataBits = 8,
                        StopBits = Galviren.Comm.UsbSerialPort.StopBits.One,
                        Parity = Galviren.Comm.UsbSerialPort.Parity.None
                    };
                    // Both device checks run in turn, so if both were true the second block's
                    // values would win.
                    if (DeviceInfoTool.IsiMin())
                    {
                        drawerConfig.DrawerType = Galviren.Devices.Drawer.DrawerType.imin_guglielmo_cashdrawer;
                        drawerConfig.CommType = Galviren.Devices.Drawer.DrawerCommType.Android_service_communication;
                        drawerConfig.CommService = Galviren.Devices.Drawer.DrawerCommServiceAndroid.Imin;
                    }
                    if (DeviceInfoTool.IsSunmi())
                    {
                        drawerConfig.DrawerType = Galviren.Devices.Drawer.DrawerType.sunmi_cashdrawer;
                        drawerConfig.CommType = Galviren.Devices.Drawer.DrawerCommType.Android_service_communication;
                        drawerConfig.CommService = Galviren.Devices.Drawer.DrawerCommServiceAndroid.Sunmi;
                    }
                    configDevice.ConfigDeviceInternal = drawerConfig;
                    break;
                case 45: // vaha
                    configDevice.DeviceType = Sarah.DeviceType.ElcomWeightScale;
                    configDevice.Codes = new List<string> { "scale" + deviceNoStr };
                    var scaleConfig = new Galviren.Devices.ScaleWeight.ConfigScaleWeight
                    {
                        CommType = Galviren.Devices.ScaleWeight.ScaleCommType.USB_to_COM_port,
                        ScaleProtocol = Galviren.Devices.ScaleWeight.ScaleCommProtocol.TSC,
                        UsbDriverType = Sarah.UsbDriverType.Cp210x,
                        UsbVID = 1027,
                        UsbPID = 24577,
                        UsbPort = 0,
                        Port = 1,
                        Speed = 9600,
                        DataBits = 8,
                        StopBits = Galviren.Comm.UsbSerialPort.StopBits.One,
                        Parity = Galviren.Comm.UsbSerialPort.Parity.None
                    };
                    configDevice.ConfigDeviceInternal = scaleConfig;
                    break;
                case 50: // nexo terminal spsk
                    configDevice.DeviceType = Sarah.DeviceType.P3Pay;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    // The currency follows Sarah.Core.Country.IsCZ: CZK when it is true, EUR
                    // otherwise.
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermNexo(Sarah.DeviceType.P3Pay)
                    {
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.Ethernet,
                        IpAddress = "127.0.0.1",
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.NexoSk,
                        Protocol = Galviren.Devices.PayTerm.PtcCommProtocol.HTTP,
                        CurrencyCode = Sarah.Core.Country.IsCZ ? "CZK" : "EUR"
                    };
                    break;
                case 51: // onepos terminal
                    configDevice.DeviceType = Sarah.DeviceType.OneposPay;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayOnepos.ConfigPayOnepos
                    {
                        CurrencyCode = Sarah.Core.Country.IsCZ ? "CZK" : "EUR",
                    };
                    break;
                case 53: // UniPos terminal
                    configDevice.DeviceType = Sarah.DeviceType.MPosPay;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermNexo(Sarah.DeviceType.MPosPay)
                    {
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.NetworkTcp,
                        IpAddress = "127.0.0.1",
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.NexoCz,
                        Protocol = Galviren.Devices.PayTerm.PtcCommProtocol.HTTP,
                        CurrencyCode = Sarah.Core.Country.IsCZ ? "CZK" : "EUR"
                    };
                    break;
                case 55: // Tablet V2 Green-Cot terminal
                    configDevice.DeviceType = Sarah.DeviceType.EcrECRv2;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PayTerm.ConfigPayTermEcrv2
                    {
                        BankCommType = Galviren.Devices.PayTerm.PtcBankCommType.Sk_Newland_4G,
                        CommunicationType = Galviren.Devices.PayTerm.PtcCommType.LAN,
                        IpAddress = "127.0.0.1",
                        TcpPort = 20008,
                        DeviceID = "ECR3",
                        AskForTip = true,
                        CheckLine = 0
                    };
                    break;
                case 60: // Prima EKasa
                    configDevice.DeviceType = Sarah.DeviceType.PC3000;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.PC3000.ConfigPC3000EKasa
                    {
                        CommunicationType = Galviren.Devices.PC3000.PtcCommType.TCP,
                        IpAddress = "127.0.0.1",
                        Protocol = Galviren.Devices.PC3000.PtcCommProtocol.Custom
                    };
                    break;
                case 65: // Platba
                    configDevice.DeviceType = Sarah.DeviceType.EKasaCRPOS;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Wrap.Devices.PayKverkom.ConfigPayKverkom
                    {
                        ExternDisplayCodes = "displ" + deviceNoStr,
                        PrintMerchantCodes = "bill" + deviceNoStr,
                        PrintMerchant = true,
                        PrintCustomerCodes = "bill" + deviceNoStr,
                        PrintCustomer = Wrap.Devices.PayKverkom.PtcPrintCustomer.OnlyPayment,
                        UseMQTT = true
                    };
                    break;
                case 70: // Aegas
                    configDevice.DeviceType = Sarah.DeviceType.Aegas;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Aegas.ConfigAegas
                    {
                        DeviceMode = Galviren.Devices.Aegas.PegasDeviceMode.eKasa,
                        ExternalDislay = true,
                        OpenDrawerAfterPrint = false
                    };
                    break;
                case 71: // Aegas 
                    configDevice.DeviceType = Sarah.DeviceType.Aegas;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Aegas.ConfigAegas
                    {
                        DeviceMode = Galviren.Devices.Aegas.PegasDeviceMode.PayTerminal,
                        ExternalDislay = false,
                        OpenDrawerAfterPrint = false
                    };
                    break;
                case 80: // Cash printer
                    configDevice.DeviceType = Sarah.DeviceType.CashPrinter;
                    configDevice.Codes = new List<string> { "bill" + deviceNoStr, "print" + deviceNoStr };
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.Printers.CashPrinterConfig
                    {
                        SendDiscountItem = true,
                        PrintItemsHeader = true,
                        CommType = Galviren.Devices.Printers.CashPrinterCommType.Service_communication_type,
                        CommService = Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.P_Portos_Printer,
                        ControlPrinterState = false,
                        PrinterProtocol = Sarah.PrinterProtocol.ESC_POS,
                        TextConvertType = Sarah.TextConvertType.None,
                        CashPrinterType = Sarah.CashPrinterType.TSP100,
                        FontALineLength = 32,
                        FontBLineLength = 32,
                        FooterEnterCount = 5,
                        SendDeviceInit = false,
                        DisableFormating = false,
                        BarCodePrint = false,
                        CutSequence = "",
                        OpenDrawerAfterPrint = false
                    };
                    break;
                case 81: // Portos payment terminal
                    // This template sets only the type and codes; ConfigDeviceInternal is left as
                    // the default that ConfigDevice provides.
                    configDevice.DeviceType = Sarah.DeviceType.portos_terminal;
                    configDevice.Codes = new List<string> { "pay" + deviceNoStr };
                    break;
                case 99: // WrapServer
                    configDevice.DeviceType = Sarah.DeviceType.POSClient;
                    configDevice.Codes = new List<string> { "srv1" + deviceNoStr };
                    // Each server client template gets a freshly generated GUID as its client key,
                    // so two added entries never share a key.
                    var newKey = Guid.NewGuid().ToString();
                    var serverUrl = "https://192.168.10.10:21209/api/v1";
                    // UseHttp is derived from the URL prefix, so any address starting with "http"
                    // sets it, including https ones.
                    configDevice.ConfigDeviceInternal = new Galviren.Devices.ServerService.POSClientConfig
                    {
                        UseHttps = true,
                        ClientType = Sarah.CommClientType.FullClient,
                        ServerPath = "/api/v1",
                        ServerUrl = new Uri(serverUrl),
                        UseHttp = serverUrl.StartsWith("http"),
                        TryTSClientIP = false,
                        DnsBackup = false,
                        ClientKey = newKey
                    };
                    break;
                // Unlisted codes return here, before EditDeviceSetup, so no editor page opens.
                default:
                    return;
            }

            // Edit current device setup
            EditDeviceSetup(configDevice, NavigationCommand.New);
        }
        /// <summary>
        /// All three compare this page's CountryCode property, not the saved setting.
        /// </summary>
        bool isEkasa => this.CountryCode == (int)Sarah.Core.CountryCode.Slovakia;

        bool isSK => this.CountryCode == (int)Sarah.Core.CountryCode.Slovakia;

        bool isCZ => this.CountryCode == (int)Sarah.Core.CountryCode.Czech;

        /// <summary>
        /// async void, so callers do not wait for navigation and exceptions are not returned to
        /// them. The device object is passed by reference together with its type and the command
        /// that the editor should return with.
        /// </summary>
        private async void EditDeviceSetup(Sarah.ConfigDevice configDevice, NavigationCommand navigationCommand = NavigationCommand.Edit)
        {
            var route = nameof(Views.SarahSetupDevicePage);

            // Navigate to Device selected page
            if (route != null)
            {
                // "device" is read back in OnNavigatedTo, where the command decides whether the
                // device is added, refreshed or removed.
                NavigationParameters navParams = new NavigationParameters
                {
                    { "device", configDevice },
                    { "devicetType", configDevice.DeviceType },
                    { "command", navigationCommand }
                };
                await NavigationService.NavigateToAsync(route, navParams);
            }
        }


        /// <summary>
        /// Each of these list changes raises CollectionChanged, which recomputes IsLanProxyMode.
        /// </summary>
        private void RemoveDevice(Sarah.ConfigDevice configDevice)
        {
            DeviceList.Remove(configDevice);
        }

        private void AddDevice(Sarah.ConfigDevice configDevice)
        {
            DeviceList.Add(configDevice);
        }

        /// <summary>
        /// IndexOf uses the collection's normal equality, so a returned device is matched to its
        /// existing slot. Assigning the slot raises a replace notification so the view redraws the
        /// edited item. A device that is not found is ignored.
        /// </summary>
        private void RefreshDevice(Sarah.ConfigDevice configDevice)
        {
            var i = DeviceList.IndexOf(configDevice);
            if (i >= 0)
                DeviceList[i] = configDevice;
        }

        /// <summary>
        /// Acts as a tap handler, not a stored selection. Setting a device opens the editor and
        /// then clears the value back to null.
        /// </summary>
        private Sarah.ConfigDevice selectedConfigDevice;
        public Sarah.ConfigDevice SelectedConfigDevice
        {
            get => selectedConfigDevice;
            set
            {
                // SetProperty runs first so the view sees the selection before it is cleared.
                SetProperty(ref selectedConfigDevice, value);

                if (selectedConfigDevice == null)
                    return;

                ItemDeviceSlectedMethod(SelectedConfigDevice);
                // The nested set with null returns early after SetProperty, so it does not
                // recurse. Clearing the selection means tapping the same item again raises a new
                // selection.
                SelectedConfigDevice = null;
            }
        }

        /// <summary>
        /// Built in the constructor and then changed only in place, so the CollectionChanged
        /// handler attached there stays on the live list.
        /// </summary>
        private ObservableCollection<Sarah.ConfigDevice> _deviceList;

        public ObservableCollection<Sarah.ConfigDevice> DeviceList
        {
            get {
                return _deviceList;
            }
            set { SetProperty(ref _deviceList, value); }
        }

        /// <summary>
        /// Runs when the page is shown again, including on return from SarahSetupDevicePage. Before
        /// handling the returned device, it restores the licence registration, since the messenger
        /// rejects a second registration for the same recipient.
        /// </summary>
        public override void OnNavigatedTo(Wrap.Services.INavigationParameters parameters)
        {
            // Leaving for a device page drops the licence message registration (OnNavigatedFrom).
            if (!WeakReferenceMessenger.Default.IsRegistered<SarahUpdateLicensesNoMessage>(this))
                WeakReferenceMessenger.Default.Register<SarahUpdateLicensesNoMessage>(this, (r, m) => UpdateLicensesNo(m.Value));
            base.OnNavigatedTo(parameters);

            // The editor reports New, Edit or Delete together with the device it worked on; a
            // missing device is ignored in every case.
            var selectedCommand = parameters.GetNavigationCommand();
            var result = parameters.GetValue<Sarah.ConfigDevice>("device");

            switch (selectedCommand)
            {
                // New adds the returned device, the only way a template from AddDevice enters the
                // list.
                case NavigationCommand.New:
                    if (result != null)
                        this.AddDevice(result);
                    break;
                // Edit replaces the device in its existing slot, through RefreshDevice.
                case NavigationCommand.Edit:
                    if (result != null)
                        this.RefreshDevice(result);
                    break;
                // Delete removes the device from this page's list; the shared configuration
                // changes only on Save.
                case NavigationCommand.Delete:
                    if (result != null)
                        this.RemoveDevice(result);
                    break;
                case NavigationCommand.NoChange:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// UnregisterAll drops every message registration of this recipient, not just the licence
        /// one.
        /// </summary>
        public override void OnNavigatedFrom(Wrap.Services.INavigationParameters parameters)
        {
            // This drops the licence message registration; OnNavigatedTo makes it again.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            base.OnNavigatedFrom(parameters);
        }
    }
}
