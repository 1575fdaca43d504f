/*
 * Drives the running program's Sarah screens from xUnit: each test snapshots shared state in
 * SarahState, creates and signs in to a fresh local store, writes a Sarah config with the devices
 * given and starts the service, then works the console, setup page, device editor and pickers
 * through their view models and visual trees. UI reads and commands go through OnMain onto the
 * main thread, and Shown<T> polls the Shell until the expected page appears, so each navigation
 * finishes before the next assertion. The tests share the "Program" collection, so xUnit runs them
 * one after another against the same program and its static settings.
 */
using System.Reflection;
using Galviren.Devices.Aegas;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Sarah;
using Wrap.Components;
using Wrap.Helpers;
using Wrap.Platforms.Windows.Services;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using DeviceType = Sarah.DeviceType;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// The Sarah console, setup, device editor and device pickers on the started program: a new local store's admin signed in, the Sarah console reached from the
/// menu, the setup page, the device editor and the pickers driven through their view models and panels.
/// Each test puts back the Preferences, the stores, the active store and Sarah's config and running state.
/// </summary>
[Collection("Program")]
public class ScreenSarahTests
{
    /// <summary>What the tests change that others read: put back on Dispose.</summary>
    private sealed class SarahState : IDisposable
    {
        /// <summary>
        /// Created in the constructor before the test changes anything, and disposed in Dispose
        /// right after the navigation back to the sign-in page.
        /// </summary>
        private readonly WrapDataState _data;
        /// <summary>
        /// Active tenant id at construction. When it is null, Dispose leaves whichever store the
        /// test made active.
        /// </summary>
        private readonly string? _tenant;
        /// <summary>
        /// _running is true only when the state was exactly Started, so any other state makes
        /// Dispose stop the service. _signedIn decides whether Dispose clears the user: a sign-in
        /// made before the test is left in place.
        /// </summary>
        private readonly bool _running, _signedIn;

        /// <summary>
        /// Reads everything it restores before the test touches it, so the using declaration in
        /// each test puts it back even when an assertion throws.
        /// </summary>
        public SarahState()
        {
            // Runs before any ProgramStart.Services lookup below, so the snapshot is taken only
            // once the program it waits on is ready.
            ProgramStart.Wait();
            // Constructed before the new store is created, so its snapshot predates anything
            // SignedInWithSarah writes.
            _data = new WrapDataState();
            _tenant = ProgramStart.Services.GetRequiredService<ITenantContext>().ActiveTenantId;
            _running = WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started;
            _signedIn = ProgramStart.Services.GetRequiredService<IAuthPerson>().IsPersonLogin;
        }

        /// <summary>
        /// Runs in a fixed order: leave the test's pages, restore data, restore tenant and sign-in,
        /// then bring the service back. The service step comes last so it reads the restored
        /// settings.
        /// </summary>
        public void Dispose()
        {
            // Navigates on the main thread and blocks on the result, because Dispose is
            // synchronous. Leaving first means no page of the test is still shown while the data
            // beneath it is put back.
            OnMain(() => Shell.Current.GoToAsync("//SignInPage")).GetAwaiter().GetResult();
            _data.Dispose();
            // SetActive's result is not checked here, unlike in SignedInWithSarah.
            if (_tenant != null) ProgramStart.Services.GetRequiredService<ITenantContext>().SetActive(_tenant);
            if (!_signedIn) ProgramStart.Services.GetRequiredService<IAuthPerson>().ClearUser();
            // The config is reloaded before Start or Stop, so a restarted service runs on the
            // settings as they stand after the restore above, not on the test's config.
            WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
            WrapServiceWindows.SarahServiceAction(_running ? ServiceAction.Start : ServiceAction.Stop);
        }
    }

    /// <summary>
    /// ProgramStart.OnMain takes a function that yields a result, so the async action is wrapped to
    /// return a throwaway 0.
    /// </summary>
    private static Task OnMain(Func<Task> action) => ProgramStart.OnMain(async () => { await action(); return 0; });

    /// <summary>
    /// The action runs on the main thread and its value is wrapped in a completed task. Void
    /// commands are called through this overload as "() =&gt; { ...; return 0; }".
    /// </summary>
    private static Task<T> OnMain<T>(Func<T> action) => ProgramStart.OnMain(() => Task.FromResult(action()));

    /// <summary>The page the Shell shows once it is a T.</summary>
    private static async Task<T> Shown<T>() where T : Page
    {
        // Polls up to 200 times at 50 ms, so roughly ten seconds plus the main-thread round trips
        // before it gives up.
        for (var i = 0; i < 200; i++)
        {
            if (await OnMain(() => Shell.Current.CurrentPage) is T page)
            {
                // Even after a match it pauses another 50 ms before returning, so the caller reads
                // the page's BindingContext only after that extra delay.
                await Task.Delay(50);
                return page;
            }
            await Task.Delay(50);
        }
        // The message names the Shell location actually reached, which shows where navigation
        // stopped instead.
        throw new TimeoutException(typeof(T).Name + " not shown; shown: " + await OnMain(() => Shell.Current.CurrentState.Location.OriginalString));
    }

