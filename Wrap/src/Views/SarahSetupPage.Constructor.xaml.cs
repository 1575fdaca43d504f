/*
 * Builds the page with its own view model as binding context, binding the device list's items and
 * selection to that view model.
 */
using Microsoft.Maui.Controls;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahSetupPage : BaseContentPage
{
    public SarahSetupPage()
    {
        InitializeComponent();
        BindingContext = new SarahSetupPageViewModel();
        ApplyBindings();
        DeviceList.SetBinding(ItemsView.ItemsSourceProperty, nameof(SarahSetupPageViewModel.DeviceList));
        // Two-way, so picking a row sets SelectedConfigDevice.
        DeviceList.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(SarahSetupPageViewModel.SelectedConfigDevice), BindingMode.TwoWay);
    }
}
