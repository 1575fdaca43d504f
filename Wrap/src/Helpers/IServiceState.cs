/*
 * Defines the states, actions and results of the platform's background services, and the interface
 * through which the app reaches permissions, app updates, logs, NFC, the Sarah and Wrap services
 * and the scheduler. A caller changes a service by passing a ServiceAction to its action method
 * and reads it back through a ServiceStateEnum query.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;

namespace Wrap.Helpers;

/// <summary>State of a background service; the stopped state is the default.</summary>
public enum ServiceStateEnum
{
    Stoped,
    Started,
}

/// <summary>
/// One action set serves the NFC, Sarah and Wrap service methods alike.
/// </summary>
public enum ServiceAction
{
    Start,
    Stop,
    Restart,
    ReloadConfig,
}

/// <summary>
/// Failed is the zero value, so a default result reads as a failed install.
/// </summary>
public enum AppUpdateInstallResult
{
    Failed,
    RestartRequired,
    PendingRestart,
}

/// <summary>State of a scheduled job (JobDetailState).</summary>
public enum JobStateEnum
{
    Waiting,
    Running,
}

/// <summary>The answer to a permission request, handed in by the platform (unused on Windows).</summary>
public class PermissionRequestAnswer
{
}

/// <summary>Platform services of the app: permissions, updates, logs, the Sarah and Wrap services (ServiceState).</summary>
public interface IServiceState
{
    bool ArePermissionGranted(string[] permissions);
    bool CheckPermission(string[] permissions, int requestCode = 0);
    /// <summary>
    /// The new() constraint lets the method create the permission instance itself.
    /// </summary>
    Task<bool> CheckPermissionAndRequest<TPermission>(bool checkOnly = false) where TPermission : Permissions.BasePlatformPermission, new();
    bool CheckPermissionCanDrawOverlays();
    void DownloadAppUpdate(string downloadUrl, string fileName);
    bool IsAppUpdateInstallSupported { get; }
    Task<AppUpdateInstallResult> InstallAppUpdateAsync(string downloadUrl, bool gracefulShutdown = false);
    void FlushLogs();
    string GetLogDir();
    bool IsGPSAwailable();
    bool IsInternet();
    bool IsNFCAwailable();
    bool IsPermissionGranted(string permission);
    bool IsPhoneAwailable();
    void NFCServiceAction(ServiceAction action);
    void OpenSettingsDrawOverlays(bool displayAlert);
    void SarahServiceAction(ServiceAction action);
    bool SarahServiceIsScannerReadData();
    void SarahServiceJob(string jobJSON, string tag = "");
    void SarahServiceScannerReadData();
    ServiceStateEnum SarahServiceState();
    void SetLoggingMinimumLevel(LogLevel logLevel);
    void SetPermissionRequestAnswer(PermissionRequestAnswer permissionRequestAnswer);
    ServiceStateEnum StatusNFCService();
    void TestDebugFunc();
    void WrapServiceAction(ServiceAction action);
    void MinimizeApp();
    bool CheckPermissionIgnoreBatteryOptimizations();
    void OpenSettingsIgnoreBatteryOptimizations(bool displayAlert);
    void OpenSettingsAppNotifications();
    ServiceStateEnum WrapServiceState();
    /// <summary>
    /// Scheduled jobs run on this Quartz scheduler; their states are read through
    /// GetJobsDetailState.
    /// </summary>
    Quartz.IScheduler GetScheduler();
    /// <summary>
    /// Without a filterGroup (null, the default), no group is given.
    /// </summary>
    ObservableCollection<JobDetailState> GetJobsDetailState(string? filterGroup = null);
}
