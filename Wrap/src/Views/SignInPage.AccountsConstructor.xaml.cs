/*
 * Builds the sign-in page around an injected sign-in service and accounts view model, and defines
 * how each tenant entry in a list is drawn. The constructor wires the view model in as binding
 * source. CreateTenantRowTemplate produces a factory that builds a fresh row for each item, binds
 * its labels to TenantListItem, and sends taps to OnTenantRowTapped. FindResource supplies sizes
 * and colours to those rows at build time.
 */
using Wrap.ViewModels;

namespace Wrap.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SignInPage : BaseContentPage
{
    public SignInPage(ISignInService service, AccountsViewModel vm)
    {
        Service = service;
        // The same instance becomes both BindingContext and ViewModel, and it is in place before
        // InitializeComponent creates the XAML elements.
        BindingContext = ViewModel = vm;
        InitializeComponent();
    }

    /// <summary>
    /// The lambda runs once per displayed item, so every row gets its own labels and tap
    /// recognizer, and its bindings resolve against that item.
    /// </summary>
    private DataTemplate CreateTenantRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // Each tap on a row raises OnTenantRowTapped with that row as sender.
            var tapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapGesture.Tapped += OnTenantRowTapped;

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, nameof(TenantListItem.Title));

            var subtitleLabel = new Label { StyleClass = new List<string> { "Caption" } };
            subtitleLabel.SetBinding(Label.TextProperty, nameof(TenantListItem.Subtitle));

            var textStack = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0
            };
            Grid.SetColumn(textStack, 0);
            textStack.Children.Add(titleLabel);
            textStack.Children.Add(subtitleLabel);

            var chevronLabel = new Label
            {
                Text = "chevron_right",
                FontFamily = "MSR",
                FontSize = (double)FindResource("IconSizeSmall"),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(chevronLabel, 1);
            // SetAppThemeColor takes the light-theme colour first and the dark-theme colour
            // second, so the chevron switches between Gray600 and Gray400 with the system theme.
            chevronLabel.SetAppThemeColor(Label.TextColorProperty, (Color)FindResource("Gray600"), (Color)FindResource("Gray400"));

            // The Star column gives the text all leftover width, and the Auto column is only as
            // wide as the chevron.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                MinimumHeightRequest = 50,
                Padding = new Thickness(10, 6, 2, 6),
                BackgroundColor = Colors.Transparent
            };
            row.GestureRecognizers.Add(tapGesture);
            row.Children.Add(textStack);
            row.Children.Add(chevronLabel);

            var separator = new BoxView
            {
                HeightRequest = 1,
                Margin = new Thickness(10, 0)
            };
            separator.SetAppThemeColor(BoxView.ColorProperty, (Color)FindResource("Gray200"), (Color)FindResource("Gray600"));

            var container = new VerticalStackLayout { Spacing = 0 };
            container.Children.Add(row);
            container.Children.Add(separator);
            return container;
        });
    }

    /// <summary>
    /// Looks in the page's own resources first and falls back to the application dictionary. A key
    /// missing from both makes the indexer throw. The casts at the call sites require the stored
    /// value to be a double or a Color.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        return Application.Current!.Resources[key];
    }
}
