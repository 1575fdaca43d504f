using System.Runtime.CompilerServices;

namespace Wrap.Components;

public partial class ServerStatusPanel : ContentView
{
    /// <summary>
    /// Binds through x:Reference serverStatusPanel, so every bound property (StatusIcon, ButtonText
    /// and others) is read from this panel itself.
    /// </summary>
    public ServerStatusPanel()
    {
        InitializeComponent();
        serverStatusPanel.BindingContext = this;
    }

    void OnLogsTapped(object? sender, EventArgs e)
    {
        // Shell navigation is dispatched to the UI thread and not awaited; the tap handler
        // returns before it completes.
        Dispatcher.Dispatch(async () =>
        {
            await Shell.Current.GoToAsync("Logs");
        });
    }

    void OnStartStopTapped(object? sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () =>
        {
            await Shell.Current.GoToAsync("PermissionCheck");
        });
    }
}
