using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Artemis.Shared.Api;

public static class ArtemisSharedApiExtensions
{
    /// <summary>
    /// Registers the cloud API clients as typed HttpClients (so the app's HttpClientFactory options, e.g. its
    /// User-Agent, apply). Their base URL comes from <see cref="IApiConfigBaseProvider"/>, which the app registers;
    /// the Drive client also needs the app's <see cref="IGoogleOAuthTokenProvider"/>. The actions, when given,
    /// configure each client's builder. The configuration holds nothing these clients read.
    /// </summary>
    public static IServiceCollection AddArtemisSharedApi(this IServiceCollection services, IConfiguration configuration,
        Action<IHttpClientBuilder>? configureAuth = null, Action<IHttpClientBuilder>? configureBackup = null,
        Action<IHttpClientBuilder>? configureDrive = null, Action<HttpClient>? configureClients = null)
    {
        var auth = services.AddHttpClient<IApiAuthService, ApiAuthService>(c => configureClients?.Invoke(c));
        var backup = services.AddHttpClient<IApiBackupService, ApiBackupService>(c => configureClients?.Invoke(c));
        var drive = services.AddHttpClient<IApiGoogleDriveService, ApiGoogleDriveService>(c => configureClients?.Invoke(c));
        configureAuth?.Invoke(auth);
        configureBackup?.Invoke(backup);
        configureDrive?.Invoke(drive);
        return services;
    }
}
