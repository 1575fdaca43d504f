using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Wrap.Maui.Data;
using Wrap.Services;

namespace Wrap.Jobs;

/// <summary>Where the backups go (Settings.LocalBackupMode, Settings.LastBackupMode).</summary>
public enum BackupMode
{
    None,
    Local,
    GoogleDrive,
    Cloud,
}

/// <summary>A job the scheduler keeps durably under its key (WrapServiceWindows.EnsureJobAsync).</summary>
public interface IJobSyncBaseProperty
{
    /// <summary>
    /// Every job must give a static key and description, so they can be read without an instance.
    /// </summary>
    static abstract JobKey JobKey { get; }
    static abstract string Description { get; }
}

/// <summary>
/// A backup or restore over IBackupDataService; the screen's progress is found by "progress_id".
/// </summary>
[DisallowConcurrentExecution]
public abstract class BackupJobBase : IJob
{
    private readonly IServiceProvider _services;

    protected BackupJobBase(IServiceProvider services) => _services = services;

    public async Task Execute(IJobExecutionContext context)
    {
        var map = context.MergedJobDataMap;
        // A trigger's run (the automatic backup) carries no "progress_id".
        var progress = _services.GetService<ProgressSink>()?.Get(map.TryGetString("progress_id", out var id) ? id : null);
        try
        {
            // Each run gets its own scope, so scoped services are never shared between runs.
            using var scope = _services.CreateScope();
            await Run(scope.ServiceProvider.GetRequiredService<IBackupDataService>(), map, progress, context.CancellationToken);
        }
        catch (Exception ex)
        {
            // refireImmediately is false, so a failed run is not retried right away and the job
            // ends as failed.
            throw new JobExecutionException(ex.Message, ex, false);
        }
    }

    protected abstract Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct);
}

public class BackupCloudDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    /// <summary>
    /// All backup and restore jobs share the "backup" group and differ by name.
    /// </summary>
    public static JobKey JobKey { get; } = new(nameof(BackupCloudDataJob), "backup");
    public static string Description => "Backup to the cloud";

    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.BackupToCloudAsync(progress, ct);
}

public class RestoreCloudDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    public static JobKey JobKey { get; } = new(nameof(RestoreCloudDataJob), "backup");
    public static string Description => "Restore from the cloud";

    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.RestoreFromCloudAsync(map.GetString("BackupId"), progress, ct);
}

public class BackupLocalDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    public static JobKey JobKey { get; } = new(nameof(BackupLocalDataJob), "backup");
    public static string Description => "Backup to a folder";

    // The automatic trigger carries no folder: the one of the settings.
    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.BackupToLocalAsync(map.TryGetString("DestFolderPath", out var folder) ? folder! : Settings.LocalBackupFolder, Settings.LocalBackupKeepCount, progress, ct);
}

public class RestoreLocalDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    public static JobKey JobKey { get; } = new(nameof(RestoreLocalDataJob), "backup");
    public static string Description => "Restore from a file";

    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.RestoreFromZipAsync(map.GetString("ZipFilePath"), progress, ct);
}

public class BackupGoogleDriveDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    public static JobKey JobKey { get; } = new(nameof(BackupGoogleDriveDataJob), "backup");
    public static string Description => "Backup to Google Drive";

    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.BackupToGoogleDriveAsync(Settings.LocalBackupKeepCount, progress, ct);
}

public class RestoreGoogleDriveDataJob(IServiceProvider services) : BackupJobBase(services), IJobSyncBaseProperty
{
    public static JobKey JobKey { get; } = new(nameof(RestoreGoogleDriveDataJob), "backup");
    public static string Description => "Restore from Google Drive";

    protected override Task Run(IBackupDataService backup, JobDataMap map, IProgress<ProgressInfo>? progress, CancellationToken ct)
        => backup.RestoreFromGoogleDriveAsync(map.GetString("FileId"), progress, ct);
}
