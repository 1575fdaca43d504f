using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace Wrap.Helpers;

/// <summary>
/// The eKasa portal's XML files (the register's authentication certificate and its identity): picked by the
/// user, read, and kept in the secure storage under the device's key.
/// </summary>
public static class EkasaImportHelper
{
    private static readonly FilePickerFileType XmlFiles = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.WinUI, new[] { ".xml" } },
        { DevicePlatform.Android, new[] { "text/xml", "application/xml" } },
        { DevicePlatform.iOS, new[] { "public.xml" } },
        { DevicePlatform.MacCatalyst, new[] { "public.xml" } },
    });

    public static Task<string> FilePickCetificateEkasaXMLAsync() => PickXmlAsync("eKasa certificate (AuthData)");

    public static Task<string> FilePickerIdentityEkasaXMLAsync() => PickXmlAsync("eKasa identity (IdentityData)");

    public static EkasaAuth.AuthData LoadAuthFromString(string xml) => Load<EkasaAuth.AuthData>(xml);

    public static EkasaIdentity.IdentityData LoadIdentityFromString(string xml) => Load<EkasaIdentity.IdentityData>(xml);

    public static Task SetAuthinfoEkasaAsync(string keyPrefix, string xml) => SecureStorage.Default.SetAsync(keyPrefix, xml);

    public static Task SetIdentityEkasaAsync(string keyPrefix, string xml) => SecureStorage.Default.SetAsync(keyPrefix, xml);

    /// <summary>The picked file's text, or null when the user cancels.</summary>
    private static async Task<string> PickXmlAsync(string title)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = title, FileTypes = XmlFiles });
        if (file == null)
            return null;
        return await File.ReadAllTextAsync(file.FullPath);
    }

    /// <summary>The document, or null when the text is not one.</summary>
    private static T Load<T>(string xml) where T : class
    {
        try
        {
            using var reader = new StringReader(xml);
            return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
        }
        catch (InvalidOperationException ex)
        {
            LogTools.Log?.LogWarning(ex, "eKasa XML {type}", typeof(T).Name);
            return null;
        }
    }
}
