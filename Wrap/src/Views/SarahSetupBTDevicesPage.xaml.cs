/*
 * Creates its own view model as binding context and sends each list selection change to that
 * model's device-choice command.
 */
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahSetupBTDevicesPage : BaseContentPage
{
    public SarahSetupBTDevicesPage()
    {
        InitializeComponent();

        BindingContext = new SarahSetupBTDevicesViewModel();
    }


    /// <summary>
    /// Returns null if the binding context is later set to another type.
    /// </summary>
    private SarahSetupBTDevicesViewModel Model => BindingContext as SarahSetupBTDevicesViewModel;

    private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Passes no parameter, so the selected item is not handed to the command.
        Model.ChooseDeviceCommand?.Execute(null);
    }
}