    /// <summary>A new local store, active, its admin signed in on the sign-in page; Sarah on a new profile with the config given.</summary>
    private static async Task SignedInWithSarah(params ConfigDevice[] devices)
    {
        // "N" formats the GUID as 32 hex digits without hyphens and [..6] keeps the first six, so
        // each call names a different store.
        var store = WrapDataFixture.Store("Scr" + Guid.NewGuid().ToString("N")[..6]);
        // LocalTenantInitializer is resolved from a scope that is disposed once the store is
        // created and made active.
        using (var scope = ProgramStart.Services.CreateScope())
        {
            var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store);
            // The null-forgiving created! throws NullReferenceException if creation returned null.
            // SetActive must return true for the test to go on.
            Assert.True(ProgramStart.Services.GetRequiredService<ITenantContext>().SetActive(created!.TenantId));
        }
        await OnMain(async () =>
        {
            // Signs in through the sign-in page's view model, the same way the user would by
            // typing and pressing the button.
            var vm = await ScreenState.SignInPageAsync();
            vm.Login = store.AdminLogin;
            vm.Password = store.AdminPassword;
            await vm.LoginUserCommand.ExecuteAsync(null);
        });
        // Waiting for HomePage proves the login went through before any Sarah setting changes.
        await Shown<HomePage>();

