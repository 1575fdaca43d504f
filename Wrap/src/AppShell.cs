/*
 * Builds and guards the app's flyout navigation from one fixed list of menu definitions. That list
 * drives three things: route registration (top-level entries become FlyoutItems, the rest become
 * pushable routes), the flyout content built in code and filtered by login, permission, tenant
 * locality, connectivity and unattended mode, and the Navigating guard that cancels disallowed
 * navigations and redirects. UpdateMenuUI rebuilds the header and content when the handler is
 * first attached and again whenever connectivity changes. Menu taps go through Tap_Tapped to
 * NavigateMenu, which runs an entry's command, redirects an already open WebViewPage, or navigates
 * by route. A bottom bar offers exit, theme cycling, web view reload and logout.
 */
using Artemis.Shared.Api;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using ApplicationThemeSelection = Microsoft.Maui.ApplicationModel.AppTheme;

namespace Wrap;

public partial class AppShell : Shell
{
    #region "definition Menu Items"
    /// <summary>
    /// Only the difference between None and any other value matters in this class: every non-None
    /// value is checked against the same single PermissionMktPaperSelect flag, so the individual
    /// values are never told apart.
    /// </summary>
    public enum Permission
    {
        None = 0,
        Sales = 1,
        Documents = 2,
        Closings = 3,
        Contacts = 4,
        Cards = 5,
        Stock = 6,
        Settings = 7
    }

    /// <summary>
    /// Glyph names drawn with the "MSR" font family in menu rows and the bottom bar; the Logout
    /// constant is also compared against tap parameters in Tap_Tapped.
    /// </summary>
    public static class Icons
    {
        public const string Home = "home";
        public const string PointOfSale = "point_of_sale";
        public const string Description = "description";
        public const string ReceiptLong = "receipt_long";
        public const string Contacts = "contacts";
        public const string CreditCard = "credit_card";
        public const string Inventory2 = "inventory_2";
        public const string Settings = "settings";
        public const string Help = "help";
        public const string LiveHelp = "live_help";
        public const string Login = "login";
        public const string Logout = "logout";
        public const string TurnOff = "mode_on_off";
        public const string OpenInNew = "open_in_new";
        public const string Refresh = "refresh";
        public const string Person = "person";
        public const string AccountCircle = "account_circle";
        public const string DarkMode = "dark_mode";
        public const string LightMode = "light_mode";
        public const string AutoMode = "brightness_auto";
        public const string Language = "language";
        public const string PowerOff = "power_settings_new";
        public const string Notifications = "notifications";
        public const string Devices = "code_blocks";
    }

    /// <summary>
    /// One menu entry. RouteRegister serves as the route name and the lookup key, RoutePrefix is
    /// put before it when navigating, TopLevel decides between a FlyoutItem and a registered route,
    /// and the boolean flags feed both the menu filter and the navigation guards.
    /// </summary>
    public record MenuDef
    {
        public string TitleKey { get; init; }
        public string RouteRegister { get; init; }
        public string RoutePrefix { get; init; }

        public NavigationParameters navigationParameters { get; init; }
        public string WebRoute { get; init; }
        public Type PageType { get; init; }
        public Permission Permission { get; init; }
        public bool NeedsILogin { get; init; }
        public bool TopLevel { get; init; }
        public bool NeedsInternet { get; init; }
        public string Glyph { get; init; }
        public bool IsVisible { get; init; }
        public ICommand Command { get; init; }
        public bool NeedUserMode { get; init; }

        public bool CloudOnly { get; init; }
        /// <summary>
        /// Resolved on every read, so a rebuilt menu shows text in the current AppResources
        /// culture; an unknown key is shown as the key itself.
        /// </summary>
        public string Title => AppShell.GetStringByKey(TitleKey);


        /// <summary>
        /// Positional constructor; only the last five arguments have defaults, so every entry must
        /// state its route, page type, permission and login, top-level and internet flags
        /// explicitly.
        /// </summary>
        public MenuDef(string TitleKey, string RouteRegister, string RoutePrefix, NavigationParameters navigationParameters, string WebRoute, Type PageType, Permission Permission, bool NeedsILogin, 
            bool TopLevel, bool NeedsInternet, string Glyph, bool IsVisible = true, ICommand Command = null, bool NeedUserMode = false, bool CloudOnly = false)
        {
            this.TitleKey = TitleKey;
            this.RouteRegister = RouteRegister;
            this.RoutePrefix = RoutePrefix;
            this.navigationParameters = navigationParameters;
            this.WebRoute = WebRoute;
            this.PageType = PageType;
            this.Permission = Permission;
            this.NeedsILogin = NeedsILogin;
            this.TopLevel = TopLevel;
            this.NeedsInternet = NeedsInternet;
            this.Glyph = Glyph;
            this.IsVisible = IsVisible;
            this.Command = Command;
            this.NeedUserMode = NeedUserMode;
            this.CloudOnly = CloudOnly;
        }
    }
    #endregion

