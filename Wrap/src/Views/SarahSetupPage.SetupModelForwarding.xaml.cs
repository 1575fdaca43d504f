/*
 * Ties the setup page to a view model taken from the app's service container and passes the page's
 * appearing, disappearing and back-button events to it.
 */
using System.Xml.Serialization;
using Callisto.Api.Data;
using Callisto.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sarah;
using Sarah.Models;
using Sarah.Models.Devices.Data;
using Wrap.Data;
using Wrap.Data.Sarah;
using Wrap.Devices;
using Wrap.Service;

namespace Wrap.Views;

public partial class SarahSetupPage : BaseContentPage
{
    public SarahSetupPage()
    {
        // If no view model is registered, GetService gives null, so every type check below fails
        // and the page keeps its default behaviour.
        BindingContext = App.Services.GetService<SarahSetupModel>();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true tells MAUI the press is handled, so navigation back happens only when
        // CancelCommand cannot execute; otherwise CancelCommand runs instead.
        if (BindingContext is SarahSetupModel vm && vm.CancelCommand.CanExecute(null))
        {
            vm.CancelCommand.Execute(null);
            return true;
        }

        return false;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // The view model hears of appearing only after the base page has run its own handling.
        if (BindingContext is SarahSetupModel vm)
            vm.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        
        if (BindingContext is SarahSetupModel vm)
            vm.OnDisappearing();
    }
}
