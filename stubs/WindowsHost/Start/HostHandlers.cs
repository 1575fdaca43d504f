// Stands in for MAUI's Windows handlers: a handler that draws nothing, so that elements are
// "on the platform" (HandlerChanged fires, IsPlatformEnabled, queued alerts go out), and the
// services of the platform context, which answer alerts, action sheets and prompts through the
// host (MAUI's keyed dialog delegates).
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace WindowsHost;

internal class HostHandler : IViewHandler, IWindowHandler
{
    public HostHandler(object? platformView = null) => PlatformView = platformView ?? new object();

    public object? PlatformView { get; }
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    IWindow? IWindowHandler.VirtualView => VirtualView as IWindow;

    // A layout's platform view measures and arranges its children through the cross-platform layout.
    public Size GetDesiredSize(double widthConstraint, double heightConstraint)
        => VirtualView is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint) : Size.Zero;
    public void PlatformArrange(Rect frame) => (VirtualView as ICrossPlatformLayout)?.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public virtual void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;

    /// <summary>Puts the element on the platform: the app's own handler where it registered one, else this one.</summary>
    internal static void Attach(Element element, IMauiContext context)
    {
        if (element.Handler != null) return;
        if (element is IView view && context.Handlers.GetHandlerType(element.GetType()) is { } type
            && !type.Assembly.GetName().Name!.StartsWith("Microsoft.Maui", StringComparison.Ordinal))
        {
            view.ToHandler(context);
            if (view is IWebView webView && element.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 platformView)
                HostWebView.Connect(webView, platformView);
            return;
        }
        var handler = element is Window ? new HostHandler(new Microsoft.UI.Xaml.Window()) : new HostHandler();
        handler.SetMauiContext(context);
        element.Handler = handler;
        handler.SetVirtualView(element);
    }
}

/// <summary>The application's handler: "Terminate" (Application.Quit) ends the host.</summary>
internal sealed class HostApplicationHandler(Action terminate) : HostHandler
{
    public override void Invoke(string command, object? args = null)
    {
        if (command == nameof(IApplication.CloseWindow) || command == "Terminate")
            terminate();
    }
}

/// <summary>The app's services, with the host's answers to dialogs under MAUI's keys.</summary>
internal sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)HostUi.Alert,
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)HostUi.ActionSheet,
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)HostUi.Prompt,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");
}