    /// <summary>
    /// Lookups use FirstOrDefault, so list order decides which entry wins when keys repeat; both
    /// help entries share the route "web-help", so a route lookup finds the live help entry first.
    /// </summary>
    private readonly List<MenuDef> _defs;
    private readonly IServiceProvider _serviceProvider;
    private readonly IAuthPerson _personService;
    private readonly INavigationService  _navigationService;
    public ICommand ToggleThemeCommand { get; }

    /// <summary>
    /// Assigned on each BuildMenuUIWrap call; ToggleThemeCommand updates this label directly, so it
    /// refers to the icon of the most recently built bottom bar.
    /// </summary>
    private Label _themeIcon;

    /// <summary>
    /// Holds the bottom bar container of the latest flyout build; replaced on every rebuild.
    /// </summary>
    private Layout _menuBottomBar;


    public AppShell(IAuthPerson personService, IServiceProvider serviceProvider, INavigationService navigationService)
    {
        // Only Login and Home are top level; the remaining entries are reached under "//HomePage/"
        // or "//HomePage/SetupHomePage/" and are registered as routes in RegisterRoutes.
        _defs = new List<MenuDef> {
            new MenuDef("MnuItemLogin", "SignInPage", "//", null, null, typeof(SignInPage), Permission.None, false, TopLevel: true, false, Icons.Login ,IsVisible: true),
            new MenuDef("MnuItemHome", "HomePage", "//", null, null, typeof(HomePage), Permission.None, NeedsILogin: true, TopLevel: true, false, Icons.Home,IsVisible: true),
            new MenuDef("MnuItemSale", "WebViewPage", "//HomePage/", null, "/pos", typeof(WebViewPage), Permission.None, NeedsILogin: true, TopLevel: false, NeedsInternet: true, Icons.PointOfSale, IsVisible: true, NeedUserMode: true, CloudOnly: true),
            new MenuDef("MnuItemSettings", "SetupHomePage", "//HomePage/", null, null, typeof(SetupHomePage), Permission.Settings, NeedsILogin: true, TopLevel: false, false, Icons.Settings, IsVisible: true),
            new MenuDef("MnuItemSarahLogs", "SarahLogPage", "//HomePage/SetupHomePage/" , new NavigationParameters { { "command", NavigationCommand.None} } , null,  typeof(SarahLogPage), Permission.None, NeedsILogin: true, false, false, Icons.Devices, IsVisible: true),

            new MenuDef("MnuItemLiveHelp", "web-help", "//HomePage/", null, null, typeof(WebViewPage), Permission.None, NeedsILogin: true , TopLevel: false, false, Icons.LiveHelp, IsVisible: true, Command: new Command(() => ShowLiveHelp()), CloudOnly: true),
            new MenuDef("MnuItemHelp", "web-help", "//HomePage/", null,  null, typeof(WebViewPage), Permission.None, NeedsILogin: true , TopLevel: false, false, Icons.Help, IsVisible: true, Command: new Command(() => ShowHelp()), CloudOnly: true),
            };


        _serviceProvider = serviceProvider;
        _personService = personService;
        _navigationService = navigationService;
     
        // Makes the person service the binding source for the shell and for children that inherit
        // its context.
        BindingContext = _personService;

        FlyoutBehavior = FlyoutBehavior.Flyout;
        FlyoutWidth = 180d;

        // Only affects a header that already exists at this point; UpdateMenuUI later replaces the
        // header with a freshly built one.
        if (FlyoutHeader is View headerView)
        {
            headerView.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        }

        // Has to run after _defs is filled, because it walks that list to add the top-level
        // FlyoutItems and register the other routes.
        RegisterRoutes();

        Navigating += AppShell_Navigating;
        Navigated += AppShell_Navigated;
        NavigatedFrom += AppShell_NavigatedFrom;
        NavigatedTo += AppShell_NavigatedTo;
        // Cycles the user theme Unspecified → Light → Dark → Unspecified, applies it to the
        // running application and stores it. Does nothing while there is no current Application.
        ToggleThemeCommand = new Command(() =>
        {
            if (Microsoft.Maui.Controls.Application.Current == null) return;

            var current = Microsoft.Maui.Controls.Application.Current.UserAppTheme;
            var next = current switch
            {
                ApplicationThemeSelection.Unspecified => ApplicationThemeSelection.Light,
                ApplicationThemeSelection.Light => ApplicationThemeSelection.Dark,
                _ => ApplicationThemeSelection.Unspecified
            };

            Microsoft.Maui.Controls.Application.Current.UserAppTheme = next;

            // Persisted as an integer: Light is 1, Dark is 2, and Unspecified (system default) is
            // 0.
            Settings.AppThemePreference = next switch
            {
                ApplicationThemeSelection.Light => 1,
                ApplicationThemeSelection.Dark => 2,
                _ => 0
            };

           

            // Vizuálne prepoj ikonu aj hneď (bez čakania na MenuUpdate)
            _themeIcon.Text = ThemeIcon(next);
            // Keeps the tooltip in step with the icon, for example Dark shows the dark-mode glyph
            // with the dark tooltip.
            ToolTipProperties.SetText(_themeIcon, ThemeToolTip(next));
        });

        // Menu building and the connectivity subscription are deferred until a platform handler
        // exists, instead of running inside the constructor.
        HandlerChanged += OnAppShellHandlerChanged;

    }

