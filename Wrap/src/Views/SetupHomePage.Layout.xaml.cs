/*
 * Builds the setup home screen in code: the constructor sets the view model as binding context,
 * then installs a scrolling stack whose controls bind to that model by property name. Commands,
 * visibility and text all come from the view model, so the layout itself holds no state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SetupHomePage : BaseContentPage

{
    public SetupHomePage(SetupHomePageViewModel viewModel)
    {
        this.InitializeComponent();
        // Children added below inherit this context, so the path-only bindings in CreateLayout
        // resolve against the view model.
        BindingContext = viewModel;
        // Assigning Content after InitializeComponent replaces any content the markup set, so the
        // coded layout is what shows.
        Content = CreateLayout();
    }

    /// <summary>
    /// Static, so it cannot reach the page; every binding is a path resolved at runtime through the
    /// inherited BindingContext, and nameof keeps those paths in step when view model properties
    /// are renamed.
    /// </summary>
    private static View CreateLayout()
    {
        var permissionsButton = new Button { Text = "Permissions" };
        permissionsButton.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.NavPermissionsCommand));

        var companyLabel = new Label { Text = "Company" };
        // The label and the button both hide when IsLocalTenant is false.
        companyLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SetupHomePageViewModel.IsLocalTenant));

        var companyButton = new Button { Text = "Company setup" };
        companyButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SetupHomePageViewModel.IsLocalTenant));

        var companyTap = new TapGestureRecognizer();
        // Tapping the label and pressing the button run the same command, as with the download
        // pair below.
        companyTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SetupHomePageViewModel.NavCompanyCommand));
        companyLabel.GestureRecognizers.Add(companyTap);
        companyButton.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.NavCompanyCommand));

        var downloadLabel = new Label { Text = "Download" };
        var downloadTap = new TapGestureRecognizer();
        downloadTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SetupHomePageViewModel.DownloadAppCommand));
        downloadLabel.GestureRecognizers.Add(downloadTap);

        var downloadButton = new Button { Text = "Download app" };
        downloadButton.SetBinding(Button.CommandProperty, nameof(SetupHomePageViewModel.DownloadAppCommand));

        var storeNameLabel = new Label();
        storeNameLabel.SetBinding(Label.TextProperty, nameof(SetupHomePageViewModel.StoreName));

        var deviceNameLabel = new Label();
        deviceNameLabel.SetBinding(Label.TextProperty, nameof(SetupHomePageViewModel.DeviceNameInfo));

        var versionLabel = new Label();
        versionLabel.SetBinding(Label.TextProperty, nameof(SetupHomePageViewModel.VerziaApp));

        var updateTitleLabel = new Label { Text = "Update available" };
        updateTitleLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SetupHomePageViewModel.IsUpdate));

        var updateVersionLabel = new Label();
        // The update title and the version line share IsUpdate, so they show or hide together.
        updateVersionLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SetupHomePageViewModel.IsUpdate));
        updateVersionLabel.SetBinding(Label.TextProperty, nameof(SetupHomePageViewModel.VerziaAppUpdate));

        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = 20,
                Children =
                {
                    permissionsButton,
                    companyLabel,
                    companyButton,
                    downloadLabel,
                    downloadButton,
                    storeNameLabel,
                    deviceNameLabel,
                    versionLabel,
                    updateTitleLabel,
                    updateVersionLabel
                }
            }
        };
    }
}
