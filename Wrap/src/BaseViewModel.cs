/*
 * Shared base for the app's view models. Services are resolved from the global service provider on
 * first use and cached. Internet status is tracked by subscribing to Connectivity the first time
 * IsInternet is read; OnNavigatedFrom unsubscribes and resets it, so the next read subscribes
 * again. OnNavigatedTo raises AfterNavigate and then logs a screen event. Pages subscribe to the
 * DisplayMessage, AfterNavigate, RefreshUI and BeforeRefreshUI events, which the view model raises
 * through the matching On… methods.
 */
using Wrap.Helpers;
using System.Diagnostics;
using Wrap.Services;
using Microsoft.Maui.Networking;
using Artemis.Shared.Api;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


namespace Wrap;

public abstract partial class BaseViewModel : ObservableObject, INavigationHandler, IQueryAttributable
{
    /// <summary>
    /// Service caches backing the lazy properties below; if the provider has no registration, the
    /// field stays null and the next access tries to resolve it again.
    /// </summary>
    private INavigationService? _navigationService;
    private IAnalyticsService? _analyticsService;
    private IServiceState? _services;
    private IAuthPerson? _personService;
    private ILocalAuthService? _authService;
    /// <summary>
    /// Tri-state: null means the state has not been read yet and no ConnectivityChanged handler is
    /// attached; a value means the handler is attached.
    /// </summary>
    private bool? _isInternet;

    /// <summary>
    /// GetService returns null for an unregistered type instead of throwing, which is why every
    /// service property is nullable.
    /// </summary>
    private static T? ResolveService<T>() where T : class
        => AppServices.ServiceProvider.GetService<T>();

    protected INavigationService? NavigationService => _navigationService ??= ResolveService<INavigationService>();

    protected IAnalyticsService? AnalyticsService => _analyticsService ??= ResolveService<IAnalyticsService>();

    protected IServiceState? Services => _services ??= ResolveService<IServiceState>();

    protected IAuthPerson? PersonService => _personService ??= ResolveService<IAuthPerson>();

    protected ILocalAuthService? AuthService => _authService ??= ResolveService<ILocalAuthService>();

    /// <summary>Tenant aktivneho zakaznika je offline (lokalna SQLite). null = registry nenainicializovany.</summary>
    public bool IsLocalTenant => Wrap.Services.TenantRegistry.Current?.IsActiveTenantLocal ?? false;

    /// <summary>Aktivny tenant ide do cloudu.</summary>
    public bool IsCloudTenant => !IsLocalTenant;

    [ObservableProperty]
    public string _title = string.Empty;

    public BaseViewModel()
    {
    }

    [RelayCommand]
    private Task BackButtonTapped()
    {
        // ".." goes back one level in the Shell route, with animation.
        return Shell.Current.GoToAsync("..", true);
    }

