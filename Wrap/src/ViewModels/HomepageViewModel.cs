/*
 * Drives the home screen. It shows the app version, store label and signed-in user, and derives
 * which parts of the screen are visible from unattend mode, device type and tenant. Each
 * navigation here refreshes those values. It then either redirects to company setup or starts a
 * background startup chain: a one-time permissions prompt, then either a requested navigation or
 * device and user token refreshes with venue loading. Update messages from the messenger set the
 * update state. The install command then runs either an action-sheet flow or a confirm-and-install
 * flow, and both flows share the _updateDialogOpen guard and the IsUpdateInstalling flag.
 */
using AsyncAwaitBestPractices;
using Callisto.Api.Data.Response;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

using ModelStrings = Wrap.ModelsMessages;

namespace Wrap.ViewModels;

public partial class HomePageViewModel : BaseViewModel
{
    /// <summary>
    /// Starts true, but the constructor and every OnNavigatedTo recompute it; changes made through
    /// IsUserMode also re-announce IsSaleVisible.
    /// </summary>
    private bool _isUserMode = true;
    /// <summary>
    /// Set once the check either finds nothing to prompt or opens the permissions page; an
    /// exception leaves it false, so the check runs again on the next navigation.
    /// </summary>
    private bool _permissionPromptHandled;

    private string _verziaApp;

    private string _StoreName;

    private string _userInfoName;

    private bool _isUpdate;
    private bool _isUnattendMode;
    private string _updateVersion;
    private string _updateDownloadUrl;
    /// <summary>
    /// Set the first time OfferUpdateAsync gets past its guards and never reset, so it blocks only
    /// later automatic offers; the InstallUpdate command still offers with auto false.
    /// </summary>
    private bool _updatePromptShown;
    /// <summary>
    /// Shared by the action-sheet and confirm flows so that a second update dialog does not open
    /// while one is showing; both flows clear it in finally.
    /// </summary>
    private bool _updateDialogOpen;
    private bool _isUpdateInstalling;

    public override string HelpKeyRef => HelpKeys.ForSlug("homepage");

    public HomePageViewModel()
    {
        Title = "Home";

        VerziaApp = string.Format(AppResources.Version + " {0}", AppVersionHelper.FullVersionString);
        StoreName = TenantDisplay.ActiveStoreLabel();
        // string.Format renders a null name as empty text, so a missing PersonService or User
        // leaves nothing after the colon.
        UserInfoName = string.Format(AppResources.UserLogedIn + ": {0}", PersonService?.User?.Name);

        // The weak messenger registration does not keep this view model alive; both handlers only
        // update update-related state.
        WeakReferenceMessenger.Default.Register<ModelStrings.UpdateAvailableMessage>(this, (s, m) =>
        {
            LoadUpdateInfo(m.Value, m.DownloadUrl);
        });

        WeakReferenceMessenger.Default.Register<ModelStrings.UpdateScheduledMessage>(this, (s, m) =>
        {
            ShowScheduledUpdateInfo(m.Value, m.PlannedAt);
        });

        // Ingenico devices always hide user mode whatever the unattend setting is; on other
        // devices user mode is the inverse of unattend mode.
        IsUnattendMode = Settings.UnattendMode;
        if (DeviceInfoTool.IsIngenico())
        {
            IsUserMode = false;
            return;
        }

        IsUserMode = !IsUnattendMode;
    }

    [RelayCommand]
    private async Task CloseApp()
    {
        await AppExitGuard.RequestExitAsync();
    }

    /// <summary>
    /// Computed with no backing field, so it is re-announced explicitly after connectivity changes
    /// and on navigation.
    /// </summary>
    public bool ShowNoInternetWarning => !IsInternet && Settings.Sarah.SignalRServer;

