/*
 * Holds the settings of an eKasa cash register with a card terminal: its identity and certificate,
 * printer codes for the merchant and customer slips, and the MQTT switch. Each new instance gets a
 * fresh guid as Id, written as 32 hex digits without dashes. PrefixKeyIdAuth and
 * PrefixKeyIdIdentify turn that Id into storage key prefixes.
 */
using System.ComponentModel;
using Galviren;
using Tools;

namespace Wrap.Devices.PayKverkom;

public enum PtcPrintCustomer
{
    None,
    OnlyPayment,
    Device,
}

/// <summary>
/// Settings of the eKasa cash register and payment terminal (certificate and identity imported from the eKasa XML files).
/// </summary>
public class ConfigPayKverkom : IConfigDevice
{
    /// <summary>
    /// Id of this config; keys of its secrets in the secure storage start with it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The key is "ekasa.auth." followed by Id, so two configs never share keys. Changing Id after
    /// secrets are stored points the prefixes at other keys.
    /// </summary>
    public string PrefixKeyIdAuth => "ekasa.auth." + Id;
    public string PrefixKeyIdIdentify => "ekasa.identity." + Id;

    [DisplayName("Cash register code")]
    [Description("eKasa code of the cash register (ORP)")]
    public string DeviceORP { get; set; }

    [DisplayName("Certificate")]
    [Description("The client certificate of the cash register")]
    public string ClientCertBase64 { get; set; }

    [DisplayName("DIČ")]
    [Description("Tax id of the store")]
    public string StoreID { get; set; }

    [DisplayName("Store name")]
    [Description("Name of the company")]
    public string StoreName { get; set; }

    [DisplayName("Store address")]
    [Description("Address of the store")]
    public string StoreAddress { get; set; }

    [DisplayName("Store city")]
    [Description("City and postal code of the store")]
    public string StoreCity { get; set; }

    [DisplayName("Display codes")]
    [Description("Codes of the customer displays")]
    public string ExternDisplayCodes { get; set; }

    [DisplayName("Print merchant slip")]
    [Description("Print the merchant's copy of a card payment")]
    public bool PrintMerchant { get; set; }

    [DisplayName("Merchant slip printers")]
    [Description("Codes of the printers of the merchant's copy")]
    public string PrintMerchantCodes { get; set; }

    /// <summary>
    /// A new config starts at None, the enum's zero value.
    /// </summary>
    [DisplayName("Customer slip")]
    [Description("What of a card payment is printed for the customer")]
    public PtcPrintCustomer PrintCustomer { get; set; }

    [DisplayName("Customer slip printers")]
    [Description("Codes of the printers of the customer's copy")]
    public string PrintCustomerCodes { get; set; }

    [DisplayName("MQTT")]
    [Description("Receive the payment state through MQTT")]
    public bool UseMQTT { get; set; }

    /// <summary>
    /// Throws a MessageException when the certificate or identity has not been imported.
    /// </summary>
    public void CheckConfigSettings(object context)
    {
        // A value made only of spaces also counts as not imported.
        if (string.IsNullOrWhiteSpace(ClientCertBase64))
            throw new MessageException("The eKasa certificate has not been imported.");
        // Either blank field fails this check. The certificate is checked first, so a config
        // missing both reports the certificate.
        if (string.IsNullOrWhiteSpace(DeviceORP) || string.IsNullOrWhiteSpace(StoreID))
            throw new MessageException("The eKasa identity has not been imported.");
    }

    /// <summary>
    /// Reports every Operation as unsupported, the same as the Teya config.
    /// </summary>
    public bool IsPossible(Operation operation) => false;
}
