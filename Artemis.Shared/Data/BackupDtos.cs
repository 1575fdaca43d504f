namespace Artemis.Shared.Data;

/// <summary>Metadata sent with a backup archive and returned with it (also the archive's manifest.json).</summary>
public class BackupUploadMetadataDto
{
    public string Name { get; set; }
    public string DeviceId { get; set; }
    public string AppIdent { get; set; }
    public string AppVersion { get; set; }
    public int DbSchemaVersion { get; set; }
    /// <summary>Lowercase hex SHA-256 of the archive.</summary>
    public string Sha256 { get; set; }
    public long SizeBytes { get; set; }
}

public class BackupUploadResponseDto
{
    public string Id { get; set; }
    public DateTime? CreatedAt { get; set; }
}

/// <summary>A row of the cloud backup list.</summary>
public class BackupMetadataDto
{
    public string? Id { get; set; }
    public string Name { get; set; }
    public DateTime CreatedAt { get; set; }
    public string DeviceId { get; set; }
    public string SizeInfo { get; set; }
}

/// <summary>A backup archive in the Google Drive backup folder.</summary>
public class GoogleDriveFileDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public DateTime CreatedAt { get; set; }
    public string DeviceId { get; set; }
    public string AppIdent { get; set; }
    public long SizeBytes { get; set; }
}
