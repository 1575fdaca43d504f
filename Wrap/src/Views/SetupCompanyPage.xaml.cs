/*
 * Shows the company setup page with its view model, and intercepts hardware back presses while
 * license consent is missing.
 */
namespace Wrap.Views;

public partial class SetupCompanyPage : BaseContentPage
{
    public SetupCompanyPage()
    {
        InitializeComponent();
        BindingContext = new ViewModels.SetupCompanyPageViewModel();
    }

    protected override bool OnBackButtonPressed()
    {
        if (Helpers.LicenseConsentGuard.IsMissing)
        {
            Helpers.LicenseConsentGuard.ConfirmLeaveOrExitAsync();
            // Returning true swallows the back press, so the page stays open while the guard
            // prompts.
            return true;
        }
        return base.OnBackButtonPressed();
    }
}
