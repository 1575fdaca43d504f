/*
 * Refreshes the permissions view model whenever the page appears, and on app resume also restarts
 * monitoring; the resume handler lives only while the page is shown.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class PermissionsCheckPage : BaseContentPage
{
    /// <summary>
    /// Set while OnAppResumed is subscribed, so repeated appearing adds no second handler.
    /// </summary>
    private bool _resumeHandlerAttached;

    /// <summary>
    /// Null if BindingContext holds another type.
    /// </summary>
    private PermissionsCheckPageViewModel? Model
        => BindingContext as PermissionsCheckPageViewModel;

    public PermissionsCheckPage()
    {
        InitializeComponent();

        BindingContext = new PermissionsCheckPageViewModel();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        Model?.RefreshAsync();

        if (!_resumeHandlerAttached)
        {
            App.AppResumed += OnAppResumed;
            _resumeHandlerAttached = true;
        }
    }

    protected override void OnDisappearing()
    {
        if (_resumeHandlerAttached)
        {
            App.AppResumed -= OnAppResumed;
            _resumeHandlerAttached = false;
        }

        Model?.StopMonitoring();

        base.OnDisappearing();
    }

    private void OnAppResumed(object? sender, EventArgs e)
    {
        if (Model is null)
            return;

        Model.RefreshAsync();

        // Monitoring starts only on resume and is stopped on disappearing.
        Model.StartMonitoring();
    }
}
