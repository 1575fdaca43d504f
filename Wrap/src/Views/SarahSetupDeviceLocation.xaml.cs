/*
 * Builds this page's XAML-defined layout, then binds it to its own view model.
 */
using Wrap.ViewModels;

namespace Wrap.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SarahSetupDeviceLocation : BaseContentPage
{
    public SarahSetupDeviceLocation()
    {
        InitializeComponent();
        // Each page instance gets a new view model, so no state is shared.
        BindingContext = new SarahSetupDeviceLocationViewModel();
    }
}
