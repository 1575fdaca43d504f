// Stands in for MAUI's Windows FilePicker: the file the user picks is the path answered in
// HostUi.Answers; with no answer (or "") the user cancels.
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace WindowsHost;

internal sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var answer = HostUi.Answers.TryDequeue(out var given) ? given : null;
        HostUi.Log($"file chooser \"{options?.PickerTitle}\" -> {answer}");
        return Task.FromResult(string.IsNullOrEmpty(answer) ? null : new FileResult(answer));
    }

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
    {
        var file = await PickAsync(options);
        return file == null ? new FileResult?[0] : new[] { file };
    }
}
