/*
 * Code-behind for a page that hosts a web view (browser) and an overlay child panel, bound to a
 * WebViewPageViewModel that the constructor creates. The model drives the browser through its
 * NavigateBrowserTo event and the RefreshDataModel delegate. Navigation events toggle the model's
 * IsLoading flag and record the root and current URLs. The back button first closes the child
 * panel, then walks back through browser history until the current URL equals the root URL.
 */
using Microsoft.Extensions.Logging;
using Wrap.Helpers;
using Wrap.Services;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class WebViewPageOld : BaseContentPage
{

    /// <summary>
    /// The first URL loaded, kept until a later navigation; it is replaced while it is empty or
    /// contains "/api/".
    /// </summary>
    string UrlRoot;
    string UrlActual;

    /// <summary>
    /// Yields null if BindingContext holds any other type.
    /// </summary>
    private WebViewPageViewModel Model { get => BindingContext as WebViewPageViewModel; }

    public WebViewPageOld()
    {
        InitializeComponent();

        BindingContext = new WebViewPageViewModel();

        Model.AfterNavigate += Model_AfterNavigate;
        Model.NavigateBrowserTo += Model_NavigateBrowserTo;
        // Lets the model, and the reload button through the model, reload this page's browser.
        Model.RefreshDataModel = () => ReloadBrowser();
    }

    void Model_NavigateBrowserTo(object sender, string url)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Clearing Source first makes the property change even when the URL equals the current
            // source, so the same page loads again.
            browser.Source = null;
            browser.Source = new Uri(url);
        });
    }


    public void ReloadBrowser()
    {

        // A reload also hides the child panel and shows the browser.
        if (layoutChild.IsVisible)
        {
            layoutChild.IsVisible = false;
            browser.IsVisible = true;
        }
       

        browser.Reload();
    }

    public void CloseView(bool logout=false)
    {
       Model?.CloseView(logout);
    }

    private void Model_AfterNavigate(object sender, INavigationParameters parameters)
    {
       
    }

    public void OnNavigating(object sender,WebNavigatingEventArgs e)
    {
        Model.IsLoading = true;
    }
    void OnBack(object sender, EventArgs args)
    {
        
        browser.GoBack();
    }

    protected override bool OnBackButtonPressed()
    {
        // The first back press only closes the child panel and consumes the press.
        if (layoutChild.IsVisible)
        {
            layoutChild.IsVisible = false;
            browser.IsVisible = true;
            return true;
        }
        else
        {

            // With root ".../home" and current ".../home/item", the press goes back in history; at
            // ".../home" the base page handles it.
            if (UrlActual != UrlRoot)
            {
                browser.GoBack();
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }
        
    }

    protected override void OnDisappearing()
    {
        // Only AfterNavigate is detached; the NavigateBrowserTo handler stays attached.
        Model.AfterNavigate -= Model_AfterNavigate;
        base.OnDisappearing();
    }

    public FlexLayout LayoutChild
    {
        get { return layoutChild; }
    }
    public FlexLayout ChildBrowser
    {
        get { return childBrowser; }
    }

    public Label TitleChild
    {
        get { return titleChild; }
    }

    public WebViewHybrid Browser
    {
        get { return browser; }
    }

    public void OnNavigated(object sender, WebNavigatedEventArgs e)
    {
        // A first load of ".../api/login" becomes the root, then a load of ".../home" replaces it
        // because the root contains "/api/".
        if (string.IsNullOrEmpty(UrlRoot) || UrlRoot.Contains("/api/"))
        {
            UrlRoot = e.Url;
        }

        UrlActual = e.Url;
        Model.IsLoading = false;

    }

    private void btnCloseChild_Clicked(object sender, EventArgs e)
    {
        titleChild.Text = "";
        layoutChild.IsVisible = false;
        if (!browser.IsVisible)
        {
            browser.IsVisible = true;
        }

    }

    private void browser_Navigated(object sender, WebNavigatedEventArgs e)
    {
        layoutChild.IsVisible = false;
    }

    private void browser_SwipeTopDown(object sender, EventArgs e)
    {
        browser.Reload();
    }

    /// <summary>
    /// These properties read and write the model's flags directly and throw if the model is null.
    /// </summary>
    public bool IsLoadingTab
    {
        get { return Model.IsLoadingTab; }
        set { Model.IsLoadingTab = value; }
    }
    public bool IsLoading
    {
        get { return Model.IsLoading; }
        set { Model.IsLoading = value; }
    }

    public bool IsOffline
    {
        get { return Model.IsOffline; }
        set { Model.IsOffline = value; }
    }

    public bool IsEnabledRefresh
    {
        get { return Model.IsEnabledRefresh; }
        set { Model.IsEnabledRefresh = value; }
    }

    private void reloadBrowserButton_Clicked(object? sender, EventArgs e)
    {
        Model?.RefreshDataModel();
    }

    private void backOfflineButton_Clicked(object? sender, EventArgs e)
    {
        CloseView();
    }

    public void StartWebAvailable()
    {
        Model.StartWebAvailable();
    }
}
