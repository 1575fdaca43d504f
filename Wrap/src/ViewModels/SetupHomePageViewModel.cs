/*
 * Backs the settings home page. The constructor copies persisted Settings values into bindable
 * properties and registers for update notices. Commands either navigate to sub-pages or act
 * directly: deleting the active tenant, registering the device, toggling the background service,
 * and picking and sending logs. Save writes the properties back after a permission check and goes
 * back with a New command. OnNavigatedFrom reacts to a New or Ignore command by starting,
 * restarting or stopping the background service according to the GPS broadcast setting. Visibility
 * flags are derived from debug mode, the local-tenant flag and the platform.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;
using Wrap.Helpers;
using Wrap.Models;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.Services;
using Wrap.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Wrap.ViewModels;

public partial class SetupHomePageViewModel : BaseViewModel
{
    public override string HelpKeyRef => HelpKeys.ForSlug("setup");

    bool autoStart;
    public bool AutoStart
    {
        get => autoStart;
        set => SetProperty(ref autoStart, value);
    }

    bool analyticsMode;
    public bool AnalyticsMode
    {
        get => analyticsMode;
        set => SetProperty(ref analyticsMode, value);
    }

    bool alwaysOpenSale;
    public bool AlwaysOpenSale
    {
        get => alwaysOpenSale;
        set => SetProperty(ref alwaysOpenSale, value);
    }

    bool pinLoginAllow;
    public bool PINLoginAllow
    {
        get => pinLoginAllow;
        set => SetProperty(ref pinLoginAllow, value);
    }

    bool postNotifications;
    public bool PostNotifications
    {
        get => postNotifications;
        set => SetProperty(ref postNotifications, value);
    }

    bool useWebView;
    public bool UseWebView
    {
        get => useWebView;
        set => SetProperty(ref useWebView, value);
    }

    /// <summary>
    /// Every assignment to DeviceName sets this flag, even with an unchanged value, because it is
    /// set after SetProperty without checking its result. The constructor clears it after loading,
    /// so only edits made on the page make Save rename the device on the server.
    /// </summary>
    bool deviceNameChanged = false;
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

    // Nadpis: obsahuje nazov zariadenia aj seriove cislo
    string deviceNameInfo;
    public string DeviceNameInfo
    {
        get => deviceNameInfo;
        set => SetProperty(ref deviceNameInfo, value);
    }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    private bool _isDeviceNotRegistered;
    public bool IsDeviceNotRegistered
    {
        get => _isDeviceNotRegistered;
        set
        {
            // ShowDeviceRegister is computed and has no change notification of its own, so it is
            // raised here; without it the register section would not appear or hide when
            // registration state changes.
            if (SetProperty(ref _isDeviceNotRegistered, value))
            {
                OnPropertyChanged(nameof(ShowDeviceRegister));
            }
        }
    }

    /// <summary>
    /// Sekcia registracie zariadenia sa v lokalnom rezime nezobrazuje.
    /// </summary>
    public bool ShowDeviceRegister => IsDeviceNotRegistered && !IsLocalTenant;

    bool debugMode;
    public bool DebugMode
    {
        get => debugMode;
        set => SetProperty(ref debugMode, value);
    }

    bool unattendMode;
    public bool UnattendMode
    {
        get => unattendMode;
        set => SetProperty(ref unattendMode, value);
    }

    /// <summary>
    /// IsDebugMode only controls which debug rows are visible and is never saved. DebugMode is the
    /// value Save persists. IsDebugMode starts from DebugMode and can also be switched on by
    /// DebugModeClick.
    /// </summary>
    bool isDebugMode;
    public bool IsDebugMode
    {
        get => isDebugMode;
        set
        {
            // Each of these properties depends on IsDebugMode and has no change notification of
            // its own.
            if (SetProperty(ref isDebugMode, value))
            {
                OnPropertyChanged(nameof(ShowOpenDbFolder));
                OnPropertyChanged(nameof(ShowDeleteTenant));
                OnPropertyChanged(nameof(ShowUseWebView));
                OnPropertyChanged(nameof(ShowAutoUpdate));
            }
        }
    }

    // Praca s DB (zmazanie lokalnej DB) len v debug-mode
    public bool ShowDeleteTenant => IsDebugMode;

    /// <summary>
    /// Priecinok s DB je relevantny len na desktope (Windows/WinUI).
    /// </summary>
    public bool ShowOpenDbFolder
    {
        get
        {
            // If reading the platform throws, the row falls back to depending on debug mode alone.
            try { return IsDebugMode && DeviceInfo.Platform == DevicePlatform.WinUI; }
            catch (Exception) { return IsDebugMode; }
        }
    }

    private static bool IsWindowsPlatform
    {
        get
        {
            // A failing platform lookup is treated as not Windows, which hides ShowAutoUpdate and
            // allows ShowDeviceCloudSettings.
            try { return DeviceInfo.Platform == DevicePlatform.WinUI; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Cloud device settings need both a non-local tenant and a non-Windows platform;
    /// ShowUseWebView additionally needs debug mode.
    /// </summary>
    public bool ShowDeviceCloudSettings => !IsLocalTenant && !IsWindowsPlatform;

    public bool ShowUseWebView => IsDebugMode && ShowDeviceCloudSettings;

    public bool ShowAutoUpdate => IsDebugMode && IsWindowsPlatform;

    bool autoUpdateEnabled;
    public bool AutoUpdateEnabled
    {
        get => autoUpdateEnabled;
        set => SetProperty(ref autoUpdateEnabled, value);
    }

    bool isWebBrowserAvailable;
    public bool IsWebBrowserAvailable
    {
        get => isWebBrowserAvailable;
        set => SetProperty(ref isWebBrowserAvailable, value);
    }

    bool sendCrashAutomatic;
    public bool SendCrashAutomatic
    {
        get => sendCrashAutomatic;
        set => SetProperty(ref sendCrashAutomatic, value);
    }

    public List<CultureTool.Language> Languages => CultureTool.Languages;

    CultureTool.Language selectedLanguage;
    public CultureTool.Language SelectedLanguage
    {
        get => selectedLanguage;
        set
        {
            // SetProperty returns false for an equal value, so reselecting the current language
            // does nothing. A null selection is stored but leaves the culture unchanged.
            if (!SetProperty(ref selectedLanguage, value))
            {
                return;
            }

            if (value != null)
            {
                ChangeLanguage(value.Code);
            }
        }
    }

    /// <summary>
    /// Empty codes are ignored. The code is persisted first and then applied. The title, version
    /// text and device label are rebuilt afterwards because they were formatted from AppResources
    /// in the previous language and would not refresh on their own.
    /// </summary>
    private void ChangeLanguage(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        Settings.CultureInfo = code;

        TenantLegislation.PinActive();
        CultureTool.SetCultureInfo(code);

        Title = AppResources.TitleSetupHome;
        VerziaApp = $"{AppResources.Version} {AppVersionHelper.FullVersionString}";
        DeviceNameInfo = BuildDeviceNameInfo();

        (Shell.Current as AppShell)?.UpdateMenuUI();
    }

    static string BuildDeviceNameInfo()
    {
        // Gives "label: name", with ", SN: serial" appended only when a serial number exists; with
        // serial "A1" the result ends in ", SN: A1".
        var ret = $"{AppResources.DeviceRegisterLb}: {DeviceInfoTool.GetDeviceName(false)}";
        if (!string.IsNullOrEmpty(DeviceInfoTool.GetDeviceSerialNo()))
        {
            ret = $"{ret}, SN: {DeviceInfoTool.GetDeviceSerialNo()}";
        }

        return ret;
    }

    [RelayCommand]
    async Task NavLogSarah()
    {
        await NavigationService.NavigateToAsync("SarahLogPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    [RelayCommand]
    async Task NavGPSMonitor()
    {
        await NavigationService.NavigateToAsync("SetupGPSMonitorPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    [RelayCommand]
    async Task NavPhoneMonitor()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    async Task NavNFCReader()
    {
        await NavigationService.NavigateToAsync("SetupNFCReaderPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    [RelayCommand]
    async Task NavBackup()
    {
        await NavigationService.NavigateToAsync("SetupBackupPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    /// <summary>
    /// Riadok systemovych povoleni - zobrazeny len ak ho PermissionsGate podporuje.
    /// </summary>
    public bool ShowPermissionsRow => PermissionsGate.IsSupportedPlatform;

    [RelayCommand]
    async Task NavPermissions()
    {
        await NavigationService.NavigateToAsync(
            "PermissionsCheckPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    [RelayCommand]
    async Task NavCompany()
    {
        await NavigationService.NavigateToAsync("SetupCompanyPage", new NavigationParameters { { "command", NavigationCommand.None } });
    }

    public SetupHomePageViewModel()
    {
        Title = AppResources.TitleSetupHome;
        UnattendMode = Settings.UnattendMode;
        AutoStart = Settings.AutoStart;
        AlwaysOpenSale = Settings.AlwaysOpenSale;
        PINLoginAllow = Settings.AllowPINLogin;
        // The stored value is an integer; any positive number reads as enabled. Save writes back 3
        // or 0, so a stored 1 becomes 3 after saving.
        AnalyticsMode = Settings.AnalyticsMode > 0 ? true : false;
        UseWebView = Settings.UseWebView;
        // On this device type the persisted browser flag is forced to false before it is read, so
        // the checkbox always starts unchecked there.
        if (DeviceInfoTool.GetDeviceType() == DeviceInfoTool.AndroidDevices.FeitianF20)
        {
            Settings.IsWebBrowserAvailable = false;
        }

        IsWebBrowserAvailable = Settings.IsWebBrowserAvailable;
        SendCrashAutomatic = Settings.SendCrashAutomatic;
        DeviceName = Settings.DeviceName;
        // Assigning DeviceName just above set the change flag, so it is cleared here to ignore the
        // initial load.
        deviceNameChanged = false;
        DebugMode = Settings.DebugMode;
        IsDebugMode = DebugMode;
        AutoUpdateEnabled = Settings.AutoUpdateEnabled;

        // A culture such as "sk-SK" is cut to "sk"; shorter values fall back to "en". If neither
        // code is in Languages, the selection stays null. The field is set directly so
        // ChangeLanguage does not run during construction.
        var curLang = Settings.CultureInfo.Length >= 2 ? Settings.CultureInfo.Substring(0, 2) : "en";
        selectedLanguage = Languages.FirstOrDefault(x => x.Code == curLang) ?? Languages.FirstOrDefault(x => x.Code == "en");

        VerziaApp = $"{AppResources.Version} {AppVersionHelper.FullVersionString}";
        StoreName = TenantDisplay.ActiveStoreLabel();
        DeviceNameInfo = BuildDeviceNameInfo();

        // The handler keeps the download URL for DownloadApp. IsUpdate is true only when the
        // message carries a non-empty URL.
        WeakReferenceMessenger.Default.Register<UpdateAvailableMessage>(this, (r, m) =>
        {
            _updateDownloadUrl = m.DownloadUrl;
            VerziaAppUpdate = m.Value;
            IsUpdate = !string.IsNullOrEmpty(m.DownloadUrl);
        });

        // An update check starts at once only when the license manager reports no licenses.
        if (!Sarah.GlobalSarah.LicensesManager.GetLicenses().Any())
        {
            CheckUpdateNow();
        }

        InitAsync();
    }

    public void InitAsync()
    {
        // The permission work is posted to the main thread and not awaited. If the check finds no
        // grant, the user is asked. Any exception is swallowed, leaving PostNotifications at its
        // last assigned value.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                PostNotifications = await IsAllowPostNotificationsPermission();
                if (!PostNotifications)
                {
                    PostNotifications = await AskPermissiondPostNotifications();
                }
            }
            catch (Exception ex)
            {
            }
        });
    }

    string _updateDownloadUrl = null;

    [RelayCommand]
    private void DownloadApp()
    {
        // With no URL stored yet, a tap starts an update check instead of downloading. The user
        // has to tap again once an UpdateAvailableMessage has supplied a URL.
        if (string.IsNullOrEmpty(_updateDownloadUrl))
        {
            ToastMessage.MakeText("Zisťujem dostupnosť aktualizácie...", true);
            // Spustime CheckUpdate hned
            CheckUpdateNow();
            return;
        }
        App.Services.DownloadAppUpdate(_updateDownloadUrl, "lorviTo_update.apk");
    }

    public override void Destroy()
    {
        base.Destroy();
    }

    [RelayCommand]
    private void OpenDbFolder()
    {
        try
        {
            var dbFolder = TenantPaths.GetDbFolder();
            // The folder path is wrapped in quotes so a path with spaces reaches Explorer as one
            // argument. This action is offered only where ShowOpenDbFolder is true.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dbFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogTools.Log.LogError(ex, "OpenDbFolder zlyhalo");
        }
    }

    // Alerty posielame na Main thread cez MainThread.InvokeOnMainThreadAsync.
    static Task ShowAlertAsync(string title, string message, string ok)
    {
        // DeleteTenantDb continues with ConfigureAwait(false), so its later alerts may run off the
        // UI thread; this helper moves them back.
        return MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayAlert(title, message, ok));
    }

    static Task<bool> ConfirmAlertAsync(string title, string message, string accept, string cancel)
        => MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayAlert(title, message, accept, cancel));

    /// <summary>
    /// Zmaze lokalne data aktivnej prevadzky (cez LocalTenantInitializer) a restartuje aplikaciu.
    /// </summary>
    [RelayCommand]
    private async Task DeleteTenantDb()
    {
        // Flow: confirm with the user, clear the session, stop the engine, delete the tenant
        // through LocalTenantInitializer, then restart the app.
        var profile = TenantRegistry.Current?.ActiveTenant;
        if (profile == null)
        {
            OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SetupDeleteTenantNoActive });
            return;
        }

        var tenantId = profile.TenantId;
        // A blank display name falls back to the tenant id in the confirmation text.
        var name = string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.TenantId : profile.DisplayName;
        if (!await ConfirmAlertAsync(AppResources.SetupDeleteTenantTitle,
                string.Format(AppResources.SetupDeleteTenantConfirm, name),
                AppResources.SetupDeleteTenantConfirmBtn, AppResources.Cancel))
        {
            return;
        }

        try
        {
            IsBusy = true;

            // Logout, clearing the user and clearing credentials each have their own empty catch,
            // so one failing step does not stop the deletion.
            try
            {
                await App.ApiService.LogoutUserAsync();
            }
            catch
            {
            }

            try
            {
                PersonService.ClearUser();
            }
            catch
            {
            }

            try
            {
                AuthService?.ConfigDeviceAuth?.ClearCredentials();
            }
            catch
            {
            }

            // The engine is stopped before the tenant deletion runs. From here on, continuations
            // may run on a background thread.
            await SarahShutdownHelper.StopGracefullyAsync().ConfigureAwait(false);

            // The scope is disposed when the method ends. A missing service provider or an
            // unresolved initializer makes ok false, which shows the failure alert just as a
            // failed delete does.
            using var scope = AppServices.ServiceProvider?.CreateScope();
            var initializer = scope?.ServiceProvider.GetService<LocalTenantInitializer>();
            var ok = initializer != null && await initializer.DeleteTenantAsync(tenantId).ConfigureAwait(false);
            if (!ok)
            {
                LogTools.Log.LogError("DeleteTenantDb: zmazanie prevadzky {Tenant} zlyhalo", tenantId);
                await ShowAlertAsync(AppResources.SetupDeleteTenantTitle, AppResources.SetupDeleteTenantFailedMsg, AppResources.DialogOK);
                return;
            }

            await ShowAlertAsync(AppResources.SetupDeleteTenantTitle, AppResources.SetupDeleteTenantDoneCloseMsg, AppResources.DialogOK);
            // The user is told the app will close before the restart is attempted. If RestartAsync
            // returns false, a separate failure message follows.
            if (!await AppRestartHelper.RestartAsync())
            {
                await ShowAlertAsync(AppResources.SetupDeleteTenantTitle, AppResources.TenantSwitchRestartFailedMsg, AppResources.DialogOK);
            }
        }
        catch (Exception ex)
        {
            LogTools.Log.LogError(ex, "DeleteTenantDb zlyhalo");
            OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SetupDeleteTenantFailedMsg });
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void LogsPickLog()
    {
        // Flush logov na disk pred otvorenim zoznamu, aby user videl aktualne logy.
        App.Services.FlushLogs();
        
        // The chooser lists .log and .json files in the log folder. The chosen file comes back as
        // "filePicked" and is handled in OnNavigatedTo, which sends it.
        var parameters = new NavigationParameters
        {
            { "path", App.Services.GetLogDir() },
            { "fileFilter", "*.log;*.json" },
            { "command", NavigationCommand.New }
        };

        // Navigation is started but not awaited.
        NavigationService.NavigateToAsync("BasicChooseFileInDirectoryPage", parameters);
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        // Registration state is read again on every arrival, so a registration done elsewhere
        // hides the register section.
        IsDeviceNotRegistered = !App.ApiService.IsActiveDevice;

        // A "navigate" value forwards straight to the named sub-page. The parameters passed to
        // Execute are not used, because the command methods take no argument.
        if (parameters.GetNavigationCommand() == NavigationCommand.Navigate)
        {
            var path = parameters.GetValue<string>("navigate");
            if (path == "SetupGPSMonitorPage")
            {
                NavGPSMonitorCommand.Execute(new NavigationParameters { { "command", NavigationCommand.None } });
            }

            if (path == "SetupNFCReaderPage")
            {
                NavNFCReaderCommand.Execute(new NavigationParameters { { "command", NavigationCommand.None } });
            }

            if (path == "SetupPhoneMonitorPage")
            {
                NavPhoneMonitorCommand.Execute(new NavigationParameters { { "command", NavigationCommand.None } });
            }

            if (path == "SarahLogPage")
            {
                NavLogSarahCommand.Execute(new NavigationParameters { { "command", NavigationCommand.None } });
            }
        }

        // The file picked in the chooser opened by LogsPickLog is sent as soon as the page is
        // shown again.
        var filePicked = parameters.GetValue<FileListItem>("filePicked");
        if (filePicked != null)
        {
            SendLogs(filePicked);
        }
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        var command = parameters.GetNavigationCommand();

        // Only Ignore or New commands reconcile the service, such as the New parameters built in
        // Save and LogsPickLog. With GPS broadcast on, a running service is restarted and a
        // stopped one is started; with it off, a running service is stopped.
        if (command == NavigationCommand.Ignore || command == NavigationCommand.New)
        {
            if (Settings.UseGPSBroadcast)
            {
                if (App.Services.WrapServiceState() == ServiceStateEnum.Started)
                {
                    App.Services.WrapServiceAction(ServiceAction.Restart);
                }
                else
                {
                    App.Services.WrapServiceAction(ServiceAction.Start);
                }
            }
            else
            {
                if (App.Services.WrapServiceState() == ServiceStateEnum.Started)
                {
                    App.Services.WrapServiceAction(ServiceAction.Stop);
                }
            }
        }

        base.OnNavigatedFrom(parameters);
    }

    private async void SendLogs(FileListItem file = null)
    {
        // A null file does nothing. A false Response shows the failure toast; otherwise the
        // success toast is shown.
        if(file != null)
        {
            var result = await SendLogsTools.SendLogFileToWeb(file);
            if (!result.Response)
            {
                ToastMessage.MakeText("Nepodarilo sa odoslať údaje od služby.", true);
                return;
            }
            else
            {
                ToastMessage.MakeText("Údaje boli úspeše odoslané do služby.");
            }
        }
    }
    
    int clickCount;
    [RelayCommand]
    private void DebugModeClick()
    {
        clickCount++;
        // The fifth tap, when clickCount reaches 5, reveals the debug rows. The counter never
        // resets, so later taps keep them visible. The persisted DebugMode setting is left
        // unchanged.
        if (clickCount > 4)
        {
            IsDebugMode = true;
        }
    }
    
    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // The gate is told whether auto start is wanted. If it returns false, nothing is saved
            // and the page stays open.
            if (!await PermissionsGate.EnsureGrantedInteractiveAsync(
                    new PermissionContext { AppAutoStart = AutoStart }))
            {
                return; // user nepovolil → nastavenia sa neukladaju
            }

            Settings.AllowPINLogin = PINLoginAllow;
            Settings.AlwaysOpenSale = AlwaysOpenSale;
            Settings.AutoStart = AutoStart;
            Settings.AnalyticsMode = AnalyticsMode ? 3 : 0;

            // The logging level changes only when the debug setting actually flips: Debug when
            // enabled, Warning when disabled.
            if (Settings.DebugMode != DebugMode)
            {
                App.Services.SetLoggingMinimumLevel(DebugMode ? LogLevel.Debug : LogLevel.Warning);
                Settings.DebugMode = DebugMode;
            }

            Settings.IsWebBrowserAvailable = IsWebBrowserAvailable;
            Settings.SendCrashAutomatic = SendCrashAutomatic;
            Settings.AutoUpdateEnabled = AutoUpdateEnabled;
            Settings.UseWebView = UseWebView;
            Settings.UnattendMode = UnattendMode;

            // Neobsluzny rezim: zapne automaticke odosielanie crash reportov, ostatne vypne.
            if (UnattendMode)
            {
                Settings.IsWebBrowserAvailable = false;
                Settings.SendCrashAutomatic = true;
                Settings.AutoStart = false;
                Settings.UseWebView = false;
                Settings.AlwaysOpenSale = false;
            }

            Settings.DeviceName = DeviceName;
            // On a rename, the user agent is reset with null and the server update is started
            // without awaiting it, so navigation continues before it finishes.
            if (deviceNameChanged)
            {
                App.ApiService.SetUserAgent(null);
                UpdateDeviceName(Settings.DeviceName);
            }

            // Going back with New makes OnNavigatedFrom reconcile the background service with the
            // saved settings.
            var p = new NavigationParameters { { "command", NavigationCommand.New } };
            await NavigationService.GoBackAsync(p);
        }
        catch (Exception ex)
        {
            // Any failure, including in the permission gate or navigation, is logged and reported;
            // settings written before the failure stay written.
            LogTools.Log.LogError(ex, "Save nastaveni zlyhalo (SetupHomePage)");
            ToastMessage.MakeText("Uloženie nastavení zlyhalo. Detail je v logu.", true);
        }
    }
    
    private async void UpdateDeviceName(string deviceName)
    {
        // Called without awaiting from Save, so an exception thrown here is not caught by Save's
        // handler.
        await App.ApiService.UpdateDeviceNameAsync(deviceName);
    }
   
    [RelayCommand]
    async Task RegisterDevice()
    {
        try
        {
            IsBusy = true;
            // The result message is shown whatever the outcome. Only ErrorNo 0 hides the register
            // section. Exceptions propagate after IsBusy is reset in finally.
            var result = await App.ApiService.RegisterDeviceAsync();
            ToastMessage.MakeText(result.Message, true);
            if (result.ErrorNo == 0)
            {
                IsDeviceNotRegistered = false;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
    
    [RelayCommand]
    async Task WrapServiced()
    {
        // Toggles the service, then reads the state again right away for the toast, so the toast
        // shows whatever state the service reports immediately after the action.
        var status = App.Services.WrapServiceState();
        if (status == ServiceStateEnum.Started)
        {
            App.Services.WrapServiceAction(ServiceAction.Stop);
        }
        else
        {
            App.Services.WrapServiceAction(ServiceAction.Start);
        }

        status = App.Services.WrapServiceState();
        ToastMessage.MakeText($"Service Wrap {status}");
    }

    async Task<bool> AskPermissiondPostNotifications()
    {
        // This prompts the user. On anything but Granted, a toast combines the disabled message
        // and the setup hint.
        var status = await Permissions.RequestAsync<Permissions.PostNotifications>();

        if (status != PermissionStatus.Granted)
        {
            ToastMessage.MakeText(AppResources.PostNotificationsDisableMsg + "\n" + AppResources.PostNotificationsPermissionSetupMsg, true);
        }

        return status == PermissionStatus.Granted;
    }

    public async Task<bool> IsAllowPostNotificationsPermission()
    {
        // Reads the current status without prompting.
        var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
        return status == PermissionStatus.Granted;
    }

    public string VerziaApp
    {
        get => _verziaApp;
        set => SetProperty(ref _verziaApp, value);
    }
    public string VerziaAppUpdate
    {
        get => _verziaAppUpdate;
        set => SetProperty(ref _verziaAppUpdate, value);
    }
    public bool IsUpdate
    {
        get => _isUpdate;
        set => SetProperty(ref _isUpdate, value);
    }
    public string StoreName
    {
        get => _StoreName;
        set => SetProperty(ref _StoreName, value);
    }

    private string _verziaApp;
    private string _verziaAppUpdate;
    private bool _isUpdate;
    private string _StoreName;

    private void CheckUpdateNow()
    {
        try
        {
            // GetRequiredService throws if the job is not registered, and that is swallowed here.
            // The check itself runs fire-and-forget with errors logged. A download URL only
            // reaches the page through the UpdateAvailableMessage handler registered in the
            // constructor.
            var job = AppServices.ServiceProvider.GetRequiredService<Wrap.Jobs.CheckUpdateJob>();
            job?.TriggerCheck().SafeFireAndForget(ex => LogTools.Log.LogError(ex, "Error triggering check update"));
        }
        catch (Exception)
        {
        }
    }
}
