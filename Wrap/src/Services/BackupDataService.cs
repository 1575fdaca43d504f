/*
 * Backs up and restores the app's local state as one ZIP archive. The archive holds a SQLite
 * snapshot, global settings JSON, the tenant register, the Sarah settings file for the current
 * profile, a manifest and, if enabled, log files. Each backup entry point clears a cache temp
 * folder, calls CreateBackupZipAsync to build the archive and its SHA-256, then sends it to the
 * backend API, Google Drive or a local folder, and deletes the temp folder in finally. Restore
 * entry points download or copy the archive into a separate temp folder, check metadata and
 * checksum where they have them, stop Sarah services, and call ApplyZipRestoreAsync. That method
 * validates the manifest, integrity, application_id and schema, migrates the database, then swaps
 * the live database file. Calls of the same kind must not overlap, because each reuses one fixed
 * temp path that it clears at start and end.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Artemis.Shared;
using Artemis.Shared.Api;
using Wrap.Maui.Data;
using Wrap.Helpers;
using Artemis.Shared.Data;
using Microsoft.Extensions.Logging;
using SQLite;
using Wrap.Properties;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wrap.Services;

/// <summary>
/// Implementacia <see cref="IBackupDataService"/>.
///
/// Zaloha (ZIP):
///   backup.{AppIdent}.{DeviceId}.{yyyyMMddHHmmss}.zip/
///     {db subor}                   - snapshot SQLite databazy (WAL checkpoint + VACUUM INTO)
///     settings.json                - globalne nastavenia appky
///     wrap_tenants.json            - register prevadzok
///     setting.sarah.{profile}.json - nastavenia Sarah
///     manifest.json                - Name, AppIdent, DeviceId, AppVersion, DbSchemaVersion, CreatedAt, IncludesLogs, LogFilesCount
///     logs/                        - volitelne logy
///
/// Obnova kontroluje:
///   1. Metadata zalohy (verzia schemy DB, zariadenie, verzia appky)
///   2. Integritu obnovovanej databazy (PRAGMA integrity_check)
///   3. application_id a verziu schemy obnovovanej DB, pripadne ju zmigruje
///
/// Ciele zalohy: backend (IApiBackupService), Google Drive (IApiGoogleDriveService), lokalny priecinok.
/// </summary>
internal sealed class BackupDataService : IBackupDataService
{
	// --- docasne priecinky a nazvy suborov ---
	private const string TempBackupDir = "backup_temp";
	/// <summary>
	/// Restore working folder under the cache directory. The downloaded or copied archive lands in
	/// it as restore_temp.zip, and ApplyZipRestoreAsync extracts into an 'extracted' subfolder
	/// beside it, so one recursive delete clears both.
	/// </summary>
	private const string TempRestoreDir = "restore_temp";
	private const string TempRestoreFile = "restore_temp.zip";
	/// <summary>Nazov manifestu v archive zalohy.</summary>
	private const string ManifestFileName = "manifest.json";
	/// <summary>Konvencia mena zalohoveho archivu: backup.{appIdent}.{deviceId}.{timestamp}.zip.</summary>
	private const string ZipFileNameFormat = "backup.{0}.{1}.{2}.zip";
	/// <summary>Format nazvu suboru so stavovymi nastaveniami Sarah (setting.sarah.{profile}.json).</summary>
	private const string SettingsSarahFileNameFormat = "setting.sarah.{0}.json"; 
	/// <summary>Nazov suboru so staticky ulozenymi nastaveniami appky (Settings trieda) v zalohe.</summary>
	private const string SettingsJsonFileName = "settings.json";
	/// <summary>Nazov suboru s registrom prevadzok (database/wrap_tenants.json) v zalohe.</summary>
	private const string RegisterFileName = "wrap_tenants.json";
	/// <summary>Priecinok s logmi v zalohe i pri obnove.</summary>
	private const string LogsZipFolder = "logs";

	// --- zavislosti ---
	private readonly ILogger<BackupDataService> _logger;
	/// <summary>
	/// Backend path: metadata lookup, upload, download and listing of backups all go through this
	/// API.
	/// </summary>
	private readonly IApiBackupService _backupApi;
	/// <summary>
	/// Supplies DeviceId and AppIdent, which feed the archive name, upload metadata, local and
	/// Drive cleanup filters, and the fallback tenant id in GetDatabasePath.
	/// </summary>
	private readonly IApiConfigBaseProvider _config;
	private readonly IApiGoogleDriveService _driveService;
	/// <summary>
	/// DatabaseVersion is the schema version this build expects; restore compares backup metadata
	/// and the restored database's user_version against it and migrates up to it.
	/// </summary>
	private readonly IBuildInfoProps _buildInfo;

	public BackupDataService(
		ILogger<BackupDataService> logger,
		IApiBackupService backupApi,
		IApiConfigBaseProvider config,
		IApiGoogleDriveService driveService,
		IBuildInfoProps buildInfo)
	{
		_logger = logger;
		_backupApi = backupApi;
		_config = config;
		_driveService = driveService;
		_buildInfo = buildInfo;
	}

	// --- BackupRestorePreview ---

	/// <inheritdoc />
	public async Task<BackupRestorePreview?> GetCloudApiRestorePreviewAsync(
		string backupId,
		CancellationToken ct)
	{
		try
		{
			// Only the metadata record is fetched here, not the archive; a null wrapper and a null
			// Response both mean no preview, signalled by returning null rather than throwing.
			var meta = (await _backupApi.GetBackupMetadataAsync(backupId, ct).ConfigureAwait(false))?.Response;
			if (meta is null)
			{
				_logger.LogError("GetRestorePreviewAsync: cannot fetch metadata for backupId={Id}", backupId);
				return null;
			}

			// Issues are returned for display and not acted on; the restore methods are where
			// Error entries become blocking.
			var issues = ValidateMetadataForRestore(meta);
			return new BackupRestorePreview { Metadata = meta, Issues = issues };
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Cancellation passes through unlogged because of the filter; any other exception is
			// logged and rethrown unchanged.
			_logger.LogError(ex, "GetRestorePreviewAsync failed for backupId={Id}", backupId);
			throw;
		}
	}

	/// <summary>
	/// Validuje metadata zalohy pred obnovou - pre cloud API, Google Drive aj obnovu zo ZIP suboru.
	/// </summary>
	private List<BackupRestoreIssue> ValidateMetadataForRestore(BackupUploadMetadataDto meta)
	{
		// Collects every finding rather than stopping at the first. Only SchemaTooNew is an Error,
		// every other code is a Warning, so callers filter by severity to decide whether to abort.
		var issues = new List<BackupRestoreIssue>();
		
		// 1. Schema version: zaloha nesmie mat vyssiu verziu schemy DB nez aplikacia.
		//    Starsia zaloha je v poriadku, bude migrovana pri obnove.
		if (meta.DbSchemaVersion > _buildInfo.DatabaseVersion)
		{
			// Example: a backup with schema 12 on an app at 10 is an Error, since the app cannot
			// read a newer schema; a backup at 8 falls to the Warning branch below and is migrated
			// later during restore.
			issues.Add(new BackupRestoreIssue
			{
				Severity = BackupRestoreIssueSeverity.Error,
				Code = "SchemaTooNew",
				Message = string.Format(AppResources.RestoreErrorSchemaIncompatible,
					meta.DbSchemaVersion, _buildInfo.DatabaseVersion),
			});
		}
		else if (meta.DbSchemaVersion < _buildInfo.DatabaseVersion)
		{
			issues.Add(new BackupRestoreIssue
			{
				Severity = BackupRestoreIssueSeverity.Warning,
				Code = "SchemaOlder",
				Message = string.Format(AppResources.RestoreIssueSchemaOlder,
					meta.DbSchemaVersion, _buildInfo.DatabaseVersion),
			});
		}
		
		// 2. DeviceId
		var currentDeviceId = _config.DeviceId;
		// Warns only when both ids are non-blank and differ under invariant-culture comparison; a
		// backup without a DeviceId, or a device that has none, gives no warning.
		if (
            !string.Equals(meta.DeviceId, currentDeviceId, StringComparison.InvariantCulture) &&
            !string.IsNullOrWhiteSpace(meta.DeviceId) && 
            !string.IsNullOrWhiteSpace(currentDeviceId)
        )
		{
			issues.Add(new BackupRestoreIssue
			{
				Severity = BackupRestoreIssueSeverity.Warning,
				Code = "DeviceIdMismatch",
				Message = string.Format(AppResources.RestoreIssueDeviceIdMismatch,
					meta.DeviceId, currentDeviceId),
			});
		}
		
		// 3. DeviceName
		var currentName = Settings.DeviceName ?? string.Empty;
		// Same rule as the device id: both names must be non-blank and different. A null
		// Settings.DeviceName was turned into empty above, so it counts as blank and suppresses
		// the warning.
		if (
            !string.IsNullOrWhiteSpace(meta.Name) && 
            !string.IsNullOrWhiteSpace(currentName) &&
            !string.Equals(meta.Name, currentName, StringComparison.InvariantCulture)
        )
		{
			issues.Add(new BackupRestoreIssue
			{
				Severity = BackupRestoreIssueSeverity.Warning,
				Code = "DeviceNameMismatch",
				Message = string.Format(AppResources.RestoreIssueDeviceNameMismatch,
					meta.Name, currentName),
			});
		}
		
		// 4. AppVersion
		var currentAppVersion = AppInfo.VersionString + "." + AppInfo.BuildString;
		if (
            !string.IsNullOrWhiteSpace(meta.AppVersion) &&
            !string.Equals(meta.AppVersion, currentAppVersion, StringComparison.InvariantCulture)
        )
		{
			issues.Add(new BackupRestoreIssue
			{
				Severity = BackupRestoreIssueSeverity.Warning,
				Code = "AppVersionMismatch",
				Message = string.Format(AppResources.RestoreIssueAppVersionMismatch,
					meta.AppVersion, currentAppVersion),
			});
		}

		return issues;
	}

	// --- Zaloha ---

	/// <summary>Vytvori ZIP zalohu a nahra ju na backend.</summary>
	public async Task<BackupUploadResponseDto?> BackupToCloudAsync(
		IProgress<ProgressInfo>? progress,
		CancellationToken ct)
	{
		// Fixed path shared with the other backup methods; it is cleared before use and again in
		// finally, so leftovers from an earlier failed run do not end up in this archive.
		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempBackupDir);

		try
		{
			// Step 1 of 5 here; CreateBackupZipAsync reports steps 2 to 4 from stepOffset 1, and
			// step 5 is the upload below.
			progress.ReportStep(1, 5, AppResources.BackupProgressPrepare);
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			// The file name is discarded here because the upload takes it from zipPath itself.
			var (zipPath, _, checksum, sizeBytes, dbSchemaVersion) = await CreateBackupZipAsync(
				tempDir, progress, stepOffset: 1, totalSteps: 5, ct).ConfigureAwait(false);

			// ======================= Upload =======================
			progress.ReportStep(5, 5, AppResources.BackupProgressUpload);

			var deviceId = _config.DeviceId;
			var appVersion = AppInfo.VersionString + "." + AppInfo.BuildString;

			// This metadata travels with the upload and is what GetCloudApiRestorePreviewAsync and
			// RestoreFromCloudAsync later validate; Sha256 lets the restore detect a damaged
			// download.
			var uploadMeta = new BackupUploadMetadataDto
			{
				Name = Settings.DeviceName,
				DeviceId = deviceId,
				AppIdent = _config.AppIdent,
				AppVersion = appVersion,
				DbSchemaVersion = dbSchemaVersion,
				Sha256 = checksum,
				SizeBytes = sizeBytes,
			};

			// The stream is declared inside the try block, so it is disposed when the block ends,
			// before finally deletes the temp folder.
			await using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			var uploadResult = await _backupApi.UploadBackupAsync(
				uploadMeta,
				fs,
				Path.GetFileName(zipPath),
				ct).ConfigureAwait(false);

			// A missing Response covers both a null result and a failed call; IsOffline only
			// chooses which localized message the thrown exception carries.
			if (uploadResult?.Response is null)
			{
				var errMsg = uploadResult?.IsOffline == true
					? AppResources.BackupErrorOffline
					: AppResources.BackupErrorUpload;
				_logger.LogError("Backup upload failed: offline={Offline}", uploadResult?.IsOffline);
				throw new InvalidOperationException(errMsg);
			}

			// Prefers the server's creation time and falls back to the device's UTC clock.
			Settings.LastBackupAt = uploadResult.Response?.CreatedAt ?? DateTime.UtcNow;

			_logger.LogInformation("Backup uploaded successfully. Id={Id}", uploadResult.Response?.Id);
			progress.Report(AppResources.BackupProgressDone);
			return uploadResult.Response;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "BackupAsync failed");
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <summary>Vytvori ZIP zalohu a skopiruje ju do ciel'oveho priecinka na disku.</summary>
	public async Task BackupToLocalAsync(
		string destFolderPath,
		int keepCount,
		IProgress<ProgressInfo>? progress,
		CancellationToken ct)
	{
		// Same temp folder as the cloud backup, with the same clear-before and clear-after
		// handling.
		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempBackupDir);

		try
		{
			progress.ReportStep(1, 5, AppResources.BackupProgressPrepare);
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			// Only the path and the timestamped file name are used; the checksum, size and schema
			// version computed for the archive are not written next to the copy.
			var (zipPath, zipFileName, _, _, _) = await CreateBackupZipAsync(
				tempDir, progress, stepOffset: 1, totalSteps: 5, ct).ConfigureAwait(false);

			// ======================= Kopia do cieloveho priecinka =======================
			progress.ReportStep(5, 5, AppResources.BackupProgressCopy);
			// CreateDirectory does nothing for an existing folder, so both fresh and existing
			// destinations work.
			Directory.CreateDirectory(destFolderPath);
			var destPath = Path.Combine(destFolderPath, zipFileName);
			// FileMode.Create overwrites a file of the same name; names carry a UTC timestamp to
			// the second, so a clash needs two backups within the same second.
			await CopyFileAsync(zipPath, destPath, ct).ConfigureAwait(false);

			Settings.LastBackupAt = DateTime.UtcNow;

			_logger.LogInformation("BackupToLocalAsync done. DestPath={Path}", destPath);
			progress.Report(AppResources.BackupProgressDone);

			//======================= Cleanup starych backupov so zadaným keepCount počtom =======================
			if (keepCount > 0)
			{
				// keepCount of 0 or less disables pruning. Cleanup runs only after the new copy
				// exists, so the new backup is counted among the kept ones.
				_logger.LogInformation("BackupToLocalAsync cleaning up old backups. KeepCount={KeepCount}", keepCount);
				progress.Report(AppResources.BackupProgressCleanup);
				// Catches its own errors, so a failed prune never fails a backup that has already
				// been copied.
				CleanupOldLocalBackups(destFolderPath, keepCount);
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "BackupToLocalAsync failed");
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <summary>Vytvori ZIP zalohu a nahraje do priecinka backup v Google Drive aplikacie.</summary>
	public async Task BackupToGoogleDriveAsync(
		int keepCount,
		IProgress<ProgressInfo>? progress,
		CancellationToken ct)
	{
		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempBackupDir);

		try
		{
			// Six steps here: the ZIP builder reports 2 to 4, step 5 ensures the Drive folder and
			// step 6 uploads.
			progress.ReportStep(1, 6, AppResources.BackupProgressPrepare);
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			var (zipPath, zipFileName, checksum, sizeBytes, dbSchemaVersion) = await CreateBackupZipAsync(
				tempDir, progress, stepOffset: 1, totalSteps: 6, ct).ConfigureAwait(false);

			var deviceId = _config.DeviceId;
			var appVersion = AppInfo.VersionString + "." + AppInfo.BuildString;

			var metadata = new BackupUploadMetadataDto
			{
				Name = Settings.DeviceName,
				DeviceId = deviceId,
				AppIdent = _config.AppIdent,
				AppVersion = appVersion,
				DbSchemaVersion = dbSchemaVersion,
				Sha256 = checksum,
				SizeBytes = sizeBytes,
			};

			// ======================= Zabezpecenie priečinka a upload =======================
			progress.ReportStep(5, 6, AppResources.BackupProgressPrepare);
			// Null or empty means the backup folder could not be found or created, which aborts
			// before any upload.
			var folderId = await _driveService.EnsureBackupFolderAsync(ct).ConfigureAwait(false);
			if (string.IsNullOrEmpty(folderId))
			{
				_logger.LogError("BackupToGoogleDriveAsync: nepodarilo sa získať/vytvoriť backup priečinok v Google Drive");
				throw new InvalidOperationException(AppResources.BackupErrorUpload);
			}

			progress.ReportStep(6, 6, AppResources.BackupProgressUpload);
			// The metadata is passed along with the file so the Drive copy can feed the same
			// restore validation later; a null result counts as failure.
			var upload = await _driveService
				.UploadBackupAsync(folderId, zipPath, zipFileName, metadata, ct)
				.ConfigureAwait(false);

			if (upload is null)
			{
				_logger.LogError("BackupToGoogleDriveAsync: upload do Google Drive zlyhal");
				throw new InvalidOperationException(AppResources.BackupErrorUpload);
			}

			// There is no server timestamp on this path, so the local UTC time is recorded.
			Settings.LastBackupAt = DateTime.UtcNow;
			_logger.LogInformation("BackupToGoogleDriveAsync: záloha nahraná. DriveFileId={Id}", upload.Id);
			progress.Report(AppResources.BackupProgressDone);

			//======================= Cleanup starych zaloh v Google Drive =======================
			if (keepCount > 0)
			{
				_logger.LogInformation("BackupToGoogleDriveAsync cleaning up old backups. KeepCount={KeepCount}", keepCount);
				progress.Report(AppResources.BackupProgressCleanup);
				// Awaited inside the try, but the helper catches everything except cancellation,
				// so only cancellation can escape from it.
				await CleanupOldGoogleDriveBackups(keepCount, ct).ConfigureAwait(false);
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "BackupToGoogleDriveAsync failed");
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <summary>Cleanup starych backupov na Google Drive</summary>
	private async Task CleanupOldGoogleDriveBackups(int keepCount, CancellationToken ct)
	{
		try
		{
			// The folder id is resolved again here rather than passed in, so the helper also works
			// when called on its own.
			var folderId = await _driveService.EnsureBackupFolderAsync(ct).ConfigureAwait(false);
			if (string.IsNullOrEmpty(folderId))
			{
				_logger.LogWarning("CleanupOldGoogleDriveBackups: priečinok v Google Drive nie je dostupný");
				return;
			}

			var deviceId = _config.DeviceId;
			var appIdent = _config.AppIdent;

			// Device id, app ident and keepCount are passed as filters to the Drive service, which
			// decides which older backups to remove.
			await _driveService
				.CleanupBackupsAsync(folderId, deviceId, appIdent, keepCount, ct)
				.ConfigureAwait(false);

			_logger.LogInformation("CleanupOldGoogleDriveBackups: cleanup hotový. KeepCount={KeepCount}", keepCount);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "CleanupOldGoogleDriveBackups failed");
			// Zlyhanie cleanupu starych zaloh nezhodi celu zalohu
		}
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<GoogleDriveFileDto>> ListGoogleDriveBackupsAsync(
		int takeCount,
		int skipCount = 0,
		string? filterAppIdent = null,
		string? filterDeviceId = null,
		string? filterDeviceName = null,
		CancellationToken ct = default)
	{
		// Any failure, a missing folder included, gives an empty list instead of an exception;
		// only cancellation propagates.
		try
		{
			var folderId = await _driveService.EnsureBackupFolderAsync(ct).ConfigureAwait(false);
			if (string.IsNullOrEmpty(folderId))
			{
				_logger.LogWarning("ListGoogleDriveBackupsAsync: priečinok v Google Drive nie je dostupný");
				return Array.Empty<GoogleDriveFileDto>();
			}

			// Filtering and paging are done by the Drive service; null filters are passed through
			// unchanged.
			var list = await _driveService
				.GetBackupsAsync(
					folderId,
					deviceName: filterDeviceName,
					deviceId: filterDeviceId,
					appIdent: filterAppIdent,
					take: takeCount,
					skip: skipCount,
					ct: ct)
				.ConfigureAwait(false);

			return list.AsReadOnly();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "ListGoogleDriveBackupsAsync failed");
			return Array.Empty<GoogleDriveFileDto>();
		}
	}

	/// <inheritdoc />
	public async Task RestoreFromGoogleDriveAsync(
		string fileId,
		IProgress<ProgressInfo>? progress,
		CancellationToken ct)
	{
		// Blank ids are rejected before any temp folder is touched.
		if (string.IsNullOrWhiteSpace(fileId))
			throw new ArgumentNullException(nameof(fileId));

		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempRestoreDir);
		try
		{
			// Shares the restore temp folder with the other restore methods; finally deletes it
			// along with the extracted files.
			var zipPath = Path.Combine(tempDir, TempRestoreFile);
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			// ======================= Fáza 1: Download zálohy z GD =======================
			progress.ReportStep(1, 4, AppResources.RestoreProgressDownload);

			// The Drive download returns a success flag and the metadata stored with the file, so
			// no separate metadata call is needed.
			var (ok, meta) = await _driveService.DownloadFileAsync(fileId, zipPath, ct).ConfigureAwait(false);
			if (!ok)
			{
				_logger.LogError("RestoreFromGoogleDriveAsync: stiahnutie súboru zlyhalo. FileId={Id}", fileId);
				throw new InvalidOperationException(AppResources.RestoreErrorDownload);
			}
			ct.ThrowIfCancellationRequested();

			// ======================= Fáza 2: Metadata =======================
			if (meta is null)
			{
				_logger.LogError("RestoreFromGoogleDriveAsync: cannot fetch metadata for fileId={Id}", fileId);
				throw new InvalidOperationException(AppResources.RestoreErrorMetadata);
			}

			// ======================= Validacia metadat pred obnovou =======================
			var blockingIssue = ValidateMetadataForRestore(meta).FirstOrDefault(i => i.Severity == BackupRestoreIssueSeverity.Error);
			// Only an Error issue stops the restore; Warning issues such as a different device or
			// app version do not block it.
			if (blockingIssue is not null)
            {
                _logger.LogError("RestoreFromGoogleDriveAsync: blocking error issue {Code} fileId={Id}", blockingIssue.Code, fileId);
                throw new InvalidOperationException(blockingIssue.Message);
            }
            ct.ThrowIfCancellationRequested();

			// ======================= Fáza 3: Overenie kontrolného súčtu =======================
			progress.ReportStep(3, 4, AppResources.RestoreProgressVerify);
			// The hash is lowercase hex and the comparison ignores case. Metadata with no Sha256
			// skips the check entirely rather than failing it.
			var actualSha = await ComputeSha256Async(zipPath, ct).ConfigureAwait(false);
			if (!string.IsNullOrEmpty(meta.Sha256) &&
				!string.Equals(actualSha, meta.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				_logger.LogError(
					"RestoreFromApiAsync: SHA256 mismatch. Expected={Expected} Actual={Actual}",
					meta.Sha256, actualSha);
				throw new InvalidOperationException(AppResources.RestoreErrorChecksum);
			}
			ct.ThrowIfCancellationRequested();

			// Zastavenie sluzieb Sarah pred obnovou zalohy
			App.Services.SarahServiceAction(ServiceAction.Stop);

			// ======================= Fáza 4: Obnova =======================
			progress.ReportStep(4, 4, AppResources.RestoreProgressApply);
			// The Sarah services stopped just above are not restarted by this method, whether the
			// restore succeeds or throws.
			await ApplyZipRestoreAsync(zipPath, progress, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "RestoreFromGoogleDriveAsync failed for fileId={Id}", fileId);
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <summary>Zmaze stare backupy tejto prevadzky a zariadenia z priecinka, ponecha `keepCount` najnovsich (podla datumu poslednej zmeny).</summary>
	private void CleanupOldLocalBackups(string folderPath, int keepCount)
	{
		try
		{
			// The search pattern reuses the archive name format with '*' as the timestamp, e.g.
			// backup.shop1.dev7.*.zip, so only backups of this app ident and device are
			// considered. Matches are ordered newest first by last write time.
			var all = Directory.GetFiles(folderPath, string.Format(ZipFileNameFormat, SanitizeFileNamePart(_config.AppIdent ?? "local"), SanitizeFileNamePart(_config.DeviceId), "*"))
				.Select(f => new FileInfo(f))
				.OrderByDescending(f => f.LastWriteTimeUtc)
				.ToList();

			// When there are no more files than the limit, nothing is deleted.
			if (all.Count <= keepCount)
				return;

			// Example: with 7 matches and keepCount 5, the five newest stay and the two oldest are
			// deleted; a single failed delete is logged and the loop continues.
			var toDelete = all.Skip(keepCount).ToList();
			foreach (var f in toDelete)
			{
				try { f.Delete(); }
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "CleanupOldLocalBackups: cannot delete {File}", f.FullName);
				}
			}

			// The logged count is the number of files whose deletion was attempted, including any
			// that failed.
			_logger.LogInformation(
				"CleanupOldLocalBackups: removed {Count} old backup(s) from {Folder}",
				toDelete.Count, folderPath);
		}
		catch (Exception ex)
		{
			// Cleanup je best-effort; chyba tu nemusi zhodit vyssiu operaciu
			_logger.LogWarning(ex, "CleanupOldLocalBackups failed for folder {Folder}", folderPath);
		}
	}

	// --- Interná logika ---

	/// <summary>
	/// Vytvori dočasný ZIP archiv zalohy v `tempDir` so snapshotom databazy,
	/// nastaveniami, registrom prevadzok a volitelne logmi.
	/// </summary>
	/// <returns>(zipPath, zipFileName, sha256, sizeBytes, dbSchemaVersion)</returns>
	private async Task<(
		string zipPath,
		string zipFileName,
		string checksum,
		long sizeBytes,
		int dbSchemaVersion)> CreateBackupZipAsync(
			string tempDir,
			IProgress<ProgressInfo>? progress,
			int stepOffset,
			int totalSteps,
			CancellationToken ct)
	{
	    // ======================= Metadata a nazvy suboru =======================
		var deviceId = _config.DeviceId;
		// appIdent falls back to 'local' here and in CleanupOldLocalBackups, so names built and
		// names searched agree; deviceId has no fallback, and an empty one becomes an empty name
		// segment.
		var appIdent = _config.AppIdent ?? "local";
		var appVersion = AppInfo.VersionString + "." + AppInfo.BuildString;
		var name = Settings.DeviceName;
		
		// Example: app ident 'a/b' and device 'X1' give backup.a_b.X1.{timestamp}.zip, where the
		// timestamp is UTC with no separators, so file names sort in time order.
		var zipFileName = string.Format(ZipFileNameFormat,
			SanitizeFileNamePart(appIdent),
			SanitizeFileNamePart(deviceId),
			DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

		var dbPath = GetDatabasePath();
		var manifestPath = Path.Combine(tempDir, ManifestFileName);
		var zipPath = Path.Combine(tempDir, zipFileName);

		// ======================= Snapshot databázy =======================
		ct.ThrowIfCancellationRequested();
		progress.ReportStep(stepOffset + 1, totalSteps, AppResources.BackupProgressDb);
		// The snapshot keeps the live database's file name. ApplyZipRestoreAsync later looks for
		// that same name, taken from the tenant active at restore time, so a restore under a
		// tenant with a different database name fails as missing files.
		var backupDbPath = Path.Combine(tempDir, Path.GetFileName(dbPath));
		// Produces a standalone copy with no write-ahead log beside it, so the archive needs only
		// this one database file.
		await HotBackupDatabaseAsync(dbPath, backupDbPath, ct).ConfigureAwait(false);
		ct.ThrowIfCancellationRequested();

		// ======================= Nastavenia =======================
		progress.ReportStep(stepOffset + 2, totalSteps, AppResources.BackupProgressSettings);
		// Statické nastavenia appky (Settings trieda)
		var settingsJsonPath = Path.Combine(tempDir, SettingsJsonFileName);
		// The Settings class produces this JSON here and reads it back through
		// ImportGlobalBackupJson during restore.
		await File.WriteAllTextAsync(settingsJsonPath, Settings.ExportGlobalBackupJson(), ct).ConfigureAwait(false);

		// Register prevádzok (database/wrap_tenants.json): dôležité v rámci obnovy záloh viacerých prevádzok
		var registerPath = TenantPaths.GetTenantsFilePath();
		var registerPathBackup = Path.Combine(tempDir, RegisterFileName);
		// A missing register is simply left out of the archive; restore treats it as optional.
		if (File.Exists(registerPath))
			File.Copy(registerPath, registerPathBackup, overwrite: true);

		// Stavové nastavenia Sarah (setting.sarah.{profile}.json)
		var settingsSarahFileName = string.Format(SettingsSarahFileNameFormat, Settings.Sarah.Profile);
		var settingsSarahPathBackup = Path.Combine(tempDir, settingsSarahFileName);
		var settingsSarahPathApp = Path.Combine(SarahSettingsMethods.GetConfigDir(), settingsSarahFileName);
		if (File.Exists(settingsSarahPathApp))
			File.Copy(settingsSarahPathApp, settingsSarahPathBackup, overwrite: true);

		// ======================= Logy =======================
		var includesLogs = false;
		var logFilesCount = 0;

		// ======================= Zaloha logov, ak je to pozadovane =======================
		if (Settings.BackupIncludeLogs)
		{
			try
			{
				// Log collection is best effort at two levels: a file that fails is skipped, and
				// any other failure drops the logs altogether while the backup goes on.
				var logsSourceDir = LogTools.LogDir;
				var logFiles = Directory.Exists(logsSourceDir)
					? Directory.GetFiles(logsSourceDir, "*.log")
					: Array.Empty<string>();

				if (logFiles.Length > 0)
				{
					var logsTempDir = Path.Combine(tempDir, LogsZipFolder);
					Directory.CreateDirectory(logsTempDir);

					foreach (var logFile in logFiles)
					{
						try
						{
							var fileName = Path.GetFileName(logFile);
							var destLog = Path.Combine(logsTempDir, fileName);
							// FileShare.ReadWrite lets a log file that is still open for writing
							// be copied.
							await using var src = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
							await using var dest = File.Create(destLog);
							await src.CopyToAsync(dest, ct).ConfigureAwait(false);
							logFilesCount++;
						}
						catch (Exception ex)
						{
							_logger.LogWarning(ex, "CreateBackupZipAsync: cannot copy log file {File}", logFile);
							// Zaloha pokracuje aj bez tohto logu
						}
					}

					// True only if at least one file was copied; it sets both the manifest flag
					// and whether the logs folder is packed.
					includesLogs = logFilesCount > 0;
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "CreateBackupZipAsync: collecting logs for backup failed");
				// Zaloha pokracuje aj bez logov
			}
		}

		// DB schema verzia (PRAGMA user_version zo snapshotu)
		var dbSchemaVersion = await ReadPragmaIntAsync(backupDbPath, "main.user_version", ct: ct).ConfigureAwait(false);

		// user_version is read from the snapshot, not the live file, and a read failure yields 0.
		// Name, AppIdent, DeviceId, AppVersion and DbSchemaVersion of this anonymous object are
		// read back into BackupUploadMetadataDto on restore; it has no Sha256.
		var manifest = new
		{
			Name = name,
			AppIdent = appIdent,
			DeviceId = deviceId,
			AppVersion = appVersion,
			DbSchemaVersion = dbSchemaVersion,
			CreatedAt = DateTime.UtcNow,
			IncludesLogs = includesLogs,
			LogFilesCount = logFilesCount,
		};
		// Default serializer options keep PascalCase names; the case-insensitive options used on
		// restore accept them.
		await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest), ct).ConfigureAwait(false);
		ct.ThrowIfCancellationRequested();

		// ======================= Pack do ZIP =======================
		progress.ReportStep(stepOffset + 3, totalSteps, AppResources.BackupProgressPack);
		// ZipArchiveMode.Create needs a file that does not exist yet, so a leftover of the same
		// name is removed first.
		if (File.Exists(zipPath)) File.Delete(zipPath);

		// Entries sit at the archive root, except logs, which go under 'logs/' with forward
		// slashes; restore skips that prefix when extracting.
		using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
		{
			if (File.Exists(backupDbPath))
				archive.CreateEntryFromFile(backupDbPath,  Path.GetFileName(backupDbPath));
			if (File.Exists(settingsJsonPath))
				archive.CreateEntryFromFile(settingsJsonPath, SettingsJsonFileName);
			if (File.Exists(registerPathBackup))
				archive.CreateEntryFromFile(registerPathBackup, RegisterFileName);
			if (File.Exists(settingsSarahPathBackup))
				archive.CreateEntryFromFile(settingsSarahPathBackup,  Path.GetFileName(settingsSarahPathBackup));
			if (File.Exists(manifestPath))
				archive.CreateEntryFromFile(manifestPath, ManifestFileName);
			if (includesLogs)
			{
				var logsTempDir = Path.Combine(tempDir, LogsZipFolder);
				foreach (var logFile in Directory.GetFiles(logsTempDir))
					archive.CreateEntryFromFile(logFile, $"{LogsZipFolder}/{Path.GetFileName(logFile)}");
			}
		}

		// ======================= Kontrolný súčet a velkost =======================
		ct.ThrowIfCancellationRequested();
		// The hash is taken after the using block has closed the archive, so it covers the exact
		// bytes that are uploaded or copied.
		var checksum = await ComputeSha256Async(zipPath, ct).ConfigureAwait(false);
		var sizeBytes = new FileInfo(zipPath).Length;
		return (zipPath, zipFileName, checksum, sizeBytes, dbSchemaVersion);
	}

	// --- Obnova ---

	/// <inheritdoc />
	public async Task RestoreFromCloudAsync(
	    string backupId,
	    IProgress<ProgressInfo>? progress,
	    CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(backupId))
			throw new ArgumentNullException(nameof(backupId));

		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempRestoreDir);
		try
		{
			var zipPath = Path.Combine(tempDir, TempRestoreFile);
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			// ======================= Fáza 1: Download zálohy z cloudu do tempDir =======================
			progress.ReportStep(1, 4, AppResources.RestoreProgressDownload);
			
			// The API download writes the archive to zipPath and returns its stored metadata in
			// the same call.
			var (ok, meta) = await _backupApi.DownloadBackupAsync(backupId, zipPath, ct).ConfigureAwait(false);
			if (!ok)
			{
				_logger.LogError("DownloadBackup failed. backupId={Id}", backupId);
				throw new InvalidOperationException(AppResources.RestoreErrorDownload);
			}
			ct.ThrowIfCancellationRequested();
			
			// ======================= Fáza 2: Metadata =======================
			progress.ReportStep(2, 4, AppResources.RestoreProgressMeta);

			if (meta is null)
			{
				_logger.LogError("RestoreFromApiAsync: cannot fetch metadata for backupId={Id}", backupId);
				throw new InvalidOperationException(AppResources.RestoreErrorMetadata);
			}

			// ======================= Validacia metadat pred obnovou =======================
			var blockingIssue = ValidateMetadataForRestore(meta).FirstOrDefault(i => i.Severity == BackupRestoreIssueSeverity.Error);
			if (blockingIssue is not null)
            {
                _logger.LogError("RestoreFromApiAsync: blocking error issue {Code} backupId={Id}", blockingIssue.Code, backupId);
                throw new InvalidOperationException(blockingIssue.Message);
            }
            ct.ThrowIfCancellationRequested();

			// ======================= Fáza 3: Overenie kontrolného súčtu (SHA256) pre ochranu pred poškodenou zálohou =======================
			progress.ReportStep(3, 4, AppResources.RestoreProgressVerify);
			var actualSha = await ComputeSha256Async(zipPath, ct).ConfigureAwait(false);
			// This comparison runs even when the metadata has no Sha256, so a missing hash counts
			// as a mismatch here and aborts, whereas the Google Drive path skips the check.
			if (!string.Equals(actualSha, meta.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				_logger.LogError(
					"RestoreFromApiAsync: SHA256 mismatch. Expected={Expected} Actual={Actual}",
					meta.Sha256, actualSha);
				throw new InvalidOperationException(AppResources.RestoreErrorChecksum);
			}
			ct.ThrowIfCancellationRequested();

			// Zastavenie sluzieb Sarah pred obnovou zalohy
			App.Services.SarahServiceAction(ServiceAction.Stop);

			// ======================= Fáza 4: Obnova dát zo ZIPu do app storage =======================
			progress.ReportStep(4, 4, AppResources.RestoreProgressApply);
			// As on the Drive path, the Sarah services stopped above are not restarted here.
			await ApplyZipRestoreAsync(zipPath, progress, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "RestoreFromApiAsync failed for backupId={Id}", backupId);
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <inheritdoc />
	public async Task RestoreFromZipAsync(
		string zipFilePath,
		IProgress<ProgressInfo>? progress,
		CancellationToken ct)
	{
		// A missing source file is reported before any temp folder work.
		if (!File.Exists(zipFilePath))
		{
			_logger.LogError("RestoreFromZipAsync: ZIP file not found at {Path}", zipFilePath);
			throw new FileNotFoundException(AppResources.RestoreErrorZipContent, zipFilePath);
		}

		var tempDir = Path.Combine(FileSystem.CacheDirectory, TempRestoreDir);
		try
		{
			TryCleanDir(tempDir);
			Directory.CreateDirectory(tempDir);

			// ======================= Fáza 1: Kopia ZIPu do docasneho priecinka =======================
			progress.ReportStep(1, 2, AppResources.RestoreProgressDownload);

			var zipPath = Path.Combine(tempDir, TempRestoreFile);
			
			// Restore works on this copy in the temp folder, which finally deletes; the selected
			// file itself is only read.
			await CopyFileAsync(zipFilePath, zipPath, ct).ConfigureAwait(false);
			ct.ThrowIfCancellationRequested();

			// Zastavenie sluzieb Sarah pred obnovou zalohy
			App.Services.SarahServiceAction(ServiceAction.Stop);

			// ======================= Fáza 2: Obnova =======================
			progress.ReportStep(2, 2, AppResources.RestoreProgressApply);
			// No metadata or checksum check happens before this on this path; only the manifest
			// inside the archive is validated, and it carries no hash.
			await ApplyZipRestoreAsync(zipPath, progress, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "RestoreFromZipAsync failed for zipFilePath={Path}", zipFilePath);
			throw;
		}
		finally
		{
			TryCleanDir(tempDir);
		}
	}

	/// <summary>
	/// Rozbaľuje ZIP, overuje manifest a integritu obnovovanej DB, migruje ju a aplikuje obnovu.
	/// </summary>
	private async Task ApplyZipRestoreAsync(
		    string zipPath,
		    IProgress<ProgressInfo>? progress,
		    CancellationToken ct)
	{
		// ======================= Fáza 1: Rozbalenie ZIPu =======================
		var extractDir = Path.Combine(Path.GetDirectoryName(zipPath)!, "extracted");
		// 'extracted' lies inside the restore temp folder, so each caller's finally removes it
		// with everything else.
		TryCleanDir(extractDir);
		Directory.CreateDirectory(extractDir);

		progress.ReportStep(1, 6, AppResources.RestoreProgressUnzip);
		
		using (var archive = ZipFile.OpenRead(zipPath))
		{
			foreach (var entry in archive.Entries)
			{
				// Preskoč logy — nemeníme stav aplikácie
				if (entry.FullName.StartsWith($"{LogsZipFolder}/", StringComparison.OrdinalIgnoreCase))
					continue;

				// ZipSlip ochrana — extrahovaný súbor nesmie uniknúť z extractDir
				var destPath = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
				// Example: an entry '../x.db' resolves outside extractDir and is skipped. The
				// trailing separator also stops a sibling folder such as 'extracted2' from passing
				// the prefix test.
				if (!destPath.StartsWith(Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				{
					_logger.LogWarning("ApplyZipRestoreAsync: skipping zip entry outside extractDir: {Entry}", entry.FullName);
					continue;
				}

				// An empty Name marks a directory entry, whose full name ends with a slash.
				if (string.IsNullOrEmpty(entry.Name))
				{
					Directory.CreateDirectory(destPath);
					continue;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
				// Parent folders are created for nested entries; overwrite lets a later entry with
				// a duplicate name replace an earlier one.
				entry.ExtractToFile(destPath, overwrite: true);
			}
		}

		// Looked up under the current tenant's file name, so the tenant active at restore time
		// decides which extracted file is used and which live database is replaced.
		var dbFileName  = Path.GetFileName(GetDatabasePath());
		var restoredDbPath   = Path.Combine(extractDir, dbFileName);
		var restoredSettingsPath = Path.Combine(extractDir, SettingsJsonFileName);
		var restoredRegisterPath = Path.Combine(extractDir, RegisterFileName);
		var settingsSarahFileName = string.Format(SettingsSarahFileNameFormat, Settings.Sarah.Profile);
		var settingsSarahPath = Path.Combine(extractDir, settingsSarahFileName);
		var manifestPath     = Path.Combine(extractDir, ManifestFileName);

		// Only the database and the manifest are required; settings, register and Sarah files are
		// each applied only if present.
		if (!File.Exists(restoredDbPath) || !File.Exists(manifestPath))
		{
			_logger.LogError("ApplyZipRestoreAsync: ZIP is missing required files (DB / manifest)");
			throw new InvalidOperationException(AppResources.RestoreErrorZipContent);
		}

		// ======================= Fáza 2: Manifest a kompatibilita zalohy =======================
		progress.ReportStep(2, 6, AppResources.RestoreProgressMeta);

		// The manifest is read into the same DTO type as the cloud metadata so the same validation
		// applies to it.
		var manifest = await ReadManifestAsync(manifestPath, ct).ConfigureAwait(false);
		if (manifest == null)
		{
			_logger.LogError("ApplyZipRestoreAsync: manifest.json is missing or invalid");
			throw new InvalidOperationException(AppResources.RestoreErrorZipContent);
		}

		// For cloud and Drive restores this repeats the check already made on their metadata, now
		// against the manifest carried inside the archive.
		var blockingIssue = ValidateMetadataForRestore(manifest).FirstOrDefault(i => i.Severity == BackupRestoreIssueSeverity.Error);
		if (blockingIssue is not null)
        {
            _logger.LogError("RestoreFromApiAsync: blocking error issue {Code}", blockingIssue.Code);
            throw new InvalidOperationException(blockingIssue.Message);
        }
        ct.ThrowIfCancellationRequested();

		// ======================= Fáza 3: Overenie integrity obnovovanej DB =======================
		var dbPath      = GetDatabasePath();
		// File.Replace keeps the previous live database at this path.
		var snapshotPath= dbPath + ".before-restore";
		
		progress.ReportStep(3, 6, AppResources.RestoreProgressVerify);
		// integrity_check runs on the extracted copy. Any result other than 'ok', or any error
		// opening the file, stops the restore before the live database is touched.
		if (!await CheckIntegrityAsync(restoredDbPath, ct).ConfigureAwait(false))
		{
			_logger.LogError("ApplyZipRestoreAsync: integrity_check FAIL na obnovovanej DB - zaloha je poskodena, ziva DB ostava nedotknuta");
			throw new InvalidOperationException(AppResources.RestoreErrorIntegrity);
		}
		// The checks below run in order on the extracted copy only: application_id and version are
		// checked before migration, so migration never runs on a foreign or newer database.
		ct.ThrowIfCancellationRequested();

		// Overenie, ze obnovovana DB patri tejto aplikacii a nema novsiu schemu
		await EnsureRestoredDatabaseUsableAsync(restoredDbPath, ct).ConfigureAwait(false);

		// Migracia obnovovanej DB na schemu tejto appky (ak je zaloha starsia)
		await MigrateRestoredDatabaseAsync(restoredDbPath, ct).ConfigureAwait(false);
		ct.ThrowIfCancellationRequested();

		// ======================= Fáza 4: Nahradenie DB =======================
		progress.ReportStep(4, 6, AppResources.RestoreProgressApply);
		// Folds pending WAL content into the live file so the copy kept at snapshotPath is
		// complete; errors are ignored and a missing database is skipped.
		await CheckpointDatabaseAsync(dbPath, ct).ConfigureAwait(false);

		// Spojenia v pool-e odkazuju na povodnu DB - pred nahradenim suboru sa musia uvolnit
		BaseDatabase.ResetConnectionPool();
		// The pool is reset on the line above so that no pooled connection still holds the old
		// file while it is swapped.
		ReplaceDatabaseFile(restoredDbPath, dbPath, snapshotPath);
		// The old -wal and -shm files belong to the replaced database and must not be applied to
		// the restored one, so they are deleted after the swap.
		DeleteDatabaseSideFiles(dbPath);
		// Both invalidations run after the file swap, so anything they reload sees the restored
		// database.
		TenantSettingsStore.Invalidate();
		LocalDbIndex.InvalidateMigrationCache(dbPath);

		// ======================= Fáza 5: Globalne nastavenia =======================
		progress.ReportStep(5, 6, AppResources.RestoreProgressSettings);
		// A bad settings file is logged and skipped; the database swap above has already happened
		// and is not rolled back.
		if (File.Exists(restoredSettingsPath))
		{
			try
			{
				Settings.ImportGlobalBackupJson(await File.ReadAllTextAsync(restoredSettingsPath, ct).ConfigureAwait(false));
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "ApplyZipRestoreAsync: globalne nastavenia sa nepodarilo obnovit (preskocene).");
			}
		}

		// Register prevadzok: pri obnove na novy/cisty stroj v nom prevadzka chyba -
		// doplni sa aspon profil obnovovanej prevadzky
		if (File.Exists(restoredRegisterPath))
		{
			// manifest is non-null here because a null manifest threw earlier; its AppIdent names
			// the tenant to add.
			TryAddRestoredTenantToRegister(restoredRegisterPath, manifest?.AppIdent);
		}

		// ======================= Fáza 6: Obnova nastavení Sarah =======================
		if (File.Exists(settingsSarahPath))
		{
			// Step 6 is reported only when the Sarah file exists, so progress can go from step 5
			// straight to the done message.
			progress.ReportStep(6, 6, AppResources.RestoreProgressSettingsSarah);
			var settingsSarahPathApp = Path.Combine(SarahSettingsMethods.GetConfigDir(), settingsSarahFileName);
			// This overwrites the app's Sarah settings file for the current profile, if the
			// backup contains one.
			File.Copy(settingsSarahPath, settingsSarahPathApp, overwrite: true);
		}

		_logger.LogInformation("ApplyZipRestoreAsync: done");
		progress.Report(AppResources.RestoreProgressDone);
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<BackupMetadataDto>> ListCloudApiBackupsAsync(
		int take, int skip, string? filterDeviceId = null, string? filterDeviceName = null, CancellationToken ct = default)
	{
		// This catch has no cancellation filter, so cancellation is also logged and turned into an
		// empty list.
		try
		{
			var list = (await _backupApi
					.GetBackupsAsync(
						deviceName: filterDeviceName,
						deviceId: filterDeviceId,
						take: take,
						skip: skip,
						ct: ct)
					.ConfigureAwait(false))?.Response?.AsReadOnly();

			// A null result or null Response falls back to an empty list.
			return list ?? (IReadOnlyList<BackupMetadataDto>)Array.Empty<BackupMetadataDto>();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "ListAsync failed");
			return Array.Empty<BackupMetadataDto>();
		}
	}

	// --- Pomocne metody ---

	/// <summary>Vrati cestu k aktualnej lokalnej DB podla aktivnej prevadzky (viz. TenantPaths).</summary>
	private string GetDatabasePath()
	{
		// Uses the registry's active tenant when set, otherwise the app ident, otherwise an empty
		// string; the result names both the backup source and the file a restore replaces.
		var reg = TenantRegistry.Current;
		var tenantId = (reg is not null && !string.IsNullOrEmpty(reg.ActiveTenantId))
			? reg.ActiveTenantId
			: (_config.AppIdent ?? string.Empty);
		return Path.Combine(TenantPaths.GetDbFolder(), TenantPaths.GetDataDbName(tenantId));
	}

	/// <summary>Async file copy.</summary>
	private static async Task CopyFileAsync(
		string sourcePath, string destPath, CancellationToken ct)
	{
		// 80 KB buffers with async I/O; FileMode.Create truncates any existing destination.
		await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
		await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
		await src.CopyToAsync(dst, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Konzistentny snapshot SQLite DB — WAL checkpoint a nasledne VACUUM INTO do `backupPath`.
	/// </summary>
	private static async Task HotBackupDatabaseAsync(
		string dbPath, string backupPath, CancellationToken ct)
	{
		// A missing live database aborts the backup, whereas ReadPragmaIntAsync returns 0 for a
		// missing file.
		if (!File.Exists(dbPath))
			throw new FileNotFoundException("Lokálna databáza neexistuje.", dbPath);

		// Opened read-write without the Create flag, so a missing file is never created as an
		// empty database.
		var conn = new SQLiteAsyncConnection(
			databasePath: dbPath,
			openFlags: SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache,
			storeDateTimeAsTicks: true);

		// The TRUNCATE checkpoint copies WAL frames into the main file and empties the log; the
		// returned row maps to WalCheckpointResult and is ignored.
		try
		{
			// Flush WAL pred snapshotom
			await conn.QueryAsync<WalCheckpointResult>("PRAGMA wal_checkpoint(TRUNCATE);").ConfigureAwait(false);
			// VACUUM INTO writes a compacted, consistent copy to backupPath and needs a target
			// that does not already hold data; the temp folder was cleared, so it does not.
			ct.ThrowIfCancellationRequested();

			// VACUUM INTO: konzistentny snapshot DB do noveho suboru
			await conn.ExecuteAsync("VACUUM INTO ?;", backupPath).ConfigureAwait(false);
		}
		finally
		{
			await conn.CloseAsync().ConfigureAwait(false);
		}
	}

	/// <summary>Vykona WAL checkpoint aktualnej DB pred aplikaciou zalohy.</summary>
	private static async Task CheckpointDatabaseAsync(string dbPath, CancellationToken ct)
	{
		// No live database means nothing to checkpoint, e.g. a first restore on a new device;
		// ReplaceDatabaseFile then just moves the restored file in.
		if (!File.Exists(dbPath)) return;

		var conn = new SQLiteAsyncConnection(
			databasePath: dbPath,
			openFlags: SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache,
			storeDateTimeAsTicks: true);

		try
		{
			await conn.QueryAsync<WalCheckpointResult>(
				"PRAGMA wal_checkpoint(TRUNCATE);").ConfigureAwait(false);
		}
		catch { /* best effort */ }
		finally
		{
			await conn.CloseAsync().ConfigureAwait(false);
		}
	}

	/// <summary>PRAGMA integrity_check — overi konzistenciu DB.</summary>
	private static async Task<bool> CheckIntegrityAsync(string dbPath, CancellationToken ct)
	{
		// Opened read-only so the check cannot change the extracted file.
		var conn = new SQLiteAsyncConnection(
			databasePath: dbPath,
			openFlags: SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache,
			storeDateTimeAsTicks: true);

		try
		{
			var result = await conn.ExecuteScalarAsync<string>("PRAGMA integrity_check;").ConfigureAwait(false);
			// A sound database returns the single row 'ok'; otherwise the first row describes a
			// problem and the result is false.
			return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
		finally
		{
			await conn.CloseAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Overi, ze obnovovana DB patri tejto aplikacii (application_id) a jej schema
	/// nie je novsia nez ta, ktoru aplikacia pozna.
	/// </summary>
	private async Task EnsureRestoredDatabaseUsableAsync(string restoredDbPath, CancellationToken ct)
	{
		// Both values come from ReadPragmaIntAsync, so an unreadable database reads as 0 for both
		// and passes these checks; integrity_check has already run at this point.
		var appId = await ReadPragmaIntAsync(restoredDbPath, "main.application_id", ct).ConfigureAwait(false);
		var restoredVersion = await ReadPragmaIntAsync(restoredDbPath, "main.user_version", ct).ConfigureAwait(false);
		_logger.LogInformation("ApplyZipRestoreAsync: obnovovana DB — user_version={Version}, application_id={AppId}, pozadovana={Required}",
		restoredVersion, appId, _buildInfo.DatabaseVersion);

		// 1. DB inej aplikacie sa neobnovi (application_id 0 = nenastavene)
		if (appId != 1465008464 && appId != 0)
		{
			// Accepts only the expected application_id or 0, the value SQLite reports when none
			// was set.
			_logger.LogError("ApplyZipRestoreAsync: zaloha obsahuje DB inej aplikacie (application_id={AppId}, ocakavane {Expected}) — obnova sa odmieta.", appId, 1465008464);
			throw new InvalidOperationException(AppResources.RestoreErrorSchemaIncompatibleForeign);
		}

		// 2. Zaloha z novsej verzie appky by obsahovala nezname stlpce
		if (restoredVersion > _buildInfo.DatabaseVersion)
		{
			// Repeats the manifest's schema check against the database itself, because the two
			// could disagree.
			_logger.LogError("ApplyZipRestoreAsync: zaloha ma novsiu schemu DB ({Version}) nez appka pozna ({Required}) — obnova sa odmieta.", restoredVersion, _buildInfo.DatabaseVersion);
			throw new InvalidOperationException(string.Format(AppResources.RestoreErrorSchemaIncompatible, restoredVersion, _buildInfo.DatabaseVersion));
		}
	}

	/// <summary>Zmigruje obnovovanu DB na aktualnu verziu schemy aplikacie.</summary>
	private async Task MigrateRestoredDatabaseAsync(string restoredDbPath, CancellationToken ct)
	{
		// Equal versions skip migration; a newer version was rejected earlier, so migration runs
		// only for older databases.
		var restoredVersion = await ReadPragmaIntAsync(restoredDbPath, "main.user_version", ct).ConfigureAwait(false);

		// Zaloha je v rovnakej verzii schemy - migracia nie je potrebna
		if (restoredVersion == _buildInfo.DatabaseVersion)
			return;

		// A fresh migration service with the app's registered steps runs on the extracted file,
		// starting from its current user_version.
		var migrationService = new DbMigrationService(_logger);
		DbMigrationSteps.Register(migrationService);

		var conn = new SQLiteAsyncConnection(
			databasePath: restoredDbPath,
			openFlags: SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache,
			storeDateTimeAsTicks: true);

		bool ok;
		try
		{
			ok = await migrationService.RunAsync(conn, restoredVersion).ConfigureAwait(false);
		}
		finally
		{
			// Closed and the pool reset even when migration throws, so the file is free for the
			// later File.Replace.
			await conn.CloseAsync().ConfigureAwait(false);

			// Uvolnenie spojeni v pool-e po migracii
			BaseDatabase.ResetConnectionPool();
		}

		// Ak migracia zlyha, ziva DB sa nemeni
		if (!ok)
		{
			_logger.LogError("ApplyZipRestoreAsync: migracia schemy obnovovanej DB zlyhala — ziva DB ostava nedotknuta.");
			throw new InvalidOperationException(AppResources.RestoreErrorSchemaMigration);
		}
	}

	/// <summary>Nacita PRAGMA hodnotu. Pri chybe alebo chybajucej DB vrati 0.</summary>
	private static async Task<int> ReadPragmaIntAsync(string dbPath, string pragmaName, CancellationToken ct)
	{
		if (!File.Exists(dbPath)) return 0;

		var conn = new SQLiteAsyncConnection(
			databasePath: dbPath,
			openFlags: SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache,
			storeDateTimeAsTicks: true);

		try
		{
			return await conn.ExecuteScalarAsync<int>($"PRAGMA {pragmaName};").ConfigureAwait(false);
		}
		catch { return 0; }
		finally
		{
			await conn.CloseAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Prepise DB bezpecne: zachova snapshot PRED prepisom, potom presunie obnovenu zalohu na miesto aktualnej DB.
	/// </summary>
	private static void ReplaceDatabaseFile(string restoredDbPath, string dbPath, string snapshotPath)
	{
		// With no live database, a plain move puts the restored file in place and no snapshot is
		// kept.
		if (!File.Exists(dbPath))
		{
			File.Move(restoredDbPath, dbPath);
			return;
		}

		// The restored file is consumed by the replace and is gone from extractDir afterwards.
		File.Replace(restoredDbPath, dbPath, snapshotPath);
	}

	/// <summary>Odstrani WAL/SHM/journal subory aktualnej DB po nahradeni.</summary>
	private void DeleteDatabaseSideFiles(string dbPath)
	{
		// Suffixes of SQLite's write-ahead log, shared-memory index and rollback journal files.
		foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
		{
			var path = dbPath + suffix;
			try { if (File.Exists(path)) File.Delete(path); }
			catch (Exception ex)
			{
				// Cleanup je best-effort, obnovu nezhodi
				_logger.LogWarning(ex, "ApplyZipRestoreAsync: subor {File} sa neda zmazat", path);
			}
		}
	}

	/// <summary>Pocita SHA256 pre zadany subor.</summary>
	private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
	{
		await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
		var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
		// 32 hash bytes become 64 lowercase hex characters, the form stored in Sha256 and compared
		// case-insensitively on restore.
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>Serializuje vybrane staticke nastavenia do JSON suboru.</summary>
	private static void ExportSettings(string destPath)
	{
		// A getter that throws is left out of the dictionary, so the JSON holds only readable
		// values.
		var dict = new Dictionary<string, object?>();
		foreach (var (key, get, _) in KnownSettings)
		{
			try { dict[key] = get(); } catch { /* nastavenie neexistuje / nie je inicializovane */ }
		}
		File.WriteAllText(destPath, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = false }));
	}

	/// <summary>Aplikuje hodnoty z JSON suboru na staticke nastavenia.</summary>
	private static void ApplySettings(string sourcePath)
	{
		if (!File.Exists(sourcePath)) return;
		Dictionary<string, JsonElement>? dict;
		// Unreadable or invalid JSON returns without changing any setting.
		try { dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(sourcePath)); }
		catch { return; }
		if (dict is null) return;

		foreach (var (key, _, set) in KnownSettings)
		{
			if (!dict.TryGetValue(key, out var el)) continue;
			try
			{
				// Only strings, booleans and Int32 numbers map to values. A fractional or
				// out-of-range number, a null, an array or an object becomes null and is skipped.
				// Each setter checks the runtime type again, so a string stored under an int key
				// is ignored.
				object? val = el.ValueKind switch
				{
					JsonValueKind.String => el.GetString(),
					JsonValueKind.True   => true,
					JsonValueKind.False  => false,
					JsonValueKind.Number => el.TryGetInt32(out var i) ? i : null,
					_ => null,
				};
				if (val is not null) set(val);
			}
			catch { /* nastavenie sa nepodarilo obnovit */ }
		}
	}

	/// <summary>Načíta manifest.json. Vráti null, ak subor neexistuje, je prazdny alebo nie je platny JSON.</summary>
	private async Task<BackupUploadMetadataDto?> ReadManifestAsync(string manifestPath, CancellationToken ct)
	{
		// Only JSON errors are caught here; I/O errors and cancellation propagate to
		// ApplyZipRestoreAsync.
		try
		{
			if (!File.Exists(manifestPath))
			{
				_logger.LogError("ReadManifestAsync: file not found at {Path}", manifestPath);
				return null;
			}

			var json = await File.ReadAllTextAsync(manifestPath, ct).ConfigureAwait(false);
			if (string.IsNullOrWhiteSpace(json))
			{
				_logger.LogError("ReadManifestAsync: file is empty at {Path}", manifestPath);
				return null;
			}

			// A JSON literal null also deserializes to null, which the caller treats like a
			// missing manifest.
			return JsonSerializer.Deserialize<BackupUploadMetadataDto>(json, _caseInsensitiveOptions);
		}
		catch (JsonException ex)
		{
			_logger.LogError(ex, "ReadManifestAsync: failed to deserialize manifest at {Path}", manifestPath);
			return null;
		}
	}

	/// <summary> Nahradi znaky neplatne v nazve suboru (Android aj Windows) znakom '_'. </summary>
	private static string SanitizeFileNamePart(string part)
	{
		// Null or empty gives empty. Slashes are replaced explicitly on every platform, e.g. 'a/b'
		// becomes 'a_b'; other characters are replaced only where the platform lists them as
		// invalid.
		if (string.IsNullOrEmpty(part)) return string.Empty;
		var invalid = Path.GetInvalidFileNameChars();
		return new string(part.Select(c => 
			(c == '/' || c == '\\' || invalid.Contains(c)) ? '_' : c).ToArray());
	}

	/// <summary>Bezpecne zmaze adresar (pre upratovaci operaciu tmp).</summary>
	private static void TryCleanDir(string dir)
	{
		// Errors are ignored, so a locked file can leave part of the folder behind; callers then
		// call CreateDirectory, which succeeds on an existing folder.
		try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
		catch { /* chyba sa ignoruje */ }
	}
	
	/// <summary>
	/// Doplni profil obnovovanej prevadzky do registra (wrap_tenants.json),
	/// len ak v nom este nie je (existujuce zaznamy sa neprepisuju).
	/// Bez toho by sa prevadzka po obnove na novom stroji nezobrazila v prepinaci prevadzok.
	/// </summary>
	private void TryAddRestoredTenantToRegister(string registerPath, string? appIdent)
	{
		// Without an app ident from the manifest there is no tenant to add.
		if (string.IsNullOrWhiteSpace(appIdent)) return;
		try
		{
			var reg = TenantRegistry.Current;
			if (reg is null) return;
			// An existing entry with the same id, compared case-insensitively, is left untouched.
			if (reg.Tenants.Any(t => string.Equals(t.TenantId, appIdent, StringComparison.OrdinalIgnoreCase)))
				return;

			// The backed-up register is read only for the Type and VenueKind of the matching
			// tenant; with no match the profile is still added with Cloud type and no venue kind.
			var dto = JsonSerializer.Deserialize<RestoredRegisterDto>(File.ReadAllText(registerPath));
			var source = dto?.Tenants?.FirstOrDefault(
				t => string.Equals(t.TenantId, appIdent, StringComparison.OrdinalIgnoreCase));

			// DisplayName and Subdomain stay null because the profile is built from the app ident
			// alone.
			reg.AddOrUpdate(new TenantProfile
			{
				TenantId = appIdent,
				// Typ a druh prevadzky sa preberaju zo zalohovaneho registra, inak default Cloud.
				DisplayName = null,
				Subdomain = null,
				Type = source?.Type ?? TenantType.Cloud,
				VenueKind = source?.VenueKind,
			});
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "ApplyZipRestoreAsync: profil obnovovanej prevadzky sa nepodarilo doplnit do registra (preskocene).");
		}
	}

	// =================================================================
	// Helper
	private sealed class WalCheckpointResult
	{
		public int busy { get; set; }
		public int log { get; set; }
		public int checkpointed { get; set; }
	}

	/// <summary>
	/// Pairs each JSON key with a getter read by ExportSettings and a setter used by ApplySettings;
	/// each setter ignores values of the wrong runtime type.
	/// </summary>
	private static readonly IReadOnlyList<(string Key, Func<object?> Get, Action<object> Set)> KnownSettings =
	[
		// --- Zakladne ---
		("global.webCoreDomain",    () => Settings.WebCoreDomain,       v => { if (v is string s) Settings.WebCoreDomain    = s; }),
		("global.cultureInfo",      () => Settings.CultureInfo,         v => { if (v is string s) Settings.CultureInfo      = s; }),
		("global.serviceURL",       () => Settings.ServiceURL,          v => { if (v is string s) Settings.ServiceURL       = s; }),
		("global.subDomain",        () => Settings.Subdomain,           v => { if (v is string s) Settings.Subdomain        = s; }),
		("global.loginName",        () => Settings.LoginName,           v => { if (v is string s) Settings.LoginName        = s; }),
		("global.supportEmail",     () => Settings.SupportEmail,        v => { if (v is string s) Settings.SupportEmail     = s; }),
		("global.alwaysLogin",      () => Settings.AlwaysLogin,         v => { if (v is bool b)   Settings.AlwaysLogin      = b; }),
		("global.alwaysLoginUserGuid", () => Settings.AlwaysLoginUserGuid, v => { if (v is string s) Settings.AlwaysLoginUserGuid = s; }),
		("global.allowPINLogin",    () => Settings.AllowPINLogin,        v => { if (v is bool b)   Settings.AllowPINLogin     = b; }),
		("global.alwaysOpenSale",   () => Settings.AlwaysOpenSale,      v => { if (v is bool b)   Settings.AlwaysOpenSale   = b; }),
		("global.checkUpdate",      () => Settings.CheckUpdate,         v => { if (v is bool b)   Settings.CheckUpdate      = b; }),
		("global.useWebView",       () => Settings.UseWebView,          v => { if (v is bool b)   Settings.UseWebView       = b; }),
		("global.sendCrashAutomatic", () => Settings.SendCrashAutomatic, v => { if (v is bool b)  Settings.SendCrashAutomatic = b; }),
		("global.analyticsMode",    () => Settings.AnalyticsMode,       v => { if (v is int i)    Settings.AnalyticsMode      = i; }),
		// --- Polohovanie ---
		("global.usePhoneBroadcast", () => Settings.UsePhoneBroadcast,  v => { if (v is bool b)   Settings.UsePhoneBroadcast  = b; }),
		("global.useGPSBroadcast",  () => Settings.UseGPSBroadcast,     v => { if (v is bool b)   Settings.UseGPSBroadcast   = b; }),
		("global.useNFCReader",     () => Settings.UseNFCReader,        v => { if (v is bool b)   Settings.UseNFCReader      = b; }),
		("global.intervalGPSBroadcast", () => Settings.IntervalGPSBroadcast, v => { if (v is int i) Settings.IntervalGPSBroadcast = i; }),
		("global.metersGPSBroadcast", () => Settings.MetersGPSBroadcast, v => { if (v is int i) Settings.MetersGPSBroadcast = i; }),
		// --- Zariadenie ---
		("global.deviceName",       () => Settings.DeviceName,          v => { if (v is string s) Settings.DeviceName       = s; }),
		("global.unattendMode",     () => Settings.UnattendMode,        v => { if (v is bool b)   Settings.UnattendMode      = b; }),
		("global.appThemePreference", () => Settings.AppThemePreference,v => { if (v is int i)   Settings.AppThemePreference = i; }),
	];

	/// <summary>
	/// Shared by ReadManifestAsync so manifest keys match DTO properties whatever their case.
	/// </summary>
	private static readonly JsonSerializerOptions _caseInsensitiveOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>
	/// Deserialized with default, case-sensitive options, so the property names in the register
	/// file must match exactly.
	/// </summary>
	private sealed class RestoredRegisterDto
	{
		public string? ActiveTenantId { get; set; }
		public List<TenantProfile>? Tenants { get; set; }
	}
}
