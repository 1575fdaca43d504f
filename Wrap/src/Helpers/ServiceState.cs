/*
 * Windows implementation of the app's service-state contract. Permission, overlay and battery
 * checks report success and the GPS, NFC and phone probes report absence, all as fixed values. Job
 * scheduling, host state and Sarah actions are passed to WrapServiceWindows, logging calls go to
 * LogTools, and hiding the app sends the window to the tray. App updates are installed with the
 * Windows PackageManager, either with deferred registration or with a forced shutdown of the
 * running app.
 */
using Microsoft.Extensions.Logging;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Quartz;

using System.Collections.ObjectModel;

using Wrap.Platforms.Windows;
using Wrap.Platforms.Windows.Services;


namespace Wrap.Helpers;

internal class ServiceState : IServiceState
{
	/// <summary>
	/// The permission checks ignore the requested permissions and report them as granted.
	/// </summary>
	public bool ArePermissionGranted(string[] permissions)
	{
		return true;
	}

	public bool CheckPermission(string[] permissions, int requestCode = 0)
	{
		return true;
	}

	public Task<bool> CheckPermissionAndRequest<TPermission>(bool onlyCheck = false)
		where TPermission : BasePlatformPermission, new()
	{
		return Task.FromResult(true);
	}

	public bool CheckPermissionCanDrawOverlays()
	{
		return true;
	}

	/// <summary>
	/// The install runs in the background with allowForceShutdown left false, so only deferred
	/// registration is attempted; its result is discarded, and fileName is not used here.
	/// </summary>
	public void DownloadAppUpdate(string downloadUrl, string fileName)
	{
		// Aktualizacia sa na Windows nasadzuje priamo cez PackageManager.
		_ = InstallAppUpdateAsync(downloadUrl);
	}

	// Na Windows sa update nasadzuje priamo cez PackageManager.
	public bool IsAppUpdateInstallSupported => true;

	private const string UpdateTag = "AppUpdate";
	/// <summary>
	/// unchecked is needed because the HRESULT is above int.MaxValue and becomes a negative int.
	/// </summary>
	private const int HResultPackagesInUse = unchecked((int)0x80073D02); // ERROR_PACKAGES_IN_USE

