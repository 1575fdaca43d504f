/*
 * Builds the editable settings rows for a payment terminal device from its configuration object
 * and appends them to PropList. Each row reads its label and help text from attributes on a config
 * property, shows the current value, and writes edits back to that same config object through its
 * ValueChanged delegate. Rows for protocol, IP address and TCP port are added only while the
 * communication type is Ethernet. Changing the communication type refreshes the table so those
 * rows follow the new choice. Print-related rows are placed in section 1, and the other rows leave
 * SectionIndex unset.
 */
using System;
using Sarah;
using Galviren.Devices.PayTerm;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;

namespace Wrap.ViewModels
{
    public partial class SarahSetupDevicePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Appends rows in the order written here, so that order is the order of the rows in
        /// PropList. It does not clear PropList first.
        /// </summary>
        private void FillPayP3PayConfig()
        {
            // The `as` cast gives null when the device config is not a ConfigPayTermNexo, and
            // every row below reads from it. The device config therefore has to be that type
            // before this method is called.
            var config = Device.ConfigDeviceInternal as ConfigPayTermNexo;
            // The lambdas passed to GetPropertyAttributeValue pick the property and then the
            // attribute member to read. Here that is the DisplayName for the row title and the
            // Description for its help text.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.TerminalID, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.TerminalID, (e) => e.Description),
                Value = config.TerminalID,
                IsString = true,
                ValueChanged = (v) => config.TerminalID = v
            });
            // The currency code is stored as the raw string the user typed, with no parsing or
            // checking here.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.CurrencyCode, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.CurrencyCode, (e) => e.Description),
                Value = config.CurrencyCode,
                IsString = true,
                ValueChanged = (v) => config.CurrencyCode = v
            });
            // The picker offers names from PtcCommTypeP3PayAndroid, but the handler parses them
            // with Enum.Parse into PtcCommType. Every name in the curated list must therefore also
            // exist in PtcCommType, or Enum.Parse throws when that name is selected.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.CommunicationType, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.CommunicationType, (e) => e.Description),
                IsList = true,
                ListItems = SarahCommTypeFilter.PickerFromCurated(typeof(PtcCommTypeP3PayAndroid)),
                Value = ((ConfigPayTermEcr)config).CommunicationType.ToString(),
                ValueChanged = (v) =>
                {
                    ((ConfigPayTermEcr)config).CommunicationType = (PtcCommType)Enum.Parse(typeof(PtcCommType), v);
                    // The Ethernet-only rows are decided only when rows are filled. Without this
                    // refresh, switching to or from Ethernet would leave the protocol, address and
                    // port rows out of step with the new value.
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // This check reads the communication type once, while the rows are being built. Later
            // edits have no effect on it until the table is refreshed.
            if (((ConfigPayTermEcr)config).CommunicationType == PtcCommType.Ethernet)
            {
                // As with the communication type, the picker names come from
                // PtcCommProtocolP3PayAndroid but are parsed into PtcCommProtocol. A name missing
                // from PtcCommProtocol makes Enum.Parse throw.
                PropList.Add(new PropSetup()
                {
                    Name = config.GetPropertyAttributeValue((cfg) => cfg.Protocol, (e) => e.DisplayName),
                    Description = config.GetPropertyAttributeValue((cfg) => cfg.Protocol, (e) => e.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(PtcCommProtocolP3PayAndroid)),
                    Value = ((ConfigPayTermEcr)config).Protocol.ToString(),
                    ValueChanged = (v) => ((ConfigPayTermEcr)config).Protocol = (PtcCommProtocol)Enum.Parse(typeof(PtcCommProtocol), v),
                    Orientation = PropSetup.OrientationType.Vertical
                });
                // The IP address is saved as the raw text typed, with no format check here.
                PropList.Add(new PropSetup()
                {
                    Name = config.GetPropertyAttributeValue((cfg) => cfg.IpAddress, (e) => e.DisplayName),
                    Description = config.GetPropertyAttributeValue((cfg) => cfg.IpAddress, (e) => e.Description),
                    Value = ((ConfigPayTermEcr)config).IpAddress,
                    IsString = true,
                    ValueChanged = (v) => ((ConfigPayTermEcr)config).IpAddress = v
                });
                // A port value for which ToInt yields no value, for example an empty field, is
                // saved as 0 because of the `?? 0` fallback.
                PropList.Add(new PropSetup()
                {
                    Name = config.GetPropertyAttributeValue((cfg) => cfg.TcpPort, (e) => e.DisplayName),
                    Description = config.GetPropertyAttributeValue((cfg) => cfg.TcpPort, (e) => e.Description),
                    Value = ((ConfigPayTermEcr)config).TcpPort.ToString(),
                    IsNumeric = true,
                    ValueChanged = (v) => ((ConfigPayTermEcr)config).TcpPort = v.ToInt() ?? 0
                });
            }
            // A CheckLine value for which ToInt yields no value is stored as 0 because of the `??
            // 0` fallback.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.CheckLine, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.CheckLine, (e) => e.Description),
                Value = config.CheckLine.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => config.CheckLine = v.ToInt() ?? 0
            });
            // MaxWaitTransact follows the same rule: when ToInt yields no value, it is stored as
            // 0.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.MaxWaitTransact, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.MaxWaitTransact, (e) => e.Description),
                Value = config.MaxWaitTransact.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => config.MaxWaitTransact = v.ToInt() ?? 0
            });
            // ReadTimeout is read from and written to the config through the ConfigPayTermEcr
            // cast, and it also falls back to 0 when ToInt yields no value.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.ReadTimeout, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.ReadTimeout, (e) => e.Description),
                Value = ((ConfigPayTermEcr)config).ReadTimeout.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => ((ConfigPayTermEcr)config).ReadTimeout = v.ToInt() ?? 0
            });
            // This switch row sets ValueSwitch instead of Value. Its handler converts the text
            // through ToBool with false as the fallback argument, then refreshes the table.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.PrintMerchant, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.PrintMerchant, (e) => e.Description),
                IsSwitch = true,
                ValueSwitch = config.PrintMerchant,
                ValueChanged = (v) => { config.PrintMerchant = v.ToBool(false); RefreshTable(); },
                SectionIndex = 1
            });
            // Merchant print codes are kept as the raw string typed and grouped with the other
            // print settings in section 1.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.PrintMerchantCodes, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.PrintMerchantCodes, (e) => e.Description),
                Value = config.PrintMerchantCodes,
                IsString = true,
                ValueChanged = (v) => config.PrintMerchantCodes = v,
                SectionIndex = 1
            });
            // The picker names come from PtcPrintCustomer and are parsed back into that same enum.
            // Choosing a value also refreshes the table.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.PrintCustomer, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.PrintCustomer, (e) => e.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(PtcPrintCustomer)),
                Value = config.PrintCustomer.ToString(),
                ValueChanged = (v) => { config.PrintCustomer = (PtcPrintCustomer)Enum.Parse(typeof(PtcPrintCustomer), v); RefreshTable(); },
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });
            // Customer print codes are stored as the raw string typed, in section 1.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.PrintCustomerCodes, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.PrintCustomerCodes, (e) => e.Description),
                Value = config.PrintCustomerCodes,
                IsString = true,
                ValueChanged = (v) => config.PrintCustomerCodes = v,
                SectionIndex = 1
            });
            // NormalLineLength is stored as 0 when ToInt yields no value. This is the last row
            // appended, so it appears at the end of section 1.
            PropList.Add(new PropSetup()
            {
                Name = config.GetPropertyAttributeValue((cfg) => cfg.NormalLineLength, (e) => e.DisplayName),
                Description = config.GetPropertyAttributeValue((cfg) => cfg.NormalLineLength, (e) => e.Description),
                Value = config.NormalLineLength.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => config.NormalLineLength = v.ToInt() ?? 0,
                SectionIndex = 1
            });
        }
    }
}