    public override void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        base.Connectivity_ConnectivityChanged(sender, e);
        OnPropertyChanged(nameof(ShowNoInternetWarning));
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        var tenantContext = AppServices.GetService<ITenantContext>();
        // The tenant is remembered only when a person is logged in and the active tenant id is
        // non-empty.
        if (PersonService?.IsPersonLogin == true && !string.IsNullOrEmpty(tenantContext?.ActiveTenantId))
        {
            App.LoggedInTenantId = tenantContext.ActiveTenantId;
        }
        StoreName = TenantDisplay.ActiveStoreLabel();
        UserInfoName = string.Format(AppResources.UserLogedIn + ": {0}", PersonService?.User?.Name);
        AppShell? appShell = Shell.Current as AppShell;
        appShell?.UpdateMenuUI();

        // Repeats the constructor's mode decision so that settings changed on other pages take
        // effect when returning here.
        IsUnattendMode = Settings.UnattendMode;
        if (DeviceInfoTool.IsIngenico())
        {
            IsUserMode = false;
        }
        else
        {
            IsUserMode = !IsUnattendMode;
        }

        // IsSaleVisible also depends on IsCloudTenant, which the IsUserMode setter does not track,
        // so it is raised here unconditionally.
        OnPropertyChanged(nameof(IsSaleVisible));
        OnPropertyChanged(nameof(ShowNoInternetWarning));

        // When license consent is missing, the user is sent to company setup and the whole startup
        // flow is skipped; this navigation is not awaited.
        if (LicenseConsentGuard.IsMissing)
        {
            NavigationService.NavigateToAsync("SetupCompanyPage",
                new NavigationParameters { { "command", NavigationCommand.None } });
            return;
        }

