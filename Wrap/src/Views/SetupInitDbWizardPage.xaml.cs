/*
 * Loads the page's XAML layout, then binds it to a new view model.
 */
using Wrap.Services;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SetupInitDbWizardPage : BaseContentPage
{
    public SetupInitDbWizardPage()
    {
        InitializeComponent();
        // Each page instance gets its own view model.
        BindingContext = new SetupInitDbWizardPageViewModel();
    }
}
