/*
 * Holds the editable settings of a payment terminal device. The DisplayName and Description
 * attributes give the labels and help texts shown where the settings are edited.
 */
using System.ComponentModel;
using Galviren;

namespace Wrap.Devices.PayAeya;

/// <summary>
/// Settings of the Teya payment terminal app.
/// </summary>
public class ConfigPayAeya : IConfigDevice
{
    [DisplayName("Currency")]
    [Description("Currency code of the payments")]
    public string CurrencyCode { get; set; } = "EUR";

    [DisplayName("Terminal ID")]
    [Description("Id of the terminal")]
    public string TerminalID { get; set; }

    [DisplayName("Manager PIN")]
    [Description("Ask for the manager's PIN")]
    public bool AskForManagerPin { get; set; }

    [DisplayName("Tip")]
    [Description("Ask the customer for a tip")]
    public bool AskForTip { get; set; }

    /// <summary>
    /// Reports every Operation as unsupported.
    /// </summary>
    public bool IsPossible(Operation operation) => false;
}
