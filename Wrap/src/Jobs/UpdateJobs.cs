using System.Net;
using System.Net.Http.Json;
using Artemis.Shared.Api;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Quartz;
using Wrap.ModelsMessages;
using Wrap.Services;

namespace Wrap.Jobs;

/// <summary>
/// Asks the cloud's update and licence feed ({ApiBaseUrl}/licenses, /update): the licences go to
/// Sarah (UpdateLicensesMessage); a version newer than this one is offered (UpdateAvailableMessage)
/// and planned for installation (AppAutoUpdateService).
/// </summary>
[DisallowConcurrentExecution]
public class CheckUpdateJob : IJob
{
    public static readonly JobKey Key = new("CheckUpdateJob", "system");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ILogger<CheckUpdateJob> _logger;
    private readonly IApiConfigBaseProvider _config;

    public CheckUpdateJob(ILogger<CheckUpdateJob> logger, IApiConfigBaseProvider config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>The scheduled check, when the update check is on.</summary>
    public async Task Execute(IJobExecutionContext context)
    {
        if (!Settings.CheckUpdate) return;
        try
        {
            await Check(context.CancellationToken);
        }
        catch (Exception ex)
        {
            throw new JobExecutionException(ex.Message, ex, false);
        }
    }

    /// <summary>A check asked for by a screen.</summary>
    public Task TriggerCheck() => Check(CancellationToken.None);

    private async Task Check(CancellationToken ct)
    {
        var baseUrl = _config.ApiBaseUrl.TrimEnd('/');
        var licenses = await Http.GetFromJsonAsync<List<Sarah.License.License>>(
            baseUrl + "/licenses?appIdent=" + Uri.EscapeDataString(Settings.AppIdent ?? string.Empty), ct) ?? new();
        _logger.LogInformation("{Job}: {Count} licences", nameof(CheckUpdateJob), licenses.Count);
        WeakReferenceMessenger.Default.Send(new UpdateLicensesMessage(licenses));

        using var response = await Http.GetAsync(baseUrl + "/update", ct);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.NoContent) return;
        var feed = await response.Content.ReadFromJsonAsync<UpdateFeed>(ct);
        if (!Version.TryParse(feed?.Version, out var version) || string.IsNullOrEmpty(feed.DownloadUrl)) return;
        if (Version.TryParse(Microsoft.Maui.ApplicationModel.AppInfo.VersionString, out var current) && version <= current) return;
        _logger.LogInformation("{Job}: update {Version} {Url}", nameof(CheckUpdateJob), feed.Version, feed.DownloadUrl);
        WeakReferenceMessenger.Default.Send(new UpdateAvailableMessage(feed.Version, feed.DownloadUrl));
        AppAutoUpdateService.OnUpdateAvailable(version, feed.DownloadUrl);
    }

    private sealed record UpdateFeed(string Version, string DownloadUrl);
}

/// <summary>Installs the planned update when its time has come (trigger InstallUpdateJob-trigger/system).</summary>
[DisallowConcurrentExecution]
public class InstallUpdateJob : IJob
{
    public static readonly JobKey Key = new("InstallUpdateJob", "system");

    public Task Execute(IJobExecutionContext context) => AppAutoUpdateService.TryInstallDueAsync();
}
