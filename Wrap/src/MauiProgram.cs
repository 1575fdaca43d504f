/*
 * Builds the MAUI application for the Windows head: it registers fonts, handlers and the services
 * the app resolves through dependency injection, builds the container, then runs startup work in a
 * fixed order. After the build, the tenant registry is loaded first, because the legacy and
 * profile migrations, the SQLite schema bootstrap and the per-profile settings migration all read
 * the active tenant. A database migration failure is logged and startup continues. Last, the UI
 * culture is picked from the saved culture setting. ExceptionHandler hooks process-wide unhandled
 * and unobserved task exceptions before the container is built.
 */
using System;
using System.Linq;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Markup;
using Artemis.Shared;
using Wrap.Jobs;
using Wrap.Services;
using Wrap.Helpers;
using Wrap.Maui.Data;
using Wrap.Platforms.Windows.Services;
using Wrap.Platforms.Windows;
using Microsoft.Maui;
using Microsoft.Maui.Storage;
using System.Net.Http;
using Microsoft.Maui.Handlers;
using System.Text;
using Wrap.Views;
using Artemis.Shared.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Resilience;
using Polly;
using Microsoft.Extensions.Options;
using Quartz;

namespace Wrap;
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Registers the code-page encodings, which .NET does not ship by default, so later calls
        // to Encoding.GetEncoding can return legacy code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        
        MauiAppBuilder builder = MauiApp.CreateBuilder();
        
        builder.UseMauiApp<App>()
            .UseMauiCommunityToolkit(options => { options.SetShouldEnableSnackbarOnWindows(true); })
            .UseMauiCommunityToolkitMarkup()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("material-symbols-rounded-latin-500-normal.ttf", "MSR");
            })
            .ConfigureMauiHandlers(handlers =>
            {
                // WebViewHybrid controls are rendered by the Windows-specific CustomWebViewHandler
                // instead of the default handler.
                handlers.AddHandler(typeof(WebViewHybrid), typeof(Platforms.Windows.CustomWebViewHandler));

                // Skip the Switch color mappings until the platform view exists.
                foreach (var mapping in new[] { nameof(ISwitch.ThumbColor), nameof(ISwitch.TrackColor) })
                    SwitchHandler.Mapper.ModifyMapping(mapping, (handler, view, baseMapper) =>
                    {
                        if (handler?.PlatformView == null)
                            return;
                        baseMapper?.Invoke(handler, view);
                    });
            });
        
        builder.Services.AddSingleton<App>();
        builder.Services.AddTransient<AppShell>();
        builder.Services.AddSingleton<ApiServices>();
        // The Quartz scheduler runs at most 8 jobs at the same time, and further jobs wait for a
        // free thread.
        builder.Services.AddQuartz(q =>
        {
            q.UseDefaultThreadPool(tp =>
            {
                tp.MaxConcurrency = 8;
            });
        });
        builder.Services.AddSingleton<ProgressSink>();
        builder.Services.AddTransient<CheckUpdateJob>();
        builder.Services.AddTransient<InstallUpdateJob>();
        builder.Services.AddTransient<TickTockJob>();
        builder.Services.AddTransient<BackupCloudDataJob>();
        builder.Services.AddTransient<RestoreCloudDataJob>();
        builder.Services.AddTransient<BackupLocalDataJob>();
        builder.Services.AddTransient<RestoreLocalDataJob>();
        builder.Services.AddTransient<BackupGoogleDriveDataJob>();
        builder.Services.AddTransient<RestoreGoogleDriveDataJob>();
        builder.Services.AddScoped<IBackupDataService, BackupDataService>();

        builder.Services.AddSingleton<IConfigureOptions<HttpClientFactoryOptions>, GlobalUserAgentConfiguration>();
        builder.Services.AddSingleton<IConfigureNamedOptions<HttpClientFactoryOptions>, GlobalUserAgentConfiguration>();
        // Artemis.Api and Sarah client/service base URLs.
        builder.Services.AddSingleton<IApiConfigBaseProvider, DeviceSettings>();
        builder.Services.AddSingleton<IBuildInfoProps, BuildInfoProps>();
        // Tenant registry + active-tenant accessor.
        builder.Services.AddSingleton<TenantRegistry>();
        // ITenantContext resolves to the same TenantRegistry singleton, so code using either type
        // sees one shared active tenant.
        builder.Services.AddSingleton<ITenantContext>(sp => sp.GetRequiredService<TenantRegistry>());
        builder.Services.AddScoped<Wrap.Services.LocalTenantInitializer>();
        // Google OAuth token provider for Google Drive backup.
        builder.Services.AddSingleton<IGoogleOAuthTokenProvider, GoogleOAuthTokenProvider>();
        // Browser OAuth flow service.
        builder.Services.AddSingleton<GoogleOAuthFlowService>();
        builder.Services.AddScoped<LocalDbIndex>(sp =>
        {
            var fs = sp.GetRequiredService<IFileSystem>();
            var tenant = sp.GetRequiredService<ITenantContext>();
            // The delegate reads ActiveTenantId each time LocalDbIndex invokes it, so the index
            // follows tenant switches instead of a value captured once. A null or empty id falls
            // back to Settings.AppIdent.
            return new LocalDbIndex(fs, () =>
            {
                var id = tenant.ActiveTenantId;
                return string.IsNullOrEmpty(id) ? Wrap.Settings.AppIdent : id;
            });
        });
        builder.Services.AddScoped<IAuthDataProvider, AuthDataProvider>();
        // Existing static instances are handed to the container, so DI consumers and static
        // callers share the same logger factory and custom preferences.
        builder.Services.AddSingleton<ILoggerFactory>(provider => LogTools.LoggerFactory);
        builder.Services.AddSingleton<ICustomPreferences>(provider => Settings.CustomPreferences);
        builder.Services.AddSingleton<IPreferences>(Preferences.Default);
        builder.Services.AddSingleton<IServiceState, ServiceState>();
        builder.Services.AddSingleton<INavigationService, NavigationService>();
        builder.Services.AddSingleton<IAnalyticsService, AnalyticsService>();
        builder.Services.AddArtemisSharedApi(builder.Configuration, null, null, null, null);
        builder.Services.AddHttpClient("DefaultHttpClient")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());
        builder.Services.AddSingleton<IAuthPerson, PersonService>();
        builder.Services.AddScoped<ILocalAuthService, LocalAuthService>();
        builder.Services.AddSingleton<IDeviceIdService, WindowsDeviceIdService>();
        builder.Services.AddSingleton<IBtAdapter, WindowsBtAdapter>();
        builder.Services.AddSingleton<WindowsBLEAdapter>();
        // IBLEAdapter and IPluginBleNativeDevice both forward to the single WindowsBLEAdapter
        // registration, so all three resolve one shared instance.
        builder.Services.AddSingleton<IBLEAdapter>(sp => sp.GetRequiredService<WindowsBLEAdapter>());
        builder.Services.AddSingleton<IPluginBleNativeDevice>(sp => sp.GetRequiredService<WindowsBLEAdapter>());
        builder.Services.AddSingleton<IFileSystem>(FileSystem.Current);
        builder.Services.AddSingleton<IPreferences>(Preferences.Default);
        builder.Services.AddSingleton<WelcomePreferences>();
        builder.Services.AddTransient<SignInPage>();

        // The global exception hooks are attached before Build, so failures during the rest of
        // startup are logged as well.
        ExceptionHandler.Initialize();
        
        var app = builder.Build();
        
        // Publishes the built container through a static property for code that cannot take
        // constructor injection.
        Helpers.AppServices.ServiceProvider = app.Services;
        TenantSettingsStore.Logger = LogTools.Log;
        // Load tenants + active tenant (device-wide pointer), profile-migrate.
        var tenant = app.Services.GetRequiredService<ITenantContext>();
        // Tenants must be loaded before the migrations below, which read the active tenant.
        tenant.Load();
        LegacyStateMigrationService.MigrateIfNeeded();
        ProfileMigrationService.MigrateToProfilesIfNeeded(tenant);

        // SQLite schema must be ready before any data access.
        try
        {
            // LocalDbIndex is scoped, so it is resolved from a temporary scope that is disposed
            // once both migrations finish. The async settings migration is blocked on with
            // GetResult because CreateMauiApp is synchronous.
            using (var scope = app.Services.CreateScope())
            {
                DbMigrationBootstrap.Run(scope.ServiceProvider, null);

                ProfileSettingsMigration.RunAsync(
                    scope.ServiceProvider.GetRequiredService<LocalDbIndex>(), tenant).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            // A failed migration is only logged, and the app still starts with whatever schema and
            // settings already exist.
            LogTools.Log.LogError(ex, "Migracia DB / nastaveni pri starte zlyhala.");
        }

        // An empty active tenant id is stored as null, so App.BootTenantId has a single value
        // meaning no tenant.
        App.BootTenantId = string.IsNullOrEmpty(tenant.ActiveTenantId) ? null : tenant.ActiveTenantId;
        
        // Publish last remote Legislation into the tenant folder for offline Sarah/Display.
        TenantLegislation.SyncAtStartup();

        // Publish current restaurant permissions for Sarah POS enforcement.
        PermissionsGate.SyncVersionAtStartup();
        
        // Takes the two-letter prefix of the saved culture, for example sk-SK gives sk. A culture
        // string shorter than two characters would make Substring throw.
        string curLang = Settings.CultureInfo.Substring(0, 2);
        // Falls back to the en entry when the saved language is not in CultureTool.Languages, and
        // to the literal en if even that entry is missing.
        var oldLang = Helpers.CultureTool.Languages.FirstOrDefault(x => x.Code == curLang)
                      ?? Helpers.CultureTool.Languages.FirstOrDefault(x => x.Code == "en");
        var langCode = oldLang?.Code ?? "en";
        // Loc is switched only when SetCultureInfo reports success, so the two cultures stay
        // aligned.
        if (Helpers.CultureTool.SetCultureInfo(langCode))
            Wrap.Helpers.Loc.SetCulture(oldLang?.Code ?? "en");

        return app;
    }
    
    /// <summary>Mobile HttpClient Polly retry: 3 attempts, exponential backoff with jitter.</summary>
    private sealed class MobileHttpRetryStrategyOptions : HttpRetryStrategyOptions
    {
        /// <summary>
        /// With a 1.5 second base, the exponential backoff gives roughly 1.5, 3 and 6 seconds
        /// before jitter, for at most three retries after the first call.
        /// </summary>
        public MobileHttpRetryStrategyOptions()
        {
            BackoffType = DelayBackoffType.Exponential;
            MaxRetryAttempts = 3;
            UseJitter = true;
            Delay = TimeSpan.FromSeconds(1.5);
        }
    }
    public static class ExceptionHandler
    {
        public static void Initialize()
        {
            // The async lambda runs as an async void handler, so the event returns at the first
            // await. The ExceptionObject cast gives null for non-Exception objects, and
            // HandleError ignores those.
            AppDomain.CurrentDomain.UnhandledException += async (_, e) =>
                await HandleError(e.ExceptionObject as Exception, "AppDomain.UnhandledException");

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += async (_, e) =>
            {
                // Marking the exception as observed stops the runtime from treating it as
                // unobserved after this handler.
                e.SetObserved();
                await HandleError(e.Exception, "TaskScheduler.UnobservedTaskException");
            };
        }

        private static async System.Threading.Tasks.Task HandleError(Exception? ex, string source)
        {
            if (ex == null) return;

            try
            {
                // Logging is wrapped in try/catch so that a failing logger cannot throw out of the
                // global exception handler.
                LogTools.Log?.LogError(ex,
                    "Neobsluzena vynimka ({Source}): {Message}", source, ex.Message);
            }
            catch (Exception) { }

            // Surface the error to the operator only in debug mode.
            if (!Wrap.Settings.DebugMode) return;

            await ShowError(ex);
        }

        private static async System.Threading.Tasks.Task ShowError(Exception ex)
        {
            if (ex == null) return;

            try
            {
                // The alert is shown only once a main page exists. It is marshalled to the UI
                // thread because these events can fire on any thread, and any failure while
                // showing it is swallowed.
                if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
                {
                    await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                            "Chyba",
                            ex.Message,
                            "OK");
                    });
                }
            }
            catch (Exception) { }
        }
    }
}
