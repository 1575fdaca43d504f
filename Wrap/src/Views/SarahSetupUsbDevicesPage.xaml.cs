/*
 * Creates its own view model as the binding context, and runs that model's choose command whenever
 * the list selection changes.
 */
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahSetupUsbDevicesPage : BaseContentPage
{
    public SarahSetupUsbDevicesPage()
    {
        InitializeComponent();
        BindingContext = new SarahSetupUsbDevicesViewModel();
    }

    private SarahSetupUsbDevicesViewModel Model => BindingContext as SarahSetupUsbDevicesViewModel;

    private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // The selected item is not passed, and nothing runs when no command is set.
        Model.ChooseCommand?.Execute(null);
    }
}