    /// <summary>
    /// Bezpecny DisplayAlert: najprv skusi Shell.Current, potom stranku prveho okna aplikacie.
    /// Vracia false ak ani jeden z nich nie je dostupny (napr. dialog moc skoro pri starte aplikacie).
    /// </summary>
    protected static async Task<bool> DisplayConfirmSafeAsync(string title, string message, string accept, string? cancel = null)
    {
        try
        {
            // Dialogs must be shown from the UI thread, so the lookup and the alert run there;
            // exceptions thrown inside reach the catch below.
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Shell.Current moze byt null pri volani z bootstrap kodu,
                // vtedy sa pouzije stranka prveho okna aplikacie.
                Page? page = Shell.Current ?? Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page == null)
                {
                    Wrap.Helpers.LogTools.LogWarning("BaseViewModel", $"DisplayConfirmSafeAsync: nie je kam zobrazit dialog ({title}).");
                    return false;
                }

                // With no cancel text the alert has one button and returns no choice, so
                // dismissing it returns true; with cancel text the result is true for accept and
                // false for cancel. A false result can therefore mean cancel, no page, or a
                // failure.
                if (cancel == null)
                    await page.DisplayAlert(title, message, accept);
                else
                    return await page.DisplayAlert(title, message, accept, cancel);

                return true;
            });
        }
        catch (Exception ex)
        {
            Wrap.Helpers.LogTools.LogError("BaseViewModel", $"DisplayConfirmSafeAsync: dialog sa nepodarilo zobrazit ({title}). {ex}");
            return false;
        }
    }

    /// <summary>
    /// Status pripojenia k internetu. Hodnota sa cache-uje z Connectivity poslednej
    /// ConnectivityChanged udalosti; pri prvom prístupe vyhoduje aktualny stav.
    /// </summary>
    public bool IsInternet
    {
        get
        {
            if (_isInternet == null)
            {
                // Only NetworkAccess values above Local count as internet: Local gives false,
                // while ConstrainedInternet or Internet gives true.
                _isInternet = Connectivity.NetworkAccess > NetworkAccess.Local;
                // Subscribes only on the null-to-value transition, so repeated reads attach the
                // handler once.
                Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            }
            return (bool)_isInternet;
        }
        set
        {
            // Setting a value before the first read makes the field non-null, so the getter then
            // neither reads Connectivity nor subscribes.
            _ = SetProperty(ref _isInternet, value);
        }
    }

    public event EventHandler<bool>? IsInternetChanged;

    /// <summary>
    /// Assigning IsInternet raises PropertyChanged for bindings; IsInternetChanged then passes the
    /// same new value to code subscribers.
    /// </summary>
    public virtual void Connectivity_ConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        IsInternet = e.NetworkAccess > NetworkAccess.Local;
        IsInternetChanged?.Invoke(this, IsInternet);
    }

    /// <summary>
    /// Kam vedie tlacidlo Help tejto obrazovky. Predvolene
    /// posmanazer2.navody (root sekcia navodov). Konkrétna obrazovka
    /// prepise tento getter a vrati vlastný kľúč.
    /// </summary>
    public virtual string HelpKeyRef => "posmanazer2.navody";

    [RelayCommand]
    private async Task Help(string keyReff)
    {
        // An explicit command parameter wins over the screen's HelpKeyRef; if both are blank,
        // nothing is opened.
        string final = !string.IsNullOrWhiteSpace(keyReff) ? keyReff! : HelpKeyRef;
        if (string.IsNullOrWhiteSpace(final)) return;
        await WebUrl.OpenURL(WebUrl.GetURL(final));
    }

    public virtual void OnNavigatedFrom(INavigationParameters parameters)
    {
        try
        {
            // Resetting to null lets the next IsInternet read take the current state and subscribe
            // again; errors during unsubscribe are ignored.
            if (_isInternet != null) { Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged; _isInternet = null; }
        }
        catch { }
    }
    public virtual void OnNavigatedTo(INavigationParameters parameters)
    {
        // AfterNavigate subscribers run before the analytics call, and the screen is logged under
        // the current Title. This line assumes an IAnalyticsService is registered.
        OnAfterNavigate(this, parameters);
        AnalyticsService!.LogEvent("Screen", "Show", this.Title);
    }

    public virtual void OnNavigatingTo(INavigationParameters parameters)
    {
    }

    public virtual bool CanNavigate(INavigationParameters parameters)
    {
        return true;
    }

    public virtual void Destroy()
    {
    }

    #region  DisplayMessage
    public delegate void DisplayMessageHandler(object sender, DisplayMessageArgs e);
    public event DisplayMessageHandler? DisplayMessage;
    /// <summary>
    /// Defaults apply to any field an overload does not set: title "Info", message type Error, and
    /// Focus true.
    /// </summary>
    public class DisplayMessageArgs
    {
        public TimeSpan? Timeout = null;
        public string Key = string.Empty;
        public string Title = "Info";
        public string Message = string.Empty;
        public bool Focus = true;
        public string? KeyFocus;
        public TraceEventType MessageType = TraceEventType.Error;
        public int Code;
        public string? ActionButtonTitle = null;
        public Action? ActionButtonAction = null;
    }

    public void OnDisplayMessage(object sender, DisplayMessageArgs e)
    {
        DisplayMessage?.Invoke(sender, e);
    }
    /// <summary>
    /// Sends sender null and keeps the default Error message type.
    /// </summary>
    public void OnDisplayMessage(string key, string message, string? keyfocus = default, TimeSpan? timeout = default)
    {
        DisplayMessage?.Invoke(null, new DisplayMessageArgs
        {
            Key = key,
            Message = message,
            Timeout = timeout,
            KeyFocus = keyfocus
        });
    }
    public void OnDisplayMessage(string key, string message, TraceEventType messageType, string? keyfocus = default, TimeSpan? timeout = default)
    {
        DisplayMessage?.Invoke(null, new DisplayMessageArgs
        {
            Key = key,
            Message = message,
            MessageType = messageType,
            Timeout = timeout,
            KeyFocus = keyfocus
        });
    }
    /// <summary>
    /// Sends no key and no focus target, only the text, type and optional timeout.
    /// </summary>
    public void OnDisplayMessage(string message, TraceEventType messageType, TimeSpan? timeout = default)
    {
        DisplayMessage?.Invoke(null, new DisplayMessageArgs
        {
            Message = message,
            MessageType = messageType,
            Timeout = timeout
        });
    }
    #endregion
    #region After Nav
    public delegate void AfterNavigateHandler(object sender, INavigationParameters e);
    public event AfterNavigateHandler? AfterNavigate;
    public void OnAfterNavigate(object sender, INavigationParameters e)
    {
        AfterNavigate?.Invoke(sender, e);
    }
    #endregion
    #region RefreshUI
    public delegate void RefreshUIHandler(object sender);
    public event RefreshUIHandler? RefreshUI;
    public void OnRefreshUI(object sender)
    {
        RefreshUI?.Invoke(sender);
    }
    #endregion
    #region BeforeRefreshUI
    public delegate void BeforeRefreshUIHandler(object sender);
    public event BeforeRefreshUIHandler? BeforeRefreshUI;
    public void OnBeforeRefreshUI(object sender)
    {
        BeforeRefreshUI?.Invoke(sender);
    }
    #endregion

    /// <summary>
    /// Shell query parameters are accepted but ignored here.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }
}
