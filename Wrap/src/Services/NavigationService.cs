using Wrap.Helpers;

namespace Wrap.Services;

/// <summary>What the page that opens or answers another asks of it (the key "command").</summary>
public enum NavigationCommand
{
    None,
    Navigate,
    New,
    Edit,
    Delete,
    NoChange,
    Ignore,
}

/// <summary>The parameters a view model gets on navigation; never null, empty when none were given.</summary>
public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
{
    T GetValue<T>(string key);
}

public class NavigationParameters : ParametersBase, INavigationParameters
{
    public NavigationParameters()
    {
    }

    public NavigationParameters(string query) : base(query)
    {
    }
}

public static class NavigationParametersExtensions
{
    /// <summary>The "command" parameter; None when it is missing.</summary>
    public static NavigationCommand GetNavigationCommand(this INavigationParameters parameters)
        => parameters.GetValue<NavigationCommand>("command");
}

/// <summary>The navigation hooks of a page's view model (BaseViewModel).</summary>
public interface INavigationHandler
{
    bool CanNavigate(INavigationParameters parameters);
    void OnNavigatingTo(INavigationParameters parameters);
    void OnNavigatedTo(INavigationParameters parameters);
    void OnNavigatedFrom(INavigationParameters parameters);
    void Destroy();
}

public interface INavigationService
{
    Task NavigateToAsync(string route, NavigationParameters? parameters = null);
    Task GoBackAsync(NavigationParameters? parameters = null);
}

/// <summary>
/// Navigates the Shell to a route ("..", "//HomePage", "SetupHomePage"...) and hands the
/// parameters to the view models: BaseContentPage calls OnNavigatedFrom on the view model of the
/// page left and OnNavigatingTo/OnNavigatedTo on the one shown, with the parameters of the
/// navigation in progress, or empty ones for a navigation the Shell made by itself (the first
/// page, a flyout item).
/// </summary>
public class NavigationService : INavigationService
{
    private static INavigationParameters? _current;

    /// <summary>The parameters of the navigation in progress; empty when none is.</summary>
    public static INavigationParameters CurrentParameters => _current ?? new NavigationParameters();

    public Task NavigateToAsync(string route, NavigationParameters? parameters = null)
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var shell = Shell.Current ?? throw new InvalidOperationException("No Shell to navigate: " + route);
            var navParameters = parameters ?? new NavigationParameters();
            // The view model of the page shown may keep the user where he is.
            if (shell.CurrentPage?.BindingContext is INavigationHandler handler && !handler.CanNavigate(navParameters))
                return;
            _current = navParameters;
            try
            {
                await shell.GoToAsync(route);
            }
            finally
            {
                _current = null;
            }
        });

    public Task GoBackAsync(NavigationParameters? parameters = null) => NavigateToAsync("..", parameters);
}
