/*
 * Copies a Google Drive file record into display strings once, at construction; sizes from 1 MiB
 * up show in MB and smaller ones in kB, so 1,572,864 bytes gives "1.5 MB" and 512,000 bytes "500.0
 * kB" (with the current culture's decimal mark).
 */
using Artemis.Shared.Data;

namespace Wrap.ViewModels;

/// <summary>A row of the Google Drive backup list.</summary>
public class GoogleDriveBackupDisplayItem
{
    public GoogleDriveBackupDisplayItem(GoogleDriveFileDto file)
    {
        FileId = file.Id;
        Name = file.Name;
        Date = file.CreatedAt.ToLocalTime().ToString("g");
        DeviceId = file.DeviceId;
        SizeInfo = file.SizeBytes >= 1024 * 1024
            ? $"{file.SizeBytes / (1024d * 1024d):0.0} MB"
            : $"{file.SizeBytes / 1024d:0.0} kB";
    }

    public string FileId { get; }
    public string Name { get; }
    public string Date { get; }
    public string DeviceId { get; }
    public string SizeInfo { get; }
}