    /// <summary>
    /// Runs its body only once: after the first non-null handler it unsubscribes itself, so later
    /// handler changes neither rebuild the menu again nor add another connectivity subscription. A
    /// failure while subscribing is swallowed, leaving a menu that is built once but not refreshed
    /// on network changes.
    /// </summary>
    private void OnAppShellHandlerChanged(object sender, EventArgs e)
    {
        if (Handler != null)
        {
            try
            {
                Connectivity.Current.ConnectivityChanged += (_, __) =>
                {
                    // Connectivity events are not guaranteed to arrive on the UI thread, and the
                    // rebuild creates views, so it is marshalled to the main thread.
                    MainThread.BeginInvokeOnMainThread(UpdateMenuUI);
                };
            }
            catch {
                // ignore
            }

            UpdateMenuUI();
            HandlerChanged -= OnAppShellHandlerChanged; // V .NET MAUI
        }
    }

    /// <summary>
    /// Compares main-display width in device-independent units against 720. For example, 1080 px at
    /// density 2.75 gives about 393 and is narrow, while 1920 px at density 1 is wide. The measure
    /// is the whole display, not the window.
    /// </summary>
    private static bool IsWideFlyoutLayout()
    {
        var d = DeviceDisplay.MainDisplayInfo;
        return d.Width / d.Density >= 720;
    }

    /// <summary>Public API: rebuild menu based on current login / network state.</summary>
    public void UpdateMenuUI()
    {
        // Header and content are rebuilt from scratch each time, so the filters pick up the
        // current login, permission and network state.
        FlyoutHeader = BuildMenuUIHeader();
        FlyoutContent = BuildMenuUIWrap();

        // CurrentItem is null only before any item has been selected; the starting item is Home
        // when a person is logged in, otherwise SignIn, matched by exact, case-sensitive route
        // name.
        var route = _personService.IsPersonLogin ? "HomePage" : "SignInPage";
        // Set initial CurrentItem to Home fly item (custom layout does not use Shell.MenuItemTemplate).
        if (CurrentItem == null)
        {
            CurrentItem = CreateFlyoutItem(_defs.Where(e => e.RouteRegister.Equals(route)).FirstOrDefault());

        }
    }

 
    /// <summary>
    /// Checks cancellable navigations in a fixed order: the license-consent block on
    /// SetupCompanyPage, then login, cloud-only on a local tenant, permission, and internet. Only
    /// the first route segment is looked up, so "//HomePage/SetupHomePage" is judged as HomePage,
    /// and routes with no menu entry pass unchecked.
    /// </summary>
    private void AppShell_Navigating(object sender, ShellNavigatingEventArgs e)
    {
        if (!e.CanCancel) return;

        // Leaving the company setup page while the license consent is missing is blocked; the
        // guard then asks the user to confirm leaving or exiting.
        if (CurrentPage is SetupCompanyPage && LicenseConsentGuard.IsMissing)
        {
            e.Cancel();
            // Started without awaiting, because the Navigating handler is synchronous and must
            // return after cancelling.
            _ = LicenseConsentGuard.ConfirmLeaveOrExitAsync();
            return;
        }
        
        var route = RouteOf(e.Target);
        var def = _defs.FirstOrDefault(d => d.RouteRegister.Equals(route, StringComparison.OrdinalIgnoreCase));

        if (def is null) return;

        // Protected entries reached while signed out are replaced by a navigation to the sign-in
        // root.
        if (def.NeedsILogin && !_personService.IsPersonLogin)
        {
            e.Cancel();
            _ = GoSafe("//SignInPage");

            return;
        }

        // Cloud-only entries are refused when the active tenant is local and the user is sent back
        // home.
        if (def.CloudOnly && (TenantRegistry.Current?.IsActiveTenantLocal is true))
        {
            e.Cancel();
            _ = GoSafe("//HomePage");
            return;
        }
     

        // Any non-None permission requires the PermissionMktPaperSelect setting; the alert is
        // shown without awaiting, since the navigation is already cancelled.
        if (def.Permission != Permission.None &&
            !_personService.PersonSettings.PermissionMktPaperSelect)
        {
            e.Cancel();
            DisplayAlert(AppResources.MnuMsgAccessDenied, AppResources.MnuMsgDontHavePremission, AppResources.MnuMsgOK);
            return;
        }

        //Not neccessary bcs of filtering in MenuUpdate()
        bool hasInternet = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        // Internet is checked last; the menu already hides these entries while offline, so this
        // mainly covers navigations started from elsewhere.
        if (def.NeedsInternet && !hasInternet)
        {
            e.Cancel();
            _ = GoSafe("//HomePage");
            return;
        }
    }

