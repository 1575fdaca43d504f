// Stands in for CommunityToolkit.Maui: the builder extensions, Toast, InvertedBoolConverter and
// FolderPicker. Toasts are shown and folders chosen through the Windows host stand-in.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public class Options
    {
        internal static bool ShouldEnableSnackbarOnWindows { get; private set; }

        /// <summary>On Windows the toolkit's snackbar needs toast activation; the host shows toasts as they are.</summary>
        public void SetShouldEnableSnackbarOnWindows(bool value) => ShouldEnableSnackbarOnWindows = value;
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Only runs the options callback and returns the builder. The toolkit's own method also
        /// registers its handlers and services, and none of that happens here.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
        {
            options?.Invoke(new Options());
            return builder;
        }
    }
}

namespace CommunityToolkit.Maui.Markup
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitMarkup(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast : IDisposable
    {
        Task Show(CancellationToken token = default);
        Task Dismiss(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        public string Text { get; init; } = string.Empty;
        public ToastDuration Duration { get; init; }
        public double TextSize { get; init; } = 14;

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast { Text = message, Duration = duration, TextSize = textSize };

        /// <summary>
        /// Duration, TextSize and the token are not used here, and Dismiss below does nothing. The
        /// toolkit's Dismiss hides a toast that is being shown.
        /// </summary>
        public Task Show(CancellationToken token = default)
        {
            WindowsHost.HostUi.ShowToast(Text);
            return Task.CompletedTask;
        }

        public Task Dismiss(CancellationToken token = default) => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public record Folder(string Path, string Name);

    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception == null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default);
    }

    /// <summary>The system folder chooser (the host's), opened at the given folder.</summary>
    public sealed class FolderPicker : IFolderPicker
    {
        public static IFolderPicker Default { get; } = new FolderPicker();

        public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
        {
            var path = WindowsHost.HostUi.PickFolder(initialPath);
            return Task.FromResult(path == null
                ? new FolderPickerResult(null, new OperationCanceledException("The folder chooser was closed."))
                : new FolderPickerResult(new Folder(path, new DirectoryInfo(path).Name), null));
        }
    }
}
