/*
 * Drives the sign-in page by choosing which tenant a login targets, signing users in by login and
 * password or by PIN against a cloud or a local tenant, and trying an automatic sign-in on the
 * first navigation. Visibility flags switch the page between the tenant picker, the add-tenant
 * choice, the email form and the PIN form. They are recomputed from the shared tenant context and
 * the static Settings. Adding or switching a tenant may need an app restart, so the pending intent
 * is written to Settings and resumed after start. Successful logins store credentials, ensure
 * device authorization and navigate to the home page.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Wrap.Services;
using Microsoft.Extensions.Options;
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Maui.Controls;
using System.Net;
using System.Threading;
using static Artemis.Shared.ArtemisHttpClient;
using Wrap.Helpers;
using System.Windows.Input;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using AsyncAwaitBestPractices;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Devices.Sensors;
using Tools;
using Wrap.Models;
using Wrap.Properties;
using Wrap.Views;

namespace Wrap.ViewModels
{
    public partial class SignInPageViewModel : BaseViewModel
    {
        public override string? HelpKeyRef => HelpKeys.ForSlug("signin");

        private string _login;
        private string _password;
        private string _pin;
        private bool _isName;
        /// <summary>
        /// Shared by IsNotSigning and IsBusy: IsBusy is its negation, so setting IsBusy to true
        /// makes IsNotSigning false and the other way round. It starts true, so the page is
        /// interactive before any login begins.
        /// </summary>
        bool _isNotSigning = true;
        /// <summary>
        /// The toolkit generates bindable VerziaApp and StoreName properties from these fields; the
        /// constructor fills the version text and RefreshTenantUiState keeps the store label
        /// current.
        /// </summary>
        [ObservableProperty]
        public string _verziaApp;
        [ObservableProperty]
        public string _storeName;
        private bool _isNameInfo;
        private bool _alwaysLogin;
        private bool _isActiveDevice;
        private bool _allowPINLogin;
        private bool _visiblePINLogin;
        /// <summary>
        /// The email form is the panel on by default; PINShow, ShowTenantPicker and
        /// ShowAddTenantChoice turn it off.
        /// </summary>
        private bool _visibleEmailLogin = true;
        /// <summary>
        /// Failed login attempts in this view model instance. Once it exceeds 4, each further
        /// failure pushes Settings.LockOutExpiration out by twice the count in seconds, and
        /// CanLogin checks this before every attempt.
        /// </summary>
        int badLoginCount;
        private string _name;
        /// <summary>
        /// Executed after panel switches to move focus to an entry; it may be unset, so every call
        /// here goes through the null-conditional operator.
        /// </summary>
        public IRelayCommand FocusCommand { get; set; }
        /// <summary>
        /// Set in the finally block of the first OnNavigatedToCoreAsync run, so token migration and
        /// the auto-login attempt happen once per instance.
        /// </summary>
        bool isInitialized;
        /// <summary>
        /// Records that OnAppearing registered the scanner and NFC handlers, so OnDisappearing
        /// unregisters only in that case.
        /// </summary>
        bool isMessageSubscribe;

        #region Tenant selector (DSK-1036)

        /// <summary>Riadky v tenant selecteri.</summary>
        public ObservableCollection<TenantListItem> Tenants { get; } = new();

        private bool _visibleTenantPicker;
        private bool _visibleAddChoice;

        /// <summary>True, ked bol add-tenant flow po restarte obnoveny.</summary>
        private bool _addTenantResumed;

        public bool VisibleTenantPicker
        {
            get => _visibleTenantPicker;
            set
            {
                // SetProperty returns false when the value is unchanged, so the dependent
                // ShowActiveTenantInfo is re-announced only on a real change.
                if (SetProperty(ref _visibleTenantPicker, value))
                    OnPropertyChanged(nameof(ShowActiveTenantInfo));
            }
        }

        public bool VisibleAddChoice
        {
            get => _visibleAddChoice;
            set
            {
                if (SetProperty(ref _visibleAddChoice, value))
                    OnPropertyChanged(nameof(ShowActiveTenantInfo));
            }
        }

        /// <summary>
        /// DSK-1036: aktivnu prevadzku zobrazime, ak existuje aspon jedna, nie je otvoreny vyber
        /// ani pridanie prevadzky a nezadava sa nazov prevadzky.
        /// </summary>
        public bool ShowActiveTenantInfo =>
            (TenantContext?.Tenants.Count ?? 0) >= 1
            && !VisibleTenantPicker
            && !VisibleAddChoice
            && !IsName;

        /// <summary>Back button vo Add-tenant choice (ak uz existuje aspon jedna prevadzka).</summary>
        public bool CanBackFromAddChoice => (TenantContext?.Tenants.Count ?? 0) >= 1;

        /// <summary>Zmena prevadzky — iba v DebugMode.</summary>
        public bool CanSwitchTenant => Settings.DebugMode;

        /// <summary>Pridanie prevadzky — iba v DebugMode.</summary>
        public bool CanAddTenant => Settings.DebugMode;

        private string _tenantInfoText = string.Empty;
        public string TenantInfoText
        {
            get => _tenantInfoText;
            set => SetProperty(ref _tenantInfoText, value);
        }

        /// <summary>
        /// True only when an active tenant exists and is of the local type; a null context or no
        /// active tenant gives false.
        /// </summary>
        public bool IsActiveTenantLocal => TenantContext?.ActiveTenant?.Type == TenantType.Local;

        private string ActiveTenantLoginName
        {
            get
            {
                // Prefers the login last used on the active tenant and falls back to the global
                // Settings.LoginName when the tenant has none or no tenant is active.
                var lastLogin = TenantContext?.ActiveTenant?.LastUserLogin;
                if (string.IsNullOrEmpty(lastLogin))
                    return Settings.LoginName;
                return lastLogin;
            }
        }

        /// <summary>
        /// Resolved from the app's service provider on every access rather than held in a field, so
        /// it can be null; each use in this class checks for that.
        /// </summary>
        private ITenantContext TenantContext =>
            Wrap.Helpers.AppServices.GetService<ITenantContext>();

        /// <summary>
        /// The login methods continue after ConfigureAwait(false) and may resume on a pool thread,
        /// so alerts are marshalled to the main thread before Shell.Current is touched.
        /// </summary>
        private static Task ShowAlertAsync(string title, string message, string ok) =>
            MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayAlert(title, message, ok));

        /// <summary>
        /// Same main-thread marshalling; the returned bool is true when the user picks the accept
        /// button.
        /// </summary>
        private static Task<bool> ConfirmAlertAsync(string title, string message, string accept, string cancel) =>
            MainThread.InvokeOnMainThreadAsync(() => Shell.Current.DisplayAlert(title, message, accept, cancel));

        /// <summary>
        /// Intents saved in Settings.PendingAddTenant before a restart. ResumePendingAddTenant maps
        /// them back to a step, and any other non-empty value, including the choice intent, reopens
        /// the add-tenant choice.
        /// </summary>
        private const string PendingAddChoice = "choice";
        private const string PendingAddCloud = "cloud";
        private const string PendingAddLocal = "local";

        /// <summary>
        /// True, kym beži add-tenant flow.
        /// </summary>
        private bool IsAddTenantInProgress =>
            _addTenantResumed || !string.IsNullOrEmpty(Settings.PendingAddTenant);

        /// <summary>
        /// Po restarte kvôli pridaniu prevadzky obnoví rozpracovaný krok ihneď po spustení (bez ďalšieho
        /// kliknutia).
        /// </summary>
        private bool ResumePendingAddTenant()
        {
            // Returns false with no side effects when nothing is pending. LoadTenants and
            // OnNavigatedToCoreAsync both call this, and whichever runs first consumes the intent.
            var pending = Settings.PendingAddTenant;
            if (string.IsNullOrEmpty(pending))
                return false;

            // The setting is cleared at once, so the step is resumed only on this start.
            // _addTenantResumed keeps IsAddTenantInProgress true for the rest of the session,
            // which suppresses auto-login and the default PIN or focus step.
            _addTenantResumed = true;
            Settings.PendingAddTenant = string.Empty;

            switch (pending)
            {
                case PendingAddCloud:
                    ShowAddCloudTenantForm();
                    return true;
                case PendingAddLocal:
                    // The local wizard is opened by navigation queued on the main thread. If it
                    // throws, the error is logged and the add-tenant choice is shown, so the page
                    // isn't left with no panel.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            await NavigateToLocalTenantWizardAsync();
                        }
                        catch (Exception ex)
                        {
                            App.Log?.LogError(ex, "Obnovenie pridania lokalnej prevadzky po restarte zlyhalo");
                            ShowAddTenantChoice();
                        }
                    });
                    return true;
                // Covers the choice intent and any unknown value.
                default:
                    ShowAddTenantChoice();
                    return true;
            }
        }

        /// <summary>
        /// Called from OnAppearing. It refreshes the tenant labels and resumes a pending add-tenant
        /// step if one was saved. Otherwise, when no tenant exists yet and no login is running, it
        /// opens the add-tenant choice as the only way forward. Exceptions are logged so the page
        /// still appears.
        /// </summary>
        public void LoadTenants()
        {
            try
            {
                var ctx = TenantContext;
                if (ctx == null) return;
                RefreshTenantUiState();
                if (ResumePendingAddTenant()) return;
                if (ctx.Tenants.Count == 0 && !IsBusy)
                    ShowAddTenantChoice();
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "LoadTenants zlyhalo");
            }
        }

        private void RefreshTenantUiState()
        {
            var ctx = TenantContext;
            // Falls back to the first known tenant when none is marked active; with no tenants at
            // all the info text is cleared.
            var active = ctx?.ActiveTenant ?? ctx?.Tenants.FirstOrDefault();
            if (active != null)
            {
                // The label is the first non-empty value of DisplayName, Subdomain and TenantId.
                // For example, a tenant with an empty DisplayName and Subdomain "demo" shows
                // "demo".
                TenantInfoText = !string.IsNullOrEmpty(active.DisplayName)
                    ? active.DisplayName
                    : (!string.IsNullOrEmpty(active.Subdomain) ? active.Subdomain : active.TenantId);

                // DSK-739: pre cloud tenant prefilluj "Prevádzka" entry polom Subdomain,
                // pre local tenant nechaj prazdny (cloud login flow tu nepouzijeme).
                Name = active.Type == TenantType.Cloud ? (active.Subdomain ?? string.Empty) : string.Empty;

                // Keeps what the user already typed; the tenant's last login only fills an empty
                // entry.
                if (string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(active.LastUserLogin))
                    Login = active.LastUserLogin;
            }
            else
            {
                TenantInfoText = string.Empty;
            }

            // A resumed add-tenant flow needs the name entry to stay visible, so it isn't hidden
            // then.
            if (!_addTenantResumed)
                IsName = false;

            // Set after IsName, whose setter would otherwise leave IsNameInfo as its inverse; here
            // it follows whether there is any tenant label, so both can end up false.
            IsNameInfo = !string.IsNullOrEmpty(TenantInfoText);
            StoreName = TenantDisplay.ActiveStoreLabel();
            // These computed properties read TenantContext and Settings, which send no change
            // notifications to this view model, so they are re-announced by hand.
            OnPropertyChanged(nameof(CanSwitchTenant));
            OnPropertyChanged(nameof(CanBackFromAddChoice));
            OnPropertyChanged(nameof(CanAddTenant));
            OnPropertyChanged(nameof(IsActiveTenantLocal));
            OnPropertyChanged(nameof(ShowActiveTenantInfo));
        }

        private void ShowTenantPicker()
        {
            var ctx = TenantContext;
            // Rebuilds the rows from the context each time, so the list reflects tenants added or
            // switched since it was last shown.
            Tenants.Clear();
            if (ctx != null)
                foreach (var t in ctx.Tenants)
                    Tenants.Add(new TenantListItem(t));

            // Hides both login forms and the add choice before turning the picker on.
            VisibleEmailLogin = false;
            VisiblePINLogin = false;
            VisibleAddChoice = false;
            VisibleTenantPicker = true;
        }

        private void ShowAddTenantChoice()
        {
            VisibleEmailLogin = false;
            VisiblePINLogin = false;
            VisibleTenantPicker = false;
            VisibleAddChoice = true;
            // The back button depends on the tenant count, which may have changed since the last
            // notification.
            OnPropertyChanged(nameof(CanBackFromAddChoice));
        }

        [RelayCommand]
        private void ChangeTenant()
        {
            // Switching from the picker is allowed only in debug mode, matching CanSwitchTenant.
            if (!Settings.DebugMode) return;
            ShowTenantPicker();
        }

        [RelayCommand]
        private async Task AddTenant()
        {
            // When a user is signed in, the helper either restarts with the intent saved or the
            // user cancels. In both cases it returns false, and nothing more happens here.
            if (!await RestartBeforeAddTenantIfNeededAsync(PendingAddChoice))
                return;
            ShowAddTenantChoice();
        }

        [RelayCommand]
        private async Task AddCloudTenant()
        {
            if (!await RestartBeforeAddTenantIfNeededAsync(PendingAddCloud))
                return;
            ShowAddCloudTenantForm();
        }

        /// <summary>
        /// Clears the entries so the new tenant's name, login and password aren't prefilled from
        /// the current one, then shows the name entry together with the email form.
        /// </summary>
        private void ShowAddCloudTenantForm()
        {
            VisibleAddChoice = false;
            VisibleTenantPicker = false;
            Name = string.Empty;
            Login = string.Empty;
            Password = string.Empty;
            IsName = true;
            EmailShow();
        }

        [RelayCommand]
        private async Task AddLocalTenant()
        {
            if (!await RestartBeforeAddTenantIfNeededAsync(PendingAddLocal))
                return;
            await NavigateToLocalTenantWizardAsync();
        }

        /// <summary>
        /// Opens the setup wizard page with a None navigation command.
        /// </summary>
        private Task NavigateToLocalTenantWizardAsync() =>
            NavigationService.NavigateToAsync(nameof(SetupInitDbWizardPage), new NavigationParameters
            {
                { "command", NavigationCommand.None }
            });

        /// <summary>
        /// Returns true only when no tenant is logged in, and the caller then continues in place.
        /// Otherwise the user is asked to restart. On consent the intent is saved so the next start
        /// resumes it; if the restart fails, the intent is cleared again and an alert is shown.
        /// Every path after the logged-in check returns false, so the caller stops.
        /// </summary>
        private async Task<bool> RestartBeforeAddTenantIfNeededAsync(string intent)
        {
            if (App.LoggedInTenantId == null)
                return true;

            if (!await ConfirmAlertAsync(
                    AppResources.TenantAddRestartTitle,
                    AppResources.TenantAddRestartConfirm,
                    AppResources.TenantSwitchRestartBtn,
                    AppResources.Cancel))
                return false;

            // Written before the restart, so it is already persisted when the next start reads it.
            Settings.PendingAddTenant = intent;
            var restarted = await AppRestartHelper.RestartAsync();
            if (!restarted)
            {
                Settings.PendingAddTenant = string.Empty;
                await ShowAlertAsync(
                    AppResources.TenantAddRestartTitle,
                    AppResources.TenantAddRestartFailedMsg,
                    AppResources.DialogOK);
            }

            return false;
        }

        #endregion

        [RelayCommand]
        private void BackFromAddChoice()
        {
            // Leaving the choice ends any resumed add flow, so RefreshTenantUiState may hide the
            // name entry again.
            _addTenantResumed = false;
            VisibleAddChoice = false;

            // Reapplies the active tenant's login context, since ShowAddCloudTenantForm may have
            // cleared the entries.
            var active = TenantContext?.ActiveTenant;
            if (active != null)
                ApplyActiveTenantToLoginContext(active);

            RefreshTenantUiState();

            // With two or more tenants the user goes back to the picker; with one or none, the
            // login form for the active tenant is shown.
            if ((TenantContext?.Tenants.Count ?? 0) >= 2)
                ShowTenantPicker();
            else
                ShowLoginForActiveTenant();
        }

        [RelayCommand]
        private async Task SelectTenant(TenantProfile profile)
        {
            // The profile comes from the picker row; a null profile or a missing tenant context is
            // ignored.
            if (profile == null) return;
            var ctx = TenantContext;
            if (ctx == null) return;

            VisibleTenantPicker = false;

            // Picking the tenant that is already active only returns to its login form, without
            // clearing credentials or restarting.
            if (string.Equals(profile.TenantId, ctx.ActiveTenantId, StringComparison.Ordinal))
            {
                RefreshTenantUiState();
                ShowLoginForActiveTenant();
                return;
            }

            // Some tenants can only be activated by restarting the app. The old tenant's device
            // credentials are cleared and the new tenant is made active before the restart, so the
            // next start comes up on it.
            if (AppRestartHelper.RequiresRestartToActivate(profile.TenantId))
            {
                if (!await ConfirmAlertAsync(
                        AppResources.TenantSwitchRestartTitle,
                        AppResources.TenantSwitchRestartConfirm,
                        AppResources.TenantSwitchRestartBtn,
                        AppResources.Cancel))
                {
                    // Cancelling leaves the active tenant unchanged and restores its login form.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        RefreshTenantUiState();
                        ShowLoginForActiveTenant();
                    });
                    return;
                }

                AuthService?.ConfigDeviceAuth?.ClearCredentials();
                ctx.SetActive(profile.TenantId);
                ApplyActiveTenantToLoginContext(profile);

                // If the restart fails, the new tenant is already active, but the picker is shown
                // again so the user can choose.
                if (!await AppRestartHelper.RestartAsync())
                {
                    await ShowAlertAsync(
                        AppResources.TenantSwitchRestartTitle,
                        AppResources.TenantSwitchRestartFailedMsg,
                        AppResources.DialogOK);
                    ShowTenantPicker();
                }
                return;
            }

            // No restart is needed. Device credentials belong to the old tenant, so they are
            // cleared before the switch, and the login form is rebuilt for the new one.
            AuthService?.ConfigDeviceAuth?.ClearCredentials();
            ctx.SetActive(profile.TenantId);
            ApplyActiveTenantToLoginContext(profile);
            RefreshTenantUiState();
            ShowLoginForActiveTenant();
        }

        /// <summary>
        /// Nastaví pole prihlásenia podľa <see cref="TenantProfile.Type"/>:
        /// cloud → subdomain; lokálna → prázdna subdomain. Login sa vyplní posledným menom.
        /// </summary>
        private void ApplyActiveTenantToLoginContext(TenantProfile profile)
        {
            // AppIdent and the Sarah profile both take the tenant ID, so later logins, including
            // LoginPIN, target this tenant. The password is always cleared so it doesn't carry
            // over between tenants.
            Settings.AppIdent = profile.TenantId;
            Settings.Subdomain = profile.Type == TenantType.Cloud ? (profile.Subdomain ?? string.Empty) : string.Empty;
            Settings.Sarah.Profile = profile.TenantId;
            Login = profile.LastUserLogin ?? string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Zaregistruje cloud prevadzku do zoznamu prevadzok a nastavi ju ako aktivnu.
        /// </summary>
        private void RegisterAndActivateCloudTenant(string appIdent, string subdomain, string login, string userGuid)
        {
            // Does nothing without a context or an app identifier.
            var ctx = TenantContext;
            if (ctx == null || string.IsNullOrEmpty(appIdent))
                return;

            // Looks the tenant up ignoring case, so a repeated login keeps the stored DisplayName
            // and AllowPinLogin; a new tenant is named after its subdomain and has PIN login off.
            var existing = ctx.Tenants.FirstOrDefault(t =>
                string.Equals(t.TenantId, appIdent, StringComparison.OrdinalIgnoreCase));

            ctx.AddOrUpdate(new TenantProfile
            {
                TenantId = appIdent,
                DisplayName = existing?.DisplayName ?? subdomain,
                Type = TenantType.Cloud,
                Subdomain = subdomain,
                LastUserGuid = userGuid,
                LastUserLogin = login,
                AllowPinLogin = existing?.AllowPinLogin ?? false
            });
            ctx.SetActive(appIdent);
            TenantSettingsStore.Invalidate();
        }

        private void ShowLoginForActiveTenant()
        {
            // PIN is offered only when both the view-model flag, computed on navigation, and the
            // active tenant's own flag allow it.
            if (AllowPINLogin && TenantContext?.ActiveTenant?.AllowPinLogin == true)
                PINShow();
            else
                EmailShow();
        }

        /// <summary>
        /// DSK-1575: ciel prihlasenia — cloud, lokalna prevadzka alebo prerusenie kvoli restartu.
        /// </summary>
        private enum LoginTargetKind { Cloud, Local, AbortRestart }

        /// <summary>
        /// DSK-1575: urci cielovu prevadzku podla zadaneho nazvu. Ak zodpoveda lokalnej prevadzke
        /// (podla ID alebo nazvu), prepne sa na nu (pripadne s restartom), inak ide o cloud.
        /// </summary>
        private async Task<LoginTargetKind> ResolveLoginTargetAsync(string typedName)
        {
            // Trims the typed name; with an empty name or no context, the active tenant's type
            // decides the path.
            var name = typedName?.Trim();
            var ctx = TenantContext;
            if (!string.IsNullOrEmpty(name) && ctx != null)
            {
                // Only local tenants are matched, by ID or display name and ignoring case; any
                // other name, such as a cloud subdomain, is treated as a cloud login.
                var target = ctx.Tenants.FirstOrDefault(t => t.Type == TenantType.Local
                    && (string.Equals(t.TenantId, name, StringComparison.InvariantCultureIgnoreCase)
                        || string.Equals(t.DisplayName, name, StringComparison.InvariantCultureIgnoreCase)));
                if (target == null)
                    return LoginTargetKind.Cloud;

                if (!string.Equals(target.TenantId, ctx.ActiveTenantId, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Same restart flow as SelectTenant: cancelling aborts the login, consenting
                    // switches the tenant and restarts, and a failed restart falls back to the
                    // picker. Each branch returns AbortRestart, so LoginUser stops.
                    if (AppRestartHelper.RequiresRestartToActivate(target.TenantId))
                    {
                        if (!await ConfirmAlertAsync(
                                AppResources.TenantSwitchRestartTitle,
                                AppResources.TenantSwitchRestartConfirm,
                                AppResources.TenantSwitchRestartBtn,
                                AppResources.Cancel))
                            return LoginTargetKind.AbortRestart;

                        AuthService?.ConfigDeviceAuth?.ClearCredentials();
                        ctx.SetActive(target.TenantId);
                        ApplyActiveTenantToLoginContext(target);

                        if (!await AppRestartHelper.RestartAsync())
                        {
                            await ShowAlertAsync(
                                AppResources.TenantSwitchRestartTitle,
                                AppResources.TenantSwitchRestartFailedMsg,
                                AppResources.DialogOK);
                            ShowTenantPicker();
                        }
                        return LoginTargetKind.AbortRestart;
                    }

                    // A switch without a restart only clears device credentials and activates the
                    // tenant; LoginLocalTenantAsync then sets AppIdent from the active profile.
                    AuthService?.ConfigDeviceAuth?.ClearCredentials();
                    ctx.SetActive(target.TenantId);
                }

                // The name entry is cleared because the local path uses no subdomain, and the
                // labels are updated to the matched tenant.
                Name = string.Empty;
                TenantInfoText = TenantDisplay.Name(target);
                StoreName = TenantDisplay.ActiveStoreLabel();

                return LoginTargetKind.Local;
            }

            return ctx?.ActiveTenant?.Type == TenantType.Local ? LoginTargetKind.Local : LoginTargetKind.Cloud;
        }

        public string Login
        {
            get => _login;
            set => SetProperty(ref _login, value);
        }
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }
        public string PIN
        {
            get => _pin;
            set => SetProperty(ref _pin, value);
        }

        public bool IsName
        {
            get => _isName;
            set
            {
                // Keeps IsNameInfo as the inverse of IsName, raising both notifications, and
                // re-announces ShowActiveTenantInfo because it depends on IsName.
                SetProperty(ref _isNameInfo, !value, nameof(IsNameInfo));
                SetProperty(ref _isName, value);
                OnPropertyChanged(nameof(ShowActiveTenantInfo));
            }
        }
        public bool IsNameInfo
        {
            get => _isNameInfo;
            set => SetProperty(ref _isNameInfo, value);
        }

        public bool IsNotSigning
        {
            get => _isNotSigning;
            set => SetProperty(ref _isNotSigning, value);
        }
        public bool IsBusy
        {
            get => !_isNotSigning;
            set
            {
                // Writes the shared field inverted. SetProperty raises the notification for IsBusy
                // itself, so IsNotSigning and IsUIEnabled are announced by hand.
                SetProperty(ref _isNotSigning, !value);
                OnPropertyChanged(nameof(IsNotSigning)); OnPropertyChanged(nameof(IsUIEnabled));
            }
        }

        public bool IsUIEnabled
        {
            get
            {
                return !IsBusy;
            }
        }

        /// <summary>
        /// property for AlwaysLogin -> auto logging to system with this device
        /// </summary>
        public bool AlwaysLogin
        {
            get => _alwaysLogin;
            set => SetProperty(ref _alwaysLogin, value);
        }
        /// <summary>
        /// Active device for SARAH
        /// </summary>
        public bool IsActiveDevice
        {
            get => _isActiveDevice;
            set => SetProperty(ref _isActiveDevice, value);
        }

        public bool AllowPINLogin
        {
            get => _allowPINLogin;
            set => SetProperty(ref _allowPINLogin, value);
        }

        public bool VisiblePINLogin
        {
            get => _visiblePINLogin;
            set => SetProperty(ref _visiblePINLogin, value);
        }

        public bool VisibleEmailLogin
        {
            get => _visibleEmailLogin;
            set => SetProperty(ref _visibleEmailLogin, value);
        }

        /// <summary>
        /// Change the state of the elements of the page when the connection state changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void Connectivity_ConnectivityChanged(object sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
        {
            base.Connectivity_ConnectivityChanged(sender, e);
            _ = IsInternet;
            OnPropertyChanged(nameof(IsNotSigning));
            OnPropertyChanged(nameof(IsUIEnabled));
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// In debug mode the name entry starts visible; RefreshTenantUiState later hides it unless
        /// an add flow is resumed.
        /// </summary>
        public SignInPageViewModel()
        {
            Title = "Sign In";
            IsName = Settings.DebugMode;
            VerziaApp = string.Format(AppResources.Version + " {0}", AppVersionHelper.FullVersionString);
            StoreName = TenantDisplay.ActiveStoreLabel();
        }

        [RelayCommand]
        private void NameShow()
        {
            IsName = true;
        }

        [RelayCommand]
        void EmailShow()
        {
            // Switches to the email form and leaves IsName as it is, so a name entry opened for a
            // new tenant stays visible.
            VisiblePINLogin = false;
            VisibleEmailLogin = true;
            FocusCommand?.Execute(null);
        }

        [RelayCommand]
        private void PINShow()
        {
            // The command always focuses the PIN entry; the overload lets callers skip the focus.
            PINShow(false);
        }

        private void PINShow(bool noFocus)
        {
            VisibleEmailLogin = false;
            IsName = false;
            // PIN login targets the tenant saved in Settings, so the name entry is hidden and
            // shows that tenant's subdomain.
            Name = Settings.Subdomain;
            VisiblePINLogin = true;
            if (!noFocus)
                FocusCommand?.Execute(null);
        }

        /// <summary>
        /// Called after a successful login with the result's IsOffline flag. The forced interactive
        /// login flag stays set after an offline login or while device authorization isn't active,
        /// so auto-login stays blocked until an online login with working device auth.
        /// </summary>
        void ClearForcedLoginIfRepaired(bool loginWasOffline)
        {
            if (!Settings.ForceInteractiveLoginOnce)
                return;

            var deviceAuthOk = AuthService?.IsActiveConfigDeviceAuth ?? false;
            if (loginWasOffline || !deviceAuthOk)
            {
                App.Log?.LogWarning(
                    "Vynutene prihlasenie po aktualizacii ostava aktivne (offline={Offline}, deviceAuth={DeviceAuth}).",
                    loginWasOffline,
                    deviceAuthOk);
                return;
            }

            // Online prihlasenie prebehlo a DeviceAuth je registrovany pod aktualnym DeviceID —
            // auto-login moze byt znova povoleny.
            Settings.ForceInteractiveLoginOnce = false;
            App.Log?.LogInformation(
                "Vynutene prihlasenie po aktualizacii dokoncene — zariadenie je registrovane pod aktualnym DeviceID, auto-login je opat povoleny.");
        }

        /// <summary>
        /// Obnovi user token prihlaseneho pouzivatela, ak je potrebne, a zabezpeci DeviceAuth.
        /// </summary>
        private async Task RefreshUserDeviceTokenIfNeedAsync()
        {
            // Needs a signed-in user GUID and the LocalAuthService implementation; with any other
            // auth service it returns without doing anything.
            var guid = PersonService?.User?.Guid;
            if (string.IsNullOrEmpty(guid)) return;

            var localAuth = AuthService as LocalAuthService;
            if (localAuth == null)
                return;

            // A non-null result means the user token was renewed, and the current user is set
            // again with it; device authorization is ensured either way. Callers start this
            // without awaiting it, so navigation doesn't wait for it.
            var freshUserToken = await localAuth.RefreshTokensIfNeedAsync(
                Settings.AppIdent, guid, Settings.DeviceID).ConfigureAwait(false);
            if (freshUserToken != null && PersonService != null)
                PersonService.SetUser(PersonService.User, freshUserToken);

            await localAuth.EnsureDeviceAuthAsync(Settings.AppIdent, Settings.DeviceID, Settings.DeviceID).ConfigureAwait(false);
        }
            
        /// <summary>
        /// Show web registration
        /// </summary>
        [RelayCommand]
        private void TabSignUp()
        {
            _ = Helpers.WebUrl.OpenURL(Helpers.WebUrl.GetURL("posmobile.signup"));
        }

        /// <summary>
        /// Pri navigacii na stranku pripravi prihlasenie a pripadne sa pokusi o automaticke prihlasenie.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Exceptions escaping an async void method can't be observed by the caller, so the
            // core work is wrapped here and failures are only logged.
            try
            {
                await OnNavigatedToCoreAsync(parameters);
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "SignInPage OnNavigatedTo zlyhal.");
            }
        }

        /// <summary>
        /// Obnovi stav prihlasovacej stranky, migruje stare tokeny a skusi automaticke prihlasenie.
        /// </summary>
        private async Task OnNavigatedToCoreAsync(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // The shell may not exist yet, so a failed menu refresh is logged and the page still
            // loads.
            try { (Shell.Current as AppShell)?.UpdateMenuUI(); } catch (Exception ex) { App.Log?.LogWarning(ex, "SignInPage: UpdateMenuUI zlyhal (Shell nie je dostupny)."); }
            var navCommand = parameters?.GetNavigationCommand() ?? NavigationCommand.None;
            // The password is always cleared on arrival; the login and name entries are refilled
            // from the active tenant and the saved subdomain.
            Password = string.Empty;
            var activeLoginName = ActiveTenantLoginName;
            if (!string.IsNullOrEmpty(activeLoginName))
                Login = activeLoginName;
            if (!string.IsNullOrEmpty(Settings.Subdomain))
                Name = Settings.Subdomain;
            RefreshTenantUiState();
            IsActiveDevice = AuthService.IsActiveConfigDeviceAuth;
            // PIN login needs the global switch and then either the local tenant's own
            // AllowPinLogin flag or active device auth for a cloud tenant. For example,
            // Settings.AllowPINLogin true with a cloud tenant and no device auth gives false.
            AllowPINLogin = Settings.AllowPINLogin
                && (IsActiveTenantLocal ? TenantContext?.ActiveTenant?.AllowPinLogin == true : IsActiveDevice);
            AlwaysLogin = Settings.AlwaysLogin;

            // Migration and auto-login run only on the first navigation to this instance; later
            // navigations only refresh the page.
            if (!isInitialized) // need for offline, repary db
            {
                // Old device tokens are moved into the device auth config only while no device
                // auth is active.
                if (!AuthService.IsActiveConfigDeviceAuth)
                    CheckMigrationTokens();

                // A legacy user token is migrated while one is still stored; failures are logged
                // so sign-in can continue.
                if (!string.IsNullOrEmpty(Settings.AccessTokenUserOld) && AuthService is LocalAuthService migrationLocal)
                {
                    try
                    {
                        await migrationLocal.TryMigrateLegacyUserTokenAsync();
                    }
                    catch (Exception ex)
                    {
                        App.Log?.LogError(ex, "Migracia user tokenu z 1.9.x zlyhala.");
                    }
                }

                bool autoLogin = false;
                try
                {
                    // Auto-login sa nespusta pri navigacii s prikazom Navigate, v unattend mode
                    // ani pocas pridavania prevadzky.
                    autoLogin = navCommand != NavigationCommand.Navigate
                                && !Settings.UnattendMode && !IsAddTenantInProgress
                                && AlwaysLogin
                                && !string.IsNullOrEmpty(Settings.AlwaysLoginUserGuid);
                    // After an update, a cloud tenant needs one interactive login first; local
                    // tenants are not held back by this flag.
                    if (autoLogin && !IsActiveTenantLocal && Settings.ForceInteractiveLoginOnce)
                    {
                        autoLogin = false;
                        App.Log?.LogWarning("Auto-login preskoceny: po aktualizacii sa vyzaduje jedno rucne prihlasenie (zmena DeviceID).");
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInRequiredAfterUpdate, Key = "EntGlobal" });
                    }
                    // Lokalna prevadzka: auto-login cez ulozeny token
                    if (autoLogin && IsActiveTenantLocal)
                    {
                        IsBusy = true;
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInAutoSignIn, Key = "EntGlobal" });
                        // On success the page leaves at once; the finally block still resets
                        // IsBusy and marks the page initialized.
                        if (await TryAutoLoginLocalTenantAsync())
                        {
                            await NavigationService.NavigateToAsync("//HomePage", BuildAutoLoginNavParameters());
                            return;
                        }
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInCantSignInWithTokenNeedSignIn, Key = "EntGlobal" });
                    }
                    else if (autoLogin && !string.IsNullOrEmpty(Settings.DeviceID) && !string.IsNullOrEmpty(Settings.AppIdent))
                    {
                        IsBusy = true;
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInAutoSignIn, Key = "EntGlobal" });
                        // cachedToken stays null when a person is already signed in. That skips
                        // the device auth check below and goes straight to home.
                        CredentialsTokenBase cachedToken = null;
                        bool personLoggedIn = PersonService.IsPersonLogin;
                        if (!personLoggedIn)
                        {
                            cachedToken = await AuthService.GetCredentialsFromPreferences(Settings.AlwaysLoginUserGuid).ConfigureAwait(false);
                            // The cached token must be valid and issued for the current AppIdent,
                            // compared case-sensitively here; otherwise the user has to sign in
                            // manually.
                            if (cachedToken?.IsValidToken() != true || !cachedToken.AppIdent.Equals(Settings.AppIdent))
                            {
                                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInTokenExpiredNeedSignIn, Key = "EntGlobal" });
                                personLoggedIn = false;
                            }
                            else
                            {
                                var restored = await AuthService.SetUserByUserCredentials(PersonService, cachedToken).ConfigureAwait(false);
                                if (!restored && !PersonService.IsPersonLogin)
                                {
                                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInCantSignInWithTokenNeedSignIn, Key = "EntGlobal" });
                                }
                                personLoggedIn = PersonService.IsPersonLogin;
                            }
                        }

                        // A restored session also needs device credentials with an access token;
                        // without them the auto-login is dropped.
                        if (personLoggedIn && cachedToken != null && AuthService != null)
                        {
                            var deviceAuth = await AuthService.EnsureDeviceAuthAsync(Settings.AppIdent, Settings.DeviceID, Settings.DeviceID).ConfigureAwait(false);
                            if (deviceAuth == null || !deviceAuth.IsSuccess || string.IsNullOrWhiteSpace(deviceAuth.Credentials?.AccessToken))
                                personLoggedIn = false;
                        }

                        if (personLoggedIn)
                        {
                            RefreshUserDeviceTokenIfNeedAsync().SafeFireAndForget(null);
                            await NavigationService.NavigateToAsync("//HomePage", BuildAutoLoginNavParameters());
                            return;
                        }

                        cachedToken = null;
                    }
                }
                finally
                {
                    // Ensure user can interact with the login page if we fall through without navigating
                    if (IsBusy)
                        IsBusy = false;

                    // Set in finally, so a failed or aborted attempt isn't repeated on the next
                    // navigation.
                    isInitialized = true;
                }
            }

            // Obnovenie rozpracovaneho pridania prevadzky az po migracii tokenov.
            var resumedAdd = ResumePendingAddTenant();
            // Resumed only after token migration. A resumed or already running add flow keeps its
            // own panel, so the login form isn't forced over it.
            if (resumedAdd || IsAddTenantInProgress)
                return;

            // Otherwise PIN login is preferred when allowed; if not, focus goes to the current
            // entry.
            if (AllowPINLogin)
                PINShow();
            else
                FocusCommand?.Execute(null);
        }

        /// <summary>
        /// Parametre navigácie na HomePage po auto-logine — ak je v Settings.AlwaysOpenSale
        /// true, HomePage cez TabNavigationMethod dispatchne NavSaleMethod a hodí používateľa
        /// rovno do Predaja (Sale tab). Inak, aj pre lokálnu prevádzku, null → HomePage sa otvorí normálne.
        /// </summary>
        private static NavigationParameters? BuildAutoLoginNavParameters()
        {
            if (!Settings.AlwaysOpenSale)
                return null;
            if (TenantRegistry.Current?.IsActiveTenantLocal ?? false)
                return null;
            return new NavigationParameters
            {
                { "command",        NavigationCommand.Navigate },
                { "navigateMethod", "NavSaleMethod" }
            };
        }

        /// <summary>
        /// If there are no two values written in the configuration, 
        /// then it is necessary to migrate
        /// February 2024
        /// </summary>
        void CheckMigrationTokens()
        {
            // Runs at most once with effect: it returns when device auth is already active or no
            // old device token is stored, and it clears the old token at the end.
            if (AuthService.IsActiveConfigDeviceAuth) return;
            if (string.IsNullOrEmpty(Settings.AccessTokenDeviceOld))
                return;

            // The migrated token gets a fresh expiration counted from now: six months in debug
            // mode, fifteen days otherwise. Its GUID is the device ID, which is also the key it is
            // stored under below.
            var token = new CredentialsTokenBase
            {
                AccessToken = Settings.AccessTokenDeviceOld,
                TokenExpiration = Settings.DebugMode ? DateTime.Now.AddMonths(6).ToUnixTimestampInt() :  DateTime.Now.AddDays(15).ToUnixTimestampInt(),
                AppIdent = Settings.AppIdent,
                Guid = Settings.DeviceID
            };
            App.Log?.LogInformation("Migrating auth tokens. login");

            AuthService.ConfigDeviceAuth.UpdateCredentials(token);

            // Persisting is not awaited, so the old setting is cleared before the write completes.
            AuthService.SetCredentialsToPreferences(Settings.DeviceID, token).SafeFireAndForget(null);

            Settings.Sarah.SignalRServer = true;
            Settings.AccessTokenDeviceOld = string.Empty;
        }

        /// <summary>
        /// External login device
        /// </summary>
        /// <param name="type">Scanner or NFC</param>
        /// <param name="data"></param>
        private void LoginExternal(string type, string data)
        {
            // Only payloads of 4 to 32 characters are accepted. For example, a 3-character read is
            // ignored, and a 12-character one is tried as a PIN.
            if (string.IsNullOrEmpty(data) || data.Length > 32 || data.Length < 4)
            {
                return;
            }

            // Scanner and NFC reads sign in only when PIN login is enabled globally. The login is
            // not awaited, so its errors are handled inside LoginPIN.
            if (Settings.AllowPINLogin)
            {
                LoginPIN(data).SafeFireAndForget(null);
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
        }

        public void ChangeLanguage(string code)
        {
            // The culture is saved and applied first, so the menu rebuild picks up the new
            // language.
            Settings.CultureInfo = code;
            CultureTool.SetCultureInfo(code);
            (Shell.Current as AppShell)?.UpdateMenuUI();
        }

        /// <summary>
        /// Check if is possible Attempt to login
        /// 1. Lockout
        /// </summary>
        /// <returns></returns>
        bool CanLogin()
        {
            // Checked in order: an unusable database blocks any login, then an active lockout
            // blocks it, then a lockout that has run out allows it, and finally more than 4
            // failures with no such lockout block it.
            if (DbMigrationBootstrap.IsDatabaseUnusable)
            {
                App.Log?.LogError(
                    "CanLogin: DB aktivneho profilu sa neda pouzit ({Result}) — prihlasenie zamietnute.",
                    DbMigrationBootstrap.LastResult);
                OnDisplayMessage(this, new DisplayMessageArgs
                {
                    Message = AppResources.RestoreErrorSchemaIncompatibleForeign,
                    Key = "EntGlobal"
                });
                return false;
            }

            if (Settings.LockOutExpiration > DateTime.Now)
            {
                // The remaining time is shown in the message and also used as its display timeout.
                var remain = Settings.LockOutExpiration - DateTime.Now;
                OnDisplayMessage(this, new DisplayMessageArgs
                {
                    Message = string.Format(AppResources.SignInLockOut, remain),
                    Key = "EntGlobal",
                    Timeout = remain
                });
                return false;
            }
            // A lockout time later than a fixed reference point but already passed means the
            // lockout has run out, so login is allowed again even while badLoginCount is above 4.
            if (Settings.LockOutExpiration > new DateTime(2024, 1, 1, 1, 1, 1) && Settings.LockOutExpiration < DateTime.Now)
            {
                return true;
            }
            // Reached only when no lockout later than that reference point is recorded; remain is
            // then negative.
            if (badLoginCount > 4)
            {
                var remain = Settings.LockOutExpiration - DateTime.Now;
                OnDisplayMessage(this, new DisplayMessageArgs
                {
                    Message = string.Format(AppResources.SignInLockOut, remain),
                    Key = "EntGlobal",
                    Timeout = remain
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// LOGIN FOR LOCALHOST / Internet
        /// </summary>
        /// <returns></returns>
        [RelayCommand]
        public async Task LoginUser()
        {
            // Lockout and database checks come before anything else, including the tenant
            // resolution that may restart the app.
            if (!CanLogin())
                return;

            // Local targets use their own flow and an aborted restart ends here; only the cloud
            // path falls through.
            switch (await ResolveLoginTargetAsync(Name))
            {
                case LoginTargetKind.AbortRestart:
                    return;
                case LoginTargetKind.Local:
                    await LoginLocalTenantAsync();
                    return;
            }

            // Declared outside try because the device registration after finally needs both the
            // login result and the auth service.
            LoginUserCredentials? userCredentials = null;
            ILocalAuthService localAuthService = null!;
            ILocalAuthService authService = null!;
            // The second scope lives until the device registration at the end has used its auth service.
            using var localScope2 = Helpers.AppServices.ServiceProvider?.CreateScope();
            try
            {
                IsBusy = true;
                // The subdomain comes from the name entry, lowercased; the login is trimmed at its
                // end and lowercased.
                var subdomain = Name?.ToLower();
                var webUrl = Settings.WebCoreDomain;
                var webUrl2 = true;
                var webCoreProtocol = Settings.WebCoreProtocol;
                var appIdent = string.Empty;
                var login = Login?.TrimEnd().ToLower();
                if (string.IsNullOrEmpty(login))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidEmailOrLogin, Key = "EntEmail" });
                    return;
                }
                if (string.IsNullOrEmpty(Password))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidPassword, Key = "EntPassword" });
                    return;
                }

                // Without a typed name, the subdomain is derived from an email login.
                if (string.IsNullOrEmpty(subdomain))
                {
                    if (IsValidEmail(login))
                    {
                        var atindex = login.IndexOf('@');
                        // Emails longer than 10 characters are parsed. Shorter valid ones are
                        // taken whole as the subdomain on a fixed web domain.
                        if (atindex > 0 && login.Length > 10)
                        {
                            if (login.IndexOf("editor") == 0 && login.Substring(login.Length - 4, 4) == ".pos")
                            {  // test user — subdoména sa pri prihlásení nezadáva
                                subdomain = login.Substring(atindex + 1, login.Length - atindex - 5);
                            }
                            if (string.IsNullOrEmpty(subdomain))
                            {
                                var host = login.Substring(atindex + 1, login.Length - atindex - (login.Length - login.IndexOf('.', atindex) + 1));
                                if (host != "lorvito")
                                {
                                    subdomain = host;
                                }
                            }
                            // If the host was the excluded literal, the part before @ becomes the
                            // subdomain and everything after @ becomes the web URL.
                            if (string.IsNullOrEmpty(subdomain))
                            {
                                subdomain = login.Substring(0, atindex);
                                webUrl = login.Substring(atindex + 1);
                            }
                            appIdent = webCoreProtocol + subdomain + "." + webUrl;
                        }
                        else
                        {
                            subdomain = login.Trim().ToLower();
                            webUrl = "lorvito.com";
                            appIdent = webCoreProtocol + subdomain + "." + webUrl;
                        }
                    }
                }
                else
                {
                    if (subdomain.StartsWith("http://"))
                    {
                        webCoreProtocol = "";
                    }
                    // In debug mode, a full host containing the built-in domain is used as typed,
                    // and webUrl2 = false keeps it from being replaced below; the subdomain
                    // becomes its first label.
                    if (subdomain.Contains("lorvito.")
                        && Settings.DebugMode)
                    {
                        appIdent = webCoreProtocol + subdomain;
                        webUrl2 = false;
                        subdomain = subdomain.Substring(0, subdomain.IndexOf('.'));
                    }
                    if (string.IsNullOrEmpty(appIdent))
                    {
                        appIdent = webCoreProtocol + subdomain + "." + webUrl;
                    }
                }
                // Neither the name nor the login yielded a target, so the name entry is shown and
                // the user is asked for it.
                if (string.IsNullOrEmpty(appIdent))
                {
                    IsName = true;
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterPropertyName, Key = "EntName", Code = 1 });
                    return;
                }
                // Whenever a subdomain is known and no debug host was typed, the configured API
                // host replaces the derived value; the result is stored in Settings.ServiceURL.
                if (!string.IsNullOrEmpty(subdomain) && webUrl2)
                {
                    appIdent = Settings.WebCoreProtocol + Settings.WebApiUrl + "." + Settings.WebBasicCoreDomain;
                }

                // This first scope is disposed when the try block ends. It serves only the tenant
                // check and the login call, before AppIdent changes.
                using var localScope = Helpers.AppServices.ServiceProvider?.CreateScope();
                localAuthService = localScope?.ServiceProvider.GetRequiredService<ILocalAuthService>()!;
                if (localAuthService == null)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntEmail" });
                    return;
                }

                string? tenantId = null;
                var tenants = TenantContext;
                // The tenant ID is resolved in this order: the active cloud tenant, when the
                // subdomain is empty or equal to its own; then a known cloud tenant with that
                // subdomain; then the server.
                if (tenants?.ActiveTenant?.Type == TenantType.Cloud
                    && (string.IsNullOrEmpty(subdomain) || string.Equals(subdomain, tenants.ActiveTenant.Subdomain, StringComparison.InvariantCultureIgnoreCase)))
                {
                    tenantId = tenants.ActiveTenant.TenantId;
                }
                else if (!string.IsNullOrEmpty(subdomain))
                {
                    var matched = tenants?.Tenants.FirstOrDefault(t =>
                        t.Type == TenantType.Cloud
                        && string.Equals(t.Subdomain, subdomain, StringComparison.InvariantCultureIgnoreCase));
                    // No match leaves an empty ID, which sends the lookup to the server below.
                    tenantId = matched?.TenantId ?? string.Empty;
                }

                if (string.IsNullOrEmpty(tenantId))
                {
                    // An unknown tenant can only be resolved online, so a first login needs
                    // internet.
                    if (!IsInternet)
                    {
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.NoInternetFirstLoginNeed, Key = "EntEmail" });
                        return;
                    }
                    var tenantCheck = await localAuthService.IsValidUrlAsync(subdomain);
                    if (tenantCheck == null || string.IsNullOrEmpty(tenantCheck.AppIdent))
                    {
                        IsName = true;
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.CheckEntryDataCantConnect, Key = "EntName", Code = 1 });
                        return;
                    }
                    tenantId = tenantCheck.AppIdent;
                    // A trailing .pos is stripped, ignoring case, so demo.pos becomes demo.
                    if (tenantId.EndsWith(".pos", StringComparison.OrdinalIgnoreCase))
                        tenantId = tenantId[..^4];
                }

                userCredentials = await localAuthService.LoginUser(
                    login,
                    Password.Trim(),
                    IsInternet,
                    tenantId,
                    Settings.DeviceID)
                    .ConfigureAwait(false);

                // A result without an access token or user GUID counts as a failed attempt. From
                // the fifth failure on, each one sets a lockout of twice the count in seconds: 10
                // s after the fifth, 12 s after the sixth.
                if (userCredentials == null || string.IsNullOrEmpty(userCredentials.UserCredentials?.AccessToken) || userCredentials.User?.Guid == null)
                {
                    badLoginCount++;
                    if (badLoginCount > 4)
                    {
                        Settings.LockOutExpiration = DateTime.Now.AddSeconds(badLoginCount * 2);
                    }
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.BadLoginOrPassword, Key = "EntEmail" });
                    return;
                }

                if (string.IsNullOrEmpty(Settings.AppIdent))
                {
                    Settings.AppIdent = tenantId;
                }
                // Signing into a different tenant stops the Sarah service, drops the old device
                // credentials and reloads the service config with the new profile.
                if (!string.IsNullOrEmpty(Settings.AppIdent)
                    && !string.Equals(Settings.AppIdent, tenantId, StringComparison.InvariantCultureIgnoreCase))
                {
                    Services.SarahServiceAction(Wrap.Helpers.ServiceAction.Stop);
                    AuthService.ConfigDeviceAuth?.ClearCredentials();
                    Settings.AppIdent = tenantId;
                    Settings.Sarah.Profile = Settings.AppIdent;
                    Services.SarahServiceAction(Wrap.Helpers.ServiceAction.ReloadConfig);
                }

                Settings.AppIdent = tenantId;
                Settings.Sarah.Profile = Settings.AppIdent;

                // The login is recorded on the tenant list and made active before the second scope
                // resolves its services.
                RegisterAndActivateCloudTenant(tenantId, subdomain, login, userCredentials.UserCredentials?.Guid);

                // The second scope's services are resolved only after AppIdent and the active tenant
                // are set, so the services used from here on follow the switch.
                authService = localScope2?.ServiceProvider.GetRequiredService<ILocalAuthService>()!;
                if (authService == null)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntEmail" });
                    return;
                }
                // Offline logins skip saving credentials; an online login whose credentials can't
                // be saved is aborted so the user retries.
                if (!userCredentials.IsOffline)
                {
                    var credSaved = await authService.SetCredentialsToPreferences(
                            userCredentials.UserCredentials.Guid,
                            userCredentials.UserCredentials)
                        .ConfigureAwait(false);
                    if (!credSaved)
                    {
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginCredentialNotSavedTryAgain, Key = "EntEmail" });
                        return;
                    }
                }
                await authService.SetUserByLoginUserCredentials(PersonService, userCredentials!, true).ConfigureAwait(false);

                // The database bootstrap runs with the second scope's provider, whose services
                // were resolved after the tenant switch.
                if (localScope2 is not null)
                {
                    await Wrap.Services.DbMigrationBootstrap.RunAsync(localScope2.ServiceProvider).ConfigureAwait(false);
                }

                // Written only after a complete login, so a failed attempt leaves the previous
                // subdomain, login name and service URL in place.
                Settings.Subdomain = subdomain;
                Settings.LoginName = login;
                Settings.ServiceURL = appIdent;

                // The GUID for auto-login is saved only when AlwaysLogin is on. Turning it off
                // keeps the old GUID, but auto-login also checks AlwaysLogin.
                Settings.AlwaysLogin = AlwaysLogin;
                if (Settings.AlwaysLogin)
                {
                    Settings.AlwaysLoginUserGuid = userCredentials.UserCredentials.Guid;
                }
                TenantSettingsStore.FlushPending();
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, AppResources.LoginErrorException);
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                return;
            }
            finally
            {
                // IsBusy is reset before the device registration, so the page is usable again
                // while it runs.
                if (IsBusy)
                    IsBusy = false;
            }
            if (authService == null)
            {
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntEmail" });
                return;
            }
            // Device credentials are checked first. If they are missing or lack an access or
            // refresh token, the device is registered with the new user's access token and the
            // credentials are fetched again.
            var token2 = await authService.EnsureDeviceAuthAsync(
                    Settings.AppIdent,
                    Settings.DeviceID,
                    Settings.DeviceID)
                .ConfigureAwait(false);
            if (token2 is null || !token2.IsSuccess ||
                string.IsNullOrWhiteSpace(token2.Credentials?.AccessToken) ||
                string.IsNullOrWhiteSpace(token2.Credentials?.RefreshToken))
            {
                var registered = await authService.RegisterDevice(
                        userCredentials!.UserCredentials!.AccessToken!,
                        Settings.DeviceID,
                        Settings.AppIdent,
                        Settings.DeviceName,
                        Settings.DbGuid).ConfigureAwait(false);
                // A failed registration is only logged; the login still completes and navigates.
                if (!registered)
                {
                    App.Log?.LogError("Zariadenie sa nepodarilo registrovat");
                }
                else
                {
                    IsActiveDevice = true;

                    var token3 = await authService.EnsureDeviceAuthAsync(
                            Settings.AppIdent,
                            Settings.DeviceID,
                            Settings.DeviceID)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                IsActiveDevice = true;
            }
           

            ClearForcedLoginIfRepaired(userCredentials.IsOffline);

            // When the newly active tenant can only be activated by a restart, the user is told
            // and the app restarts instead of navigating. If the restart fails, only an alert is
            // shown and the page stays.
            if (AppRestartHelper.RequiresRestartToActivate(TenantContext?.ActiveTenantId))
            {
                await ShowAlertAsync(
                    AppResources.TenantSwitchRestartTitle,
                    AppResources.TenantSwitchRestartNowMsg,
                    AppResources.DialogOK);
                if (!await AppRestartHelper.RestartAsync())
                {
                    await ShowAlertAsync(
                        AppResources.TenantSwitchRestartTitle,
                        AppResources.TenantSwitchRestartFailedMsg,
                        AppResources.DialogOK);
                }
                return;
            }

            RefreshUserDeviceTokenIfNeedAsync().SafeFireAndForget(null);

            // DSK-1574: ak je v Settings nastaveny AlwaysOpenSale, Sale sa otvori automaticky
            // tak ako po restarte po aktualizacii — navigacia do predaja.
            NavigationParameters? navParams = null;
            // Unlike BuildAutoLoginNavParameters, this does not check for a local tenant, since
            // only the cloud path reaches it.
            if (Settings.AlwaysOpenSale)
            {
                navParams = new NavigationParameters
                {
                    { "command",        NavigationCommand.Navigate },
                    { "navigateMethod", "NavSaleMethod" }
                };
            }
            await NavigationService.NavigateToAsync("//HomePage", navParams);
        }

        bool IsValidEmail(string email)
        {
            try
            {
                MailAddress address = new MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// TAB Command for Try
        /// </summary>
        /// <returns></returns>
        [RelayCommand]
        private async Task TabTry()
        {
            // The try page is picked by culture using Contains, so en-US matches en; a culture
            // matching neither keeps the default page.
            var url = WebUrl.GetTryURL("skusit");
            if (Settings.CultureInfo.Contains("en"))
            {
                url = WebUrl.GetTryURL("try");
            }
            else if (Settings.CultureInfo.Contains("cs"))
            {
                url = WebUrl.GetTryURL("zkusit");
            }
            await WebUrl.OpenURL(url);
        }

        internal void OnAppearing()
        {
            LoadTenants();
            // Scanner and NFC input is listened for only while the device is authorized; that
            // input signs in by PIN.
            if (AuthService.IsActiveConfigDeviceAuth)
            {
                try
                {
                    // WeakReferenceMessenger throws when the same recipient registers twice for
                    // one message type. That happens if OnAppearing runs again before
                    // OnDisappearing, and the catch keeps the page appearing.
                    WeakReferenceMessenger.Default.Register<ScannerDataMessage>(this, (r, m) =>
                    {
                        LoginExternal("extScannerReader", m.Value);
                    });
                    WeakReferenceMessenger.Default.Register<NfcDataMessage>(this, (r, m) =>
                    {
                        LoginExternal("extNfcReader", m.Value);
                    });
                    isMessageSubscribe = true;
                }
                catch
                {
                }
            }
        }

        internal void OnDisappearing()
        {
            if (isMessageSubscribe)
            {
                try
                {
                    // Removes both handlers for this recipient; the flag stays set afterwards.
                    WeakReferenceMessenger.Default.UnregisterAll(this);
                }
                catch
                {
                }
            }
        }
        

    #region PIN login
    /// <summary>
    /// PIN LOGIN
    /// </summary>
    [RelayCommand]
    public async Task LoginPIN(string loginPin)
    {
        // Checked before the tenant type, so the lockout also covers local PIN logins.
        if (!CanLogin())
            return;

        if (IsActiveTenantLocal)
        {
            await LoginLocalTenantPinAsync(loginPin);
            return;
        }

        try
        {
            IsBusy = true;
            string effectivePin;
            // A PIN passed from a scanner or NFC read takes precedence over the typed one.
            effectivePin = PIN;
            if (!string.IsNullOrEmpty(loginPin))
                effectivePin = loginPin;
            if (string.IsNullOrEmpty(effectivePin))
            {
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidPIN, Key = "EntGlobal", KeyFocus = "EntPIN" });
                return;
            }
            Name = Settings.Subdomain;
            var subdomain = Settings.Subdomain;
            var webUrl = Settings.WebCoreDomain;
            var webApiUrl = Settings.ServiceURL;
            var webCoreProtocol = Settings.WebCoreProtocol;
            var appIdent = Settings.AppIdent;

            // PIN login needs the service URL and AppIdent left by a prior email login. Without
            // them, PIN login is turned off and the user is asked to sign in by email first.
            if (string.IsNullOrEmpty(webApiUrl) || string.IsNullOrEmpty(appIdent))
            {
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.SignInByEmailFirst, Key = "EntGlobal" });
                AllowPINLogin = false;
                return;
            }

            // Posli device access token — device-auth volanie na webapi vyžaduje Authorization header.
            var deviceToken = AuthService.ConfigDeviceAuth?.AccessToken ?? string.Empty;
            var userCredentials = await AuthService.LoginUserPin(
                effectivePin,
                deviceToken,
                IsInternet,
                appIdent,
                Settings.DeviceID)
                .ConfigureAwait(false);
            // Failures count toward the same lockout as password logins.
            if (userCredentials == null || string.IsNullOrEmpty(userCredentials.UserCredentials?.AccessToken) || userCredentials.User?.Guid == null)
            {
                badLoginCount++;
                if (badLoginCount > 4)
                {
                    Settings.LockOutExpiration = DateTime.Now.AddSeconds(badLoginCount * 2);
                }
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.BadLoginOrPassword, Key = "EntPIN" });
                return;
            }
            else
            {
                if (!userCredentials.IsOffline)
                {
                    var credSaved = await AuthService.SetCredentialsToPreferences(
                            userCredentials.UserCredentials.Guid,
                            userCredentials.UserCredentials)
                        .ConfigureAwait(false);
                    if (!credSaved)
                    {
                        OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginCredentialNotSavedTryAgain, Key = "EntEmail" });
                        return;
                    }
                }
                await AuthService.SetUserByLoginUserCredentials(PersonService, userCredentials, true).ConfigureAwait(false);

                ClearForcedLoginIfRepaired(userCredentials.IsOffline);

                // Clears the entry as well.
                PIN = string.Empty;
            }
        }
        catch (Exception ex)
        {
            App.Log?.LogError(ex, AppResources.LoginErrorException);
            OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
            return;
        }
        finally
        {
            if (IsBusy)
                IsBusy = false;
        }

        // Reached only after a successful login; every failure path returns before this point.
        RefreshUserDeviceTokenIfNeedAsync().SafeFireAndForget(null);

        NavigationParameters? navParams = null;
        if (Settings.AlwaysOpenSale)
        {
            navParams = new NavigationParameters
            {
                { "command",        NavigationCommand.Navigate },
                { "navigateMethod", "NavSaleMethod" }
            };
        }
        await NavigationService.NavigateToAsync("//HomePage", navParams);
    }

        /// <summary>
        /// Signs in against the active local profile through LocalTenantAuthHelper. As in the cloud
        /// path, AppIdent and the Sarah profile are set before the service scope is created.
        /// </summary>
        private async Task LoginLocalTenantAsync()
        {
            try
            {
                IsBusy = true;
                var login = Login?.TrimEnd().ToLower();
                if (string.IsNullOrEmpty(login))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidEmailOrLogin, Key = "EntEmail" });
                    return;
                }

                if (string.IsNullOrEmpty(Password))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidPassword, Key = "EntPassword" });
                    return;
                }

                var tenants = TenantContext;
                var active = tenants?.ActiveTenant;
                if (tenants == null || active == null || active.Type != TenantType.Local)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                    return;
                }

                Settings.AppIdent = active.TenantId;
                Settings.Sarah.Profile = active.TenantId;

                using var scope = Helpers.AppServices.ServiceProvider?.CreateScope();
                var localAuth = scope?.ServiceProvider.GetRequiredService<ILocalAuthService>();
                if (localAuth == null)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntEmail" });
                    return;
                }

                // A rejected login shows the error but doesn't add to badLoginCount, unlike the
                // local PIN path.
                if (!await LocalTenantAuthHelper.SignInToLocalTenantAsync(localAuth, PersonService, tenants, login, Password, active).ConfigureAwait(false))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.BadLoginOrPassword, Key = "EntGlobal" });
                    return;
                }

                // The page's AlwaysLogin choice is saved, and the signed-in user's GUID is kept
                // for TryAutoLoginLocalTenantAsync.
                Settings.AlwaysLogin = AlwaysLogin;
                if (Settings.AlwaysLogin)
                    Settings.AlwaysLoginUserGuid = PersonService.User?.Guid;
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, AppResources.LoginErrorException);
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Navigates without sale parameters; BuildAutoLoginNavParameters would also return
            // null for a local tenant.
            await NavigationService.NavigateToAsync("//HomePage", null);
        }

        private async Task LoginLocalTenantPinAsync(string? loginPin)
        {
            try
            {
                IsBusy = true;
                // Scanner or NFC data overrides the typed PIN.
                var pin = !string.IsNullOrEmpty(loginPin) ? loginPin : PIN;
                if (string.IsNullOrEmpty(pin))
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.EnterValidPIN, Key = "EntGlobal", KeyFocus = "EntPIN" });
                    return;
                }

                var tenants = TenantContext;
                var active = tenants?.ActiveTenant;
                if (tenants == null || active == null || active.Type != TenantType.Local)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                    return;
                }

                Settings.AppIdent = active.TenantId;
                Settings.Sarah.Profile = active.TenantId;

                using var scope = Helpers.AppServices.ServiceProvider?.CreateScope();
                var localAuth = scope?.ServiceProvider.GetRequiredService<ILocalAuthService>();
                if (localAuth == null)
                {
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                    return;
                }

                if (!await LocalTenantAuthHelper.SignInToLocalTenantWithPinAsync(localAuth, PersonService, tenants, pin, active).ConfigureAwait(false))
                {
                    badLoginCount++;
                    if (badLoginCount > 4)
                        Settings.LockOutExpiration = DateTime.Now.AddSeconds(badLoginCount * 2);
                    OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.BadLoginOrPassword, Key = "EntPIN" });
                    return;
                }

                PIN = string.Empty;
                // Unlike the password path, the stored AlwaysLogin setting is used as it is rather
                // than the page checkbox.
                if (Settings.AlwaysLogin)
                    Settings.AlwaysLoginUserGuid = PersonService.User?.Guid;
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, AppResources.LoginErrorException);
                OnDisplayMessage(this, new DisplayMessageArgs { Message = AppResources.LoginErrorException, Key = "EntGlobal" });
                return;
            }
            finally
            {
                IsBusy = false;
            }

            await NavigationService.NavigateToAsync("//HomePage", BuildAutoLoginNavParameters());
        }

        /// <summary>
        /// Returns true when a user ends up signed in: at once if one already is, otherwise after
        /// restoring the credentials cached under AlwaysLoginUserGuid. Any failure, including an
        /// exception, returns false, so the caller shows the manual-login message.
        /// </summary>
        private async Task<bool> TryAutoLoginLocalTenantAsync()
        {
            try
            {
                var tenants = TenantContext;
                var profile = tenants?.ActiveTenant;
                if (tenants == null || profile == null || profile.Type != TenantType.Local)
                    return false;

                if (!CanLogin())
                    return false;

                if (PersonService.IsPersonLogin)
                    return true;

                var guid = Settings.AlwaysLoginUserGuid;
                if (string.IsNullOrEmpty(guid))
                    return false;

                Settings.AppIdent = profile.TenantId;
                Settings.Sarah.Profile = profile.TenantId;

                using var scope = Helpers.AppServices.ServiceProvider?.CreateScope();
                var authService = scope?.ServiceProvider.GetRequiredService<ILocalAuthService>();
                if (authService == null)
                    return false;

                var cached = await authService.GetCredentialsFromPreferences(guid).ConfigureAwait(false);
                // The cached token must be valid and belong to this local tenant, with IDs
                // compared ignoring case.
                if (cached?.IsValidToken() != true
                    || !string.Equals(cached.AppIdent, profile.TenantId, StringComparison.InvariantCultureIgnoreCase))
                    return false;

                if (!await authService.SetUserByUserCredentials(PersonService, cached).ConfigureAwait(false))
                    return false;

                // The final result follows the person state rather than the restore call alone.
                return PersonService.IsPersonLogin;
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "Automaticke prihlasenie do lokalnej prevadzky zlyhalo");
                return false;
            }
        }

        #endregion
    }
}
