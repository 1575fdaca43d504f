/*
 * Page code-behind that makes its own view model the binding context and runs that model's choose
 * command whenever the list selection changes.
 */
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahSetupSerialPortsPage : BaseContentPage
{
	public SarahSetupSerialPortsPage()
	{
        InitializeComponent();
        BindingContext = new SarahSetupSerialPortsViewModel();
	}
    private SarahSetupSerialPortsViewModel Model => BindingContext as SarahSetupSerialPortsViewModel;

    private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
        // The command gets null rather than the selected item, and is skipped when unset.
        Model.ChooseCommand?.Execute(null);
    }
}