    /// <summary>
    /// Takes the first path segment of the target, for example "//HomePage/WebViewPage" gives
    /// "HomePage"; an empty location gives string.Empty, which matches no entry.
    /// </summary>
    private static string RouteOf(ShellNavigationState s)
        => s.Location.OriginalString
            .TrimStart('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Falls back to the key itself when the resource manager has no string for it.
    /// </summary>
    static string GetStringByKey(string key)
    {
        return AppResources.ResourceManager.GetString(key, AppResources.Culture) ?? key;
    }

    /// <summary>
    /// Wraps a menu entry in content, section and FlyoutItem, reusing any of those passed in so
    /// extra content can be appended to an existing item. The same font icon is used on the content
    /// and on the item.
    /// </summary>
    FlyoutItem CreateFlyoutItem(MenuDef def, ShellContent content = null, ShellSection section = null, FlyoutItem item = null)
    {
        var icon = new FontImageSource
        {
            FontFamily = "MSR",
            Glyph = def.Glyph,
            Size = 20
        };

        // DataTemplate means the page instance is created only when the content is first shown,
        // not when the menu is built.
        content ??= new ShellContent
        {
            Route = def.RouteRegister,
            ContentTemplate = new DataTemplate(def.PageType),
            Icon = icon
        };

        if (section is null) section = new ShellSection();
        section.Items.Add(content);

        item ??= new FlyoutItem { Title = def.Title, Route = def.RouteRegister, Icon = icon };
        item.Items.Add(section);

        return item;
    }


    private void AppShell_Navigated(object sender, ShellNavigatedEventArgs e)
    {

    }

    private void AppShell_NavigatedTo(object sender, NavigatedToEventArgs e)
    {
    }

    private void AppShell_NavigatedFrom(object sender, NavigatedFromEventArgs e)
    {
    }

    /// <summary>
    /// Builds the scrolling menu list from the entries that pass all filters. NeedsILogin must
    /// equal the login state, so signed-out users see only Login, and signed-in users never do. For
    /// example, a signed-in, online user on a local tenant without the permission flag sees Home
    /// and the Sarah logs entry only: Sale and both help entries are cloud-only, and Settings needs
    /// the permission flag.
    /// </summary>
    private View BuildMenuUI()
    {
        var isUnattended = Settings.UnattendMode;

        var styles = Microsoft.Maui.Controls.Application.Current;
        bool isLogin = _personService.IsPersonLogin;
        bool online = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        var isLocal = TenantRegistry.Current?.IsActiveTenantLocal is true;
        var wideFlyout = IsWideFlyoutLayout();
        // Wide displays get roomier rows and column spacing; narrow displays get tighter rows so
        // titles fit the 180-unit flyout.
        Thickness rowPadding = wideFlyout
            ? new Thickness(14, 10, 14, 10)
            : new Thickness(10, 6, 10, 6);
        // Icon column width comes from the style resource "FlyoutIconSize", with 24 used when that
        // resource is absent.
        var iconWidth = Helpers.StyleRes.FontSize("FlyoutIconSize", 24d);
        int colSpacing = wideFlyout ? 10 : 6;
        // Filter by visibility/permission/login/network.
        var visibleDefs = _defs
            .Where(d =>
                    d.IsVisible &&
                    (d.Permission == Permission.None || (isLogin && _personService.PersonSettings.PermissionMktPaperSelect)) &&
                    !(d.CloudOnly && isLocal) &&
                    (!d.NeedsInternet || online) &&
                    !(d.NeedUserMode && isUnattended) &&
                    d.NeedsILogin == isLogin)
            .ToList();

        // CollectionView with icon + single-line text per item.
        var list = new CollectionView
        {
            ItemsSource = visibleDefs,
            SelectionMode = SelectionMode.None,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical),
            Margin = new Thickness(0d)
        };

        // Each generated row has a MenuDef as its BindingContext, which Tap_Tapped reads to know
        // which entry was tapped.
        list.ItemTemplate = new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = rowPadding,
                ColumnSpacing = colSpacing,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = iconWidth});
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var icon = new Label
            {
                FontFamily = "MSR",
                VerticalTextAlignment = TextAlignment.Center
            };
            // Styles are applied only when a current Application exists; otherwise the row keeps
            // its inline settings.
            if (styles != null)
                icon.Style = (Style)styles.Resources["FlyoutMenuIconStyle"];
            icon.SetBinding(Label.TextProperty, nameof(MenuDef.Glyph));

            var titleLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            if (styles != null)
                titleLabel.Style = (Style)styles.Resources["FlyoutMenuTitleStyle"];
            titleLabel.SetBinding(Label.TextProperty, nameof(MenuDef.Title));

            grid.Add(icon, 0, 0);
            grid.Add(titleLabel, 1, 0);

            var tap = new TapGestureRecognizer();
            // This recognizer has no CommandParameter, so Tap_Tapped skips its string branch and
            // uses the row's bound MenuDef.
            tap.Tapped += Tap_Tapped;
            grid.GestureRecognizers.Add(tap);
            return grid;
        });

       
        var view = new ContentView
        {
            Content = list,
        };

        if (styles != null)
            view.Style = (Style)styles.Resources["FlyoutMenuContainerStyle"];

        return view;
    }

    /// <summary>
    /// Lays out the flyout as two rows: the filtered menu fills the star row and the bottom bar
    /// takes its natural height below it. The bar holds a thin divider and four equal columns for
    /// power, theme, refresh and logout.
    /// </summary>
    private View BuildMenuUIWrap()
    {
        var styles = Microsoft.Maui.Controls.Application.Current;
        var mainGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
            },
            Padding = new Thickness(0,0,0,0),
        };

       
        var menu = BuildMenuUI();
        mainGrid.Add(menu, 0, 0);
        Grid.SetRow(menu, 0);

        var container = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = MenuBottomBarPadding(),
        };
        _menuBottomBar = container;
        if (styles != null)
            container.Style = (Style)styles.Resources["FlyoutMenuContainerLayoutStyle"];

        // Low-opacity one-unit line that separates the menu list from the icon bar.
        container.Add(new BoxView { HeightRequest = 1, Opacity = 0.2, HorizontalOptions = LayoutOptions.Fill });

        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
            },
            HeightRequest = 48, // pohodlný touch target
        };
        var powerIcon = new Label { Text = Icons.PowerOff };
        if (styles != null)
            powerIcon.Style = (Style)styles.Resources["FlyoutMenuBottomIconPowerStyle"];
        ToolTipProperties.SetText(powerIcon, AppResources.MnuBottomExitTT); 
        powerIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CloseApp) });
        topRow.Add(powerIcon, 0, 0);

        // The initial glyph reflects the current user theme, treating a missing Application as
        // Unspecified (automatic).
        _themeIcon = new Label { Text = ThemeIcon(Microsoft.Maui.Controls.Application.Current?.UserAppTheme ?? ApplicationThemeSelection.Unspecified) };
        if (styles != null)
            _themeIcon.Style = (Style)styles.Resources["FlyoutMenuBottomIconThemeStyle"];
        ToolTipProperties.SetText(_themeIcon, ThemeToolTip(Microsoft.Maui.Controls.Application.Current?.UserAppTheme ?? ApplicationThemeSelection.Unspecified ));
        // Shares the command created in the constructor, which updates this same label after each
        // toggle.
        _themeIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = ToggleThemeCommand });
        topRow.Add(_themeIcon, 1, 0);

        var refreshIcon = new Label { Text = Icons.Refresh };

        if (styles != null)
            refreshIcon.Style = (Style)styles.Resources["FlyoutMenuBottomIconRefreshStyle"];
        ToolTipProperties.SetText(refreshIcon, AppResources.MnuBottomRefreshTT);
        // Reload has an effect only when the current page is a WebViewPage; on any other page the
        // tap does nothing.
        refreshIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ReloadWebView) });
        topRow.Add(refreshIcon, 2, 0);
      
        var logoutIcon = new Label { Text = Icons.Logout };
        if (styles != null)
            logoutIcon.Style = (Style)styles.Resources["FlyoutMenuBottomIconLogoutStyle"];
        ToolTipProperties.SetText(logoutIcon, AppResources.MnuBottomLogoutTT);
        // Wrapped in an async lambda so Logout's steps run in order after the tap.
        logoutIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { await Logout(); }) });
        topRow.Add(logoutIcon, 3, 0);

        container.Add(topRow);

        // Added without a position and then moved to row 1, so the bar sits under the menu list.
        mainGrid.Add(container);
        Grid.SetRow(container, 1);
        return mainGrid;
    }


    /// <summary>
    /// Light and Dark have their own glyphs; any other value, including Unspecified, shows the
    /// automatic-mode glyph.
    /// </summary>
    private static string ThemeIcon(ApplicationThemeSelection theme) =>
     theme == ApplicationThemeSelection.Light ? Icons.LightMode :
     theme == ApplicationThemeSelection.Dark ? Icons.DarkMode : Icons.AutoMode;

    private static string ThemeToolTip(ApplicationThemeSelection theme) =>
    theme == ApplicationThemeSelection.Light ? AppResources.MnuBottomThemeLightTT :
    theme == ApplicationThemeSelection.Dark ? AppResources.MnuBottomThemeDarkTT : AppResources.MnuBottomThemeAutoTT;

    /// <summary>
    /// The bottom padding is 16 plus a zero extra inset, giving 12, 8, 12, 16.
    /// </summary>
    private Thickness MenuBottomBarPadding()
    {
        var bottom = 0.0;

        return new Thickness(12, 8, 12, 16 + bottom);
    }

    private Thickness FlyoutHeaderPadding()
    {
        return new Thickness(4);
    }

    /// <summary>
    /// Returns an empty layout while signed out. Otherwise it shows an avatar next to name and
    /// e-mail, bound to User.Name and User.Email on the person service, and tapping the name sends
    /// the "profile" parameter that Tap_Tapped turns into navigation home.
    /// </summary>
    View BuildMenuUIHeader()
    {
        if (!_personService.IsPersonLogin)
        {
            return new StackLayout();
        }
        var styles = Microsoft.Maui.Controls.Application.Current;
        var grid = new Grid
        {
            Padding = FlyoutHeaderPadding(),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            BackgroundColor = Colors.Transparent,
            BindingContext = _personService,
        };

        var avatar = new Label { Text = Icons.Person };
        if (styles != null)
            avatar.Style = (Style)styles.Resources["FlyoutMenuAvatarStyle"];

        var profileTap = new TapGestureRecognizer();
        profileTap.Tapped += Tap_Tapped;
        // Reaches Tap_Tapped as TappedEventArgs.Parameter, which selects the "profile" branch
        // there.
        profileTap.CommandParameter = "profile";

        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, "User.Name");
        nameLabel.GestureRecognizers.Add(profileTap);

        if (styles != null)
            nameLabel.Style = (Style)styles.Resources["FlyoutMenuNameStyle"];

        var emailLabel = new Label();
        emailLabel.SetBinding(Label.TextProperty, "User.Email");
        if (styles != null)
            emailLabel.Style = (Style)styles.Resources["FlyoutMenuEmailStyle"];

        grid.Add(avatar, 0, 0);
        Grid.SetRowSpan(avatar, 2);

        var nameEmail = new VerticalStackLayout { Spacing = 2 };
        nameEmail.Add(nameLabel);
        nameEmail.Add(emailLabel);
        grid.Add(nameEmail, 1, 0);
        Grid.SetRowSpan(nameEmail, 2);

        var stack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
        };
        if (styles != null)
            stack.Style = (Style)styles.Resources["FlyoutMenuHeaderContainerLayoutStyle"];

        stack.Add(grid);
        return stack;
    }

    /// <summary>
    /// Steps run in order: server logout, clearing the remembered user GUID, clearing the local
    /// user, navigating to the sign-in root, then closing the flyout. If the server call throws,
    /// none of the later steps run.
    /// </summary>
    private async Task Logout()
    {
        await App.ApiService.LogoutUserAsync();
        Settings.AlwaysLoginUserGuid = string.Empty;
        _personService.ClearUser();

        var navParams = new NavigationParameters
        {
            { "command", NavigationCommand.Navigate }
        };
        await _navigationService.NavigateToAsync("//SignInPage", navParams);

        //I choose to close flyout for better UX
        Shell.Current.FlyoutIsPresented = false;
    }

    /// <summary>
    /// Repeats the cloud-only, internet and permission checks because the Navigating guard judges
    /// only the first route segment, which for sub-routes is HomePage. Afterwards an entry's
    /// command wins, then WebView entries reuse an open WebViewPage, and otherwise the route is
    /// navigated to. Being async void, its caller cannot await it.
    /// </summary>
    private async void NavigateMenu(MenuDef def)
    {
        if (def is null) return;

        if (def.CloudOnly && (TenantRegistry.Current?.IsActiveTenantLocal is true))
        {
            _ = GoSafe("//HomePage");
            return;
        }

        if (def.NeedsInternet && Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            _ = GoSafe("//HomePage");
            return;
        }
        
        // Unlike the guard, this also refuses when nobody is logged in, before reading the person
        // settings.
        if (def.Permission != Permission.None && (!_personService.IsPersonLogin || !_personService.PersonSettings.PermissionMktPaperSelect))
        {
            await DisplayAlert(AppResources.MnuMsgAccessDenied, AppResources.MnuMsgDontHavePremission, AppResources.MnuMsgOK);
            return;
        }


        // This is the entry's own parameter collection, not a copy; WebView entries have none, so
        // a new one is created below.
        NavigationParameters navParams = def.navigationParameters;

        //First call its command
        if (def.Command != null && def.Command.CanExecute(navParams))
        {
            def.Command.Execute(navParams);
            Shell.Current.FlyoutIsPresented = false;
            return;
        }

        // WebView entries with a web route open the web app through an open-app URL that returns
        // to the entry's route.
        if (def.PageType == typeof(WebViewPage) && !string.IsNullOrWhiteSpace(def.WebRoute))
        {
            navParams ??= new NavigationParameters();
            navParams.Add("command", NavigationCommand.Navigate);

            string openAppUrl = App.ApiService.GetOpenAppUrlPath();
            string newUrl = string.Empty;
            if (Settings.ServiceURL.Contains("app-api."))
            {
                newUrl = Settings.WebCoreProtocol + Settings.Subdomain + "." + Settings.WebCoreDomain + openAppUrl;
            }
            else
            {
                newUrl = Settings.ServiceURL + openAppUrl;
            }
            // The return route is escaped, so "/pos" is sent as "%2Fpos".
            newUrl += "&ReturnUrl=" + System.Uri.EscapeDataString(def.WebRoute);
            newUrl += "&myMenu=" + System.Uri.EscapeDataString("true");
            newUrl += WebUrl.GetParams();

            navParams.Add("navigateUrl", newUrl);

            var currentRoute = CurrentItem.Route;
         
      
            var currentPageWebView = Shell.Current.CurrentPage;
            // When a WebViewPage is already showing, its browser is redirected in place instead of
            // pushing another page.
            if (currentPageWebView is WebViewPage cpw )
            {
                if(cpw.BindingContext is WebViewPageViewModel webViewPageVM)
                {
                    string currentWebUrl = cpw.GetCurrentMainUrl();

                    // When the browser is already on the tenant host, it goes straight to the
                    // route, for example "/pos" becomes the host plus "/pos?webView=true",
                    // skipping the open-app URL.
                    if (!string.IsNullOrEmpty(currentWebUrl) && currentWebUrl.StartsWith(Settings.WebCoreProtocol + Settings.Subdomain))
                    {
                        string url = Settings.WebCoreProtocol + Settings.Subdomain + "." + Settings.WebCoreDomain + def.WebRoute;

                        url += "?";
                        url += "webView=" + System.Uri.EscapeDataString("true");
                       
                        webViewPageVM.OnNavigateBrowserTo(this, url);
                    }
                    else
                    {
                        webViewPageVM.OnNavigateBrowserTo(this, newUrl);
                    }
                    

                    Shell.Current.FlyoutIsPresented = false;

                    return;
                }
            }
        }

        Shell.Current.FlyoutIsPresented = false;

        try
        {
            // Tries the prefixed route first, for example "//HomePage/WebViewPage"; if that
            // throws, it retries as the absolute "//WebViewPage". An exception from the retry is
            // not caught here.
            await _navigationService.NavigateToAsync(def.RoutePrefix + def.RouteRegister, navParams);
        }
        catch (Exception)
        {
            await _navigationService.NavigateToAsync("//" + def.RouteRegister, navParams);
        }
    }

    /// <summary>
    /// Matches TitleKey first and RouteRegister second, both ignoring case; an unknown name does
    /// nothing. The returned task completes before navigation finishes, because NavigateMenu is
    /// async void.
    /// </summary>
    public async Task NavigateToMenuItemAsync(string routeRegisterOrTitleKey)
    {
        var def =
            _defs.FirstOrDefault(d => d.TitleKey.Equals(routeRegisterOrTitleKey, StringComparison.OrdinalIgnoreCase))
            ?? _defs.FirstOrDefault(d => d.RouteRegister.Equals(routeRegisterOrTitleKey, StringComparison.OrdinalIgnoreCase));

        if (def != null)
        {
            NavigateMenu(def);
        }
    }

    /// <summary>
    /// A string tap parameter chooses logout, exit or profile; otherwise the tapped view's
    /// BindingContext decides: a menu entry navigates to itself and the person service navigates
    /// home.
    /// </summary>
    void Tap_Tapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is string label)
        {
            if (string.Equals(label, Icons.Logout, StringComparison.OrdinalIgnoreCase))
            {
                // Logout is started without awaiting, so the handler returns before sign-out
                // completes.
                Logout();
                return;
            }

            if (string.Equals(label, "turnoff", StringComparison.OrdinalIgnoreCase))
            {
                CloseApp();
                return;
            }

            if (string.Equals(label, "profile", StringComparison.OrdinalIgnoreCase))
            {
                NavigateMenu(_defs.FirstOrDefault(d => d.RouteRegister.Equals("HomePage", StringComparison.OrdinalIgnoreCase)));
                return;
            }
        }

        if (sender is BindableObject tapped)
        {
            if (tapped.BindingContext is MenuDef def)
            {
                NavigateMenu(def);
            }
            if (tapped.BindingContext is IAuthPerson)
            {
                NavigateMenu(_defs.FirstOrDefault(d => d.RouteRegister.Equals("HomePage", StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    /// <summary>
    /// Exit runs fire-and-forget; a failure is only written to the raw log.
    /// </summary>
    private void CloseApp()
    {
        AppExitGuard.RequestExitAsync().SafeFireAndForget(ex =>
        {
            LogTools.AppendRawLog("CloseApp zlyhal: " + ex);
        });
    }

    /// <summary>
    /// Catches only exceptions thrown while starting navigation; a fault in the returned task is
    /// not handled here, and callers discard it.
    /// </summary>
    private Task GoSafe(string route)
    {
        try
        {
            return _navigationService.NavigateToAsync(route);
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Registers a fixed set of pushable pages, then handles the menu entries: Login and Home
    /// become FlyoutItems in Items, and every other entry's route is registered to its page type.
    /// </summary>
    private void RegisterRoutes()
    {
        Routing.RegisterRoute("SetupGPSMonitorPage", typeof(SetupGPSMonitorPage));
        Routing.RegisterRoute("SetupNFCReaderPage", typeof(SetupNFCReaderPage));
        Routing.RegisterRoute("BasicChooseFileInDirectoryPage", typeof(BasicChooseFileInDirectoryPage));
        Routing.RegisterRoute("SetupBackupPage", typeof(SetupBackupPage));
        Routing.RegisterRoute("BackupChooseFromServerPage", typeof(BackupChooseFromServerPage));
        Routing.RegisterRoute("BackupChooseFromGoogleDrivePage", typeof(BackupChooseFromGoogleDrivePage));
        Routing.RegisterRoute("BackupRestorePreviewPage", typeof(BackupRestorePreviewPage));
        Routing.RegisterRoute("SetupInitDbWizardPage", typeof(SetupInitDbWizardPage));
        Routing.RegisterRoute("SetupCompanyPage", typeof(SetupCompanyPage));
        Routing.RegisterRoute("PermissionsCheckPage", typeof(PermissionsCheckPage));
        Routing.RegisterRoute("SarahSetupPage", typeof(SarahSetupPage));
        Routing.RegisterRoute("SarahSetupDevicePage", typeof(SarahSetupDevicePage));
        Routing.RegisterRoute("SarahSetupDeviceLocation", typeof(SarahSetupDeviceLocation));
        Routing.RegisterRoute("SarahSetupBTDevicesPage", typeof(SarahSetupBTDevicesPage));
        Routing.RegisterRoute("SarahSetupBLEDevicesPage", typeof(SarahSetupBLEDevicesPage));
        Routing.RegisterRoute("SarahSetupUsbDevicesPage", typeof(SarahSetupUsbDevicesPage));
        Routing.RegisterRoute("SarahSetupSerialPortsPage", typeof(SarahSetupSerialPortsPage));
        Routing.RegisterRoute("SarahSetupWizardPage", typeof(SarahSetupWizardPage));

        foreach (var def in _defs)
        {
        
            if (def.TopLevel)
            {
                Items.Add(CreateFlyoutItem(def));
                continue;
            }
            // Register actual page type for that menu def
            Routing.RegisterRoute(def.RouteRegister, def.PageType);
        }

    }
    // reload on current page
    private void ReloadWebView()
    {
        // Closes the flyout and reloads only when the current page is a WebViewPage; otherwise
        // nothing happens.
        if (Shell.Current != null)
        {
            if (Shell.Current.CurrentPage is WebViewPage cp)
            {
                Shell.Current.FlyoutIsPresented = false;
                cp?.ReloadBrowser();
            }

        }
    }

    // show help for current page
    static void ShowHelp(string keyReff = null)
    {
        // Picks the help key from the argument, then the view model's HelpKeyRef, then a fixed
        // default key. Nothing happens unless the current page is a BaseContentPage whose
        // BindingContext is a BaseViewModel.
        if (Shell.Current != null)
        {
            if (Shell.Current.CurrentPage is BaseContentPage cp)
            {
                if(cp.BindingContext is BaseViewModel baseViewModel)
                {
                    if (string.IsNullOrWhiteSpace(keyReff))
                    {
                        keyReff = baseViewModel.HelpKeyRef;
                    }
                    if (string.IsNullOrWhiteSpace(keyReff))
                    {
                        keyReff = "posmanazer2.navody";
                    }

                    Shell.Current.FlyoutIsPresented = false;

                    baseViewModel.HelpCommand.Execute(keyReff);
                }
                
            }
        }
    }

    /// <summary>
    /// Opens the live help URL with the support parameters appended; being async void, any failure
    /// is not reported to the menu command that started it.
    /// </summary>
    static async void ShowLiveHelp()
    {
        await WebUrl.OpenURL(WebUrl.GetURL("pos-mobile.pomoc.android") + WebUrl.GetSupportParams());
    }
}
