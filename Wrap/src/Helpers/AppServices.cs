namespace Wrap.Helpers;

/// <summary>The app's service provider (set by MauiProgram after Build), for code outside DI.</summary>
public static class AppServices
{
    public static IServiceProvider? ServiceProvider { get; set; }

    /// <summary>The service, or default when there is no provider or no such service.</summary>
    public static T? GetService<T>() => ServiceProvider is { } sp ? sp.GetService<T>() : default;
}
