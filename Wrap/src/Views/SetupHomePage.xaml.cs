/*
 * Builds the setup page's whole layout in code and binds every control by property name to a
 * SetupHomePageViewModel. The constructor calls BuildSetupLayout, which uses the static helpers
 * CloudGroup, SwitchRow, NavRow and AddTap to create rows whose bindings hold only paths. Those
 * paths resolve once the view model is assigned as BindingContext at the end of the constructor.
 * OnSizeChanged caps the main frame at 500 units wide and centres it on wider screens.
 */
using System;
using Wrap;
using Wrap.Views;
using Wrap.Helpers;
using Wrap.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Wrap.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SetupHomePage : BaseContentPage
{
    public SetupHomePage()
    {
        // MainFrame must exist before its Content can be set, so InitializeComponent runs first.
        InitializeComponent();
        MainFrame.Content = BuildSetupLayout();
        CheckIfNeedDebugMode();

        // Every binding made while building the layout names only a path, so it stays unresolved
        // until this assignment, which children inherit.
        this.BindingContext = new SetupHomePageViewModel();
    }

    public void OnSizeChanged(object sender, EventArgs e)
    {
        // Above 500 units the frame is capped and centred with equal side margins; for example,
        // Width 800 gives left = 400 - 250 = 150, so margins are 150, 40, 150, 0.
        if (Width > 500)
        {
            MainFrame.WidthRequest = 500;
            double left = ((Width / 2) - (MainFrame.WidthRequest / 2));
            MainFrame.Margin = new(left, 40, left, 0);
            FrameLocalDb.HorizontalOptions = LayoutOptions.Center;
        }
        else
        {
            // At 500 or less the frame fills the width with no margins, so the centring margin of
            // a wider layout does not stay behind.
            MainFrame.WidthRequest = Width;
            MainFrame.Margin = new(0, 0, 0, 0);
            FrameLocalDb.HorizontalOptions = LayoutOptions.FillAndExpand;
        }
    }

    private View BuildSetupLayout()
    {
        // The page title follows the view model's Title rather than a fixed string.
        this.SetBinding(TitleProperty, nameof(SetupHomePageViewModel.Title));

        var save = new ToolbarItem { Text = "Save" };
        save.SetBinding(MenuItem.CommandProperty, nameof(SetupHomePageViewModel.SaveCommand));
        ToolbarItems.Add(save);

        var logs = new ToolbarItem { Text = "Logs" };
        logs.SetBinding(MenuItem.CommandProperty, nameof(SetupHomePageViewModel.LogsPickLogCommand));
        ToolbarItems.Add(logs);

        // The help command opens the view model's HelpKeyRef.
        var help = new ToolbarItem { Text = "Help" };
        help.SetBinding(MenuItem.CommandProperty, nameof(SetupHomePageViewModel.HelpCommand));
        ToolbarItems.Add(help);

        var content = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(10) };

        // Header labels toggle the debug options when tapped
        var header = new Label { Text = "Device", FontAttributes = FontAttributes.Bold };
        // The header is a plain label, so a tap gesture is what turns taps on it into
        // DebugModeClickCommand calls.
        AddTap(header, nameof(SetupHomePageViewModel.DebugModeClickCommand));
        content.Add(header);

        // Name entry, busy indicator and register button sit in one stack, so ShowDeviceRegister
        // hides or shows them together.
        var register = new VerticalStackLayout { Spacing = 10 };
        register.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowDeviceRegister));
        var deviceName = new Entry { Placeholder = "Device name" };
        deviceName.SetBinding(Entry.TextProperty, nameof(SetupHomePageViewModel.DeviceName));
        register.Add(deviceName);
        var busy = new ActivityIndicator();
        busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(SetupHomePageViewModel.IsBusy));
        register.Add(busy);
        var registerButton = new Button { Text = "Register device" };
        registerButton.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.RegisterDeviceCommand));
        register.Add(registerButton);
        content.Add(register);

        var languageLabel = new Label { Text = "Language" };
        // The language label fires the same debug command as the header, giving two tap targets
        // for it.
        AddTap(languageLabel, nameof(SetupHomePageViewModel.DebugModeClickCommand));
        content.Add(languageLabel);
        var languages = new Picker();
        languages.SetBinding(Picker.ItemsSourceProperty, nameof(SetupHomePageViewModel.Languages));
        languages.SetBinding(Picker.SelectedItemProperty, nameof(SetupHomePageViewModel.SelectedLanguage));
        content.Add(languages);

        // The switch is kept in the DebugMode member, unlike most switches here, which are created
        // inline and not stored.
        DebugMode = new Switch();
        var debugRow = SwitchRow("Debug mode", nameof(SetupHomePageViewModel.DebugMode), DebugMode);
        // The row's visibility depends on IsDebugMode, while its switch is bound to DebugMode.
        debugRow.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.IsDebugMode));
        content.Add(debugRow);

        var openDbFolder = new Button { Text = "Open database folder" };
        openDbFolder.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowOpenDbFolder));
        openDbFolder.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.OpenDbFolderCommand));
        content.Add(openDbFolder);

        var deleteTenant = new Button { Text = "Delete local database" };
        deleteTenant.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowDeleteTenant));
        deleteTenant.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.DeleteTenantDbCommand));
        content.Add(deleteTenant);

        // Each CloudGroup call makes a separate stack bound to ShowDeviceCloudSettings, so all
        // four groups appear or hide together.
        var unattendGroup = CloudGroup();
        UnattendMode = new Switch();
        unattendGroup.Add(SwitchRow("Unattended mode", nameof(SetupHomePageViewModel.UnattendMode), UnattendMode));
        content.Add(unattendGroup);

        var startGroup = CloudGroup();
        startGroup.Add(SwitchRow("Always open sale", nameof(SetupHomePageViewModel.AlwaysOpenSale), new Switch()));
        startGroup.Add(SwitchRow("Start automatically", nameof(SetupHomePageViewModel.AutoStart), new Switch()));
        var autoUpdateRow = SwitchRow("Automatic updates", nameof(SetupHomePageViewModel.AutoUpdateEnabled), new Switch());
        // This row has its own visibility binding, so it can be hidden even while its group is
        // shown.
        autoUpdateRow.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowAutoUpdate));
        startGroup.Add(autoUpdateRow);
        content.Add(startGroup);

        var loginGroup = CloudGroup();
        loginGroup.Add(SwitchRow("Notifications", nameof(SetupHomePageViewModel.PostNotifications), new Switch()));
        loginGroup.Add(SwitchRow("Allow PIN login", nameof(SetupHomePageViewModel.PINLoginAllow), new Switch()));
        content.Add(loginGroup);

        var browserGroup = CloudGroup();
        browserGroup.Add(SwitchRow("Web browser available", nameof(SetupHomePageViewModel.IsWebBrowserAvailable), new Switch()));
        var webViewRow = SwitchRow("Use web view", nameof(SetupHomePageViewModel.UseWebView), new Switch());
        // Use web view has a separate flag, ShowUseWebView, inside the browser group.
        webViewRow.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowUseWebView));
        browserGroup.Add(webViewRow);
        content.Add(browserGroup);

        content.Add(SwitchRow("Send crash reports automatically", nameof(SetupHomePageViewModel.SendCrashAutomatic), new Switch()));
        content.Add(SwitchRow("Analytics", nameof(SetupHomePageViewModel.AnalyticsMode), new Switch()));

        content.Add(NavRow("Device log", nameof(SetupHomePageViewModel.NavLogSarahCommand)));
        content.Add(NavRow("Backup", nameof(SetupHomePageViewModel.NavBackupCommand)));
        // The company and download rows of SetupHomePage.2's layout, the only ones for these commands.
        var companyRow = NavRow("Company setup", nameof(SetupHomePageViewModel.NavCompanyCommand));
        // The company row is shown only when IsLocalTenant is true.
        companyRow.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.IsLocalTenant));
        content.Add(companyRow);
        content.Add(NavRow("Download app", nameof(SetupHomePageViewModel.DownloadAppCommand)));

        var permissionsRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var permissionsLabel = new Label { Text = "Permissions" };
        permissionsLabel.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowPermissionsRow));
        permissionsRow.Add(permissionsLabel, 0, 0);
        var permissionsArrow = new Label { Text = ">" };
        permissionsArrow.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowPermissionsRow));
        permissionsRow.Add(permissionsArrow, 1, 0);
        // Here the tap is on the whole grid, not on each label as in NavRow, so the row's full
        // area responds.
        AddTap(permissionsRow, nameof(SetupHomePageViewModel.NavPermissionsCommand));
        content.Add(permissionsRow);

        // The stack is wrapped in a ScrollView so rows below the visible area can be reached.
        return new ScrollView { Content = content };
    }

    /// <summary>
    /// Returns a fresh stack each time, because one view can have only one parent.
    /// </summary>
    private static VerticalStackLayout CloudGroup()
    {
        var group = new VerticalStackLayout { Spacing = 10 };
        group.SetBinding(IsVisibleProperty, nameof(SetupHomePageViewModel.ShowDeviceCloudSettings));
        return group;
    }

    /// <summary>
    /// Binds the given switch's IsToggled to path, which is two-way by default in MAUI, so toggling
    /// writes back to the view model. The switch is passed in so callers can keep a reference to
    /// it, as with DebugMode and UnattendMode.
    /// </summary>
    private static Grid SwitchRow(string text, string path, Switch toggle)
    {
        toggle.SetBinding(Switch.IsToggledProperty, path);
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        // Column 0 is Star and column 1 is Auto, so the label takes the leftover width and the
        // switch sits at the right edge.
        row.Add(new Label { Text = text, VerticalOptions = LayoutOptions.Center }, 0, 0);
        row.Add(toggle, 1, 0);
        return row;
    }

    /// <summary>
    /// Both the text and the arrow get their own tap bound to the same command, so a tap on either
    /// one navigates.
    /// </summary>
    private static Grid NavRow(string text, string commandPath)
    {
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var label = new Label { Text = text };
        AddTap(label, commandPath);
        row.Add(label, 0, 0);
        var arrow = new Label { Text = ">" };
        AddTap(arrow, commandPath);
        row.Add(arrow, 1, 0);
        return row;
    }

    /// <summary>
    /// The command binding holds only a path and resolves against the view's inherited
    /// BindingContext, so helpers can attach taps before the view model exists.
    /// </summary>
    private static void AddTap(View view, string commandPath)
    {
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        view.GestureRecognizers.Add(tap);
    }
}
