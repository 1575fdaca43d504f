// Stands in for MAUI's Windows FilePicker: the host's file chooser (HostUi.PickFile) gives the file
// the user picks, or none when he closes it.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace WindowsHost;

internal sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null)
        => Task.FromResult(HostUi.PickFile(options?.PickerTitle) is { } path ? new FileResult(path) : null);

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
        => await PickAsync(options) is { } file ? new[] { file } : Enumerable.Empty<FileResult?>();
}
