/*
 * Builds the editable setting rows for two payment-terminal configuration types, as part of
 * SarahSetupDevicePageViewModel. Each Fill method takes the config object in
 * Device.ConfigDeviceInternal, casts it to the expected type and appends PropSetup rows to
 * PropList. Each row takes its label and help text from the DisplayName and Description attributes
 * on the matching property. Each row's ValueChanged callback captures the config object and writes
 * the edited text straight back into it, converting to int, bool or enum where the property needs
 * it.
 */
using System;
using System.ComponentModel;
using Sarah;
using Wrap.Models;
using Tools;
using Tools.ConvertObjects;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using Plugin.BLE.Abstractions.Contracts;
using Quartz;
using Galviren.Devices.PayTerm;
using static Galviren.Devices.PayTerm.ConfigPayTermEcrv2;
using Galviren.Devices.ScaleWeight;
using System.Xml.Serialization;
using Galviren.Devices.Scanner;
using Galviren.Comm.Mss;
using Galviren.Devices;
using Galviren.Devices.Display;
using Galviren.Devices.Printers;

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Adds two rows, address and port, for a ConfigPayTermEcr. Call it only when
    /// ConfigDeviceInternal is that type: otherwise the as-cast gives null and reading
    /// device.IpAddress throws.
    /// </summary>
    private void FillPayTermEcrConfig()
    {
        var device = Device.ConfigDeviceInternal as ConfigPayTermEcr;
        // The lambda p => p.IpAddress only picks the property whose attributes are read; the row's
        // current value is taken separately from device.IpAddress.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcr, string>(p => p.IpAddress, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcr, string>(p => p.IpAddress, a => a.Description), Value = device.IpAddress, IsString = true, ValueChanged = v =>
        {
            device!.IpAddress = v;
        } });
        // The port is shown as text and parsed back on edit. When ToInt returns null, 0 is stored,
        // so a field that cannot be converted ends with TcpPort = 0 rather than keeping the old
        // value.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcr, int>(p => p.TcpPort, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcr, int>(p => p.TcpPort, a => a.Description), Value = device.TcpPort.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            device!.TcpPort = v.ToInt() ?? 0;
        } });
    }

    /// <summary>
    /// Adds the same address and port rows as FillPayTermEcrConfig, reading the config as
    /// ConfigPayTermEcr in the same way.
    /// </summary>
    private void FillPayTermEcrTBConfig()
    {
        var device = Device.ConfigDeviceInternal as ConfigPayTermEcr;
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcr, string>(p => p.IpAddress, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcr, string>(p => p.IpAddress, a => a.Description), Value = device.IpAddress, IsString = true, ValueChanged = v =>
        {
            device!.IpAddress = v;
        } });
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcr, int>(p => p.TcpPort, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcr, int>(p => p.TcpPort, a => a.Description), Value = device.TcpPort.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            device!.TcpPort = v.ToInt() ?? 0;
        } });
    }

    /// <summary>
    /// Adds the connection rows in the default section, then the print options in section 1. The
    /// config must be a ConfigPayTermEcrv2, or the as-cast yields null and the first member access
    /// throws.
    /// </summary>
    private void FillPayTermEcrV2Config()
    {
        var device = Device.ConfigDeviceInternal as ConfigPayTermEcrv2;
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, string>(p => p.TerminalID, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, string>(p => p.TerminalID, a => a.Description), Value = device.TerminalID, IsString = true, ValueChanged = v =>
        {
            device!.TerminalID = v;
        } });
        // The label comes from ConfigPayTermEcrv2's property, but the value is read and written
        // through a ConfigPayTermEcr cast. That cast uses the member as declared on
        // ConfigPayTermEcr, which matters if the v2 type declares its own IpAddress.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, string>(p => p.IpAddress, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, string>(p => p.IpAddress, a => a.Description), Value = ((ConfigPayTermEcr)device).IpAddress, IsString = true, ValueChanged = v =>
        {
            ((ConfigPayTermEcr)device!).IpAddress = v;
        } });
        // Same cast pattern as the address row; a null ToInt result is stored as port 0.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, int>(p => p.TcpPort, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, int>(p => p.TcpPort, a => a.Description), Value = ((ConfigPayTermEcr)device).TcpPort.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            ((ConfigPayTermEcr)device!).TcpPort = v.ToInt() ?? 0;
        } });
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, string>(p => p.DeviceID, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, string>(p => p.DeviceID, a => a.Description), Value = device.DeviceID, IsString = true, ValueChanged = v =>
        {
            device!.DeviceID = v;
        } });
        // CheckLine and MaxWaitTransact are set directly on the v2 object, and both fall back to 0
        // when ToInt returns null.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, int>(p => p.CheckLine, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, int>(p => p.CheckLine, a => a.Description), Value = device.CheckLine.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            device!.CheckLine = v.ToInt() ?? 0;
        } });
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, int>(p => p.MaxWaitTransact, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, int>(p => p.MaxWaitTransact, a => a.Description), Value = device.MaxWaitTransact.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            device!.MaxWaitTransact = v.ToInt() ?? 0;
        } });
        // ReadTimeout goes through the ConfigPayTermEcr cast like the address and port rows.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, int>(p => p.ReadTimeout, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, int>(p => p.ReadTimeout, a => a.Description), Value = ((ConfigPayTermEcr)device).ReadTimeout.ToString(), IsNumeric = true, ValueChanged = v =>
        {
            ((ConfigPayTermEcr)device!).ReadTimeout = v.ToInt() ?? 0;
        } });
        // A switch row is filled from ValueSwitch, not Value, and its callback receives text that
        // ToBool turns back into the flag.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, bool>(p => p.PrintMerchant, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, bool>(p => p.PrintMerchant, a => a.Description), IsSwitch = true, ValueSwitch = device.PrintMerchant, ValueChanged = v =>
        {
            device.PrintMerchant = v.ToBool();
            // Redraws the table after PrintMerchant changes, so rows shown in section 1 reflect
            // the new value.
            RefreshTable();
        }, SectionIndex = 1 });
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, string>(p => p.PrintMerchantCodes, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, string>(p => p.PrintMerchantCodes, a => a.Description), Value = device.PrintMerchantCodes, IsString = true, ValueChanged = v =>
        {
            device!.PrintMerchantCodes = v;
        }, SectionIndex = 1 });
        // The picker lists the PtcPrintCustomer members, and Value holds the current member's name
        // as produced by ToString.
        PropList.Add(new PropSetup { Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, PtcPrintCustomer>(p => p.PrintCustomer, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, PtcPrintCustomer>(p => p.PrintCustomer, a => a.Description), IsList = true, ListItems = new PropSetup.PickerItems(typeof(PtcPrintCustomer)), Value = device!.PrintCustomer.ToString(), ValueChanged = v =>
        {
            // Enum.Parse maps the chosen name back to the enum; it is case-sensitive and throws
            // ArgumentException for a string that matches no member name or number.
            device.PrintCustomer = (PtcPrintCustomer)Enum.Parse(typeof(PtcPrintCustomer), v);
            // The table is rebuilt after the customer-print choice changes, as with the merchant
            // switch.
            RefreshTable();
        }, Orientation = PropSetup.OrientationType.Vertical, SectionIndex = 1 });
        // Customer codes are stored as typed, with no parsing, in the same section as the other
        // print settings.
        PropList.Add(new PropSetup{ Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPayTermEcrv2, string>(p => p.PrintCustomerCodes, a => a.DisplayName), Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPayTermEcrv2, string>(p => p.PrintCustomerCodes, a => a.Description), Value = device.PrintCustomerCodes, IsString = true, ValueChanged = v => { device!.PrintCustomerCodes = v; }, SectionIndex = 1 });
    }
}
