// Stands in for the WinRT (Windows.*) types the app calls: geometry, the package and its data
// folder, the publisher's system id, and package deployment (which this host cannot do).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public readonly record struct RectInt32(int X, int Y, int Width, int Height);
    public readonly record struct SizeInt32(int Width, int Height);
    public readonly record struct PointInt32(int X, int Y);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        internal readonly byte[] Bytes = bytes;
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        /// <summary>
        /// Only the stub's own ByteBuffer can be read here, because any other IBuffer makes this
        /// cast throw InvalidCastException; the WinRT DataReader.FromBuffer accepts any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}

namespace Windows.Storage
{
    /// <summary>The app's data folders: LocalFolder is FileSystem.AppDataDirectory, as in a packaged app.</summary>
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new();

        public StorageFolder LocalFolder => new(WindowsHost.Essentials.DataDirectory
            ?? throw new InvalidOperationException("The host's Essentials are not installed."));
    }

    public sealed class StorageFolder(string path)
    {
        public string Path { get; } = path;
    }
}

namespace Windows.System.Profile
{
    public enum SystemIdentificationSource { None, Tpm, Uefi, Registry }

    public sealed class SystemIdentificationInfo
    {
        internal SystemIdentificationInfo(Windows.Storage.Streams.IBuffer? id, SystemIdentificationSource source)
        {
            Id = id;
            Source = source;
        }

        public Windows.Storage.Streams.IBuffer? Id { get; }
        public SystemIdentificationSource Source { get; }
    }

    /// <summary>The machine's own id (/etc/machine-id here), the same for every app of one publisher.</summary>
    public static class SystemIdentification
    {
        public static SystemIdentificationInfo GetSystemIdForPublisher()
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                // The first file with non-empty trimmed text gives the id as its ASCII bytes, and
                // Source is then always Registry; Windows instead derives an id that differs
                // between publishers and reports whether it came from the TPM, UEFI or the
                // registry.
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    return new(new Windows.Storage.Streams.ByteBuffer(global::System.Text.Encoding.ASCII.GetBytes(id)), SystemIdentificationSource.Registry);
            }
            return new(null, SystemIdentificationSource.None);
        }
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>The app's package: the host runs the app unpackaged, so there is none (as Windows throws).</summary>
    public sealed class Package
    {
        public static Package Current => throw new InvalidOperationException("The process has no package identity.");

        public PackageId Id { get; } = new();
    }

    public sealed class PackageId
    {
        public string FamilyName { get; init; } = string.Empty;
    }
}

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions { None = 0, ForceApplicationShutdown = 1 }

    public sealed class AddPackageOptions
    {
        public bool DeferRegistrationWhenPackagesAreInUse { get; set; }
    }

    public sealed class DeploymentResult
    {
        public Exception? ExtendedErrorCode { get; init; }
        public string ErrorText { get; init; } = string.Empty;
    }

    /// <summary>Package deployment: this host runs no MSIX packages, so each deployment fails with a reason.</summary>
    public sealed class PackageManager
    {
        public Task<DeploymentResult> AddPackageByUriAsync(Uri packageUri, AddPackageOptions options) => Fail(packageUri);

        public Task<DeploymentResult> AddPackageAsync(Uri packageUri, object? dependencyPackageUris, DeploymentOptions options) => Fail(packageUri);

        private static Task<DeploymentResult> Fail(Uri packageUri)
        {
            WindowsHost.HostUi.Log($"PackageManager: install {packageUri} - package deployment is not available on this host");
            const string text = "Package deployment is not available on this host.";
            return Task.FromResult(new DeploymentResult { ExtendedErrorCode = new NotSupportedException(text), ErrorText = text });
        }
    }
}
