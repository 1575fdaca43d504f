using System;
using System.Security.Cryptography;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Wrap.Services;

namespace Wrap.Platforms.Windows.Services
{
    /// <summary>
    /// Windows implementacia IDeviceIdService - systemove ID zariadenia cez WinRT
    /// (SystemIdentification.GetSystemIdForPublisher), vratene ako skrateny SHA256 hash v hex tvare.
    /// </summary>
    public class WindowsDeviceIdService : IDeviceIdService
    {
        /// <inheritdoc/>
        public string? GetDeviceId()
        {
            try
            {
                SystemIdentificationInfo info = SystemIdentification.GetSystemIdForPublisher();
                // With no identification source or an empty id, null is returned instead of a hash
                // of zero bytes.
                if (info == null || info.Source == SystemIdentificationSource.None
                    || info.Id == null || info.Id.Length == 0)
                {
                    return null;
                }

                DataReader reader = DataReader.FromBuffer(info.Id);
                byte[] bytes = new byte[info.Id.Length];
                reader.ReadBytes(bytes);
                // Only a hash of the system id ever leaves this method, never the raw bytes.
                byte[] hash = SHA256.HashData(bytes);
                // Only the first 16 of the 32 hash bytes are kept, which gives 32 lowercase hex
                // characters.
                return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
            }
            catch
            {
                return null; // nikdy nesmie hodit vynimku
            }
        }
    }
}