        // A new profile keeps this config apart from earlier saves. NoWizard true lets the console
        // open directly; the first fact shows that NoWizard false with no saved config opens the
        // wizard.
        Settings.Sarah.Profile = "scr" + Guid.NewGuid().ToString("N")[..6];
        Settings.Sarah.NoWizard = true;
        Settings.Sarah.HttpServer = true;
        Settings.Sarah.SignalRServer = false;
        // FreePort gives an unused port for the POS server, so the started service does not
        // collide with anything already listening.
        var config = new ConfigDriver { POSServerPort = FreePort() };
        config.ConfigDevices.AddRange(devices);
        // allowEmptyDevices lets SetSetting accept a config with no devices, which is what the
        // calls SignedInWithSarah() with no arguments produce.
        Assert.True(SarahSettingsMethods.SetSetting(config, allowEmptyDevices: true));
        // ReloadConfig comes before Start so the service starts on the config just saved.
        WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
    }

    /// <summary>
    /// One Aegas device with the single code given, in eKasaAndPayTerminal mode.
    /// </summary>
    private static ConfigDevice Aegas(string code) => new()
    {
        DeviceType = DeviceType.Aegas, Codes = { code },
        ConfigDeviceInternal = new ConfigAegas { DeviceMode = PegasDeviceMode.eKasaAndPayTerminal },
    };

    private static async Task<SarahLogPage> OpenConsole()
    {
        // Reaches the console through its menu item, as the user does, which is why Shell.Current
        // is cast to AppShell.
        await OnMain(() => ((AppShell)Shell.Current).NavigateToMenuItemAsync("MnuItemSarahLogs"));
        return await Shown<SarahLogPage>();
    }

    /// <summary>The user's tap on the first shown control whose tap runs the handler named: fired as MAUI fires it.</summary>
    private static void Tap(Element root, string handler)
    {
        // TapGestureRecognizer keeps its Tapped handler in a non-public instance field, read here
        // by reflection. The handler's method name is what identifies the control.
        var field = typeof(TapGestureRecognizer).GetField("Tapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Walks all visual descendants and takes the first visible View that has a tap recognizer
        // whose handler method has the given name. First throws InvalidOperationException when
        // none matches.
        var view = ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<View>().First(v => v.IsVisible &&
            v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => (field.GetValue(t) as Delegate)?.Method.Name == handler));
        // Calls the recognizer's non-public SendTapped with the view as sender and a null
        // parameter. This is the path MAUI's own tap takes, so the page's handler runs unchanged.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), new object?[] { view, null });
    }

    /// <summary>
    /// Returns the first visual descendant of type T. First throws when the tree holds none.
    /// </summary>
    private static T Find<T>(Element root) where T : Element =>
        ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>().First();

    /// <summary>
    /// The preset key passed to AddDeviceCommand chooses the device kind, and the editor page it
    /// opens hands back its view model.
    /// </summary>
    private static async Task<SarahSetupDevicePageViewModel> AddPreset(SarahSetupPageViewModel setup, string preset)
    {
        await OnMain(() => { setup.AddDeviceCommand.Execute(preset); return 0; });
        return (SarahSetupDevicePageViewModel)(await Shown<SarahSetupDevicePage>()).BindingContext;
    }

    [Fact]
    public async Task ConsoleShowsTheLiveStateStartsAndStopsPagesLogsAndReachesItsPages()
    {
        // The using declaration restores everything SarahState captured even when an assertion
        // fails partway.
        using var state = new SarahState();
        await SignedInWithSarah(Aegas("bill1"));
        // These two settings are read when the toolbar is built, so the enabled checks further
        // down depend on them.
        Settings.Sarah.CountryCode = 0;
        Settings.Sarah.IsPortos = false;

        var page = await OpenConsole();
        var vm = (SarahLogPageViewModel)page.BindingContext;
        // The panel and its ButtonText are read on the main thread. While the service runs, the
        // button offers Stop.
        var panel = await OnMain(() => Find<ServerStatusPanel>(page));
        Assert.Equal(Properties.AppResources.SarahStop, await OnMain(() => panel.ButtonText));
        // Counts the device cards whose parent view is visible. There is exactly one for the
        // single Aegas device.
        Assert.Equal(1, await OnMain(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<DeviceStatusCard>().Count(c => ((View)c.Parent).IsVisible)));

        // the panel's start/stop button: stopped, then started again
        await OnMain(() => { Tap(panel, "OnStartStopTapped"); return 0; });
        // SpinUntil polls for up to 5000 ms. Stoped is the enum member's spelling.
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Stoped, 5000));
        // The panel's text is read only after a pause, because it changes after the service state
        // does.
        await Task.Delay(700);
        Assert.Equal(Properties.AppResources.SarahStart, await OnMain(() => panel.ButtonText));

        // the log list: 20 rows, 20 more, paused while new lines come, a refresh shows them
        for (var i = 0; i < 45; i++) GlobalSarah.ServerManager.LogAction("screen test line " + i);
        await OnMain(() => { vm.RefreshDataCommand.Execute(null); return 0; });
        await Task.Delay(100);
        Assert.Equal(20, await OnMain(() => vm.DisplayedLogData!.Count));
        Assert.True(vm.HasMoreLogs);
        await OnMain(() => { vm.LoadMoreLogsCommand.Execute(null); return 0; });
        Assert.Equal(40, vm.DisplayedLogData!.Count);
        // Pausing auto refresh switches the icon to play_arrow, and new lines then stop reaching
        // the list by themselves.
        await OnMain(() => { vm.ToggleAutoRefreshCommand.Execute(null); return 0; });
        Assert.Equal("play_arrow", vm.AutoRefreshIcon);
        // The top row is kept, and 200 ms after a new line is logged it must still be on top,
        // which shows the pause holds.
        var first = vm.DisplayedLogData[0];
        GlobalSarah.ServerManager.LogAction("screen test paused line");
        await Task.Delay(200);
        Assert.Equal(first, await OnMain(() => vm.DisplayedLogData[0]));
        // A manual refresh still works while paused and puts the newest line first.
        await OnMain(() => { vm.RefreshDataCommand.Execute(null); return 0; });
        await Task.Delay(100);
        Assert.Contains("screen test paused line", await OnMain(() => vm.DisplayedLogData[0]));

        // the current log by e-mail: the host's mail program gets the message
        await OnMain(() => { vm.EmailLogsActualCommand.Execute(null); return 0; });
        // HostUi.Shown records what the host was asked to open. A mailto: entry means the mail
        // program was handed the message.
        Assert.True(SpinWait.SpinUntil(() => WindowsHost.HostUi.Shown.Any(l => l.Contains("mailto:")), 5000));

        // a log file chosen in the log folder goes to the cloud (the stand-in keeps its events)
        var cloudData = Directory.CreateTempSubdirectory().FullName;
        // Port 0 lets the OS pick a free port, which Address(cloud) reads back. await using stops
        // the server when the test ends.
        await using var cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", cloudData]);
        await cloud.StartAsync();
        // ServiceURL points the app at this server, so the upload goes there.
        Settings.ServiceURL = Address(cloud);
        await OnMain(() => { vm.EmailLogsPickLogCommand.Execute(null); return 0; });
        var chooser = (BasicChooseFileInDirectoryViewModel)(await Shown<BasicChooseFileInDirectoryPage>()).BindingContext;
        // Setting SelectedFile is the user's pick. The assignment returns the file item, whose
        // Name must then appear in events.log.
        var picked = await OnMain(() => chooser.SelectedFile = chooser.FilesInDir.First());
        // Picking a file returns to the console on its own.
        await Shown<SarahLogPage>();
        var events = Path.Combine(cloudData, "events.log");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(events) && File.ReadAllText(events).Contains(picked.Name!), 5000));

        // the toolbar: enabled as the settings say; setup stops the running service and it runs again on return
        Assert.True(page.ToolbarItems.Single(t => t.Command == vm.DeviceLocationCommand).IsEnabled);
        Assert.False(page.ToolbarItems.Single(t => t.Command == vm.PortosSetupCommand).IsEnabled);
        // The service is started again because the tap earlier stopped it. Without this, the stop
        // made by opening setup could not be observed.
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
        await OnMain(() => { vm.NavSetupCommand.Execute(null); return 0; });
        await Shown<SarahSetupPage>();
        // The service is already stopped by the time the setup page shows.
        Assert.Equal(ServiceStateEnum.Stoped, WrapServiceWindows.SarahServiceState());
        await OnMain(() => Shell.Current.GoToAsync(".."));
        await Shown<SarahLogPage>();
        // Going back to the console restarts the service within five seconds.
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started, 5000));
        await OnMain(() => { vm.DeviceLocationCommand.Execute(null); return 0; });
        await Shown<SarahSetupDeviceLocation>();
        await OnMain(() => Shell.Current.GoToAsync(".."));
        await Shown<SarahLogPage>();
        await OnMain(() => { vm.WizzardCommand.Execute(null); return 0; });
        await Shown<SarahSetupWizardPage>();
        // with a Portos device set up, its setup page opens (in the browser when the web view is off)
        await OnMain(() => Shell.Current.GoToAsync("//HomePage"));
        Settings.Sarah.IsPortos = true;
        Settings.Sarah.PortosSetupUrl = "http://127.0.0.1:3010/";
        // With the web view off, the Portos setup URL is opened through the host, which shows up
        // as an "open " entry in HostUi.Shown.
        Settings.UseWebView = false;
        page = await OpenConsole();
        vm = (SarahLogPageViewModel)page.BindingContext;
        Assert.True(page.ToolbarItems.Single(t => t.Command == vm.PortosSetupCommand).IsEnabled);
        await OnMain(() => { vm.PortosSetupCommand.Execute(null); return 0; });
        Assert.True(SpinWait.SpinUntil(() => WindowsHost.HostUi.Shown.Any(l => l == "open http://127.0.0.1:3010/"), 5000));

        // with no saved config (a new profile, as a first start has) and the wizard not dismissed: the wizard
        await OnMain(() => Shell.Current.GoToAsync("//HomePage"));
        // A profile never saved stands for a first start with no config.
        Settings.Sarah.Profile = "none" + Guid.NewGuid().ToString("N")[..6];
        Settings.Sarah.NoWizard = false;
        // The private static isSetting flag is set to false around the GetSetting call and the
        // navigation. Its previous value is put back in finally so later tests see it unchanged.
        var isSetting = typeof(SarahSettingsMethods).GetField("isSetting", BindingFlags.NonPublic | BindingFlags.Static)!;
        var was = isSetting.GetValue(null);
        try
        {
            isSetting.SetValue(null, false);
            SarahSettingsMethods.GetSetting();
            await OnMain(() => ((AppShell)Shell.Current).NavigateToMenuItemAsync("MnuItemSarahLogs"));
            await Shown<SarahSetupWizardPage>();
        }
        finally
        {
            isSetting.SetValue(null, was);
        }
    }

    /// <summary>
    /// Opens setup the way the user does: the console first, then its setup command. As the first
    /// fact shows, this stops the running service until the user returns.
    /// </summary>
    private static async Task<SarahSetupPageViewModel> OpenSetup()
    {
        var log = (SarahLogPageViewModel)(await OpenConsole()).BindingContext;
        await OnMain(() => { log.NavSetupCommand.Execute(null); return 0; });
        return (SarahSetupPageViewModel)(await Shown<SarahSetupPage>()).BindingContext;
    }

    /// <summary>
    /// Collects every message the view model raises from now on. The handler is never removed, so
    /// it lives as long as the view model.
    /// </summary>
    private static List<string> Messages(BaseViewModel vm)
    {
        var messages = new List<string>();
        vm.DisplayMessage += (_, e) => messages.Add(e.Message);
        return messages;
    }

    [Fact]
    public async Task SetupListsEditsAndSavesTheDevicesAndRunsTheLicenceAndChannelRequests()
    {
        using var state = new SarahState();
        await SignedInWithSarah(Aegas("bill1"));
        var vm = await OpenSetup();
        var messages = Messages(vm);
        // the menu shows the preset's text, not its key
        var efox = (await Shown<SarahSetupPage>()).ToolbarItems.Single(t => "10".Equals(t.CommandParameter)).Text;
        Assert.True(efox == Properties.AppResources.AddDeviceEfox && efox != nameof(Properties.AppResources.AddDeviceEfox), efox);
        Assert.Equal("bill1", Assert.Single(vm.DeviceList).Codes.Single());
        Assert.True(vm.IsLocalDb);
        // no licences (the feed refuses): the check runs and the count shows "checking"
        Assert.Equal(-1, await OnMain(() => vm.LicensesCount));

        // the cloud channel request goes on while the user edits: no hub answers
        vm.FregyServerUrl = $"net.tcp://127.0.0.1:{FreePort()}/";
        // The pending task is kept and awaited with a 30-second limit once the editing is done.
        var fregy = OnMain(() => vm.RequestFregyChannelCommand.ExecuteAsync(null));

        // a preset opens the editor with its rows; Done adds it, a selected row opens for editing, Delete removes it
        var device = await AddPreset(vm, "40");
        Assert.Equal(DeviceType.Scanner, device.DeviceType);
        Assert.NotEmpty(device.PropList);
        // Done adds the new scanner beside bill1, which makes two devices.
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();
        Assert.Equal(2, vm.DeviceList.Count);
        // Selecting a list row opens the editor on that same instance, so edits made there change
        // the list item directly.
        await OnMain(() => vm.SelectedConfigDevice = vm.DeviceList[1]);
        device = (SarahSetupDevicePageViewModel)(await Shown<SarahSetupDevicePage>()).BindingContext;
        Assert.Equal(vm.DeviceList[1], device.Device);
        // Codes are typed as one string, and after Done the device holds the single code scan9.
        device.DeviceCodes = "scan9";
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();
        Assert.Equal("scan9", vm.DeviceList[1].Codes.Single());
        await OnMain(() => vm.SelectedConfigDevice = vm.DeviceList[1]);
        device = (SarahSetupDevicePageViewModel)(await Shown<SarahSetupDevicePage>()).BindingContext;
        // Delete returns to setup with only bill1 left.
        await OnMain(() => device.DeleteDeviceCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();
        Assert.Single(vm.DeviceList);

        // the licence count tapped: the check again, the count the manager holds
        await OnMain(() => { vm.DoLicensesUpdateCheckCommand.Execute(null); return 0; });
        // After the explicit check the count is the manager's, 0 here, no longer the -1 shown
        // while checking.
        Assert.Equal(0, await OnMain(() => vm.LicensesCount));
        // five taps on the title unlock debug mode
        for (var i = 0; i < 5; i++) await OnMain(() => { vm.DebugModeClickCommand.Execute(null); return 0; });
        Assert.True(vm.IsDebugMode);

        await fregy.WaitAsync(TimeSpan.FromSeconds(30));
        // The resource text is cut at its first '{' placeholder, because the rest is filled with
        // error details. A text such as "Request failed: {0}" is matched by the prefix "Request
        // failed: ".
        Assert.Contains(messages, m => m.StartsWith(Properties.AppResources.FregyChannelRequestFailed.Split('{')[0]));
        Assert.False(vm.HasFregyChannel);
        vm.FregyDestinationGroup = "grp-7";
        // Copy puts the destination group on the system clipboard, read back through MAUI's
        // Clipboard.
        await OnMain(() => vm.CopyFregyChannelCommand.ExecuteAsync(null));
        Assert.Equal("grp-7", await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync());

        // Save on a local store: HTTP on, the cloud servers off whatever the switches say; back on the console
        vm.IsFregyServer = false;
        vm.IsConnectToServer = true;
        vm.IsDiscoveryServer = true;
        vm.IsHttpServer = false;
        vm.ClientKey = "pos 1";
        await OnMain(() => vm.SaveCommand.ExecuteAsync(null));
        await Shown<SarahLogPage>();
        // The client key is stored URL-escaped: the space in "pos 1" becomes %20.
        Assert.Equal("pos%201", Settings.Sarah.ClientKey);
        Assert.True(Settings.Sarah.HttpServer);
        Assert.False(Settings.Sarah.SignalRServer);
        Assert.False(Settings.Sarah.DiscoveryServer);
        Assert.False(Settings.Sarah.PublishHttpInMDns);
        // Reading the saved config back shows the deleted scanner gone and only bill1 kept.
        Assert.Equal("bill1", Assert.Single(SarahSettingsMethods.GetSetting().ConfigDevices).Codes.Single());
        // the service the setup stopped runs again with the saved config
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started, 5000));

        // opened again, the page shows the client key as typed, and saving it again keeps it
        vm = await OpenSetup();
        // The page unescapes the stored key for display.
        Assert.Equal("pos 1", vm.ClientKey);
        await OnMain(() => vm.SaveCommand.ExecuteAsync(null));
        await Shown<SarahLogPage>();
        // Saving the shown key again does not escape it twice: it stays pos%201 and does not
        // become pos%25201.
        Assert.Equal("pos%201", Settings.Sarah.ClientKey);
    }

    [Fact]
    public async Task CloudChannelRequestedOnTheSetupPageRunsTheHubsJobsOnTheDevices()
    {
        using var state = new SarahState();
        var cloudData = Directory.CreateTempSubdirectory().FullName;
        var mssPort = FreePort();
        // --mss-port fixes the hub's port, so the setup page can be pointed at it.
        await using var cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", cloudData, "--mss-port", mssPort.ToString()]);
        await cloud.StartAsync();
        // The client talks to the cloud server's HTTP address to post jobs through the hub.
        using var http = new HttpClient { BaseAddress = new Uri(Address(cloud)) };
        await SignedInWithSarah(Aegas("bill1"));
        var vm = await OpenSetup();
        var messages = Messages(vm);

        // the channel request: the hub hands out a group, kept in the settings
        vm.FregyServerUrl = $"http://127.0.0.1:{mssPort}/";
        await OnMain(() => vm.RequestFregyChannelCommand.ExecuteAsync(null));
        // The group the hub handed out is read from the settings, then checked in the message, on
        // the page and in the server's event log.
        var group = Settings.Sarah.FregyDestinationGroup;
        Assert.Contains(string.Format(Properties.AppResources.FregyChannelAssigned, group), messages);
        Assert.Equal(group, vm.FregyDestinationGroup);
        var events = Path.Combine(cloudData, "events.log");
        Assert.Contains($"gets the group {group}", File.ReadAllText(events));

        // saved with the channel on: Sarah's messaging server connects and registers with the group
        vm.IsFregyServer = true;
        // Saving with the channel on stops the service and starts it again with a messaging server
        // in the new config.
        await OnMain(() => vm.SaveCommand.ExecuteAsync(null));
        await Shown<SarahLogPage>();
        // Waits up to 20 seconds for a running messaging server whose state reports a connected
        // device.
        Assert.True(SpinWait.SpinUntil(() => GlobalSarah.ServerManager.Servers.OfType<Galviren.Devices.ServerService.MessagingServer>()
            .Any(s => s.IsRunning && s.ServerState.DeviceConnected), 20000));
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(events).Contains($"groups [{group}]"), 5000));

        // jobs sent through the hub: a bill on the Pegas device, an unknown device's error, a group nobody holds
        async Task<string> Job(string target, string device) => await (await http.PostAsync("/mss/jobs/" + target, new StringContent(
            Newtonsoft.Json.JsonConvert.SerializeObject(new Galviren.SarahJob { TaskGuid = "t-" + device, CommandName = "SendXml", JobData = new Galviren.JobData
            {
                Command = Galviren.Command.PrintBill, DeviceCode = device, Bill = new Galviren.Bill
                {
                    Guid = Guid.NewGuid().ToString(), EKasaData = Galviren.EKasaData.Empty, RoundingTotal = new Galviren.BillPayment(),
                    BillItems = { new Galviren.BillItem { ItemType = Galviren.ItemType.Item, Name = "Káva", Quantity = 1, UnitPrice = 1.80m, Price = 1.80m, UnitText = "ks", Dph = new Galviren.VatRate { Value = 23 } } },
                    Payments = { new Galviren.BillPayment { MediumOfPayment = Galviren.MediumOfPayment.Cash, PaymentValue = 1.80m } },
                },
            } })))).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // The answer is deserialized as a SarahJob that carries exactly one server answer, whose
        // bill number must be positive.
        var answer = Newtonsoft.Json.JsonConvert.DeserializeObject<Galviren.SarahJob>(await Job(group, "bill1"))!;
        Assert.Equal("t-bill1", answer.TaskGuid);
        Assert.True(Assert.Single(answer.ServerAnswer).BillNo > 0);
        // An unknown device code still gets a success status, but the body is a SarahException
        // that names the code.
        var error = Newtonsoft.Json.JsonConvert.DeserializeObject<Galviren.SarahException>(await Job(group, "NOPE"))!;
        Assert.Equal("t-NOPE", error.TaskGuid);
        Assert.Contains("NOPE", error.Message);
        // A group no device has registered gets a 404, which EnsureSuccessStatusCode turns into
        // the exception checked here.
        var nobody = await Assert.ThrowsAsync<HttpRequestException>(() => Job("nobody", "bill1"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, nobody.StatusCode);
    }

    /// <summary>
    /// Reads the current page right after the open command completes, with no polling, so it relies
    /// on the command finishing its navigation before it returns. Assert.IsType fails on any other
    /// view model.
    /// </summary>
    private static async Task<T> Picker<T>(Func<Task> open) where T : BaseViewModel
    {
        await OnMain(open);
        var page = await OnMain(() => Shell.Current.CurrentPage);
        return Assert.IsType<T>(page.BindingContext);
    }

    [Fact]
    public async Task EditorRowsEditTheConfigThePickedPortAndTheEkasaFilesFillItDoneAndHelp()
    {
        using var state = new SarahState();
        await SignedInWithSarah();
        var setup = await OpenSetup();

        // the fiscal printer's rows from its config; the serial port picked sets RS232 and the port
        var device = await AddPreset(setup, "10");
        // The editor's device holds the fiscal printer's own config object, so settings made
        // through the editor show up in efox.
        var efox = Assert.IsType<Galviren.Devices.Efox.ConfigFPElcom>(device.Device.ConfigDeviceInternal);
        var rows = device.PropList.Count;
        Assert.True(rows > 0);
        var picker = await Picker<SarahSetupSerialPortsViewModel>(() => device.ChooseSerialPortCommand.ExecuteAsync(null));
        // NoPortsFound must agree with whether the port list is empty.
        Assert.Equal(picker.SerialPorts.Count == 0, picker.NoPortsFound);
        // the user's tap on a row (with no port here, a row as a COM7 would give)
        await OnMain(() =>
        {
            // Where the machine has no serial port, one row is added so that a selection can still
            // be made.
            if (picker.NoPortsFound) picker.SerialPorts.Add(new SerialPortItem { Name = "COM7", Description = "COM7", PortNo = 7 });
            // Selecting a row is the pick. It closes the picker and sets RS232 and the port number
            // on the config.
            picker.SelectedSerialPort = picker.SerialPorts[0];
            return 0;
        });
        await Shown<SarahSetupDevicePage>();
        Assert.Equal(Galviren.Devices.Efox.ElfpConnType.Rs232, efox.CommType);
        Assert.Equal(picker.SelectedSerialPort.PortNo, efox.Port);
        Assert.NotEmpty(device.PropList);

        // Help opens the device type's page
        await OnMain(() => { device.HelpCommand.Execute($"{HelpKeys.ForSlug("sarah-device")}.{device.DeviceType}"); return 0; });
        Assert.True(SpinWait.SpinUntil(() => WindowsHost.HostUi.Shown.Any(l => l.StartsWith("open ") && l.Contains("EcrDevice")), 5000));
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();

        // eKasa (PayKverkom): the certificate and the identity files chosen fill its config
        device = await AddPreset(setup, "65");
        var kverkom = Assert.IsType<Wrap.Devices.PayKverkom.ConfigPayKverkom>(device.Device.ConfigDeviceInternal);
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The namespace written into both XML files below.
        const string ns = "http://financnasprava.sk/ekasa/udaje/schema/v2";
        File.WriteAllText(Path.Combine(dir, "auth.xml"), $"<AuthData xmlns=\"{ns}\"><KeyStoreType>PKCS12</KeyStoreType><Data>QUJD</Data><CertificateAlias>88812345678900001</CertificateAlias></AuthData>");
        File.WriteAllText(Path.Combine(dir, "id.xml"), $"<IdentityData xmlns=\"{ns}\"><Dic>2020123456</Dic><CorporateBodyFullName>Bistro s.r.o.</CorporateBodyFullName>" +
            "<OrganizationUnit><CashRegisterCode>88812345678900002</CashRegisterCode><CashRegisterType>STANDARD</CashRegisterType></OrganizationUnit>" +
            "<PhysicalAddress><Municipality>Nitra</Municipality><StreetName>Hlavna</StreetName><BuildingNumber>5</BuildingNumber><PropertyRegistrationNumber>12</PropertyRegistrationNumber>" +
            "<DeliveryAddress><PostalCode>94901</PostalCode></DeliveryAddress></PhysicalAddress></IdentityData>");
        // The path is queued on the host UI before the import runs, and the import then reads that
        // file as the chosen one.
        WindowsHost.HostUi.Answers.Enqueue(Path.Combine(dir, "auth.xml"));
        await OnMain(() => device.ImportCertificateEkasaCommand.ExecuteAsync(null));
        // Certificate import takes DeviceORP from CertificateAlias and the Base64 certificate from
        // Data, unchanged.
        Assert.Equal(("88812345678900001", "QUJD"), (kverkom.DeviceORP, kverkom.ClientCertBase64));
        WindowsHost.HostUi.Answers.Enqueue(Path.Combine(dir, "id.xml"));
        await OnMain(() => device.ImportIdentityEkasaCommand.ExecuteAsync(null));
        // Identity import overwrites DeviceORP with the cash register code. The store address is
        // the street name, then the building number and the registration number joined by a slash.
        // The city is the municipality, two spaces, then the postal code.
        Assert.Equal(("88812345678900002", "2020123456", "Bistro s.r.o.", "Hlavna 5/12", "Nitra  94901"),
            (kverkom.DeviceORP, kverkom.StoreID, kverkom.StoreName, kverkom.StoreAddress, kverkom.StoreCity));
        Assert.Contains(device.PropList, r => r.Value == "Hlavna 5/12");
        // The identity is also kept in SecureStorage under the config's PrefixKeyIdIdentify key.
        Assert.Contains("88812345678900002", await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(kverkom.PrefixKeyIdIdentify));
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();

        // Done on a Portos device points the Portos setup at it; on a POS client it builds the server URL and a key
        device = await AddPreset(setup, "14");
        var portos = Assert.IsType<Wrap.Devices.Portos.ConfigPortos>(device.Device.ConfigDeviceInternal);
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();
        Assert.True(Settings.Sarah.IsPortos);
        // The Portos setup URL is built from the device's scheme (chosen by IsHttps), IP address
        // and port.
        Assert.Equal($"{(portos.IsHttps ? "https" : "http")}://{portos.IpAddress}:{portos.Port}", Settings.Sarah.PortosSetupUrl);
        device = await AddPreset(setup, "99");
        var client = Assert.IsType<Galviren.Devices.ServerService.POSClientConfig>(device.Device.ConfigDeviceInternal);
        client.ServerIP = "127.0.0.1";
        // Only the IP and port are set. Done derives the https URL with /api/v1, the PosApiClient
        // type and a GUID client key.
        client.ServerPort = 21209;
        await OnMain(() => device.NavDoneCommand.ExecuteAsync(null));
        await Shown<SarahSetupPage>();
        Assert.Equal(new Uri("https://127.0.0.1:21209/api/v1"), client.ServerUrl);
        Assert.Equal(CommClientType.PosApiClient, client.ClientType);
        Assert.True(Guid.TryParse(client.ClientKey, out _));
        // Four devices: each preset closed with Done was added, and SignedInWithSarah() started
        // with none.
        Assert.Equal(4, setup.DeviceList.Count);
    }

    [Fact]
    public async Task PickersOpenOnTheirRoutesAndShowWhatTheAdaptersReport()
    {
        using var state = new SarahState();
        await SignedInWithSarah();
        var setup = await OpenSetup();
        var device = await AddPreset(setup, "15");
        // a cash printer's editor offers the serial, paired-BT and BLE pickers on its toolbar
        var toolbar = await OnMain(() => Shell.Current.CurrentPage.ToolbarItems.Select(t => t.Command).ToList());
        // Subset only requires the three picker commands to be present; other toolbar items may
        // exist as well.
        Assert.Subset(toolbar.ToHashSet(), new HashSet<System.Windows.Input.ICommand> { device.ChooseSerialPortCommand, device.ChooseBTDeviceCommand, device.ChooseBLEDeviceCommand });

        var serial = await Picker<SarahSetupSerialPortsViewModel>(() => device.ChooseSerialPortCommand.ExecuteAsync(null));
        // The serial picker lists each port name once, so duplicates from GetPortNames count once.
        Assert.Equal(System.IO.Ports.SerialPort.GetPortNames().Distinct().Count(), serial.SerialPorts.Count);
        await OnMain(() => Shell.Current.GoToAsync(".."));
        var usb = await Picker<SarahSetupUsbDevicesViewModel>(() => device.ChooseUSBDeviceCommand.ExecuteAsync(null));
        Assert.Empty(usb.UsbDevices);
        await OnMain(() => Shell.Current.GoToAsync(".."));
        // paired Bluetooth: the adapter of a PC without Bluetooth is off
        var bt = await Picker<SarahSetupBTDevicesViewModel>(() => device.ChooseBTDeviceCommand.ExecuteAsync(null));
        // Bluetooth counts as available even though the adapter is reported as not enabled, and no
        // paired devices are listed.
        Assert.True(bt.IsBTAvailable);
        Assert.True(bt.IsBTAdapterNotEnable);
        Assert.Empty(bt.BTDevices);
        await OnMain(() => Shell.Current.GoToAsync(".."));
        // Bluetooth LE: the radio is on, the scan runs and finds nothing; a second refresh stops it
        var ble = await Picker<SarahSetupBLEDevicesViewModel>(() => device.ChooseBLEDeviceCommand.ExecuteAsync(null));
        Assert.False(ble.IsBTAdapterNotEnable);
        // Opening the BLE picker starts a scan within two seconds, and a refresh while it runs
        // ends it.
        Assert.True(SpinWait.SpinUntil(() => ble.IsBTScanning, 2000));
        await OnMain(() => { ble.RefreshDataCommand.Execute(null); return 0; });
        Assert.True(SpinWait.SpinUntil(() => !ble.IsBTScanning, 2000));
        Assert.Empty(ble.BTDevices);
        await OnMain(() => Shell.Current.GoToAsync(".."));
        // Back in the editor its rows are still filled after every picker was left without a pick.
        await Shown<SarahSetupDevicePage>();
        Assert.NotEmpty(device.PropList);
    }

    /// <summary>Every preset of the setup page opens the editor on a config of its type, with its rows, each once.</summary>
    [Fact]
    public async Task EveryPresetOpensTheEditorWithTheRowsOfItsDeviceType()
    {
        using var state = new SarahState();
        await SignedInWithSarah();
        var setup = await OpenSetup();
        var faults = new List<string>();
        // Each preset key is opened in turn and left by navigating back, so every preset starts
        // from the setup page.
        foreach (var preset in new[] { "10", "11", "14", "15", "20", "21", "22", "23", "24", "30", "40", "41", "45", "50", "51", "53", "55", "60", "65", "70", "71", "80", "99" })
        {
            var device = await AddPreset(setup, preset);
            // Problems are gathered instead of asserted one at a time, so a single run reports
            // every failing preset.
            if (device.PropList.Count == 0 || device.Device.DeviceType != device.DeviceType)
                faults.Add($"{preset} {device.DeviceType}: {device.PropList.Count} rows");
            // a network device's address is among its rows
            var ip = device.Device.ConfigDeviceInternal?.GetType().GetProperty("IpAddress")?.GetValue(device.Device.ConfigDeviceInternal) as string;
            // (FiskalPRO's preset mode Suspend has no counterpart among the editor's modes: left as it is)
            if (!string.IsNullOrEmpty(ip) && preset != "11" && !device.PropList.Any(r => r.Value == ip))
                faults.Add($"{preset} {device.DeviceType}: no row shows {ip}");
            // Leaves through back navigation, not Done.
            await OnMain(() => Shell.Current.GoToAsync(".."));
            await Shown<SarahSetupPage>();
        }
        // The failure message lists every fault, one per line.
        Assert.True(faults.Count == 0, string.Join("\n", faults));
    }

    /// <summary>
    /// Finds the row whose name is the DisplayName attribute of TConfig's property. It throws if
    /// the property or the attribute is missing, and Single throws on zero or on duplicate rows,
    /// which the rebuild checks rely on.
    /// </summary>
    private static PropSetup Row<TConfig>(SarahSetupDevicePageViewModel device, string property) =>
        device.PropList.Single(r => r.Name == typeof(TConfig).GetProperty(property)!.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()!.DisplayName);

    /// <summary>A row that decides others rebuilds the table; a setting the rebuilt table holds is shown once.</summary>
    [Fact]
    public async Task RowsThatDecideOtherRowsRebuildTheTableWithEachSettingOnce()
    {
        using var state = new SarahState();
        // The FiskalPRO device is saved before setup opens, so it is DeviceList[0] below.
        await SignedInWithSarah(new ConfigDevice
        {
            DeviceType = DeviceType.FiskalPRO, Codes = { "fp1" },
            ConfigDeviceInternal = new Galviren.Devices.FiskalPRO.ConfigFiskalPRO { AppMode = Galviren.Devices.FiskalPRO.FiskalPROMode.Communication },
        });
        var setup = await OpenSetup();
        var printer = await AddPreset(setup, "15");
        // Changing a row that other rows depend on rebuilds the table. Single then proves that
        // each setting it holds appears exactly once.
        await OnMain(() => Row<Galviren.Devices.Printers.CashPrinterConfig>(printer, "CommType").Value = "Expernal");
        Assert.Single(printer.PropList, r => r.Name == "Control printer state");
        Assert.Single(printer.PropList, r => r.Name == "Stop bits");
        await OnMain(() => Shell.Current.GoToAsync(".."));
        await Shown<SarahSetupPage>();

        await OnMain(() => setup.SelectedConfigDevice = setup.DeviceList[0]);
        var fiskal = (SarahSetupDevicePageViewModel)(await Shown<SarahSetupDevicePage>()).BindingContext;
        // With a serial connection the timeout row appears once and no IP address row is shown.
        await OnMain(() => Row<Galviren.Devices.FiskalPRO.ConfigFiskalPRO>(fiskal, "CommunicationType").Value = "SerialPort");
        Assert.Single(fiskal.PropList, r => r.Name == "Read timeout");
        Assert.DoesNotContain(fiskal.PropList, r => r.Name == "Ip address");
        // Switching the app mode to Demo brings the IP address row back while the timeout row
        // stays single.
        await OnMain(() => Row<Galviren.Devices.FiskalPRO.ConfigFiskalPRO>(fiskal, "AppMode").Value = "Demo");
        Assert.Single(fiskal.PropList, r => r.Name == "Read timeout");
        Assert.Contains(fiskal.PropList, r => r.Name == "Ip address");
    }

    /// <summary>USB vendor and product ids are shown in hex and what is typed is read as hex.</summary>
    [Fact]
    public async Task UsbIdsAreShownAndReadBackAsHex()
    {
        using var state = new SarahState();
        await SignedInWithSarah();
        var setup = await OpenSetup();
        var scale = await AddPreset(setup, "45");
        var config = (Galviren.Devices.ScaleWeight.ConfigScaleWeight)scale.Device.ConfigDeviceInternal;
        // Choosing USB communication makes the vendor and product id rows present.
        await OnMain(() => Row<Galviren.Devices.ScaleWeight.ConfigScaleWeight>(scale, "CommType").Value = "CommUsb");
        // The default ids are shown as hex text without a 0x prefix.
        Assert.Equal(("403", "6001"), (Row<Galviren.Devices.ScaleWeight.ConfigScaleWeight>(scale, "UsbVID").Value, Row<Galviren.Devices.ScaleWeight.ConfigScaleWeight>(scale, "UsbPID").Value));
        // Text typed in a row is parsed as hex: "1A86" becomes 0x1A86 (6790) and "7523" becomes
        // 0x7523 (29987).
        await OnMain(() => Row<Galviren.Devices.ScaleWeight.ConfigScaleWeight>(scale, "UsbVID").Value = "1A86");
        await OnMain(() => Row<Galviren.Devices.ScaleWeight.ConfigScaleWeight>(scale, "UsbPID").Value = "7523");
        Assert.Equal((0x1A86, 0x7523), (config.UsbVID, config.UsbPID));
    }

    /// <summary>Save refuses an active Portos beside an active printer on a Portos-bound service, and writes nothing.</summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task SaveRefusesAnActivePortosWithAPrinterOnAPortosService(bool printerActive, bool saved)
    {
        using var state = new SarahState();
        // The printer is bound to the Portos printer service, the combination that Save checks
        // for.
        var printer = new Galviren.Devices.Printers.CashPrinterConfig
        {
            CommType = Galviren.Devices.Printers.CashPrinterCommType.Service_communication_type,
            CommService = Galviren.Devices.Printers.CashPrinterCommTypeAndroidServices.P_Portos_Printer,
        };
        await SignedInWithSarah(
            new ConfigDevice { DeviceType = DeviceType.DisplayPortos, Codes = { "pms1" }, Active = true, ConfigDeviceInternal = new Wrap.Devices.Portos.ConfigPortos() },
            new ConfigDevice { DeviceType = DeviceType.CashPrinter, Codes = { "print1" }, Active = printerActive, ConfigDeviceInternal = printer });
        var setup = await OpenSetup();
        var messages = Messages(setup);
        // AutoStart is flipped so that a save can be detected by whether the setting changed.
        setup.AutoStart = !Settings.Sarah.AutoStart;
        await OnMain(() => setup.SaveCommand.ExecuteAsync(null));
        // The refusal message is present exactly when the save did not happen.
        Assert.Equal(saved, messages.All(m => m != Properties.AppResources.SarahSetupPortosNoPrinterAllowed));
        Assert.Equal(saved, Settings.Sarah.AutoStart == setup.AutoStart);
        if (saved)
        {
            // Only a successful save returns to the console and lets the service run again.
            await Shown<SarahLogPage>();
            // the service the setup stopped runs again with the saved config
            Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started, 5000));
        }
    }
}
