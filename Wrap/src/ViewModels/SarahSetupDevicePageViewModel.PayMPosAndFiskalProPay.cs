/*
 * Builds the editable rows of the device setup page for two device kinds: a payment terminal whose
 * config is a ConfigPayTermNexo, and a FiskalPRO device. Each method adds PropSetup entries to
 * PropList. Each entry takes its label and help text from the DisplayName and Description
 * attributes on the matching config property, shows the current value as text or a switch, and
 * gets a ValueChanged callback that writes the edited value straight back into the same config
 * object. Some rows are added only for TCP links, so which rows appear depends on the config's
 * current state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Sarah;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.PayTerm;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Adds the terminal rows in a fixed order. Rows without a SectionIndex come first, then the
    /// printing rows in section 1. The config is found with an "as" cast, so
    /// Device.ConfigDeviceInternal must already hold a ConfigPayTermNexo when this runs.
    /// </summary>
    private void FillPayMPosConfig()
    {
        // Every callback below captures this same config instance, so edits made on the page
        // change the live device config and not a copy held by the row.
        var PayTerm = Device.ConfigDeviceInternal as ConfigPayTermNexo;
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.TerminalID, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.TerminalID, a => a.Description),
            Value = PayTerm.TerminalID,
            IsString = true,
            ValueChanged = (v) => PayTerm.TerminalID = v,
        });
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.CurrencyCode, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.CurrencyCode, a => a.Description),
            Value = PayTerm.CurrencyCode,
            IsString = true,
            ValueChanged = (v) => PayTerm.CurrencyCode = v,
        });
        // The picker offers the names from PtcCommTypeP3PayAndroid, filtered by
        // SarahCommTypeFilter, but the chosen name is parsed as PtcCommType. Each offered name
        // must therefore also exist in PtcCommType, or Enum.Parse throws an ArgumentException.
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.CommunicationType, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.CommunicationType, a => a.Description),
            IsList = true,
            ListItems = SarahCommTypeFilter.PickerFromCurated(typeof(PtcCommTypeP3PayAndroid)),
            Value = PayTerm.CommunicationType.ToString(),
            ValueChanged = (v) => {
                PayTerm.CommunicationType = (PtcCommType)Enum.Parse(typeof(PtcCommType), v);
                // The set of rows depends on CommunicationType through the NetworkTcp check below,
                // so the table is refreshed once the new value is stored.
                RefreshTable();
            },
            Orientation = PropSetup.OrientationType.Vertical
        });

        // Protocol, IP address and port rows are added only for a TCP link. For any other
        // communication type these three settings are not shown, but their stored values stay as
        // they are.
        if (PayTerm.CommunicationType == PtcCommType.NetworkTcp)
        {
            // As with the communication type, the list shows names from
            // PtcCommProtocolP3PayAndroid and parses the choice into PtcCommProtocol, so the names
            // must match.
            PropList.Add(new PropSetup
            {
                Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.Protocol, a => a.DisplayName),
                Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.Protocol, a => a.Description),
                IsList = true,
                ListItems = new(typeof(PtcCommProtocolP3PayAndroid)),
                Value = PayTerm.Protocol.ToString(),
                ValueChanged = (v) => PayTerm.Protocol = (PtcCommProtocol)Enum.Parse(typeof(PtcCommProtocol), v),
                Orientation = PropSetup.OrientationType.Vertical
            });
            PropList.Add(new PropSetup
            {
                Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.IpAddress, a => a.DisplayName),
                Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.IpAddress, a => a.Description),
                Value = PayTerm.IpAddress,
                IsString = true,
                ValueChanged = (v) => PayTerm.IpAddress = v,
            });
            // When the text can't be turned into a number, ToInt gives null and 0 is stored. For
            // example, "9100" stores 9100, while "abc" stores 0. The same fallback applies to
            // every numeric row in this file.
            PropList.Add(new PropSetup
            {
                Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.TcpPort, a => a.DisplayName),
                Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.TcpPort, a => a.Description),
                Value = PayTerm.TcpPort.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => PayTerm.TcpPort = v.ToInt() ?? 0,
            });
        }

        // The numeric rows are stored as whole numbers. Empty or unreadable input becomes 0 rather
        // than keeping the old value.
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.CheckLine, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.CheckLine, a => a.Description),
            Value = PayTerm.CheckLine.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => PayTerm.CheckLine = v.ToInt() ?? 0,
        });
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.MaxWaitTransact, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.MaxWaitTransact, a => a.Description),
            Value = PayTerm.MaxWaitTransact.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => PayTerm.MaxWaitTransact = v.ToInt() ?? 0,
        });
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.ReadTimeout, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.ReadTimeout, a => a.Description),
            Value = PayTerm.ReadTimeout.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => PayTerm.ReadTimeout = v.ToInt() ?? 0,
        });

        // SectionIndex 1 puts this row and all the rows after it in the printing section. The
        // switch value is turned into a bool with false as the fallback.
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.PrintMerchant, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.PrintMerchant, a => a.Description),
            IsSwitch = true,
            ValueSwitch = PayTerm.PrintMerchant,
            ValueChanged = (v) =>
            {
                PayTerm.PrintMerchant = v.ToBool(false);
                // The table is refreshed after the switch flips, but this method still adds the
                // merchant codes row whatever the switch is set to.
                RefreshTable();
            },
            SectionIndex = 1
        });
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.PrintMerchantCodes, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.PrintMerchantCodes, a => a.Description),
            Value = PayTerm.PrintMerchantCodes,
            IsString = true,
            ValueChanged = (v) => PayTerm.PrintMerchantCodes = v,
            SectionIndex = 1
        });
        // The choice is parsed back into PtcPrintCustomer, and the table is refreshed after the
        // change. The customer codes row is added no matter which value is selected.
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.PrintCustomer, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.PrintCustomer, a => a.Description),
            IsList = true,
            ListItems = new(typeof(PtcPrintCustomer)),
            Value = PayTerm.PrintCustomer.ToString(),
            ValueChanged = (v) =>
            {
                PayTerm.PrintCustomer = (PtcPrintCustomer)Enum.Parse(typeof(PtcPrintCustomer), v);
                RefreshTable();
            },
            Orientation = PropSetup.OrientationType.Vertical,
            SectionIndex = 1
        });
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.PrintCustomerCodes, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.PrintCustomerCodes, a => a.Description),
            Value = PayTerm.PrintCustomerCodes,
            IsString = true,
            ValueChanged = (v) => PayTerm.PrintCustomerCodes = v,
            SectionIndex = 1
        });
        // This is the last row. It is numeric and uses the same fallback to 0.
        PropList.Add(new PropSetup
        {
            Name = PayTerm.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.NormalLineLength, a => a.DisplayName),
            Description = PayTerm.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.NormalLineLength, a => a.Description),
            Value = PayTerm.NormalLineLength.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => PayTerm.NormalLineLength = v.ToInt() ?? 0,
            SectionIndex = 1
        });
    }

    /// <summary>
    /// Adds rows only when the FiskalPRO config is in TCP mode. In any other mode PropList gets
    /// nothing from this method.
    /// </summary>
    private void FillFiskalProPayConfig()
    {
        // This local named Device hides the page's Device property. From here on, Device means the
        // FiskalPRO config, and "this.Device" is needed to reach the property.
        var Device = this.Device.ConfigDeviceInternal as ConfigFiskalPRO;
        if (Device.AppMode == FiskalPROMode.Tcp)
        {
            PropList.Add(new PropSetup
            {
                Name = Device.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.IpAddress, a => a.DisplayName),
                Description = Device.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.IpAddress, a => a.Description),
                Value = Device.IpAddress,
                IsString = true,
                ValueChanged = (v) => Device.IpAddress = v,
            });
            PropList.Add(new PropSetup
            {
                Name = Device.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.TcpPort, a => a.DisplayName),
                Description = Device.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.TcpPort, a => a.Description),
                Value = Device.TcpPort.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => Device.TcpPort = v.ToInt() ?? 0,
            });

            // The mode is shown in a disabled list, so it can't be changed from this page. That
            // matches the fact that these rows exist only in TCP mode.
            PropList.Add(new PropSetup
            {
                Name = Device.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.AppMode, a => a.DisplayName),
                Description = Device.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.AppMode, a => a.Description),
                IsEnabled = false,
                IsList = true,
                ListItems = new(typeof(FiskalPROMode)),
                Value = Device.AppMode.ToString(),
                ValueChanged = (v) => Device.AppMode = (FiskalPROMode)Enum.Parse(typeof(FiskalPROMode), v),
            });
            // Unlike the mode, the protocol can be edited. The chosen name is parsed into
            // FiskalPROProtocol.
            PropList.Add(new PropSetup
            {
                Name = Device.GetPropertyAttributeValue<DisplayNameAttribute, string>(p => p.AppProtocol, a => a.DisplayName),
                Description = Device.GetPropertyAttributeValue<DescriptionAttribute, string>(p => p.AppProtocol, a => a.Description),
                IsEnabled = true,
                IsList = true,
                ListItems = new(typeof(FiskalPROProtocol)),
                Value = Device.AppProtocol.ToString(),
                ValueChanged = (v) => Device.AppProtocol = (FiskalPROProtocol)Enum.Parse(typeof(FiskalPROProtocol), v),
            });
        }
    }
}
