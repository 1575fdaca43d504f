/*
 * Builds the log page's whole visual tree in code: toolbar entries bound to view-model commands,
 * then a grid with a server-status row, a two-tab bar and a content row. The content row holds a
 * devices-status panel and a logs panel in the same cell, with the logs panel hidden at first.
 * Text, visibility, item sources and commands are string-path bindings resolved against the page's
 * BindingContext, and captions come from bindings produced by TranslateExtension. Sizes, colours
 * and styles are read from the application resource dictionary, so every key used must exist there
 * with the type it is cast to.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Wrap.Components;
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahLogPage : BaseContentPage {

    #region Controls

    /// <summary>
    /// Every control field is assigned inside InitializeComponent, so all of them are null until it
    /// has run.
    /// </summary>
    private ToolbarItem TblSetup;
    private ToolbarItem TblAdd3;
    private ToolbarItem TblAdd4;
    private ToolbarItem TblAdd1;
    private ToolbarItem TblAdd2;
    private ToolbarItem TblAdd500;
    private Grid mainGrid;
    private ContentView serverStatusBorder;
    private ServerStatusPanel serverStatusPanel;
    private Grid tabBar;
    private Border tab1Border;
    private Label tab1Label;
    private Border tab2Border;
    private Label tab2Label;
    private ScrollView leftPanel;
    private ContentView devicesStatusBorder;
    private DevicesStatusPanel devicesStatusPanel;
    private Grid rightPanel;
    private CollectionView LogCollectionView;
    private ProgressBar progressBar;

    #endregion
    #region Lifecycle

    #endregion
    #region Layout

    /// <summary>
    /// Creates each control, wires bindings and handlers, and assigns Content only at the very end.
    /// As a result, the page shows nothing until the complete tree exists.
    /// </summary>
    private void InitializeComponent () {
        // The page title follows the view model's Title property.
        this.SetBinding(TitleProperty, "Title");

        // Toolbar
        TblSetup = new ToolbarItem();
        // The caption comes from the binding that Translate builds, not from a fixed string, so
        // the text is resolved through the translation extension.
        TblSetup.SetBinding(MenuItem.TextProperty, Translate("Setup"));
        TblSetup.SetBinding(MenuItem.CommandProperty, "NavSetupCommand");
        ToolbarItems.Add(TblSetup);

        // The secondary items are created through CreateSecondaryItem with priorities 5, 6, 10, 15
        // and 500, and the manual entry below uses 999. These values set the relative order of the
        // entries within the secondary toolbar group.
        TblAdd3 = CreateSecondaryItem("DeviceLocationSetup", 5, "DeviceLocationCommand");
        ToolbarItems.Add(TblAdd3);

        TblAdd4 = CreateSecondaryItem("WizzardToolbar", 6, "WizzardCommand");
        ToolbarItems.Add(TblAdd4);

        // The translation keys and command paths differ in wording. For example, "LogsToWeb" is
        // bound to EmailLogsPickLogCommand, so go by the command path when tracing what an entry
        // does.
        TblAdd1 = CreateSecondaryItem("EmailLogs", 10, "EmailLogsActualCommand");
        ToolbarItems.Add(TblAdd1);

        TblAdd2 = CreateSecondaryItem("LogsToWeb", 15, "EmailLogsPickLogCommand");
        ToolbarItems.Add(TblAdd2);

        TblAdd500 = CreateSecondaryItem("PortosSetup", 500, "PortosSetupCommand");
        ToolbarItems.Add(TblAdd500);

        // This entry is built inline rather than through CreateSecondaryItem, so unlike the other
        // secondary entries it carries no CommandParameter. It uses the highest priority value,
        // 999.
        var manualItem = new ToolbarItem {
            Priority = 999,
            Order = ToolbarItemOrder.Secondary
        };
        manualItem.SetBinding(MenuItem.TextProperty, Translate("TblManual"));
        manualItem.SetBinding(MenuItem.CommandProperty, "HelpCommand");
        ToolbarItems.Add(manualItem);

        // Main grid
        mainGrid = new Grid {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            RowSpacing = 0,
            ColumnSpacing = 12,
            Padding = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star))
        };

        // Server status
        serverStatusPanel = new ServerStatusPanel();
        // Both panel events are wired to page handlers, but the panel's logs button is switched
        // off on the next line. LogsClicked therefore only matters if that property is turned back
        // on.
        serverStatusPanel.StartStopClicked += OnServerStartStopClicked;
        serverStatusPanel.LogsClicked += OnRefreshLogsClicked;
        serverStatusPanel.SetValue(ServerStatusPanel.ShowLogsButtonProperty, false);

        serverStatusBorder = new ContentView {
            Margin = new Thickness(0, 0, 0, 8),
            Content = serverStatusPanel
        };
        // Row 0 is an Auto row, so the server panel takes only the height it needs.
        Grid.SetRow(serverStatusBorder, 0);
        Grid.SetColumn(serverStatusBorder, 0);
        mainGrid.Children.Add(serverStatusBorder);

        // Tab bar
        tabBar = new Grid {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The tab bar sits in the second Auto row, and its two Star columns split the width evenly
        // between the tabs.
        Grid.SetRow(tabBar, 1);
        Grid.SetColumn(tabBar, 0);

        tab1Label = new Label {
            FontSize = (double)Resource("FontSizeCompact"),
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center
        };
        tab1Label.SetBinding(Label.TextProperty, Translate("DevicesStatus"));

        // The first tab starts with the blue "selected" colours and the second with grey, which
        // matches the initial state where only the devices panel is visible.
        tab1Border = new Border {
            BackgroundColor = Color.FromArgb("#2196F3"),
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = tab1Label
        };
        Grid.SetColumn(tab1Border, 0);
        // The recognizer is attached to the Border rather than the Label, so a tap anywhere on the
        // rounded pill counts, including its padding.
        var tab1Tap = new TapGestureRecognizer();
        tab1Tap.Tapped += OnTab1Tapped;
        tab1Border.GestureRecognizers.Add(tab1Tap);
        tabBar.Children.Add(tab1Border);

        tab2Label = new Label {
            FontSize = (double)Resource("FontSizeCompact"),
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#374151"),
            HorizontalOptions = LayoutOptions.Center
        };
        tab2Label.SetBinding(Label.TextProperty, Translate("SarahLogsTitle"));

        tab2Border = new Border {
            BackgroundColor = Color.FromArgb("#E5E7EB"),
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = tab2Label
        };
        Grid.SetColumn(tab2Border, 1);
        var tab2Tap = new TapGestureRecognizer();
        tab2Tap.Tapped += OnTab2Tapped;
        tab2Border.GestureRecognizers.Add(tab2Tap);
        tabBar.Children.Add(tab2Border);

        mainGrid.Children.Add(tabBar);

        // Left panel: devices status
        devicesStatusPanel = new DevicesStatusPanel();
        devicesStatusBorder = new ContentView {
            Content = devicesStatusPanel
        };

        var leftStack = new VerticalStackLayout {
            Spacing = 8
        };
        leftStack.Children.Add(devicesStatusBorder);

        // The ScrollView lets the devices panel scroll when it is taller than the Star row it is
        // placed in.
        leftPanel = new ScrollView {
            VerticalOptions = LayoutOptions.Fill,
            Content = leftStack
        };
        // The devices panel and the logs panel both occupy row 2, column 0, so they overlap.
        // Whichever of them is visible fills the remaining height.
        Grid.SetColumn(leftPanel, 0);
        Grid.SetRow(leftPanel, 2);
        Grid.SetRowSpan(leftPanel, 1);
        mainGrid.Children.Add(leftPanel);

        // Right panel: logs
        rightPanel = new Grid {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            RowSpacing = 8,
            IsVisible = false
        };
        // The logs panel starts with IsVisible false, so the page opens showing the devices panel.
        Grid.SetColumn(rightPanel, 0);
        Grid.SetRow(rightPanel, 2);
        Grid.SetRowSpan(rightPanel, 1);

        // Logs header
        var headerGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        // The header uses five columns: icon, title (the only Star column, absorbing spare width),
        // new-logs badge, auto-refresh toggle and refresh icon. Icons are glyph names rendered
        // with the "MSR" font family.
        var headerIcon = new Label {
            Text = "article",
            FontFamily = "MSR",
            FontSize = (double)Resource("FontSizeXLarge"),
            VerticalOptions = LayoutOptions.Center
        };
        // SetAppThemeColor picks the first colour in light theme and the second in dark theme. The
        // same pattern is used for the other themed colours in this method.
        headerIcon.SetAppThemeColor(Label.TextColorProperty, (Color)Resource("Gray600"), (Color)Resource("Gray400"));
        Grid.SetColumn(headerIcon, 0);
        headerGrid.Children.Add(headerIcon);

        var headerTitle = new Label {
            FontSize = (double)Resource("FontSizeDefault"),
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        headerTitle.SetBinding(Label.TextProperty, Translate("SarahLogsTitle"));
        headerTitle.SetAppThemeColor(Label.TextColorProperty, (Color)Resource("Gray900"), (Color)Resource("Gray100"));
        Grid.SetColumn(headerTitle, 1);
        headerGrid.Children.Add(headerTitle);

        var newLogsLabel = new Label {
            FontSize = (double)Resource("FontSizeMicro"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold
        };
        // The count is formatted with a leading plus sign; for example, NewLogsCount = 3 displays
        // as "+3".
        newLogsLabel.SetBinding(Label.TextProperty, new Binding("NewLogsCount", stringFormat: "+{0}"));

        var newLogsBadge = new Border {
            Padding = new Thickness(6, 3),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = newLogsLabel
        };
        newLogsBadge.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#4CAF50"), Color.FromArgb("#43A047"));
        // The badge is shown only while HasNewLogs is true. Otherwise the Auto column collapses
        // and the remaining icons shift left.
        newLogsBadge.SetBinding(VisualElement.IsVisibleProperty, "HasNewLogs");
        Grid.SetColumn(newLogsBadge, 2);
        headerGrid.Children.Add(newLogsBadge);

        var autoRefreshLabel = new Label {
            FontFamily = "MSR",
            FontSize = (double)Resource("FontSizeXLarge"),
            VerticalOptions = LayoutOptions.Center
        };
        // The glyph name comes from AutoRefreshIcon, so the view model can swap the icon to
        // reflect the toggle state.
        autoRefreshLabel.SetBinding(Label.TextProperty, "AutoRefreshIcon");
        autoRefreshLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#FF9800"), Color.FromArgb("#FFB74D"));
        var autoRefreshTap = new TapGestureRecognizer();
        autoRefreshTap.SetBinding(TapGestureRecognizer.CommandProperty, "ToggleAutoRefreshCommand");
        autoRefreshLabel.GestureRecognizers.Add(autoRefreshTap);
        Grid.SetColumn(autoRefreshLabel, 3);
        headerGrid.Children.Add(autoRefreshLabel);

        var refreshLabel = new Label {
            Text = "refresh",
            FontFamily = "MSR",
            FontSize = (double)Resource("FontSizeXLarge"),
            VerticalOptions = LayoutOptions.Center
        };
        refreshLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2196F3"), Color.FromArgb("#42A5F5"));
        // The refresh icon has no recognizer of its own. Taps on it fall to the header card's
        // recognizer below, which runs RefreshDataCommand.
        Grid.SetColumn(refreshLabel, 4);
        headerGrid.Children.Add(refreshLabel);

        var headerBorder = new Border {
            Style = (Style)Resource("CardBorder"),
            Padding = new Thickness(12, 8),
            Content = headerGrid
        };
        Grid.SetRow(headerBorder, 0);
        // The recognizer is attached to the entire header card, so a tap on any part of the
        // header, not only the refresh icon, invokes RefreshDataCommand.
        var refreshTap = new TapGestureRecognizer();
        refreshTap.SetBinding(TapGestureRecognizer.CommandProperty, "RefreshDataCommand");
        headerBorder.GestureRecognizers.Add(refreshTap);
        rightPanel.Children.Add(headerBorder);

        // Logs list
        var logsGrid = new Grid {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };

        // The icon, together with the translated "NoLogsAvailable" text below it, forms the
        // CollectionView's EmptyView. This is shown in place of the list when DisplayedLogData has
        // no items.
        var emptyIcon = new Label {
            Text = "info",
            FontFamily = "MSR",
            FontSize = (double)Resource("FontSizeDisplay"),
            HorizontalOptions = LayoutOptions.Center
        };
        emptyIcon.SetAppThemeColor(Label.TextColorProperty, (Color)Resource("Gray400"), (Color)Resource("Gray600"));

        var emptyText = new Label {
            FontSize = (double)Resource("FontSizeDefault"),
            HorizontalOptions = LayoutOptions.Center
        };
        emptyText.SetBinding(Label.TextProperty, Translate("NoLogsAvailable"));
        emptyText.SetAppThemeColor(Label.TextColorProperty, (Color)Resource("Gray600"), (Color)Resource("Gray400"));

        var emptyView = new VerticalStackLayout {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 8
        };
        emptyView.Children.Add(emptyIcon);
        emptyView.Children.Add(emptyText);

        // Selection is turned off, and each row is built from the LogItemTemplate factory through
        // CreateLogItemTemplate.
        LogCollectionView = new CollectionView {
            SelectionMode = SelectionMode.None,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ItemTemplate = new DataTemplate(CreateLogItemTemplate),
            EmptyView = emptyView
        };
        LogCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "DisplayedLogData");
        Grid.SetRow(LogCollectionView, 0);
        logsGrid.Children.Add(LogCollectionView);

        // The progress bar shares row 0 with the list and is aligned to the top of it, so when
        // made visible it overlays the first list row rather than taking space of its own.
        progressBar = new ProgressBar {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsVisible = false
        };
        Grid.SetRow(progressBar, 0);
        logsGrid.Children.Add(progressBar);

        // Load more
        var loadMoreIcon = new Label {
            Text = "expand_more",
            FontFamily = "MSR",
            FontSize = (double)Resource("FontSizeLarge"),
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };

        var loadMoreText = new Label {
            FontSize = (double)Resource("FontSizeDefault"),
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        loadMoreText.SetBinding(Label.TextProperty, Translate("LoadMoreLogs"));

        var remainingLabel = new Label {
            FontSize = (double)Resource("FontSizeSmall"),
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        // The remaining count is wrapped in parentheses; for example, RemainingLogsCount = 42
        // displays as "(42)".
        remainingLabel.SetBinding(Label.TextProperty, new Binding("RemainingLogsCount", stringFormat: "({0})"));

        var loadMoreStack = new HorizontalStackLayout {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center
        };
        loadMoreStack.Children.Add(loadMoreIcon);
        loadMoreStack.Children.Add(loadMoreText);
        loadMoreStack.Children.Add(remainingLabel);

        var loadMoreBorder = new Border {
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 8, 0, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = loadMoreStack
        };
        loadMoreBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#2196F3"), Color.FromArgb("#42A5F5"));
        // The load-more button lives in an Auto row, so when HasMoreLogs is false the row
        // collapses and the list takes the full height.
        loadMoreBorder.SetBinding(VisualElement.IsVisibleProperty, "HasMoreLogs");
        var loadMoreTap = new TapGestureRecognizer();
        loadMoreTap.SetBinding(TapGestureRecognizer.CommandProperty, "LoadMoreLogsCommand");
        loadMoreBorder.GestureRecognizers.Add(loadMoreTap);
        Grid.SetRow(loadMoreBorder, 1);
        logsGrid.Children.Add(loadMoreBorder);

        var logsBorder = new Border {
            Style = (Style)Resource("CardBorder"),
            Padding = new Thickness(8),
            Content = logsGrid
        };
        // Within the logs panel, row 0 (Auto) holds the header card and row 1 (Star) holds the
        // list card.
        Grid.SetRow(logsBorder, 1);
        rightPanel.Children.Add(logsBorder);

        mainGrid.Children.Add(rightPanel);

        // Assigning Content last attaches the fully built tree in one step.
        Content = mainGrid;
    }

    /// <summary>
    /// Builds a secondary (overflow) toolbar entry with a translated caption and a command bound by
    /// path. Each entry made here passes the string "1" as its CommandParameter to the bound
    /// command.
    /// </summary>
    private static ToolbarItem CreateSecondaryItem (string textKey, int priority, string commandPath) {
        var item = new ToolbarItem {
            Order = ToolbarItemOrder.Secondary,
            Priority = priority,
            CommandParameter = "1"
        };
        item.SetBinding(MenuItem.TextProperty, Translate(textKey));
        item.SetBinding(MenuItem.CommandProperty, commandPath);
        return item;
    }

    /// <summary>
    /// The extension is assigned to an IMarkupExtension&lt;BindingBase&gt; variable so that
    /// ProvideValue returns a BindingBase directly. A null service provider is passed, which works
    /// only as long as TranslateExtension does not use the provider.
    /// </summary>
    private static BindingBase Translate (string key) {
        IMarkupExtension<BindingBase> extension = new TranslateExtension { Key = key };
        return extension.ProvideValue(null!);
    }

    /// <summary>
    /// The null-forgiving operator assumes an application instance exists when the page is built.
    /// Callers cast the returned object directly, so a resource of the wrong type fails at that
    /// cast.
    /// </summary>
    private static object Resource (string key) {
        return Application.Current!.Resources[key];
    }

    /// <summary>
    /// The DataTemplate invokes this factory whenever it needs a new row view, and each call
    /// creates a fresh LogItemTemplate and loads its template content.
    /// </summary>
    private static object CreateLogItemTemplate () => new LogItemTemplate().LoadDataTemplate();

    #endregion
    #region Event Handlers

    #endregion
}
