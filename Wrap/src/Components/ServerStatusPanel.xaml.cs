/*
 * Shows the state of the server service in a compact view: a status icon, color and title, an
 * optional description, a start/stop button and server info fields. All of these are bindable
 * properties for the markup to bind. The constructor sets a stopped-looking default and loads the
 * server info. The host calls UpdateServerStatus to refresh the panel: it reads the global server
 * manager, sets the button to stop or start, then picks one status case in a fixed order (servers
 * down, no static devices, device states by severity). Taps are only re-raised as StartStopClicked
 * and LogsClicked; the panel itself starts or stops nothing.
 */
namespace Wrap.Components;

using Wrap.Helpers;

/// <summary>
/// Kompaktný stavový panel pre zobrazenie stavu servera/služby.
/// </summary>
public partial class ServerStatusPanel : ContentView
{

    /// <summary>
    /// The default values of these properties match the stopped state that InitializeDefaultState
    /// sets, so the panel looks the same before the constructor body runs as after it.
    /// </summary>
    public static readonly BindableProperty StatusIconProperty =
        BindableProperty.Create(nameof(StatusIcon), typeof(string), typeof(ServerStatusPanel), "sync_problem");

    public static readonly BindableProperty StatusColorProperty =
        BindableProperty.Create(nameof(StatusColor), typeof(Color), typeof(ServerStatusPanel), StatusColors.Error);