	/// <summary>
	/// Returns PendingRestart when the package is staged, RestartRequired when the running app
	/// blocks the install, and Failed otherwise; the forced-shutdown branch is reached only when
	/// allowForceShutdown is true.
	/// </summary>
	public async Task<AppUpdateInstallResult> InstallAppUpdateAsync(string downloadUrl, bool allowForceShutdown = false)
	{
		// A relative or malformed URL fails here, before any PackageManager is created.
		if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? packageUri))
		{
			LogTools.LogError(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: neplatna URL balika '{downloadUrl}'");
			return AppUpdateInstallResult.Failed;
		}

		var packageManager = new Windows.Management.Deployment.PackageManager();

		if (!allowForceShutdown)
		{
			// Build 19041 is the version check used for the deferred-registration path; older
			// builds report RestartRequired rather than Failed.
			if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
			{
				// Bez API na odlozenu registraciu by update zbytocne zatvoril aplikaciu.
				LogTools.LogInfo(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: odlozena registracia vyzaduje Windows 10 2004+");
				return AppUpdateInstallResult.RestartRequired;
			}

			try
			{
				// AddPackageAsync odmieta update, kym aplikacia bezi - DeferRegistrationWhenPackagesAreInUse
				// balik nahra bez zatvorenia aplikacie, registruje sa az pri dalsom starte.
				var deferOptions = new Windows.Management.Deployment.AddPackageOptions
				{
					DeferRegistrationWhenPackagesAreInUse = true,
				};

				LogTools.LogInfo(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: nasadzujem {packageUri} (odlozena registracia)");
				Windows.Management.Deployment.DeploymentResult deferResult = await packageManager.AddPackageByUriAsync(packageUri, deferOptions);

				// A null ExtendedErrorCode is how DeploymentResult signals success.
				if (deferResult.ExtendedErrorCode == null)
				{
					LogTools.LogInfo(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: balik nasadeny, aktivuje sa po restarte aplikacie");
					return AppUpdateInstallResult.PendingRestart;
				}

				int deferHResult = deferResult.ExtendedErrorCode.HResult;
				LogTools.LogError(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: nasadenie skoncilo chybou 0x{deferHResult:X8} {deferResult.ErrorText}");
				// Only the packages-in-use code maps to RestartRequired; any other HRESULT, or any
				// exception thrown below, gives Failed.
				return deferHResult == HResultPackagesInUse
					? AppUpdateInstallResult.RestartRequired
					: AppUpdateInstallResult.Failed;
			}
			catch (Exception exception)
			{
				LogTools.LogError(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: nasadenie zlyhalo. {exception}");
				return AppUpdateInstallResult.Failed;
			}
		}

		try
		{
			// Rezim so zatvorenim - nahradi bezaci balik hned, windows vynuti zatvorenie aplikacie.
			LogTools.LogInfo(UpdateTag, $"{nameof(InstallAppUpdateAsync)}: nasadzujem {packageUri} (so zatvorenim aplikacie)");
			// Log sa uz nebude mat kam zapisovat - zatvori streamy.
			LogTools.FlushLogsForShutdown();
			Windows.Management.Deployment.DeploymentResult result =
				await packageManager.AddPackageAsync(packageUri, null, Windows.Management.Deployment.DeploymentOptions.ForceApplicationShutdown);

			if (result.ExtendedErrorCode == null)
			{
				// Proces sa cez ForceApplicationShutdown uz nema dostat k tomuto riadku.
				return AppUpdateInstallResult.PendingRestart;
			}

			// After FlushLogsForShutdown has run, failures are written with AppendRawLog instead
			// of LogError.
			LogTools.AppendRawLog($"{UpdateTag}: nasadenie skoncilo chybou 0x{result.ExtendedErrorCode.HResult:X8} {result.ErrorText}");
			return AppUpdateInstallResult.Failed;
		}
		catch (Exception exception)
		{
			LogTools.AppendRawLog($"{UpdateTag}: nasadenie so zatvorenim zlyhalo. {exception}");
			return AppUpdateInstallResult.Failed;
		}
	}

	public void FlushLogs()
	{
		LogTools.FlushLogs();
	}

	public string GetLogDir()
	{
		return LogTools.LogDir;
	}

	public bool IsGPSAwailable()
	{
		return false;
	}

	public bool IsInternet()
	{
		return true;
	}

	public bool IsNFCAwailable()
	{
		return false;
	}

	public bool IsPermissionGranted(string permission)
	{
		return true;
	}

	public bool IsPhoneAwailable()
	{
		return false;
	}

	public void NFCServiceAction(ServiceAction action)
	{
		// Windows nema samostatnu NFC sluzbu.
	}

	public void OpenSettingsDrawOverlays(bool displayAlert)
	{

	}

	public void SarahServiceAction(ServiceAction action)
	{
		WrapServiceWindows.SarahServiceAction(action);
	}

	public bool SarahServiceIsScannerReadData()
	{
		return false;
	}

	public void SarahServiceJob(string jobJSON, string tag = "")
	{
		WrapServiceWindows.SarahServiceJob(jobJSON, tag);
	}

	public void SarahServiceScannerReadData()
	{
		// Na Windows skener nema samostatnu sluzbu.
	}

	public ServiceStateEnum SarahServiceState()
	{
		return WrapServiceWindows.SarahServiceState();
	}

	public void SetLoggingMinimumLevel(LogLevel logLevel)
	{
		LogTools.SetLoggingMinimumLevel(logLevel);
	}

	public void SetPermissionRequestAnswer(PermissionRequestAnswer permissionRequestAnswer)
	{

	}

	public ServiceStateEnum StatusNFCService()
	{
		return ServiceStateEnum.Stoped;
	}

	public void TestDebugFunc()
	{

	}

	public void WrapServiceAction(ServiceAction action)
	{
		// Start zabezpeci, ze host bezi.
		// Ostatne akcie su na Windows ignorovane.
		if (action == ServiceAction.Start)
		{
			WrapServiceWindows.EnsureHostRunning();
		}
	}

	/// <summary>
	/// Na Windows odchod do pozadia znamena schovat okno do systemoveho tray.
	/// </summary>
	public void MinimizeApp()
	{
		TrayIconHost.HideToTray();
	}

	public bool CheckPermissionIgnoreBatteryOptimizations()
	{
		return true;
	}

	public void OpenSettingsIgnoreBatteryOptimizations(bool displayAlert)
	{

	}

	public void OpenSettingsAppNotifications()
	{

	}

	public ServiceStateEnum WrapServiceState()
	{
		return WrapServiceWindows.WrapServiceState();
	}

	public Quartz.IScheduler GetScheduler()
	{
		return WrapServiceWindows.GetScheduler();
	}

	/// <summary>
	/// With no filter, the shared live collection is returned, so later job changes show through
	/// it; a filter returns a new collection built once from the matching jobs, which does not
	/// follow later changes.
	/// </summary>
	public ObservableCollection<JobDetailState> GetJobsDetailState(string? filterGroup = null)
	{
		ObservableCollection<JobDetailState> jobs = WrapServiceWindows.Jobs;

		if (string.IsNullOrEmpty(filterGroup))
		{
			return jobs;
		}

		return new(jobs.Where(j => j.Group == filterGroup));
	}	
}
