// Stand-in for the maker's cloud: builds the one local server that answers every cloud route the app's clients call.
using Microsoft.AspNetCore.Http.Features;

namespace CloudServer;

public static class CloudServerApp
{
    /// <summary>
    /// Builds the server. Settings (command line or environment): --urls, --data (data folder, default
    /// {temp}/CloudServer), --token-days (access token lifetime, default 30), --mss-port (the messaging hub's port,
    /// default 5081).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);

        var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "CloudServer"));
        Directory.CreateDirectory(dataDir);
        var state = new CloudState(dataDir, int.TryParse(builder.Configuration["token-days"], out var days) ? days : 30);
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();
        var hub = new MessagingHub(state, int.TryParse(builder.Configuration["mss-port"], out var port) ? port : 5081);
        builder.Services.AddSingleton(hub);
        builder.Services.AddHostedService(_ => hub);

        var app = builder.Build();
        app.Logger.LogInformation("Cloud stand-in, data folder {Dir}", dataDir);
        AuthRoutes.Map(app, state);
        OldApiRoutes.Map(app, state);
        StorageRoutes.Map(app, state);
        SarahHub.Map(app);
        MessagingHub.Map(app);
        return app;
    }
}