    public static readonly BindableProperty StatusTitleProperty =
        BindableProperty.Create(nameof(StatusTitle), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty StatusDescriptionProperty =
        BindableProperty.Create(nameof(StatusDescription), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty ButtonIconProperty =
        BindableProperty.Create(nameof(ButtonIcon), typeof(string), typeof(ServerStatusPanel), "play_arrow");

    public static readonly BindableProperty ButtonTextProperty =
        BindableProperty.Create(nameof(ButtonText), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty ButtonBackgroundColorProperty =
        BindableProperty.Create(nameof(ButtonBackgroundColor), typeof(Color), typeof(ServerStatusPanel), StatusColors.ButtonStart);

    /// <summary>
    /// Defaults to true, and every branch that follows also sets it to true, so the details area is
    /// shown in every state.
    /// </summary>
    public static readonly BindableProperty ShowDetailsProperty =
        BindableProperty.Create(nameof(ShowDetails), typeof(bool), typeof(ServerStatusPanel), true);

    /// <summary>
    /// Defaults to false; it becomes true only in the LAN-proxy case or when a device's event text
    /// is non-empty.
    /// </summary>
    public static readonly BindableProperty ShowDescriptionProperty =
        BindableProperty.Create(nameof(ShowDescription), typeof(bool), typeof(ServerStatusPanel), false);

    public static readonly BindableProperty ShowLogsButtonProperty =
        BindableProperty.Create(nameof(ShowLogsButton), typeof(bool), typeof(ServerStatusPanel), true);

    public static readonly BindableProperty ServerTypeProperty =
        BindableProperty.Create(nameof(ServerType), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty ServerDetailLabelProperty =
        BindableProperty.Create(nameof(ServerDetailLabel), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty ServerDetailValueProperty =
        BindableProperty.Create(nameof(ServerDetailValue), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public static readonly BindableProperty ServerVersionProperty =
        BindableProperty.Create(nameof(ServerVersion), typeof(string), typeof(ServerStatusPanel), string.Empty);

    public string StatusIcon
    {
        get => (string)GetValue(StatusIconProperty);
        set => SetValue(StatusIconProperty, value);
    }

    public Color StatusColor
    {
        get => (Color)GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value);
    }

    public string StatusTitle
    {
        get => (string)GetValue(StatusTitleProperty);
        set => SetValue(StatusTitleProperty, value);
    }

    public string StatusDescription
    {
        get => (string)GetValue(StatusDescriptionProperty);
        set => SetValue(StatusDescriptionProperty, value);
    }

    public string ButtonIcon
    {
        get => (string)GetValue(ButtonIconProperty);
        set => SetValue(ButtonIconProperty, value);
    }

    public string ButtonText
    {
        get => (string)GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public Color ButtonBackgroundColor
    {
        get => (Color)GetValue(ButtonBackgroundColorProperty);
        set => SetValue(ButtonBackgroundColorProperty, value);
    }

    public bool ShowDetails
    {
        get => (bool)GetValue(ShowDetailsProperty);
        set => SetValue(ShowDetailsProperty, value);
    }

    public bool ShowDescription
    {
        get => (bool)GetValue(ShowDescriptionProperty);
        set => SetValue(ShowDescriptionProperty, value);
    }

    public bool ShowLogsButton
    {
        get => (bool)GetValue(ShowLogsButtonProperty);
        set => SetValue(ShowLogsButtonProperty, value);
    }

    public string ServerType
    {
        get => (string)GetValue(ServerTypeProperty);
        set => SetValue(ServerTypeProperty, value);
    }

    public string ServerDetailLabel
    {
        get => (string)GetValue(ServerDetailLabelProperty);
        set => SetValue(ServerDetailLabelProperty, value);
    }

    public string ServerDetailValue
    {
        get => (string)GetValue(ServerDetailValueProperty);
        set => SetValue(ServerDetailValueProperty, value);
    }

    public string ServerVersion
    {
        get => (string)GetValue(ServerVersionProperty);
        set => SetValue(ServerVersionProperty, value);
    }

    /// <summary>
    /// Both events are raised with the panel as sender and EventArgs.Empty; with no subscriber the
    /// null-conditional invoke does nothing.
    /// </summary>
    public event EventHandler StartStopClicked;
    public event EventHandler LogsClicked;

    public ServerStatusPanel()
    {
        InitializeComponent();
        // Must run after InitializeComponent so the bound controls exist. It sets the
        // stopped-state text, icon and button colors.
        InitializeDefaultState();

        // Načítanie informácií o serveri
        var serverInfo = SarahServerInfo.GetSarahServerInfo();
        // GetSarahServerInfo returns a four-item tuple whose items map in order to type, detail
        // label, detail value and version. Here they are loaded once; UpdateServerStatus reloads
        // them on each refresh.
        ServerType = serverInfo.Item1;
        ServerDetailLabel = serverInfo.Item2;
        ServerDetailValue = serverInfo.Item3;
        ServerVersion = serverInfo.Item4;
    }

    private void InitializeDefaultState()
    {
        // Basic
        StatusIcon = "sync_problem";
        StatusColor = StatusColors.Error;
        // If the resource returns null, the Slovak literal is used instead, so the title is never
        // null at startup.
        StatusTitle = Properties.AppResources.MainForm_AllServersDown ?? "Služba je zastavená";
        ShowDescription = false;
        ShowDetails = true;

        // Button
        ButtonIcon = "play_arrow";
        // Same null fallback as the title; UpdateServerStatus sets ButtonText without a fallback.
        ButtonText = Properties.AppResources.SarahStart ?? "Spustiť";
        ButtonBackgroundColor = StatusColors.ButtonStart;
    }

    private void OnStartStopTapped(object sender, EventArgs e)
    {
        // Drops the original sender and args and passes the panel itself, so handlers can tell
        // which panel was tapped.
        StartStopClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnLogsTapped(object sender, EventArgs e)
    {
        LogsClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Aktualizuje komponent so stavom servera
    /// </summary>
    public void UpdateServerStatus()
    {
        try
        {
            // A null ServerManager makes both flags false. That gives the start button and the
            // "all servers down" state, the same as the constructor default.
            var serverManager = Sarah.GlobalSarah.ServerManager;
            var isServerRunning = serverManager?.AnyServerIsRunning ?? false;
            var allServersRunning = serverManager?.AllServersAreRunning ?? false;

            // Aktualizácia tlačidla
            if (isServerRunning)
            {
                ButtonIcon = "stop";
                // Unlike the constructor, there is no ?? fallback here, so a null resource string
                // is assigned as is.
                ButtonText = Properties.AppResources.SarahStop;
                ButtonBackgroundColor = StatusColors.ButtonStop;
            }
            else
            {
                ButtonIcon = "play_arrow";
                ButtonText = Properties.AppResources.SarahStart;
                ButtonBackgroundColor = StatusColors.ButtonStart;
            }

            // Aktualizácia stavu
            UpdateStatusFromServerState(isServerRunning, allServersRunning);

            // Aktualizácia info
            var serverInfo = SarahServerInfo.GetSarahServerInfo();
            ServerType = serverInfo.Item1;
            ServerDetailLabel = serverInfo.Item2;
            ServerDetailValue = serverInfo.Item3;
            ServerVersion = serverInfo.Item4;
        }
        catch (Exception ex)
        {
            // Any exception from the manager, resources or server info goes to the global handler.
            // Properties assigned before the throw keep their new values and the rest keep their
            // old ones.
            Sarah.GlobalSarah.HandleException(ex);
        }
    }

    /// <summary>
    /// The cases are checked in order: not all servers running, then no static devices, then device
    /// states. For example, any = true and all = false gives the "error" icon with the
    /// AnyServerDown title. If static devices exist but IsOutputDevicesLoaded is false, no branch
    /// runs and the previous status stays on screen.
    /// </summary>
    private void UpdateStatusFromServerState(bool isServerRunning, bool allServersRunning)
    {
        // 3 prípady: Stav 1 (server down), Stav 2 (bez statických zariadení), Stav 3 (stav zariadení)

        // Stav 1: Server nebeží
        if (!allServersRunning)
        {
            // Some servers running while others are not is a partial failure, shown with the
            // "error" icon. No server running at all uses "sync_problem".
            if (isServerRunning)
            {
                StatusIcon = "error";
                StatusColor = StatusColors.Error;
                StatusTitle = Properties.AppResources.MainForm_AnyServerDown ?? "Niektoré servery nefungujú";
                StatusDescription = string.Empty;
                ShowDescription = false;
                ShowDetails = true;
            }
            else
            {
                StatusIcon = "sync_problem";
                StatusColor = StatusColors.Error;
                StatusTitle = Properties.AppResources.MainForm_AllServersDown ?? "Služba je zastavená";
                StatusDescription = string.Empty;
                ShowDescription = false;
                ShowDetails = true;  // Zobraz všetky údaje aj s chybovým stavom
            }
            // Returning here skips the static-device and output-device checks, since they only
            // make sense when all servers run.
            return;
        }

        // Stav 2: Server beží, ale nemá statické zariadenia
        if (SarahRoleInfo.CountStaticDevices() < 1)
        {
            // Ma stale Sarah prebrat zariadenia z LAN-u
            int serverCount = SarahRoleInfo.CountLanProxyDevices();
            // Counts devices taken over from the LAN. For example, 3 found formats the description
            // as "Najdene servery: 3" through the {0} placeholder, and it is shown with the Ok
            // color.
            if (serverCount > 0)
            {
                // Nasiel servery v lokalnej sieti
                StatusIcon = "hub";
                StatusColor = StatusColors.Ok;
                StatusTitle = Properties.AppResources.SarahLanProxyTitle ?? "Sprostredkovatel LAN";
                StatusDescription = string.Format(Properties.AppResources.SarahLanProxyFoundServers ?? "Najdene servery: {0}",
                    serverCount);
                ShowDescription = true;
                ShowDetails = true;
            }
            else if (SarahRoleInfo.IsDiscoveryEnabled)
            {
                // Este len hlada servery v lokalnej sieti
                StatusIcon = "pending";
                // Discovery is still on but nothing has been found yet, so this is a warning
                // rather than an error.
                StatusColor = StatusColors.Warning;
                StatusTitle = Properties.AppResources.SarahLanProxySearching ?? "Hladam zariadenia v sieti...";
                StatusDescription = string.Empty;
                ShowDescription = false;
                ShowDetails = true;
            }
            else
            {
                // Nevidel v lokalnej sieti ziadne servery
                StatusIcon = "pending";
                // No LAN servers and discovery is off; uses the same icon and color as the
                // searching case, with only the title differing.
                StatusColor = StatusColors.Warning;
                StatusTitle = Properties.AppResources.NoDeviceSetup ?? "Žiadne zariadenie";
                StatusDescription = string.Empty;
                ShowDescription = false;
                ShowDetails = true;
            }

        }
        else if (Sarah.GlobalSarah.IsOutputDevicesLoaded)
        {
            // The devices are scanned in severity order: any Error first, then any Warning, then
            // any disconnected device, otherwise OK. For [A: Warning, B: Error], B wins because
            // the error scan covers the whole list before the warning scan runs. Only the first
            // matching device's text is shown.
            var devices = Sarah.GlobalSarah.OutputDevices;
            
            // Hľadaj zariadenie s Error
            var errorDevice = devices.FirstOrDefault(x => x.DeviceState.EventType == System.Diagnostics.TraceEventType.Error);
            
            if (errorDevice != null)
            {
                StatusIcon = "error";
                StatusColor = StatusColors.Error;
                // Count <= 1 picks the single-device wording, so an empty list also gets the
                // singular form.
                StatusTitle = devices.Count <= 1
                    ? (Properties.AppResources.MainForm_SingleDeviceDown ?? "Zariadenie má problém")
                    : (Properties.AppResources.MainForm_AnyDeviceDown ?? "Niektoré zariadenie má problém");
                StatusDescription = errorDevice.DeviceState.EventText ?? string.Empty;
                // The description line is shown only when the device supplied non-empty event
                // text.
                ShowDescription = !string.IsNullOrEmpty(StatusDescription);
                ShowDetails = true;
                return;
            }
            
            // Hľadaj zariadenie s Warning
            var warningDevice = devices.FirstOrDefault(x => x.DeviceState.EventType == System.Diagnostics.TraceEventType.Warning);
           
            if (warningDevice != null)
            {
                StatusIcon = "pending";
                StatusColor = StatusColors.Warning;
                StatusTitle = devices.Count <= 1
                    ? (Properties.AppResources.MainForm_SingleDeviceWarning ?? "Zariadenie má varovanie")
                    : (Properties.AppResources.MainForm_AnyDeviceWarning ?? "Niektoré zariadenie má varovanie");
                StatusDescription = warningDevice.DeviceState.EventText ?? string.Empty;
                ShowDescription = !string.IsNullOrEmpty(StatusDescription);
                ShowDetails = true;
                return;
            }

            // Reached only when no device reports Error or Warning. A disconnected device then
            // gets the "pending" icon with the Error color. The title resource keys are the same
            // ones the error case uses; only the fallbacks differ.
            var issueDevice = devices.FirstOrDefault(x => !x.DeviceState.DeviceConnected);
            if (issueDevice != null)
            {
                StatusIcon = "pending";
                StatusColor = StatusColors.Error;
                StatusTitle = devices.Count <= 1
                    ? (Properties.AppResources.MainForm_SingleDeviceDown ?? "Zariadenie nie je pripojené")
                    : (Properties.AppResources.MainForm_AnyDeviceDown ?? "Niektoré zariadenie nie je pripojené");
                StatusDescription = issueDevice.DeviceState.EventText ?? string.Empty;
                ShowDescription = !string.IsNullOrEmpty(StatusDescription);
                ShowDetails = true;
                return;
            }

            // Všetko je OK
            StatusIcon = "check_circle";
            // Reached when no device is in Error or Warning and all are connected. An empty device
            // list also lands here, since each FirstOrDefault returns null, and it shows the
            // singular OK title.
            StatusColor = StatusColors.Ok;
            StatusTitle = devices.Count <= 1
                ? (Properties.AppResources.MainForm_SimpleDeviceOk ?? "Zariadenie funguje")
                : (Properties.AppResources.MainForm_AllDevicesOk ?? "Všetky zariadenia fungujú");
            StatusDescription = string.Empty;
            ShowDescription = false;
            ShowDetails = true;
        }
    }
}
