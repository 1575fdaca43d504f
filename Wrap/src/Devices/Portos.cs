/*
 * Holds the connection settings of the Portos app and supplies them while a device is being
 * configured. Factory.Init hooks a handler onto the InitializeDeviceConfig event, and that handler
 * fills in a fresh ConfigPortos, with its defaults, only for the DisplayPortos type.
 * CheckConfigSettings validates the address parts before use, and IsPossible declines every
 * operation.
 */
using System.ComponentModel;
using Galviren;
using Tools;

namespace Wrap.Devices.Portos;

/// <summary>
/// Settings of the Portos web cash register the app drives (its local web app, default http://localhost:3010/).
/// </summary>
public class ConfigPortos : IConfigDevice
{
    [DisplayName("HTTPS")]
    [Description("The Portos app is reached over https")]
    public bool IsHttps { get; set; }

    [DisplayName("IP address")]
    [Description("Address of the Portos app")]
    public string IpAddress { get; set; } = "localhost";

    [DisplayName("Port")]
    [Description("Port of the Portos app")]
    public int Port { get; set; } = 3010;

    [DisplayName("eKasa register code")]
    [Description("Code of the eKasa cash register")]
    public string EKasaRegisterCode { get; set; }

    [DisplayName("Login")]
    [Description("User of the Portos app")]
    public string Login { get; set; }

    [DisplayName("Password")]
    [Description("Password of the Portos app user")]
    public string Password { get; set; }

    [DisplayName("Display codes")]
    [Description("Codes of the customer displays")]
    public string ExternDisplayCodes { get; set; }

    [DisplayName("Startup wait (s)")]
    [Description("How long to wait for the Portos app to start")]
    public int StartupWaitMaxSeconds { get; set; } = 60;

    [DisplayName("Startup probe interval (s)")]
    [Description("How often to ask whether the Portos app runs")]
    public int StartupProbeIntervalSeconds { get; set; } = 2;

    /// <summary>
    /// Throws a MessageException when the address can't be used.
    /// </summary>
    public void CheckConfigSettings(object context)
    {
        // The blank check runs first, so the URI check below never sees an empty host.
        if (string.IsNullOrWhiteSpace(IpAddress))
            throw new MessageException("The IP address of the Portos app is missing.");
        // Only the valid TCP port range 1 to 65535 passes.
        if (Port < 1 || Port > 65535)
            throw new MessageException("The port of the Portos app must be 1 to 65535.");
        if (!Uri.TryCreate($"{(IsHttps ? "https" : "http")}://{IpAddress}:{Port}/", UriKind.Absolute, out _))
            throw new MessageException("The address of the Portos app is not valid: " + IpAddress);
    }

    /// <summary>
    /// Every operation is answered false.
    /// </summary>
    public bool IsPossible(Operation operation) => false;
}

public class Factory
{
    /// <summary>
    /// Answers InitializeDeviceConfig for the Portos display; there is no driver here.
    /// </summary>
    public static void Init()
    {
        // The handler only acts on events raised after this subscription.
        GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
    }

    internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
    {
        // The null check leaves a config that another handler already supplied in place, and makes
        // a repeated subscription harmless.
        if (e.ConfigDevice == null && e.DeviceType == Sarah.DeviceType.DisplayPortos)
            e.ConfigDevice = new ConfigPortos();
    }
}
