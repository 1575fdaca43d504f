/*
 * These tests drive the program's setup screens the way a user would: they run page commands, set
 * fields on view models, and then check the resulting page, the stored Settings, files on disk and
 * the logs. Every test wraps its work in a Keep, which saves the culture, the active and signed-in
 * tenant and the chosen preferences at construction and restores them on dispose. This keeps tests
 * that share the "Program" collection from passing state to each other. Most tests begin in
 * SignInNewLocalStoreAsync, which leaves a fresh local store's admin at //HomePage, and
 * OpenHubAsync then reaches the settings hub from Home. UI work goes through OnMain. A dialog's
 * answer is queued in HostUi.Answers before the action that asks, and the texts shown are read
 * back from HostUi.Shown.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Wrap.Helpers;
using Wrap.Models;
using Wrap.Properties;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using WindowsHost;

namespace Wrap.Tests;

/// <summary>
/// The local-store wizard, the settings hub, company data and the consent guard, permissions, logs,
/// driven on the started program as a user drives them: pages reached through their commands, fields set on their view
/// models, the host stand-in answering the dialogs.
/// </summary>
[Collection("Program")]
public class ScreenSetupTests
{
    private static IServiceProvider Services => ProgramStart.Services;
    /// <summary>
    /// These are expression-bodied properties, so each read asks Shell again and sees the page
    /// reached by the latest navigation rather than a cached one.
    /// </summary>
    private static Page Current => Shell.Current.CurrentPage;
    private static string Location => Shell.Current.CurrentState.Location.OriginalString;

    private static Task<T> OnMain<T>(Func<Task<T>> action) => ProgramStart.OnMain(action);
    /// <summary>
    /// This adapts an action with no result to the generic overload by returning a dummy 0, so both
    /// overloads go through ProgramStart.OnMain.
    /// </summary>
    private static Task OnMain(Func<Task> action) => ProgramStart.OnMain(async () => { await action(); return 0; });

    /// <summary>
    /// SpinUntil polls for up to 10 000 ms, and on timeout the failure message names what was
    /// awaited. Conditions that call OnMain(...).Result block the calling thread while the main
    /// thread answers, so WaitFor must be called from the test thread, never inside OnMain.
    /// </summary>
    private static void WaitFor(Func<bool> condition, string what)
        => Assert.True(SpinWait.SpinUntil(condition, 10000), "waited for " + what);

    /// <summary>
    /// This is a substring match over every line recorded so far. Keep clears only Answers, so
    /// lines shown earlier in the process can also match.
    /// </summary>
    private static bool HostShowed(string text) => HostUi.Shown.Any(l => l.Contains(text));

    /// <summary>A tap on the row of the current page that shows the text (its label's tap command).</summary>
    private static async Task TapRow(string text)
    {
        // This walks the whole content tree of the current ContentPage. Single throws unless
        // exactly one label carries exactly this text, so the text must be unique on the page and
        // in the active language.
        var label = ((IVisualTreeElement)((ContentPage)Current).Content).GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == text);
        // The row is the label's parent. Requiring it to be visible makes a tap on a hidden row
        // fail instead of running its command.
        Assert.True(((VisualElement)label.Parent).IsVisible);
        var command = label.GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command;
        // Async relay commands are awaited, so navigation started by the tap has finished when
        // TapRow returns. Other commands run synchronously.
        if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand run) await run.ExecuteAsync(null);
        else command.Execute(null);
    }

    /// <summary>The culture, the stored language, the active store, the signed-in user and the given Preferences, put back.</summary>
    private sealed class Keep : IAsyncDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order before the constructor body. Start()
        /// therefore waits for the program to be up before the later initializers read cultures,
        /// services and App fields. The stored value only serves to force that order.
        /// </summary>
        private readonly bool _started = Start();
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _ui = CultureInfo.CurrentUICulture;
        private readonly CultureInfo _defCulture = CultureInfo.DefaultThreadCurrentCulture, _defUi = CultureInfo.DefaultThreadCurrentUICulture;
        private readonly CultureInfo _resources = AppResources.Culture;
        private readonly string _activeTenant = Services.GetRequiredService<ITenantContext>().ActiveTenantId;
        private readonly string _loggedInTenant = App.LoggedInTenantId;
        private readonly Dictionary<string, string> _preferences;
        /// <summary>
        /// This records whether the service was running at construction, so dispose can restart it
        /// if a test stopped it.
        /// </summary>
        private readonly bool _sarahStarted = App.Services.SarahServiceState() == ServiceStateEnum.Started;

        private static bool Start()
        {
            ProgramStart.Wait();
            return true;
        }

        /// <summary>
        /// The keys name the preferences to restore. "cultureInfo" is always appended because the
        /// wizard and the hub rewrite it when the language changes. Passing it in keys as well
        /// would make ToDictionary throw on the duplicate.
        /// </summary>
        public Keep(params string[] keys)
        {
            // This clears leftover answers so a dialog in this test cannot take one queued by an
            // earlier test.
            HostUi.Answers.Clear();
            var file = Path.Combine(FileSystem.AppDataDirectory, "preferences", "default.json");
            // The stored values are read straight from the preferences file. With no file, every
            // key maps to null.
            var all = File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();
            // GetValueOrDefault yields null for a key the file lacks, and dispose turns that null
            // into a Remove.
            _preferences = keys.Append("cultureInfo").ToDictionary(k => k, k => all.GetValueOrDefault(k));
        }

        public async ValueTask DisposeAsync()
        {
            // This drops answers that a failing test left unused.
            HostUi.Answers.Clear();
            await OnMain(async () =>
            {
                // The thread defaults are restored first, then the current cultures, then the
                // resource culture. Loc is finally set to the saved UI language.
                CultureInfo.DefaultThreadCurrentCulture = _defCulture;
                CultureInfo.DefaultThreadCurrentUICulture = _defUi;
                CultureInfo.CurrentCulture = _culture;
                CultureInfo.CurrentUICulture = _ui;
                AppResources.Culture = _resources;
                Loc.SetCulture(_ui.TwoLetterISOLanguageName);
                // The user is signed out before the tenant is switched back. An empty saved tenant
                // is not set, so the active one stays as the test left it.
                Services.GetRequiredService<IAuthPerson>().ClearUser();
                if (!string.IsNullOrEmpty(_activeTenant))
                    Services.GetRequiredService<ITenantContext>().SetActive(_activeTenant);
                App.LoggedInTenantId = _loggedInTenant;
                // A store left without the consent would keep the company page (and ask to quit).
                if (LicenseConsentGuard.IsMissing) LicenseConsentGuard.Accept();
                // Ending on the sign-in route gives the next test the same starting page.
                await Shell.Current.GoToAsync("//SignInPage");
            });
            // Preferences are restored after the main-thread part. A null value means the key was
            // absent at the start, so it is removed.
            foreach (var (key, value) in _preferences)
            {
                if (value == null) Preferences.Remove(key);
                else Preferences.Set(key, value);
            }
            // The service is restarted only if it was running at construction and is not running
            // now.
            if (_sarahStarted && App.Services.SarahServiceState() != ServiceStateEnum.Started)
                App.Services.SarahServiceAction(ServiceAction.Start);
        }
    }

    /// <summary>A new local store, made active, its admin signed in on the sign-in page: //HomePage.</summary>
    private static async Task<LocalTenantCreateOptions> SignInNewLocalStoreAsync(string prefix)
    {
        // Six hex characters from a new GUID make each store name unique across runs, for example
        // "Firma3fa9c1".
        var store = WrapDataFixture.Store(prefix + Guid.NewGuid().ToString("N")[..6]);
        // Setting this IcDph means the later assertions on Settings.LocalIcDph start from this
        // value.
        store.IcDph = "SK2020123456";
        using (var scope = Services.CreateScope())
        {
            // The initializer comes from a scope that is disposed right after creation. SetActive
            // returns whether it switched, and the test asserts that it did.
            var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store);
            Assert.True(Services.GetRequiredService<ITenantContext>().SetActive(created!.TenantId));
        }
        await OnMain(async () =>
        {
            var vm = await ScreenState.SignInPageAsync();
            vm.Login = store.AdminLogin;
            vm.Password = store.AdminPassword;
            await vm.LoginUserCommand.ExecuteAsync(null);
        });
        // Location is read on the main thread. StartsWith allows for more route segments after
        // //HomePage.
        Assert.StartsWith("//HomePage", await OnMain(() => Task.FromResult(Location)));
        return store;
    }

    /// <summary>The Home tile "settings": the settings hub and its view model.</summary>
    private static Task<SetupHomePageViewModel> OpenHubAsync() => OnMain(async () =>
    {
        // The cast assumes Home is the current page, so this must run only after a sign-in has
        // reached //HomePage.
        await ((HomePageViewModel)Current.BindingContext).NavSetupCommand.ExecuteAsync(null);
        Assert.IsType<SetupHomePage>(Current);
        return (SetupHomePageViewModel)Current.BindingContext;
    });

    // ------------------------------------------------------------------ local-store wizard

    [Fact]
    public async Task WizardFromSignInCreatesTheStoreSignsItsAdminInAndCancelGoesBack()
    {
        // With no keys, Keep restores only "cultureInfo" among the preferences.
        await using var keep = new Keep();
        // The add-store flow restarts a program that has signed in to a store (that would end this process); the
        // program's own start has none, as after that restart.
        Assert.True(string.IsNullOrEmpty(App.BootTenantId));
        // Clearing the signed-in tenant makes the program look as it does after a restart. Keep
        // puts the value back on dispose.
        App.LoggedInTenantId = null;
        // The wizard is reopened from the sign-in page each time because Cancel returns there.
        static Task<SetupInitDbWizardPageViewModel> OpenWizard() => OnMain(async () =>
        {
            await Shell.Current.GoToAsync("//SignInPage");
            await ((SignInPageViewModel)Current.BindingContext).AddLocalTenantCommand.ExecuteAsync(null);
            Assert.IsType<SetupInitDbWizardPage>(Current);
            return (SetupInitDbWizardPageViewModel)Current.BindingContext;
        });

        var wizard = await OpenWizard();
        await OnMain(() => wizard.CancelCommand.ExecuteAsync(null));
        // After Cancel, the page on top is SignInPage again.
        Assert.IsType<SignInPage>(await OnMain(() => Task.FromResult(Current)));

        wizard = await OpenWizard();
        var name = "Wizard" + Guid.NewGuid().ToString("N")[..6];
        var error = await OnMain(async () =>
        {
            // The country sets the language: Czech for cz, Slovak for sk.
            wizard.SelectedLocalCountry = wizard.LocalCountries.Single(c => c.Key == "cz");
            // Both the stored setting and the UI culture must read "cs" right after the country is
            // set.
            Assert.Equal(("cs", "cs"), (Settings.CultureInfo, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
            // For cz the IC DPH field is hidden, and for sk it is shown.
            Assert.False(wizard.ShowIcDph);
            wizard.SelectedLocalCountry = wizard.LocalCountries.Single(c => c.Key == "sk");
            Assert.Equal("sk", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            Assert.True(wizard.ShowIcDph);

            (wizard.LocalTenantName, wizard.LocalCompanyName, wizard.LocalIco) = (name, name + " s.r.o.", "1234567");
            (wizard.LocalDic, wizard.LocalIcDph, wizard.LocalAdminPassword, wizard.LocalAdminPin) = ("2020123456", "SK2020123456", "Heslo-1", "1357");
            // Ticking the consent here is what later leaves LicenseConsentGuard.IsMissing false.
            wizard.LicenseAccepted = true;
            // The first attempt uses a 7-digit IČO and is refused. Its error is captured before
            // the retry, which may change WizardError.
            await wizard.CreateLocalTenantCommand.ExecuteAsync(null);
            var refused = wizard.WizardError;
            // Eight digits pass, so the second run creates the store.
            wizard.LocalIco = "12345678";
            await wizard.CreateLocalTenantCommand.ExecuteAsync(null);
            return refused;
        });
        // Selecting sk switched the language, so the refusal arrives in Slovak.
        Assert.Equal("IČO musí byť presne 8 číslic.", error);

        // Creation and sign-in finish after the command returns, so the route is polled from the
        // test thread.
        WaitFor(() => OnMain(() => Task.FromResult(Location)).Result.StartsWith("//HomePage"), "//HomePage");
        var tenants = Services.GetRequiredService<ITenantContext>();
        Assert.Equal(name, tenants.ActiveTenant.DisplayName);
        Assert.Equal(TenantType.Local, tenants.ActiveTenant.Type);
        // LocalLegislative is 0 for an sk store. The company test shows 1 after switching to cz.
        Assert.Equal(("12345678", "SK2020123456", 0), (Settings.LocalIco, Settings.LocalIcDph, Settings.LocalLegislative));
        var person = Services.GetRequiredService<IAuthPerson>();
        Assert.True(person.IsPersonLogin);
        Assert.False(LicenseConsentGuard.IsMissing);
    }

    // ------------------------------------------------------------------ company data

    [Fact]
    public async Task CompanyDataOfALocalStoreAreValidatedAndSavedFromTheHub()
    {
        await using var keep = new Keep();
        await SignInNewLocalStoreAsync("Firma");
        var hub = await OpenHubAsync();
        var company = await OnMain(async () =>
        {
            // "Company setup" is the English label, because Keep restored the culture the program
            // started with.
            await TapRow("Company setup");
            Assert.IsType<SetupCompanyPage>(Current);
            return (SetupCompanyPageViewModel)Current.BindingContext;
        });
        // The fixture store's IČO is 12345678, and the theory below also asserts this value after
        // a refused save.
        Assert.Equal("12345678", company.Ico);

        var saved = await OnMain(async () =>
        {
            company.TenantName = "Premenovana";
            (company.Ico, company.IcDph) = ("8765432", "SK2020123456");
            await company.SaveCommand.ExecuteAsync(null);
            // A 7-digit IČO is refused and the page stays open with the message.
            Assert.Equal(AppResources.SetupCompanyIcoInvalidMsg, company.ErrorMessage);
            company.Ico = "87654321";
            company.SelectedCountry = company.Countries.Single(c => c.Key == "cz");
            // For cz the IcDph text is not kept: after the save, Settings.LocalIcDph is "".
            company.IcDph = "ignored";
            await company.SaveCommand.ExecuteAsync(null);
            return Current;
        });
        // The page was reached from the hub, so a successful save returns to the hub.
        Assert.IsType<SetupHomePage>(saved);
        Assert.Equal(("87654321", "", 1), (Settings.LocalIco, Settings.LocalIcDph, Settings.LocalLegislative));
        Assert.Equal("Premenovana", Services.GetRequiredService<ITenantContext>().ActiveTenant.DisplayName);
        // The recorded line for a toast is the text prefixed with "toast: ".
        Assert.True(HostShowed("toast: " + AppResources.SetupCompanySavedMsg));
    }

    /// <summary>
    /// The cases cover four rules. For sk, an IČO must be exactly 8 digits, so both seven digits
    /// and "1234567A" fail. For sk, DIČ and IC DPH are required. For cz, an empty IC DPH is
    /// accepted. Surrounding spaces are trimmed before the check and the store.
    /// </summary>
    [Theory]
    [InlineData("sk", "1234567", "2020123456", "SK2020123456", nameof(AppResources.SetupCompanyIcoInvalidMsg))]
    [InlineData("sk", "1234567A", "2020123456", "SK2020123456", nameof(AppResources.SetupCompanyIcoInvalidMsg))]
    [InlineData("sk", "12345678", "2020123456", "", nameof(AppResources.SetupCompanyRequiredMsg))]
    [InlineData("sk", "12345678", "", "SK2020123456", nameof(AppResources.SetupCompanyRequiredMsg))]
    [InlineData("cz", "12345678", "CZ12345678", "", null)]
    [InlineData("sk", " 12345678 ", "2020123456", "SK2020123456", null)]
    public async Task CompanyIcoDicAndIcDphAreCheckedByCountry(string country, string ico, string dic, string icDph, string message)
    {
        await using var keep = new Keep();
        await SignInNewLocalStoreAsync("Ico");
        var (page, error) = await OnMain(async () =>
        {
            // The relative route pushes the company page on top of Home, so a successful save
            // lands on HomePage.
            await Shell.Current.GoToAsync("SetupCompanyPage");
            var company = (SetupCompanyPageViewModel)Current.BindingContext;
            company.SelectedCountry = company.Countries.Single(c => c.Key == country);
            (company.Ico, company.Dic, company.IcDph) = (ico, dic, icDph);
            await company.SaveCommand.ExecuteAsync(null);
            return (Current, company.ErrorMessage);
        });
        if (message == null)
        {
            // A successful save leaves ErrorMessage as "", not null.
            Assert.Equal("", error);
            Assert.IsType<HomePage>(page);
            Assert.Equal(ico.Trim(), Settings.LocalIco);
        }
        else
        {
            // The expected text is looked up by resource name in the active AppResources culture,
            // so it matches whatever language is current.
            Assert.Equal(AppResources.ResourceManager.GetString(message, AppResources.Culture), error);
            Assert.IsType<SetupCompanyPage>(page);
            // A refused save leaves the stored IČO at the fixture's value.
            Assert.Equal("12345678", Settings.LocalIco);
        }
    }

    [Fact]
    public async Task WithoutTheLicenceAcceptedLeavingTheCompanyPageIsBlockedAndSavingAsksForIt()
    {
        await using var keep = new Keep();
        await SignInNewLocalStoreAsync("Licencia");
        var company = await OnMain(async () =>
        {
            await Shell.Current.GoToAsync("SetupCompanyPage");
            return (SetupCompanyPageViewModel)Current.BindingContext;
        });
        // The consent is revoked after the page opens, so the guard acts on the way out.
        LicenseConsentGuard.Revoke();
        Assert.True(LicenseConsentGuard.IsMissing);

        // Back: the guard keeps the page and asks; the user stays.
        HostUi.Answers.Enqueue(AppResources.LicenseConsentLeaveStayBtn);
        await OnMain(() => Shell.Current.GoToAsync(".."));
        // The guard asks asynchronously, so the wait covers both the answer being taken and the
        // question being shown.
        WaitFor(() => HostUi.Answers.IsEmpty && HostShowed(AppResources.LicenseConsentLeaveMsg), "the leave question");
        Assert.IsType<SetupCompanyPage>(await OnMain(() => Task.FromResult(Current)));

        // Save without the box ticked: the consent is asked for; agreed, the data are saved and the page is left.
        HostUi.Answers.Enqueue(AppResources.LicenseConsentAgreeBtn);
        var page = await OnMain(async () =>
        {
            company.LicenseAccepted = false;
            // With the box unticked, Save asks for the consent. The queued Agree answer lets it
            // save and leave for Home.
            await company.SaveCommand.ExecuteAsync(null);
            return Current;
        });
        Assert.True(HostShowed(AppResources.LicenseConsentSaveMsg));
        Assert.IsType<HomePage>(page);
        Assert.False(LicenseConsentGuard.IsMissing);
        // A timestamp above 0 shows that the acceptance was recorded.
        Assert.True(Settings.LocalLicenseAcceptedAt > 0);
    }

    // ------------------------------------------------------------------ permissions

    [Fact]
    public async Task PermissionsAreListedRequestedAndDoneAsksWhenACriticalOneIsMissing()
    {
        await using var keep = new Keep();
        await SignInNewLocalStoreAsync("Prava");
        var hub = await OpenHubAsync();
        var vm = await OnMain(async () =>
        {
            await hub.NavPermissionsCommand.ExecuteAsync(null);
            Assert.IsType<PermissionsCheckPage>(Current);
            return (PermissionsCheckPageViewModel)Current.BindingContext;
        });
        // The permission states load after the page opens, so the test polls for them.
        WaitFor(() => vm.Items.Count > 0, "the permission states");
        // On this host the list holds exactly one entry, Notifications, already granted.
        var notifications = Assert.Single(vm.Items);
        Assert.Equal((AppPermissionKind.Notifications, true), (notifications.Kind, notifications.IsGranted));
        Assert.True(vm.ShowAllOkMessage);
        // Requesting an already granted permission leaves it granted.
        await OnMain(() => vm.ActionCommand.ExecuteAsync(notifications));
        Assert.True(notifications.IsGranted);

        // A critical permission missing (as a platform that has one reports it): Done asks, Cancel stays.
        var page = await OnMain(async () =>
        {
            // The added entry is the critical missing one that the comment above describes.
            vm.Items.Add(new PermissionCheckItem(new AppPermissionState(AppPermissionKind.Battery, false, true, false)));
            // Cancel is queued before Done so that the question it raises keeps the page open.
            HostUi.Answers.Enqueue(AppResources.DialogCancel);
            await vm.DoneCommand.ExecuteAsync(null);
            return Current;
        });
        Assert.True(HostShowed(AppResources.PermissionsCheckMissingCriticalMsg));
        Assert.IsType<PermissionsCheckPage>(page);

        await OnMain(async () =>
        {
            // Index 1 is the Battery entry added above, after Notifications.
            vm.Items.RemoveAt(1);
            await vm.DoneCommand.ExecuteAsync(null);
        });
        WaitFor(() => OnMain(() => Task.FromResult(Current)).Result is SetupHomePage, "back to the hub");
        // Done, with nothing critical missing, stores the running version under
        // "permissions_reviewed_version".
        Assert.Equal(AppInfo.Current.VersionString, Preferences.Default.Get("permissions_reviewed_version", ""));
    }

    // ------------------------------------------------------------------ settings hub

    private static readonly string[] HubKeys =
    [
        "allowPINLogin", "alwaysOpenSale", "autoStart", "analyticsMode", "debugMode", "isWebBrowserAvailable",
        "sendCrashAutomatic", "autoUpdateEnabled", "useWebView", "unattendMode", "deviceName",
    ];

    private static string ReadLogs()
    {
        // Flushing first writes buffered entries to disk before the files are read.
        LogTools.FlushLogs();
        // The "log_2*.log" pattern picks only the dated log files.
        return string.Concat(Directory.GetFiles(LogTools.LogDir, "log_2*.log").Select(f =>
        {
            // ReadWrite and Delete sharing let the file be read while the logger still holds it
            // open.
            using var stream = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }));
    }

    [Fact]
    public async Task HubOfALocalStoreLoadsAndSavesSwitchesLanguageAndItsDebugToolsDeleteTheStore()
    {
        await using var keep = new Keep(HubKeys);
        await SignInNewLocalStoreAsync("Hub");
        var tenantId = Services.GetRequiredService<ITenantContext>().ActiveTenantId;
        (Settings.AllowPINLogin, Settings.AnalyticsMode, Settings.DebugMode) = (false, 0, false);
        var hub = await OpenHubAsync();
        // The three setting values are read by the hub on opening.
        Assert.False(hub.PINLoginAllow || hub.AnalyticsMode || hub.IsDebugMode);

        // Changed and saved: stored, back at Home.
        var page = await OnMain(async () =>
        {
            (hub.PINLoginAllow, hub.AnalyticsMode, hub.DeviceName) = (true, true, "Kasa 1");
            // Save navigates back to Home.
            await hub.SaveCommand.ExecuteAsync(null);
            return Current;
        });
        Assert.IsType<HomePage>(page);
        // The hub's AnalyticsMode switch is stored as the number 3 when on.
        Assert.Equal((true, 3, "Kasa 1"), (Settings.AllowPINLogin, Settings.AnalyticsMode, Settings.DeviceName));

        // Language en -> sk -> cs: the texts follow.
        hub = await OpenHubAsync();
        // Each language is selected in turn. Right after each switch, the stored setting, the view
        // model's title and the page's title are captured.
        var titles = await OnMain(() => Task.FromResult(new[] { "en", "sk", "cs" }.Select(code =>
        {
            hub.SelectedLanguage = hub.Languages.Single(l => l.Code == code);
            return (Settings.CultureInfo, hub.Title, Current.Title);
        }).ToList()));
        // The expected titles come from the resource for each culture. The view model and the page
        // must both show that text.
        Assert.Equal(new[] { "en", "sk", "cs" }.Select(code =>
        {
            var text = AppResources.ResourceManager.GetString(nameof(AppResources.TitleSetupHome), new CultureInfo(code));
            return (code, text, text);
        }), titles);
        // Three distinct titles prove the language really changed at every step.
        Assert.Equal(3, titles.Select(t => t.Item2).Distinct().Count());

        // Five taps on the header show the debug tools.
        var shown = await OnMain(() => Task.FromResult(Enumerable.Range(0, 5).Select(_ =>
        {
            // Only the fifth click shows the delete tool, so the result is four false values and
            // then true.
            hub.DebugModeClickCommand.Execute(null);
            return hub.ShowDeleteTenant;
        }).ToList()));
        Assert.Equal(new[] { false, false, false, false, true }, shown);
        await OnMain(() => { hub.OpenDbFolderCommand.Execute(null); return Task.CompletedTask; });
        // On this host, opening the DB folder fails and logs "OpenDbFolder zlyhalo".
        Assert.Contains("OpenDbFolder zlyhalo", ReadLogs());

        // Delete the store's DB: confirmed, the user signed out, the store and its DB gone; the app then says it
        // restarts. The restart would end this process: the user leaves that last message unanswered.
        var dbPath = Path.Combine(TenantPaths.GetDbFolder(), TenantPaths.GetDataDbName(tenantId));
        Assert.True(File.Exists(dbPath));
        // Two answers are queued: the confirmation, then Unanswered for the restart message, so
        // that dialog never returns.
        HostUi.Answers.Enqueue(AppResources.SetupDeleteTenantConfirmBtn);
        HostUi.Answers.Enqueue(HostUi.Unanswered);
        // The task is discarded because the command waits on the unanswered dialog. Awaiting it
        // would hang the test.
        _ = OnMain(() => hub.DeleteTenantDbCommand.ExecuteAsync(null));
        WaitFor(() => HostShowed(AppResources.SetupDeleteTenantDoneCloseMsg), "the done message");
        Assert.False(File.Exists(dbPath));
        Assert.False(Services.GetRequiredService<IAuthPerson>().IsPersonLogin);
        // What the next start reads: the store is not in the list.
        Assert.DoesNotContain(tenantId, File.ReadAllText(TenantPaths.GetTenantsFilePath()));
        Assert.DoesNotContain(HostUi.Shown, l => l.Contains("AppInstance.Restart"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnattendedModeForcesItsOptionsOnSave(bool unattended)
    {
        // Both runs set the same six options. Only UnattendMode differs between them.
        await using var keep = new Keep(HubKeys);
        await SignInNewLocalStoreAsync("Unattend");
        var hub = await OpenHubAsync();
        await OnMain(async () =>
        {
            (hub.UnattendMode, hub.IsWebBrowserAvailable, hub.SendCrashAutomatic) = (unattended, true, false);
            (hub.AutoStart, hub.UseWebView, hub.AlwaysOpenSale) = (true, true, true);
            await hub.SaveCommand.ExecuteAsync(null);
        });
        // With unattended mode on, Save overrides the options: browser off, crash reports on, and
        // autostart, web view and always-open-sale off. With it off, the values are kept as set:
        // (true, false, true, true, true).
        Assert.Equal(unattended, Settings.UnattendMode);
        Assert.Equal(unattended
                ? (false, true, false, false, false)
                : (true, false, true, true, true),
            (Settings.IsWebBrowserAvailable, Settings.SendCrashAutomatic, Settings.AutoStart, Settings.UseWebView, Settings.AlwaysOpenSale));
    }

    // ------------------------------------------------------------------ logs

    [Fact]
    public async Task LogFilesAreWrittenAndRolledAndTheDebugSwitchChangesTheLevelAtOnce()
    {
        await using var keep = new Keep(HubKeys);
        await SignInNewLocalStoreAsync("Logy");
        Settings.DebugMode = false;
        // At Warning level, information entries are dropped and warnings are written.
        LogTools.SetLoggingMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
        var mark = Guid.NewGuid().ToString("N");
        LogTools.LogInfo("Test", "info-before-" + mark);
        LogTools.LogWarning("Test", "warning-" + mark);
        var logs = ReadLogs();
        Assert.Contains("warning-" + mark, logs);
        Assert.DoesNotContain("info-before-" + mark, logs);

        // Debug mode switched on and saved in the hub: information is written from then on; off again: not.
        foreach (var debug in new[] { true, false })
        {
            // The hub is reopened on each pass because Save navigates to Home.
            var hub = await OpenHubAsync();
            await OnMain(async () => { hub.DebugMode = debug; await hub.SaveCommand.ExecuteAsync(null); });
            // The entry is logged right after Save, so finding it proves the level changed at
            // once.
            LogTools.LogInfo("Test", $"info-{debug}-" + mark);
        }
        logs = ReadLogs();
        Assert.Contains("info-True-" + mark, logs);
        Assert.DoesNotContain("info-False-" + mark, logs);

        // A file past 250 kB rolls over to the next one.
        var before = Directory.GetFiles(LogTools.LogDir, "log_2*.log");
        var line = new string('x', 500);
        // 600 lines of 500 characters make 300 000 characters plus prefixes, which is more than
        // the 250 kB limit.
        for (var i = 0; i < 600; i++)
            LogTools.LogWarning("Test", line);
        ReadLogs();
        // At least one log file name must be new after the burst.
        Assert.NotEmpty(Directory.GetFiles(LogTools.LogDir, "log_2*.log").Except(before));
    }

    [Fact]
    public async Task HubOfACloudStoreRegistersTheDeviceRenamesItChecksForAnUpdateAndSendsALogFile()
    {
        // The extra keys cover the cloud URLs and identity that this test and the sign-in write.
        await using var keep = new Keep([.. HubKeys, "artemisApiUrl", "serviceURL", "subDomain", "appIdent", "loginName",
            "webCoreProtocol", "webApiUrl", "webBasicCoreDomain"]);
        var store = "hub" + Guid.NewGuid().ToString("N")[..8];
        var data = Directory.CreateTempSubdirectory("cloud-hub").FullName;
        // The data folder gives the server one store with one active admin user.
        File.WriteAllText(Path.Combine(data, "users.json"), $$"""
            {"stores":[{"appIdent":"{{store}}","name":"{{store}}","venueName":"Bistro","legislative":"SK",
              "users":[{"guid":"u-{{store}}","name":"Admin","email":"admin@{{store}}.test","password":"secret","pin":"1234","active":true}]}]}
            """);
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        File.WriteAllText(Path.Combine(data, "updates", "Wrap_99.0.0.0_x64.msix"), "package");
        // Port 0 lets the system choose a free port, and the real address is read from server.Urls
        // after start.
        await using var server = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await server.StartAsync();
        var url = server.Urls.First();
        var port = new Uri(url).Port;
        (Settings.ArtemisApiUrl, Settings.ServiceURL) = (url, url);
        (Settings.WebCoreProtocol, Settings.WebApiUrl, Settings.WebBasicCoreDomain) = ("http://", "127.0.0", "1:" + port);
        (Settings.AutoUpdateEnabled, Settings.AlwaysOpenSale, Settings.DebugMode) = (false, false, false);

        // The store's user signs in on the sign-in page.
        await OnMain(async () =>
        {
            var vm = await ScreenState.SignInPageAsync();
            (vm.Name, vm.Login, vm.Password) = (store, $"admin@{store}.test", "secret");
            // The store name, email and password are the ones written to users.json above.
            await vm.LoginUserCommand.ExecuteAsync(null);
        });
        WaitFor(() => OnMain(() => Task.FromResult(Location)).Result.StartsWith("//HomePage"), "//HomePage");
        Assert.Equal(TenantType.Cloud, Services.GetRequiredService<ITenantContext>().ActiveTenant.Type);

        // An unregistered device: the hub offers the registration, which registers it.
        AppServices.GetService<ILocalAuthService>().ConfigDeviceAuth.ClearCredentials();
        // Home offers the update the hub's check finds: later (installing now would close the logs, as before an exit).
        HostUi.Answers.Enqueue(AppResources.UpdateLater);
        // Opening the hub starts the update check. The Later answer is queued for Home's update
        // offer.
        var hub = await OpenHubAsync();
        Assert.True(hub.ShowDeviceRegister);
        await OnMain(() => hub.RegisterDeviceCommand.ExecuteAsync(null));
        // Registration hides the offer and leaves the API service with an active device.
        Assert.False(hub.ShowDeviceRegister);
        Assert.True(App.ApiService.IsActiveDevice);

        // The update check at opening finds the newer package; download hands it to the installer.
        WaitFor(() => hub.IsUpdate, "the update notice");
        // The hub reports the version taken from the package name.
        Assert.Equal("99.0.0.0", hub.VerziaAppUpdate);

        // A new device name is pushed to the cloud on save.
        var name = "Kasa " + store;
        await OnMain(async () => { hub.DeviceName = name; await hub.SaveCommand.ExecuteAsync(null); });
        // The server writes the device name to devices.json in its data folder, so the test polls
        // that file.
        WaitFor(() => File.Exists(Path.Combine(data, "devices.json")) && File.ReadAllText(Path.Combine(data, "devices.json")).Contains(name), "the device name in the cloud");

        // Send a log file: the chooser opens on the log folder, the file picked reaches the cloud.
        hub = await OpenHubAsync();
        // A warning with a unique mark guarantees the log file sent later holds a line to find.
        LogTools.LogWarning("Test", "send-me-" + store);
        // The command is not awaited and the chooser opens later, so the page is polled from the
        // test thread.
        await OnMain(() => { hub.LogsPickLogCommand.Execute(null); return Task.CompletedTask; });
        WaitFor(() => OnMain(() => Task.FromResult(Current)).Result is BasicChooseFileInDirectoryPage, "the file chooser");
        var file = await OnMain(() =>
        {
            var chooser = (BasicChooseFileInDirectoryViewModel)Current.BindingContext;
            Assert.Equal(LogTools.LogDir, chooser.Path);
            // The tap: the list's selection (bound to SelectedFile) runs the choice.
            chooser.SelectedFile = chooser.FilesInDir.First(f => f.Name.StartsWith("log_2"));
            return Task.FromResult(chooser.SelectedFile);
        });
        // The server appends what it receives to events.log, so both the marked line and the file
        // name must appear there.
        WaitFor(() => File.Exists(Path.Combine(data, "events.log")) && File.ReadAllText(Path.Combine(data, "events.log")).Contains("send-me-" + store), "the log file in the cloud");
        Assert.Contains(file.Name, File.ReadAllText(Path.Combine(data, "events.log")));
        WaitFor(() => HostShowed("toast: Údaje boli úspeše odoslané do služby."), "the sent toast");
        // After sending, the chooser closes and the hub is on top again.
        Assert.IsType<SetupHomePage>(await OnMain(() => Task.FromResult(Current)));

        // Download: the package goes to the installer, which on this host's Windows version defers to a restart.
        LogTools.SetLoggingMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
        await OnMain(() => TapRow("Download app"));
        // The test passes once the installer logs that it deferred the registration.
        WaitFor(() => ReadLogs().Contains("odlozena registracia vyzaduje Windows 10 2004+"), "the installer's answer");
        // The level goes back to Warning.
        LogTools.SetLoggingMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
    }
}
