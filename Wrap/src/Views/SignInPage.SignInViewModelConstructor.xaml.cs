/*
 * Routes SignInPage's events to SignInViewModel commands. One button both signs in and confirms a
 * tenant: until the view model reports tenants it runs sign-in, and afterwards it sends the
 * selected tenant's Id. On load, business setup registrations are ensured before the view model
 * initializes.
 */
using Wrap.ViewModels;


namespace Wrap.Views;




[System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2200", Justification = "<Pending>")]
public partial class SignInPage : BaseContentPage
{
    #region Przycisk SignOut

    /// <summary>
    /// Zdarzenie SignOut towarzyszące se zdarzeniu OnGo.
    /// </summary>
    /// <param name="sender">Przycisk</param>
    /// <param name="e">Informacje towarzyszące zdarzeniu</param>
    protected override async void On_SignOut(object sender, EventArgs e)
        => await viewModel.SignOutCommand.ExecuteAsync(null);

    #endregion


    #region Zdarzenie OnGo

    /// <summary>
    /// Zdarzenie OnGo dla przycisku [Zaloguj/Potwierdź]
    /// </summary>
    /// <param name="sender">Przycisk</param>
    /// <param name="e">Parametry przesyłane do zdarzenia</param>
    protected async void On_SignInClicked(object? sender, TappedEventArgs e)
    {
        // Before tenants exist the tap means sign in; afterwards it means confirm a tenant.
        if (!viewModel.HasTenants)
            await viewModel.SignInCommand.ExecuteAsync(null);
        else
        {
            // With no selection, or a non-TenantListItem selection, the tap does nothing.
            if (collection.SelectedItem is TenantListItem item)
            {
                await viewModel.SelectTenantCommand.ExecuteAsync(item.Id);
            }
        }
    }

    #endregion





    private async void View_Loaded(object sender, EventArgs e)
    {

        // Runs before InitializeAsync, so registrations are in place first.
        Wrap.Platforms.Windows.App.Instance.EnsureBusinessSetupRegistrations();
        await viewModel.InitializeAsync();

    }





    #region Konstruktory klasy

    /// <summary>
    /// The injected view model is handed to the base page.
    /// </summary>
    public SignInPage(SignInViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }


    #endregion
}
