/*
 * Builds the editable settings rows for a device whose internal config is a ConfigAegas, appending
 * one PropSetup per setting to PropList in display order. Each row takes its label and help text
 * from the DisplayName and Description attributes on the matching ConfigAegas property, shows the
 * current value, and carries a ValueChanged callback that writes the edited value back into that
 * same config object. Which rows are added depends on the values at build time: the DeviceMode
 * flags pick the eKasa group, the PayTerminal group or both, and inside the eKasa group
 * PrinterType, OpenDrawerAfterPrint, ExternalDislay and PrintCodeGoods each gate a follow-up row.
 * Callbacks on list and switch rows call RefreshTable after writing, while text and numeric rows
 * only store the value.
 */
#region using

using Sarah;
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Tools.ConvertObjects;
using System;
using Galviren.Devices.Aegas;
using Tools;

#endregion

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Rows appear in the order they are added, so each dependent row is added directly after the
    /// row that gates it. Every gate is read once, while the list is built, so changing a gate has
    /// no effect on the rows until the table is refreshed.
    /// </summary>
    private void FillAegasConfig()
    {
        // Each callback below captures this one reference, so every edit lands on the live config
        // object held by Device rather than on a copy made for the page.
        var device = Device.ConfigDeviceInternal as ConfigAegas;
        // The four generic arguments are the attribute type, the type of the value read from it,
        // the config type and the property type, and the last one must match the type of the
        // property picked by the lambda. DeviceMode is the only row here that sets IsEnabled
        // explicitly.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, PegasDeviceMode>(p => p.DeviceMode, (a) => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, PegasDeviceMode>(p => p.DeviceMode, (a) => a.Description),
            IsEnabled = true,
            IsList = true,
            ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Aegas.PegasDeviceMode)),
            Value = device.DeviceMode.ToString(),
            ValueChanged = (v) =>
            {
                // Enum.Parse turns the picked text back into an enum value and throws if the text
                // matches no member name or number. Because it also accepts a comma-separated list
                // of names, a combined value shown through ToString can round-trip.
                device.DeviceMode = (PegasDeviceMode)Enum.Parse(typeof(Galviren.Devices.Aegas.PegasDeviceMode), v);
                // DeviceMode decides which of the two groups below are built at all, so the table
                // is refreshed after every change to it.
                RefreshTable();
            }
        });

        // HasFlag tests one bit, so a mode with both the eKasa and PayTerminal bits set gets both
        // groups, the eKasa rows first.
        if (device.DeviceMode.HasFlag(PegasDeviceMode.eKasa))
        {
            // The list rows for PrinterType and PrintCustomer lay out vertically, while the
            // DeviceMode row keeps the default orientation.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, AegasPrinterType>(p => p.PrinterType, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, AegasPrinterType>(p => p.PrinterType, (a) => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Aegas.AegasPrinterType)),
                Value = device.PrinterType.ToString(),
                ValueChanged = (v) =>
                {
                    // Refreshing matters because PrinterType gates the line-length row added just
                    // below.
                    device.PrinterType = (AegasPrinterType)Enum.Parse(typeof(Galviren.Devices.Aegas.AegasPrinterType), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });

            // The line-length row is shown for any printer type except None.
            if (device.PrinterType != AegasPrinterType.None)
            {

                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.NormalLineLength, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.NormalLineLength, (a) => a.Description),
                    Value = device.NormalLineLength.ToString(),
                    IsNumeric = true,
                    ValueChanged = (v) =>
                    {
                        // When ToInt yields null for the entered text, 0 is stored instead, so a
                        // cleared field sets the length to 0 rather than keeping the old value.
                        // The same fallback applies to every numeric row in this method.
                        device.NormalLineLength = v.ToInt() ?? 0;
                    }
                });
            }
            // The drawer switch is added whatever the printer type, including None.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.OpenDrawerAfterPrint, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.OpenDrawerAfterPrint, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.OpenDrawerAfterPrint,
                ValueChanged = (v) =>
                {
                    device.OpenDrawerAfterPrint = v.ToBool();
                    RefreshTable();
                }
            });
            // The drawer-code text row exists only while OpenDrawerAfterPrint is on. When the
            // switch goes off, ExternalDrawerCodes keeps its stored text even though the row
            // disappears.
            if (device.OpenDrawerAfterPrint)
            {
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, string>(p => p.ExternalDrawerCodes, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, string>(p => p.ExternalDrawerCodes, (a) => a.Description),
                    Value = device.ExternalDrawerCodes,
                    IsString = true,
                    ValueChanged = (v) =>
                    {
                        device.ExternalDrawerCodes = v;
                    }
                });
            }
            // The external-display switch gates the display-code row below in the same way the
            // drawer switch gates the drawer codes.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.ExternalDislay, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.ExternalDislay, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.ExternalDislay,
                ValueChanged = (v) =>
                {
                    device.ExternalDislay = v.ToBool();
                    RefreshTable();
                }
            });
            // ExternDisplayCodes is a plain string and is stored exactly as typed, without parsing
            // or trimming.
            if (device.ExternalDislay)
            {
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, string>(p => p.ExternDisplayCodes, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, string>(p => p.ExternDisplayCodes, (a) => a.Description),
                    Value = device.ExternDisplayCodes,
                    IsString = true,
                    ValueChanged = (v) =>
                    {
                        device.ExternDisplayCodes = v;
                    }
                });
            }
            // AutoInvoicePaperCopy, HeaderBitmapId and TrailerBitmapId are always shown in the
            // eKasa group and fall back to 0 on text ToInt cannot convert.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.AutoInvoicePaperCopy, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.AutoInvoicePaperCopy, (a) => a.Description),
                Value = device.AutoInvoicePaperCopy.ToString(),
                IsNumeric = true,
                ValueChanged = (v) =>
                {
                    device.AutoInvoicePaperCopy = v.ToInt() ?? 0;
                }
            });
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.HeaderBitmapId, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.HeaderBitmapId, (a) => a.Description),
                Value = device.HeaderBitmapId.ToString(),
                IsNumeric = true,
                ValueChanged = (v) =>
                {
                    device.HeaderBitmapId = v.ToInt() ?? 0;
                }
            });
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.TrailerBitmapId, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.TrailerBitmapId, (a) => a.Description),
                Value = device.TrailerBitmapId.ToString(),
                IsNumeric = true,
                ValueChanged = (v) =>
                {
                    device.TrailerBitmapId = v.ToInt() ?? 0;
                }
            });
            // PrintCodeGoods gates the PrintCodeAlone switch, so its callback refreshes the table.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.PrintCodeGoods, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.PrintCodeGoods, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.PrintCodeGoods,
                ValueChanged = (v) =>
                {
                    device.PrintCodeGoods = v.ToBool();
                    RefreshTable();
                }
            });
            // PrintCodeAlone is offered only while PrintCodeGoods is on. Its stored value remains
            // when PrintCodeGoods is switched off.
            if (device.PrintCodeGoods)
            {
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.PrintCodeAlone, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.PrintCodeAlone, (a) => a.Description),
                    IsSwitch = true,
                    ValueSwitch = device.PrintCodeAlone,
                    ValueChanged = (v) =>
                    {
                        device.PrintCodeAlone = v.ToBool();
                        RefreshTable();
                    }
                });
            }
        }

        // The PayTerminal rows are not nested under any printer or drawer setting, so they depend
        // on this flag alone.
        if (device.DeviceMode.HasFlag(PegasDeviceMode.PayTerminal))
        {
            // SectionIndex 1 places this row in a separate section from the eKasa rows, which keep
            // the default section. Every row in this group sets it.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.PrintDeviceOutPut, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.PrintDeviceOutPut, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.PrintDeviceOutPut,
                SectionIndex = 1,
                ValueChanged = (v) =>
                {
                    device.PrintDeviceOutPut = v.ToBool();
                    RefreshTable();
                }
            });
            // CheckLine and MaxWaitTransact use the same numeric fallback, so text that ToInt
            // returns as null is stored as 0.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.CheckLine, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.CheckLine, (a) => a.Description),
                Value = device.CheckLine.ToString(),
                IsNumeric = true,
                SectionIndex = 1,
                ValueChanged = (v) =>
                {
                    device.CheckLine = v.ToInt() ?? 0;
                }
            });
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.MaxWaitTransact, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.MaxWaitTransact, (a) => a.Description),
                Value = device.MaxWaitTransact.ToString(),
                IsNumeric = true,
                SectionIndex = 1,
                ValueChanged = (v) =>
                {
                    device.MaxWaitTransact = v.ToInt() ?? 0;
                }
            });
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, bool>(p => p.PrintMerchant, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, bool>(p => p.PrintMerchant, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.PrintMerchant,
                SectionIndex = 1,
                ValueChanged = (v) =>
                {
                    device.PrintMerchant = v.ToBool();
                    RefreshTable();
                }
            });
            // PrintMerchantCodes is shown whether or not PrintMerchant is switched on, because no
            // condition wraps this row.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, string>(p => p.PrintMerchantCodes, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, string>(p => p.PrintMerchantCodes, (a) => a.Description),
                Value = device.PrintMerchantCodes,
                IsString = true,
                SectionIndex = 1,
                ValueChanged = (v) =>
                {
                    device.PrintMerchantCodes = v;
                }
            });
            // PrintCustomer is an enum picked from a list built from the PtcPrintCustomer type,
            // parsed back the same way as DeviceMode.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, PtcPrintCustomer>(p => p.PrintCustomer, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, PtcPrintCustomer>(p => p.PrintCustomer, (a) => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Aegas.PtcPrintCustomer)),
                Value = device.PrintCustomer.ToString(),
                ValueChanged = (v) =>
                {
                    // No row in this group depends on PrintCustomer, yet the callback still
                    // refreshes the table like every other list row.
                    device.PrintCustomer = (PtcPrintCustomer)Enum.Parse(typeof(Galviren.Devices.Aegas.PtcPrintCustomer), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });
            // PrintCustomerCodes is shown regardless of the PrintCustomer choice.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, string>(p => p.PrintCustomerCodes, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, string>(p => p.PrintCustomerCodes, (a) => a.Description),
                Value = device.PrintCustomerCodes,
                IsString = true,
                ValueChanged = (v) =>
                {
                    device.PrintCustomerCodes = v;
                },
                SectionIndex = 1
            });
            // This row edits the same NormalLineLength property as the eKasa printer row. When
            // both mode flags are set and a printer type is chosen, two rows show it, and
            // whichever one is edited last sets the stored value.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigAegas, int>(p => p.NormalLineLength, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigAegas, int>(p => p.NormalLineLength, (a) => a.Description),
                Value = device.NormalLineLength.ToString(),
                IsNumeric = true,
                ValueChanged = (v) =>
                {
                    // Nothing is refreshed here, so the other NormalLineLength row keeps showing
                    // its old text until the table is rebuilt.
                    device.NormalLineLength = v.ToInt() ?? 0;
                },
                SectionIndex = 1
            });
        }
    }
}
