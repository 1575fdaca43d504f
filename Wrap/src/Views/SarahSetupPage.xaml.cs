/*
 * Wires the page title, two switches, a key entry and a device list to SarahSetupPageViewModel
 * properties through typed lambda bindings resolved against the BindingContext.
 */
using Microsoft.Maui.Controls;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahSetupPage : BaseContentPage
{
    private void ApplyBindings()
    {
        this.SetBinding(TitleProperty, static (SarahSetupPageViewModel vm) => vm.Title);
        // Switch and Entry bindings default to two-way, so user edits write back into the view
        // model.
        AutoStart.SetBinding(Switch.IsToggledProperty, static (SarahSetupPageViewModel vm) => vm.AutoStart);
        DebugMode.SetBinding(Switch.IsToggledProperty, static (SarahSetupPageViewModel vm) => vm.DebugMode);
        ClientKey.SetBinding(Entry.TextProperty, static (SarahSetupPageViewModel vm) => vm.ClientKey);
        DeviceList.SetBinding(ItemsView.ItemsSourceProperty, static (SarahSetupPageViewModel vm) => vm.DeviceList);
    }
}
