/*
 * Drives the running program's screens as a user would. Each test signs in or keeps a store
 * through ScreenState, sets up a Sarah profile and opens the console or settings hub. It changes
 * view-model values and runs commands on the main thread through ProgramStart.OnMain, then reads
 * settings, the saved Sarah config or files. The wizard tests check the device rows proposed per
 * country and the devices Save writes, locally and uploaded to a cloud server; the location tests
 * check the eKasa location on a running Aegas device and its validation; the last test covers the
 * NFC and GPS pages.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Galviren.Devices.Aegas;
using Galviren.Devices.PayTerm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PegasDevice;
using Sarah;
using Sarah.Core;
using Wrap.Helpers;
using Wrap.Platforms.Windows.Services;
using Wrap.Properties;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using DeviceType = Sarah.DeviceType;

namespace Wrap.Tests;

/// <summary>
/// Sarah setup wizard, eKasa register location, NFC reader and GPS monitor: the admin of a new local
/// store (or of a cloud store on the cloud stand-in) signed in, then the settings hub, the Sarah console and the pages
/// as a user goes through them.
/// </summary>
[Collection("Program")]
public class ScreenSarahWizardLocationTests
{
    [Fact]
    public async Task WizardFromTheConsoleProposesTheDesktopRowsSavesTheChosenDevicesAndTheConsoleReloadsSarah()
    {
        await using var state = await ScreenState.SignedInAsync("Wiz");
        // An empty Sarah profile, so the saved config holds only what the wizard writes.
        state.NewSarahProfile(null);
        Settings.Sarah.CountryCode = (int)CountryCode.Slovakia;

        // the console's toolbar item "WizzardToolbar"
        var log = await ScreenState.OpenConsoleAsync();
        // Tapping the toolbar command navigates; CurrentPageAsync waits for the wizard page, whose
        // BindingContext is its view model.
        await ScreenState.TapToolbarAsync(log.WizzardCommand);
        var page = await ScreenState.CurrentPageAsync<SarahSetupWizardPage>();
        var vm = (SarahSetupWizardPageViewModel)page.BindingContext;

        // this host: a desktop, no terminal model; the Slovak rows with the NFC switch
        Assert.Equal(DeviceInfoTool.AndroidDevices.None, vm.DeviceType);
        Assert.Equal(DeviceInfoTool.GetDeviceName(true), vm.DeviceInfoModel);
        // Assert.Equal compares the sequences in order, so the rows must also come in this order:
        // four eKasa rows, the payment rows, then the NFC switch.
        Assert.Equal(new[] { AppResources.DeviceWizEkasaPortos, AppResources.DeviceWizEKasaOKP, AppResources.DeviceWizEKasaEFox,
            AppResources.DeviceWizEkasaFiskalPro, AppResources.DeviceWizPayBesteron, AppResources.DeviceWizPayBesteronTID,
            AppResources.DeviceWizPayFiskalPro, AppResources.NFCReader }, vm.PropList.Select(p => p.Name));

        // the user: Besteron on, terminal id typed, NFC off, Save
        var config = GlobalSarah.Config;
        // Cleared first, so NoWizard being true afterwards shows that Save set it.
        Settings.Sarah.NoWizard = false;
        // Row values and Save run on the main thread as a tap would; OnMain needs a result, hence
        // the 0.
        await ProgramStart.OnMain(async () =>
        {
            vm.PropList.Single(p => p.Name == AppResources.DeviceWizPayBesteron).ValueSwitch = true;
            vm.PropList.Single(p => p.Name == AppResources.DeviceWizPayBesteronTID).Value = "TID42";
            vm.PropList.Single(p => p.Name == AppResources.NFCReader).ValueSwitch = false;
            await vm.NavDoneCommand.ExecuteAsync(null);
            return 0;
        });

        await ScreenState.CurrentPageAsync<SarahLogPage>();
        Assert.True(Settings.Sarah.NoWizard);
        Assert.False(Settings.UseNFCReader);
        Assert.True(Settings.Sarah.HttpServer);
        // Only Besteron was switched on, so the wizard writes a single P3Pay device coded pay1
        // whose Nexo config carries the typed terminal id.
        var saved = Assert.Single(SarahSettingsMethods.GetSetting().ConfigDevices);
        Assert.Equal(DeviceType.P3Pay, saved.DeviceType);
        Assert.Equal(new[] { "pay1" }, saved.Codes);
        Assert.Equal("TID42", ((ConfigPayTermNexo)saved.ConfigDeviceInternal).TerminalID);
        // the console got "command" New and had the service reload the config from the file
        Assert.NotSame(config, GlobalSarah.Config);
        Assert.Equal(DeviceType.P3Pay, Assert.Single(GlobalSarah.Config.ConfigDevices).DeviceType);
    }

    [Fact]
    public async Task WizardOfACloudStoreRebuildsItsRowsOnTheCountryPickerAndUploadsTheSavedDevices()
    {
        var data = Directory.CreateTempSubdirectory("wizard-cloud").FullName;
        var store = "wz" + Guid.NewGuid().ToString("N")[..8];
        // A cloud store with Slovak legislation and one active admin; the store name is random per
        // run, so the entry found later in devices.json belongs to this run.
        File.WriteAllText(Path.Combine(data, "users.json"), $$"""
            {"stores":[{"appIdent":"{{store}}","name":"{{store}}","venueName":"Bistro","legislative":"SK",
              "users":[{"guid":"u-{{store}}","name":"Admin","email":"admin@{{store}}.test","password":"secret","pin":"1234","active":true}]}]}
            """);
        await using var cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await cloud.StartAsync();
        await using var state = await ScreenState.KeepAsync();
        // The web API parts and the service URLs below all point at this cloud server, with the
        // port taken from its bound URL.
        var url = cloud.Urls.First();
        (Settings.WebCoreProtocol, Settings.WebApiUrl, Settings.WebBasicCoreDomain) = ("http://", "127.0.0", "1:" + new Uri(url).Port);
        (Settings.ArtemisApiUrl, Settings.ServiceURL) = (url, url);
        Settings.AlwaysOpenSale = false;

        // the cloud store's admin signs in on the sign-in page
        await ProgramStart.OnMain(async () =>
        {
            // The sign-in page gets the store name, login and password, then its login command
            // runs.
            var signIn = await ScreenState.SignInPageAsync();
            (signIn.Name, signIn.Login, signIn.Password) = (store, $"admin@{store}.test", "secret");
            await signIn.LoginUserCommand.ExecuteAsync(null);
            return 0;
        });
        await ScreenState.CurrentPageAsync<HomePage>();
        state.NewSarahProfile(null);
        Settings.Sarah.CountryCode = (int)CountryCode.Slovakia;

        var log = await ScreenState.OpenConsoleAsync();
        await ScreenState.TapToolbarAsync(log.WizzardCommand);
        var page = await ScreenState.CurrentPageAsync<SarahSetupWizardPage>();
        var vm = (SarahSetupWizardPageViewModel)page.BindingContext;
        // The Slovak rows are present before the country changes.
        Assert.Contains(AppResources.DeviceWizEkasaPortos, vm.PropList.Select(p => p.Name));

        // the user picks Czech legislation in the country picker: the rows are proposed anew
        await ProgramStart.OnMain(() =>
        {
            // The picker is the only one in the BasicSection layout; its item is chosen by value,
            // the enum name Czech.
            var picker = ((Layout)page.FindByName("BasicSection")).GetVisualTreeDescendants().OfType<Picker>().Single();
            picker.SelectedItem = ((IEnumerable<PropSetup.PickerItem>)picker.ItemsSource).Single(i => i.Value == nameof(CountryCode.Czech));
            return Task.FromResult(0);
        });
        Assert.Equal(CountryCode.Czech, vm.CountryCode);
        // For Czech the eKasa rows are gone and the ESC LAN printer row comes first.
        Assert.Equal(new[] { AppResources.DeviceWizPrintEscLan, AppResources.DeviceWizPayBesteron, AppResources.DeviceWizPayBesteronTID,
            AppResources.DeviceWizPayFiskalPro, AppResources.NFCReader }, vm.PropList.Select(p => p.Name));
        // Waits until the page itself shows the new row's label in PropsSection, not only the view
        // model.
        Assert.NotNull(await ScreenState.UntilAsync(() => ((Layout)page.FindByName("PropsSection")).GetVisualTreeDescendants().OfType<Label>()
            .FirstOrDefault(l => l.Text == AppResources.DeviceWizPrintEscLan)));

        await ProgramStart.OnMain(async () =>
        {
            vm.PropList.Single(p => p.Name == AppResources.DeviceWizPayBesteron).ValueSwitch = true;
            await vm.NavDoneCommand.ExecuteAsync(null);
            return 0;
        });

        await ScreenState.CurrentPageAsync<SarahLogPage>();
        // Save keeps the picked country and, for a cloud store, names the profile after the
        // store's AppIdent.
        Assert.Equal((int)CountryCode.Czech, Settings.Sarah.CountryCode);
        Assert.Equal(Settings.AppIdent, Settings.Sarah.Profile);
        // the saved devices' configs reach the cloud's device entry
        var uploaded = await ScreenState.UntilAsync(() =>
        {
            // Polls the cloud's devices.json until it mentions pay1, since the test does not await
            // the upload itself.
            var devices = File.Exists(Path.Combine(data, "devices.json")) ? File.ReadAllText(Path.Combine(data, "devices.json")) : "";
            return devices.Contains("\"pay1\"") ? devices : null;
        });
        // Configurations maps each device code to that device's config as JSON text, whose
        // DeviceType is the enum's number.
        var entry = System.Text.Json.JsonSerializer.Deserialize<List<CloudServer.DeviceEntry>>(uploaded, CloudServer.CloudState.Json)!
            .Single(d => d.AppIdent == store);
        Assert.Equal((int)DeviceType.P3Pay, (int)Newtonsoft.Json.Linq.JObject.Parse(entry.Configurations["pay1"])["DeviceType"]);
    }

    // A config that failed to load is overwritten only when the user confirms it ("No": nothing saved, the wizard stays).
    [Theory]
    [InlineData("No", false)]
    [InlineData("Yes", true)]
    public async Task WizardSaveOverAConfigThatFailedToLoadAsksFirst(string answer, bool overwritten)
    {
        await using var state = await ScreenState.SignedInAsync("WizBroken");
        state.NewSarahProfile(null);
        // The profile's config file, overwritten with text that does not parse, so GetSetting
        // returns null.
        var file = Path.Combine(SarahSettingsMethods.GetConfigDir(), $"setting.sarah.{Settings.Sarah.Profile}.json");
        File.WriteAllText(file, "{ not json");
        Assert.Null(SarahSettingsMethods.GetSetting());

        var log = await ScreenState.OpenConsoleAsync();
        // the console's notice that the config could not be loaded
        await ScreenState.UntilAsync(() => WindowsHost.HostUi.Shown.LastOrDefault(l => l.Contains(AppResources.SarahConfigLoadFailed)));
        await ScreenState.TapToolbarAsync(log.WizzardCommand);
        var vm = (SarahSetupWizardPageViewModel)(await ScreenState.CurrentPageAsync<SarahSetupWizardPage>()).BindingContext;
        // The queued answer is taken by the confirmation that Save raises, so it has to be queued
        // before Save runs.
        WindowsHost.HostUi.Answers.Enqueue(answer);
        await ProgramStart.OnMain(async () =>
        {
            // The Besteron flag is set on the view model without going through its row.
            vm.IsPayBesteron = true;
            await vm.NavDoneCommand.ExecuteAsync(null);
            return 0;
        });

        // The shown dialog line records the answer after an arrow, which ties the confirmation to
        // this run's answer.
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.Contains(AppResources.SarahConfigLoadFailedConfirm) && l.EndsWith("-> " + answer));
        if (overwritten)
        {
            await ScreenState.CurrentPageAsync<SarahLogPage>();
            Assert.Equal(DeviceType.P3Pay, Assert.Single(SarahSettingsMethods.GetSetting().ConfigDevices).DeviceType);
        }
        else
        {
            // On No the shell, read on the main thread, still shows the wizard, and the broken
            // file is untouched.
            Assert.IsType<SarahSetupWizardPage>(await ProgramStart.OnMain(() => Task.FromResult(Shell.Current.CurrentPage)));
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
    }

    // The devices the wizard saves for a country and the user's choice (its Save on a desktop, a local store).
    [Theory]
    [InlineData(CountryCode.Slovakia, "EkasaPegas,PayPegas", "Aegas:bill1,pay1:eKasaAndPayTerminal")]
    [InlineData(CountryCode.Slovakia, "EkasaPegas", "Aegas:bill1:eKasa")]
    [InlineData(CountryCode.Slovakia, "PayFiskalPro,SnimacFiskalPro", "FiskalPRO:pay1;Scanner:scanner1")]
    [InlineData(CountryCode.Slovakia, "PayMposka", "MPosPay:pay1")]
    [InlineData(CountryCode.Slovakia, "PayMpos,PayBesteron", "P3Pay:pay1;MPosPay:pay1")]
    [InlineData(CountryCode.Czech, "PrintEscLAN", "CashPrinter:kuchyn1,bar1,print1,bill1")]
    [InlineData(CountryCode.Czech, "PrintEscLAN,PrintFiskalPro", "FiskalPRO:bill1;CashPrinter:kuchyn1,bar1,print1")]
    [InlineData(CountryCode.Slovakia, "PrintEscLAN", "CashPrinter:kuchyna1,bar1,print1")]
    public async Task WizardSavesTheDevicesOfTheCountryAndChoice(CountryCode country, string choice, string expected)
    {
        await using var state = await ScreenState.KeepAsync();
        // a local store's country is its legislation
        state.NewLocalStore("WizRule", (int)country);
        state.NewSarahProfile(null);
        Settings.Sarah.CountryCode = (int)country;
        // Built without a page; the flags below choose the devices as the wizard's switches would.
        var vm = new SarahSetupWizardPageViewModel { CountryCode = country };
        // Each flag names a boolean property with the Is prefix, set by reflection: PayBesteron
        // sets IsPayBesteron. A misspelt flag gives a null property, and the null-forgiving
        // operator does not keep SetValue from throwing NullReferenceException.
        foreach (var flag in choice.Split(','))
            typeof(SarahSetupWizardPageViewModel).GetProperty("Is" + flag)!.SetValue(vm, true);

        // SaveDevicesWizard returns true once the devices are written to the profile's config.
        Assert.True(vm.SaveDevicesWizard());

        // Each device becomes Type:codes, plus the mode for an Aegas config, joined by semicolons.
        // For Slovakia with EkasaPegas and PayPegas that is one Aegas device coded bill1 and pay1
        // in eKasaAndPayTerminal mode; for Czech, adding PrintFiskalPro to PrintEscLAN moves bill1
        // from the ESC printer to a FiskalPRO device.
        var devices = SarahSettingsMethods.GetSetting().ConfigDevices.Select(d =>
            $"{d.DeviceType}:{string.Join(",", d.Codes)}" + (d.ConfigDeviceInternal is ConfigAegas a ? ":" + a.DeviceMode : ""));
        Assert.Equal(expected, string.Join(";", devices));
    }

    [Fact]
    public async Task LocationPageSetsTheLocationOnTheRunningAegasDeviceAndSaysSarahMustRunWhenStopped()
    {
        await using var state = await ScreenState.SignedInAsync("Loc");
        // A profile with one Aegas device in eKasa mode, started below so the page finds a running
        // register.
        state.NewSarahProfile(new ConfigDevice
        {
            DeviceType = DeviceType.Aegas, Codes = { "bill1" }, ConfigDeviceInternal = new ConfigAegas { DeviceMode = PegasDeviceMode.eKasa }
        });
        Settings.Sarah.CountryCode = (int)CountryCode.Slovakia;
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.SarahServiceState());
        // A stored location of type Opis with a description; the page shows it as the Other choice
        // with the text filled in.
        Settings.Sarah.EKasaLocation = new EKasaLocation { Type = EKasaLocationType.Opis, Description = "Stanok pri vchode" };

        // the console's toolbar item "DeviceLocationSetup" (enabled in the eKasa country)
        var log = await ScreenState.OpenConsoleAsync();
        await ScreenState.TapToolbarAsync(log.DeviceLocationCommand);
        var page = await ScreenState.CurrentPageAsync<SarahSetupDeviceLocation>();
        var vm = (SarahSetupDeviceLocationViewModel)page.BindingContext;
        // The page lists the running eKasa devices and preselects the only one.
        Assert.Equal(new[] { "bill1" }, vm.DeviceList);
        Assert.Equal("bill1", vm.DeviceSelected);
        Assert.Equal(AppResources.DeviceListOther, vm.DeviceLocationTypeSelected);
        Assert.Equal("Stanok pri vchode", vm.DeviceOther);

        // GPS: the button finds no fix on this host; then the coordinates typed and the location set
        await ProgramStart.OnMain(async () =>
        {
            // With GPS chosen, the position command finds no fix on this host, and the page's
            // InfoGPSMsg label says so.
            vm.DeviceLocationTypeSelected = AppResources.DeviceListGPS;
            await vm.GetGPSPositionCommand.ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(AppResources.GetGPSMsgNoLocationNow, await ScreenState.UntilAsync(() => ((Label)page.FindByName("InfoGPSMsg")).Text));
        await ProgramStart.OnMain(async () =>
        {
            // Typed as text; setting the location stores them in the decimal location, 48 becoming
            // Latitude 48m.
            vm.DeviceLatitude = "48";
            vm.DeviceLongitude = "17";
            await vm.SetDeviceLocationCommand.ExecuteAsync(null);
            return 0;
        });

        // Setting the location returns to the console.
        await ScreenState.CurrentPageAsync<SarahLogPage>();
        Assert.Equal(EKasaLocationType.LongLat, Settings.Sarah.EKasaLocation.Type);
        Assert.Equal(48m, Settings.Sarah.EKasaLocation.Latitude);
        // The location reaches the device held by the running Aegas driver, read here from the
        // driver's private commService field by reflection.
        var driver = (Aegas)GlobalSarah.OutputDevices.Single(d => d.ConfigDevice.Codes.Contains("bill1")).Driver;
        var pegas = (PegasEKasaDevice)typeof(Aegas).GetField("commService", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(driver);
        // The device's location text has the typed longitude 17 before the latitude 48.
        Assert.StartsWith("0;17;48", pegas!.Location);

        // with Sarah stopped the page has no register and says Sarah must run
        WrapServiceWindows.SarahServiceAction(ServiceAction.Stop);
        // This tap builds a new page instance, not the earlier one, and its InfoMsg label carries
        // the notice.
        await ScreenState.TapToolbarAsync(log.DeviceLocationCommand);
        var stopped = await ScreenState.CurrentPageAsync<SarahSetupDeviceLocation>();
        Assert.NotSame(page, stopped);
        var info = await ScreenState.UntilAsync(() => ((Label)stopped.FindByName("InfoMsg")).Text);
        Assert.Equal(AppResources.DeviceLocationNeedRunSarah, info);
        // A null DeviceList counts as empty through the ?? fallback.
        Assert.Empty(((SarahSetupDeviceLocationViewModel)stopped.BindingContext).DeviceList ?? new());
    }

    // The location's validation per type: each refusal is the message the page shows under the form (key InfoMsg).
    [Theory]
    [InlineData("GPS", "", "17", null, null, null, nameof(AppResources.DevLocMsgNoLatitude))]
    [InlineData("GPS", "48", "", null, null, null, nameof(AppResources.DevLocMsgNoLongitude))]
    [InlineData("GPS", "95", "17", null, null, null, nameof(AppResources.DevLocMsgRangeLatitude))]
    [InlineData("GPS", "abc", "17", null, null, null, nameof(AppResources.DevLocMsgRangeLatitude))]
    [InlineData("GPS", "48", "-181", null, null, null, nameof(AppResources.DevLocMsgRangeLongitude))]
    [InlineData("Address", null, null, "", "Bratislava", null, nameof(AppResources.DevLocMsgNoStreet))]
    [InlineData("Address", null, null, "Hlavna", "", null, nameof(AppResources.DevLocMsgNoCity))]
    [InlineData("Other", null, null, null, null, "", nameof(AppResources.DevLocMsgNoOther))]
    [InlineData("Address", null, null, "Hlavna", "Bratislava", null, nameof(AppResources.DevLocMsgUnknowDevice))]
    public async Task LocationIsValidatedPerType(string type, string lat, string lng, string street, string city, string other, string expected)
    {
        // Built without a page, so no device is selected; the last row, with a complete address,
        // fails on that alone.
        var vm = new SarahSetupDeviceLocationViewModel
        {
            DeviceLocationTypeSelected = type switch { "GPS" => AppResources.DeviceListGPS, "Address" => AppResources.DeviceListAddress, _ => AppResources.DeviceListOther },
            DeviceLatitude = lat, DeviceLongitude = lng, DeviceStreet = street, DeviceCity = city, DeviceOther = other
        };
        // Collects each DisplayMessage; Assert.Single then requires exactly one message per
        // attempt.
        var shown = new List<(string Key, string Message)>();
        vm.DisplayMessage += (s, e) => shown.Add((e.Key, e.Message));

        await vm.SetDeviceLocationCommand.ExecuteAsync(null);

        // The expected value is a resource key name, looked up in AppResources' culture, so the
        // comparison uses the text the page shows. Latitude abc gets the range message, as 95 and
        // longitude -181 do.
        Assert.Equal(("InfoMsg", AppResources.ResourceManager.GetString(expected, AppResources.Culture)), Assert.Single(shown));
    }

    [Fact]
    public async Task NfcAndGpsPagesShowThisHostHasNeitherSaveTheirSettingsAndTheServiceButtonRunsInDebugMode()
    {
        await using var state = await ScreenState.SignedInAsync("Nfc");
        // Turned on first so the NFC page's Save writing false can be seen; DebugMode shows the
        // GPS page's service button.
        Settings.UseNFCReader = true;
        Settings.DebugMode = true;
        var hub = await ScreenState.OpenHubAsync();

        // NFC: no reader here, its switch disabled; Save writes the reader off and goes back to the hub
        await ProgramStart.OnMain(async () => { await hub.NavNFCReaderCommand.ExecuteAsync(null); return 0; });
        var nfc = await ScreenState.CurrentPageAsync<SetupNFCReaderPage>();
        // Read on the main thread: the setup panel and the no-hardware label show, and the switch
        // is disabled.
        var nfcState = await ProgramStart.OnMain(() => Task.FromResult((
            ((View)nfc.FindByName("stkSetup")).IsVisible, ((View)nfc.FindByName("lblHWNotAwailable")).IsVisible, ((View)nfc.FindByName("schEnableNFC")).IsEnabled)));
        Assert.Equal((true, true, false), nfcState);
        var nfcVm = (SetupNFCReaderPageViewModel)nfc.BindingContext;
        Assert.False(nfcVm.VisibleNFC);
        // The switch is cleared and Save runs on the main thread, which goes back to the hub.
        await ProgramStart.OnMain(() => { nfcVm.NFCReader = false; nfcVm.SaveCommand.Execute(null); return Task.FromResult(0); });
        await ScreenState.CurrentPageAsync<SetupHomePage>();
        Assert.False(Settings.UseNFCReader);

        // GPS: no GPS here, its controls disabled; the debug-mode service button toggles the Wrap service as Windows does (a stop
        // is ignored, the host keeps running); Save stores minutes as seconds and at least 25 m
        await ProgramStart.OnMain(async () => { await hub.NavGPSMonitorCommand.ExecuteAsync(null); return 0; });
        var gps = await ScreenState.CurrentPageAsync<SetupGPSMonitorPage>();
        var gpsState = await ProgramStart.OnMain(() => Task.FromResult((
            ((View)gps.FindByName("lblHWNotAwailable")).IsVisible, ((View)gps.FindByName("schEnableGPS")).IsEnabled, ((View)gps.FindByName("sltServiceGPS")).IsVisible)));
        // No-hardware label shown, GPS switch disabled, service button row visible.
        Assert.Equal((true, false, true), gpsState);
        var gpsVm = (SetupGPSMonitorPageViewModel)gps.BindingContext;
        // The service button starts the Wrap service, checked through WrapServiceState.
        await ProgramStart.OnMain(() => { gpsVm.WrapServiceCommand.Execute(null); return Task.FromResult(0); });
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.WrapServiceState());
        await ProgramStart.OnMain(() =>
        {
            // 5 minutes are stored as 300 seconds; 10 meters is below the floor, so 25 is stored.
            gpsVm.IntervalGPS = 5;
            gpsVm.DistanceGPS = 10;
            gpsVm.SaveCommand.Execute(null);
            return Task.FromResult(0);
        });
        await ScreenState.CurrentPageAsync<SetupHomePage>();
        Assert.Equal((false, 300, 25), (Settings.UseGPSBroadcast, Settings.IntervalGPSBroadcast, Settings.MetersGPSBroadcast));

        // the hub's Save goes back with New: it reconciles the Wrap service with the broadcast setting (broadcast off: a
        // stop, which Windows ignores; the host keeps running)
        await ProgramStart.OnMain(async () => { await hub.SaveCommand.ExecuteAsync(null); return 0; });
        await ScreenState.CurrentPageAsync<HomePage>();
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.WrapServiceState());
    }
}
