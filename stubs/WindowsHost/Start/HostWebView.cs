// Stands in for the Windows part of MAUI's WebViewHandler (WebViewHandler.Windows): the WebView's
// source, reload and scripts go to its WebView2, and the WebView2's navigation events come back as
// the WebView's Navigating and Navigated (on the main thread, as WebView2 raises them on Windows).
using System;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;

namespace WindowsHost;

internal static class HostWebView
{
    internal static void Install()
    {
        WebViewHandler.Mapper.ModifyMapping(nameof(IWebView.Source), (h, v, _) =>
        {
            if (h.PlatformView is WebView2 p && v.Source is Microsoft.Maui.Controls.UrlWebViewSource { Url: { } url } && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                p.Source = uri;
        });
        WebViewHandler.CommandMapper[nameof(IWebView.Reload)] = (h, v, a) => (h.PlatformView as WebView2)?.CoreWebView2?.Reload();
        WebViewHandler.CommandMapper[nameof(IWebView.EvaluateJavaScriptAsync)] = (h, v, a) =>
        {
            if (a is not EvaluateJavaScriptAsyncRequest request) return;
            if ((h.PlatformView as WebView2)?.CoreWebView2 is not { } core) { request.TrySetResult(null!); return; }
            core.ExecuteScriptAsync(request.Script).ContinueWith(t => request.TrySetResult(t.Result));
        };
    }

    /// <summary>The handler's ConnectHandler part: the WebView2's navigation reaches the WebView.</summary>
    internal static void Connect(IWebView view, WebView2 platformView)
    {
        platformView.EnsureCoreWebView2Async().GetAwaiter().GetResult();
        var core = platformView.CoreWebView2!;
        core.NavigationStarting += (s, e) =>
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
                e.Cancel = view.Navigating(WebNavigationEvent.NewPage, uri.AbsoluteUri);
        };
        core.NavigationCompleted += (s, e) => MainThread.BeginInvokeOnMainThread(() =>
            view.Navigated(WebNavigationEvent.NewPage, s.Source, e.IsSuccess ? WebNavigationResult.Success : WebNavigationResult.Failure));
    }
}
