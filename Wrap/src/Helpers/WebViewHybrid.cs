using Wrap.ViewModels;

namespace Wrap.Helpers;

/// <summary>
/// The web view of the web POS pages: a MAUI WebView whose Windows handler
/// (Platforms/Windows/CustomWebViewHandler) hosts WebView2 with the JS bridge. The bridge reaches
/// the page's view model through <see cref="ViewModel"/>.
/// </summary>
public class WebViewHybrid : WebView
{
    /// <summary>The address shown, when the source is an address.</summary>
    public string? Url => (Source as UrlWebViewSource)?.Url;

    /// <summary>The view model of the page holding the view (its inherited BindingContext).</summary>
    public WebViewPageViewModel? ViewModel => BindingContext as WebViewPageViewModel;

    /// <summary>Called when the handler lets go of the native view: nothing is loaded any more.</summary>
    public void Cleanup() => Source = null;
}