        // Started without awaiting so OnNavigatedTo returns immediately; the returned task is
        // discarded.
        _ = HandleStartupFlowAsync(parameters);
    }

    private async Task HandleStartupFlowAsync(INavigationParameters parameters)
    {
        try
        {
            // When the permissions page was opened, the rest of the flow is skipped for this
            // navigation; a failure is logged and the flow continues as if no prompt was needed.
            if (await PromptPermissionsCheckIfNeededAsync().ConfigureAwait(false))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(HomePageViewModel),
                "Kontrola prav pri starte zlyhala: " + ex, ex);
        }

        // With the Navigate command, a non-empty "navigate" route wins over "navigateMethod", and
        // if neither applies nothing happens; every other command runs AfterTask instead.
        var command = parameters.GetNavigationCommand();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (command == NavigationCommand.Navigate)
            {
                var navigate = parameters.GetValue<string>("navigate");
                if (!string.IsNullOrEmpty(navigate))
                {
                    NavigationService.NavigateToAsync(navigate, null);
                    return;
                }

                if (parameters.GetValue<string>("navigateMethod") == "NavSaleMethod")
                {
                    NavSaleCommand?.Execute(null);
                    return;
                }
            }
            else
            {
                // AfterTask is started but not awaited, so the main-thread call finishes before
                // the API calls complete.
                AfterTask();
            }
        });
    }


    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        base.OnNavigatedFrom(parameters);
    }

    private async Task<bool> PromptPermissionsCheckIfNeededAsync()
    {
        // Returning false after the check has been handled lets callers continue with normal
        // startup.
        if (_permissionPromptHandled)
        {
            return false;
        }

        try
        {
            // ConfigureAwait(false) lets the following steps run off the UI thread, which is why
            // the navigation below is marshalled with MainThread.
            await PermissionsGate.LogStateAsync("start aplikacie").ConfigureAwait(false);

            if (!await PermissionsGate.ShouldPromptAsync().ConfigureAwait(false))
            {
                _permissionPromptHandled = true;
                return false;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
                NavigationService.NavigateToAsync(nameof(Wrap.Views.PermissionsCheckPage),
                    new NavigationParameters { { "command", NavigationCommand.None } }));

            _permissionPromptHandled = true;
            return true;
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(HomePageViewModel),
                "Ponuka kontroly prav zlyhala: " + ex, ex);
            return false;
        }
    }

    private async Task AfterTask()
    {
        // Venue identity and venue information are fetched only after the device token refresh
        // succeeds; AppIdent is written only while it is empty, so an existing value is kept.
        if (App.ApiService.IsActiveDevice)
        {
            var resultRefreshToken = await App.ApiService.RefreshDeviceTokenIfNeedAsync();
            if (resultRefreshToken.IsOk())
            {
                var resultVenueIdent = await App.ApiService.FillVenueIdentAsync();
                if (resultVenueIdent.IsOk() && App.ApiService.VenueInformationIdent != null && string.IsNullOrEmpty(Settings.AppIdent))
                {
                    Settings.AppIdent = App.ApiService.VenueInformationIdent.Ident;
                }

                var resultFillVenueInformation = await App.ApiService.FillVenueInformationAsync();
                if (resultFillVenueInformation.IsOk() && App.ApiService.VenueInformation != null)
                {
                    // A legislative value of "SK" gives country code 0; any other value, null
                    // included, gives 1.
                    Settings.Sarah.CountryCode = App.ApiService.VenueInformation.Legislative == "SK" ? 0 : 1;
                    UpdateUIVenueInformation(App.ApiService.VenueInformation);
                }
            }
        }

        // The user token refresh runs independently of the device branch, and its result is
        // ignored.
        if (App.ApiService.IsActiveUser)
        {
            await App.ApiService.RefreshUserTokenIfNeedAsync();
        }
    }

    private void UpdateUIVenueInformation(ApiGetVenueInformationResponse venueInformation)
    {
        // A null venue or a blank venue name keeps the current store label.
        if (venueInformation == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(venueInformation.VenueName))
        {
            return;
        }

        // The call is not awaited; the label change is marshalled to the main thread because
        // AfterTask may resume off it.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            StoreName = string.Format(AppResources.Store + ": {0}", venueInformation.VenueName);
        });
    }

    public override void Destroy()
    {
        base.Destroy();
    }

    /// <summary>
    /// Does nothing when the current shell is not an AppShell.
    /// </summary>
    private async Task NavigateToMenuItem(string routeRegister)
    {
        if (Shell.Current is AppShell appShell)
        {
            await appShell.NavigateToMenuItemAsync(routeRegister);
        }
    }

    [RelayCommand]
    private async Task NavSale()
    {
        await NavigateToMenuItem("MnuItemSale");
    }

    [RelayCommand]
    private async Task NavSaleOld()
    {
        // In unattend mode the command does nothing.
        if (Settings.UnattendMode)
        {
            return;
        }

        var path = App.ApiService.GetOpenAppUrlPath();

        var url = string.Empty;
        if (Settings.ServiceURL.Contains("app-api."))
        {
            url = Settings.WebCoreProtocol + Settings.Subdomain + "." + Settings.WebCoreDomain + path;
        }
        else
        {
            url = Settings.ServiceURL + path;
        }

        url += WebUrl.GetParams();

        // The URL opens in the in-app WebView page when enabled, and otherwise through
        // WebUrl.OpenURL.
        if (Settings.UseWebView)
        {
            var navigationParameters = new NavigationParameters
            {
                { "command", NavigationCommand.Navigate },
                { "navigateUrl", url },
            };
            await NavigationService.NavigateToAsync("//HomePage/WebViewPage", navigationParameters);
        }
        else
        {
            WebUrl.OpenURL(url);
        }
    }

    [RelayCommand]
    private async Task NavLogsSarah()
    {
        await NavigationService.NavigateToAsync("//HomePage/SarahLogPage",
            new NavigationParameters() { { "command", NavigationCommand.None } });
    }

    [RelayCommand]
    private async Task NavProfile()
    {
    }

    [RelayCommand]
    private async Task NavSetup()
    {
        await NavigationService.NavigateToAsync("//HomePage/SetupHomePage", null);
    }

    [RelayCommand]
    private async Task NavHelp()
    {
        // Help is not offered in unattend mode.
        if (Settings.UnattendMode)
        {
            return;
        }

        await WebUrl.OpenURL(WebUrl.GetURL("pos-mobile.pomoc.android") + WebUrl.GetSupportParams());
    }

    [RelayCommand]
    private async Task Logout()
    {
        // Order of steps: server logout, clear the always-login user so no automatic sign-in
        // follows, clear the local user, then reset to the sign-in route.
        await App.ApiService.LogoutUserAsync();
        Settings.AlwaysLoginUserGuid = string.Empty;
        PersonService.ClearUser();

        var navigationParameters = new NavigationParameters
        {
            { "command", NavigationCommand.Navigate }
        };
        await NavigationService.NavigateToAsync("//SignInPage", navigationParameters);
    }

    public string VerziaApp
    {
        get => _verziaApp;
        set => SetProperty(ref _verziaApp, value);
    }

    public string StoreName
    {
        get => _StoreName;
        set => SetProperty(ref _StoreName, value);
    }

    public string UserInfoName
    {
        get => _userInfoName;
        set => SetProperty(ref _userInfoName, value);
    }

    public bool IsUpdate
    {
        get => _isUpdate;
        set => SetProperty(ref _isUpdate, value);
    }

    public bool IsUnattendMode
    {
        get => _isUnattendMode;
        set => SetProperty(ref _isUnattendMode, value);
    }


    public bool IsUserMode
    {
        get => _isUserMode;
        set
        {
            if (SetProperty(ref _isUserMode, value))
            {
                OnPropertyChanged(nameof(IsSaleVisible));
            }
        }
    }

    /// <summary>
    /// The sale entry needs both user mode and a cloud tenant.
    /// </summary>
    public bool IsSaleVisible => IsUserMode && IsCloudTenant;

    private void LoadUpdateInfo(string versionStr, string downloadUrl)
    {
        LogTools.LogInfo(nameof(HomePageViewModel), "Update available " + versionStr + " " + downloadUrl);

        // Without install support the update is only logged; no state changes and IsUpdate stays
        // as it was.
        if (Services?.IsAppUpdateInstallSupported != true)
        {
            return;
        }

        _updateVersion = versionStr;
        _updateDownloadUrl = downloadUrl;
        IsUpdate = true;

        // With auto-update support no dialog is shown here; the status text shows the stored
        // planned time when ticks are above 0, otherwise the generic update text.
        if (AppAutoUpdateService.IsSupported)
        {
            var plannedAt = Settings.PendingUpdatePlannedAtTicks;
            // Ticks are turned into a DateTime and formatted as "dd.MM. HH:mm"; for example, 5
            // March at 14:07 becomes "05.03. 14:07".
            UpdateStatusText = plannedAt > 0
                ? string.Format(AppResources.UpdateScheduledAt, versionStr,
                    new DateTime(plannedAt).ToString("dd.MM. HH:mm"))
                : AppResources.IsAppUpdateText;
            return;
        }
        UpdateStatusText = AppResources.IsAppUpdateText;
        // Without auto-update the user is prompted automatically, at most once because of
        // _updatePromptShown; failures are only logged.
        OfferUpdateAsync(auto: true).SafeFireAndForget(ex =>
            LogTools.LogError(nameof(HomePageViewModel), $"Ponuka aktualizacie zlyhala. {ex}"));
    }

    /// <summary>
    /// The download URL is left untouched here, so the confirm flow still relies on a URL received
    /// from an earlier available-update message.
    /// </summary>
    private void ShowScheduledUpdateInfo(string versionStr, DateTime plannedAt)
    {
        if (Services?.IsAppUpdateInstallSupported != true)
        {
            return;
        }

        _updateVersion = versionStr;
        IsUpdate = true;
        UpdateStatusText = string.Format(AppResources.UpdateScheduledAt, versionStr,
            plannedAt.ToString("dd.MM. HH:mm"));
    }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        set => SetProperty(ref _updateStatusText, value);
    }

    /// <summary>
    /// Initialized to the generic update text so that the status binding has a value before any
    /// update message arrives.
    /// </summary>
    private string _updateStatusText = AppResources.IsAppUpdateText;

    public bool IsUpdateInstalling
    {
        get => _isUpdateInstalling;
        set => SetProperty(ref _isUpdateInstalling, value);
    }

    [RelayCommand]
    private Task InstallUpdate()
    {
        // Picks the flow: the confirm-and-install dialog when auto-update is unsupported,
        // otherwise the action sheet.
        if (!AppAutoUpdateService.IsSupported)
        {
            return OfferUpdateAsync(auto: false);
        }

        return ShowAutoUpdateActionSheetAsync();
    }

    private async Task ShowAutoUpdateActionSheetAsync()
    {
        if (_updateDialogOpen)
        {
            return;
        }

        _updateDialogOpen = true;
        try
        {
            // The cancel-pending button is offered only in debug mode; null means the sheet shows
            // just two actions.
            var cancelPendingBtn = Settings.DebugMode
                ? AppResources.UpdateCancelPending
                : null;

            var action = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Falls back to the first window's page when there is no shell; with no page,
                // action is null, no branch matches and the finally block clears the guard.
                var page = Shell.Current
                           ?? Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page == null)
                {
                    return null;
                }

                return cancelPendingBtn == null
                    ? await page.DisplayActionSheet(UpdateStatusText, AppResources.UpdateClose, null,
                        AppResources.UpdateInstallNow, AppResources.UpdatePostpone)
                    : await page.DisplayActionSheet(UpdateStatusText, AppResources.UpdateClose, null,
                        AppResources.UpdateInstallNow, AppResources.UpdatePostpone, cancelPendingBtn);
            }).ConfigureAwait(false);

            // Buttons are matched by ordinal text equality, so Close or a dismissal matches
            // nothing and leaves the state unchanged.
            if (string.Equals(action, AppResources.UpdateInstallNow, StringComparison.Ordinal))
            {
                await RunInstallNowAsync();
                return;
            }

            if (string.Equals(action, AppResources.UpdatePostpone, StringComparison.Ordinal))
            {
                // The postponed time returned by PostponeAsync becomes the status text.
                var at = await AppAutoUpdateService.PostponeAsync();
                UpdateStatusText = string.Format(AppResources.UpdateScheduledAt, _updateVersion,
                    at.ToString("dd.MM. HH:mm"));
                return;
            }

            // Cancelling a pending update clears IsUpdate and restores the generic text.
            if (cancelPendingBtn != null && string.Equals(action, cancelPendingBtn, StringComparison.Ordinal))
            {
                await AppAutoUpdateService.CancelPendingAsync();
                IsUpdate = false;
                UpdateStatusText = AppResources.IsAppUpdateText;
            }
        }
        finally
        {
            _updateDialogOpen = false;
        }
    }

    private async Task RunInstallNowAsync()
    {
        // IsUpdateInstalling is raised before the attempt and reset in finally, so it clears even
        // when InstallNowAsync throws.
        IsUpdateInstalling = true;
        UpdateStatusText = AppResources.UpdateInstalling;
        try
        {
            var outcome = await AppAutoUpdateService.InstallNowAsync();
            switch (outcome)
            {
                // QueueBusy shows the time stored in settings as the new schedule and explains
                // that jobs are waiting.
                case AutoUpdateAttemptOutcome.QueueBusy:
                    UpdateStatusText = string.Format(AppResources.UpdateScheduledAt, _updateVersion,
                        new DateTime(Settings.PendingUpdatePlannedAtTicks).ToString("dd.MM. HH:mm"));
                    await DisplayConfirmSafeAsync(AppResources.UpdateAvailableTitle, AppResources.UpdateWaitingJobs, AppResources.DialogOK);
                    break;
                case AutoUpdateAttemptOutcome.AlreadyRunning:
                    await DisplayConfirmSafeAsync(AppResources.UpdateAvailableTitle, AppResources.UpdateInProgress, AppResources.DialogOK);
                    break;
                // After too many attempts the update indicator is hidden and a failure message is
                // shown.
                case AutoUpdateAttemptOutcome.AttemptsExceeded:
                    IsUpdate = false;
                    UpdateStatusText = AppResources.IsAppUpdateText;
                    await DisplayConfirmSafeAsync(AppResources.UpdateAvailableTitle, AppResources.UpdateFailed, AppResources.DialogOK);
                    break;
                // Restarting changes no status and shows no dialog.
                case AutoUpdateAttemptOutcome.Restarting:
                    break;
                // Any other outcome shows the stored schedule, or an empty time when ticks are 0,
                // followed by a failure message.
                default:
                    UpdateStatusText = string.Format(AppResources.UpdateScheduledAt, _updateVersion,
                        Settings.PendingUpdatePlannedAtTicks > 0
                            ? new DateTime(Settings.PendingUpdatePlannedAtTicks).ToString("dd.MM. HH:mm")
                            : string.Empty);
                    await DisplayConfirmSafeAsync(AppResources.UpdateAvailableTitle, AppResources.UpdateFailed, AppResources.DialogOK);
                    break;
            }
        }
        finally
        {
            IsUpdateInstalling = false;
        }
    }

    private async Task OfferUpdateAsync(bool auto)
    {
        // Guards in order: an install in progress or no download URL, no install support, an
        // automatic offer already made, or another dialog open.
        if (IsUpdateInstalling || string.IsNullOrWhiteSpace(_updateDownloadUrl))
        {
            return;
        }

        if (Services?.IsAppUpdateInstallSupported != true)
        {
            return;
        }

        if (auto && _updatePromptShown)
        {
            return;
        }

        if (_updateDialogOpen)
        {
            return;
        }

        // Both flags are set before the dialog, so declining still suppresses later automatic
        // offers.
        _updatePromptShown = true;
        _updateDialogOpen = true;

        var title = AppResources.UpdateAvailableTitle;
        try
        {
            if (!await DisplayConfirmSafeAsync(title, string.Format(AppResources.UpdateAvailableQuestion, _updateVersion),
                    AppResources.UpdateInstall, AppResources.UpdateLater))
            {
                return;
            }

            IsUpdateInstalling = true;
            UpdateStatusText = AppResources.UpdateInstalling;
            // The first attempt runs without graceful shutdown; RestartRequired triggers a second
            // confirmation and a retry with graceful shutdown, and declining restores the generic
            // text.
            var result = await Services!.InstallAppUpdateAsync(_updateDownloadUrl, gracefulShutdown: false);

            if (result == AppUpdateInstallResult.RestartRequired)
            {
                if (!await DisplayConfirmSafeAsync(title, AppResources.UpdateRestartRequiredQuestion,
                        AppResources.UpdateInstall, AppResources.UpdateLater))
                {
                    UpdateStatusText = AppResources.IsAppUpdateText;
                    return;
                }

                result = await Services.InstallAppUpdateAsync(_updateDownloadUrl, gracefulShutdown: true);
            }

            // Only PendingRestart counts as success; every other result, including a second
            // RestartRequired, ends in the failure message.
            if (result == AppUpdateInstallResult.PendingRestart)
            {
                UpdateStatusText = AppResources.UpdateReadyPendingRestart;
                await DisplayConfirmSafeAsync(title, AppResources.UpdateReadyPendingRestart, AppResources.DialogOK);
                return;
            }

            UpdateStatusText = AppResources.IsAppUpdateText;
            await DisplayConfirmSafeAsync(title, AppResources.UpdateFailed, AppResources.DialogOK);
        }
        finally
        {
            IsUpdateInstalling = false;
            _updateDialogOpen = false;
        }
    }
}
