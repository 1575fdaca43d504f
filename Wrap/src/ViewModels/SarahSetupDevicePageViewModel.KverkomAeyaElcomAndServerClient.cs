/*
 * Builds the editable rows of the device setup page for several kinds of device configuration and
 * appends them, in call order, to PropList. Each fill method casts Device.ConfigDeviceInternal to
 * the config type it expects and adds PropSetup rows. Each row takes its label and help text from
 * the DisplayName and Description attributes of one config property. Each row's ValueChanged
 * callback converts the edited string and writes it back into that same config object, which is
 * the live ConfigDeviceInternal instance because `as` does not copy. Rows whose value decides
 * which other rows exist, such as the connection type and the USB serial switch, call RefreshTable
 * after writing.
 */
using Artemis.Shared;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;
using Sarah;
using Galviren.Comm.Mss;
using System;
using CommunityToolkit.Maui.Alerts;
using File = System.IO.File;
using Wrap.Views;
using Tools;
using Tools.ConvertObjects;
using System.ComponentModel;
using System.Linq.Expressions;
using Galviren.Devices.ServerService;

namespace Wrap.ViewModels
{
    public partial class SarahSetupDevicePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Builds rows by reflection instead of one hand-written block per property, so adding a
        /// public writable property with a DisplayNameAttribute is enough to make it appear. Row
        /// order follows Type.GetProperties, which reflection does not promise to keep in
        /// declaration order.
        /// </summary>
        private void FillPayKverkom()
        { 
            // Rows from the eKasa config's attributes (also the values the certificate and identity imports write).
            var device = Device.ConfigDeviceInternal as Wrap.Devices.PayKverkom.ConfigPayKverkom;
            // IsDefined with inherit set to false only counts a DisplayNameAttribute declared on
            // the property itself. Read-only properties are skipped because their rows could not
            // write back.
            foreach (var pi in device.GetType().GetProperties().Where(p => p.CanWrite && p.IsDefined(typeof(DisplayNameAttribute), false)))
            {
                // A bool becomes a switch, and ToBool(false) turns an unconvertible value into
                // false. Enums are handed to AddEnumProp. Anything else is shown through ToString,
                // so a null value gives an empty row. C# gives each foreach iteration its own pi,
                // so every ValueChanged lambda writes to the property it was built for.
                if (pi.PropertyType == typeof(bool))
                    PropList.Add(new PropSetup { Name = PropDisplayName(pi), Description = PropDescription(pi), IsSwitch = true, ValueSwitch = (bool)pi.GetValue(device), ValueChanged = v => pi.SetValue(device, v.ToBool(false)) });
                else if (pi.PropertyType.IsEnum)
                    AddEnumProp(device, pi.Name, pi.PropertyType);
                else
                    PropList.Add(new PropSetup { Name = PropDisplayName(pi), Description = PropDescription(pi), Value = pi.GetValue(device)?.ToString(), IsString = true, ValueChanged = v => pi.SetValue(device, v) });
            }
        }
        private void FillPropPayAeya()
        { 
           
        }
        private void FillPropElcomFP()
        {
            // Precondition: ConfigDeviceInternal must be a ConfigFPElcom. With any other type,
            // `as` yields null and the first member access below throws NullReferenceException.
            var device = Device.ConfigDeviceInternal as Galviren.Devices.Efox.ConfigFPElcom;

            {
                // The connection type comes first because the rows after it are chosen from
                // device.CommType as it is at this moment. GetPropertyAttributeValue is given the
                // property through an expression and picks the wanted member off the attribute.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, Galviren.Devices.Efox.ElfpConnType>(p => p.CommType, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, Galviren.Devices.Efox.ElfpConnType>(p => p.CommType, a => a.Description),
                    IsList = true,
                    ListItems = Helpers.SarahCommTypeFilter.Picker(typeof(Galviren.Devices.Efox.ElfpConnType), typeof(Galviren.Devices.Efox.ElfpConnTypeAndroid)),
                    Value = device.CommType.ToString(),
                    ValueChanged = v =>
                    {
                        // v must be a member name or numeric string of ElfpConnType, or Enum.Parse
                        // throws ArgumentException. The match is case-sensitive.
                        device.CommType = (Galviren.Devices.Efox.ElfpConnType)Enum.Parse(typeof(Galviren.Devices.Efox.ElfpConnType), v);
                        // The serial, USB and LAN rows below are picked only while this method
                        // runs. Without RefreshTable after the write, the old type's rows would
                        // stay on screen, for example the IP and port rows after switching from
                        // LAN to Usb.
                        RefreshTable();
                    },
                    Orientation = PropSetup.OrientationType.Vertical
                });


                // Serial and Rs232 both use the rows that FillSerialPortProps adds for this
                // config.
                if (device.CommType == Galviren.Devices.Efox.ElfpConnType.Serial || device.CommType == Galviren.Devices.Efox.ElfpConnType.Rs232)
                    FillSerialPortProps(device);

                // USB gets a switch, plus a serial-number field that exists only while the switch
                // is on.
                if (device.CommType == Galviren.Devices.Efox.ElfpConnType.Usb)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, bool>(x => x.UsbSNValid, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, bool>(x => x.UsbSNValid, a => a.Description),
                        IsSwitch = true,
                        ValueSwitch = device.UsbSNValid,
                        ValueChanged = v =>
                        {
                            // An unconvertible value clears the switch. RefreshTable follows so
                            // that the UsbSN row is added or removed to match.
                            device.UsbSNValid = v.ToBool(false);
                            RefreshTable();
                        },
                    });

                    // Read once at build time, so this row tracks the switch only through the
                    // RefreshTable call above.
                    if (device.UsbSNValid)
                    {
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue< DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.UsbSN, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue <DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.UsbSN, a => a.Description),
                            Value = device.UsbSN,
                            IsString = true,
                            ValueChanged = v =>
                            {
                                device.UsbSN = v;
                            },
                            Orientation = PropSetup.OrientationType.Vertical
                        });
                    }
                }

                // LAN needs an address and a TCP port. Neither value is checked here for format or
                // range.
                if (device.CommType == Galviren.Devices.Efox.ElfpConnType.LAN)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue <DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.IpAddress, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue <DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.IpAddress, a => a.Description),
                        Value = device.IpAddress,
                        IsString = true,
                        ValueChanged = v =>
                        {
                            device.IpAddress = v;
                        }
                    });

                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue <DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.TcpPort, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue <DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.TcpPort, a => a.Description),
                        Value = device.TcpPort.ToString(),
                        IsNumeric = true,
                        ValueChanged = v =>
                        {
                            // When ToInt yields null, for example for an empty field, the port is
                            // stored as 0 rather than left unchanged.
                            device.TcpPort = v.ToInt() ?? 0;
                        }
                    });
                }

                // From here on, every row sets SectionIndex to 1 and is added whatever the
                // connection type. The connection rows above set no SectionIndex.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue< DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.HeaderBitmapId, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.HeaderBitmapId, a => a.Description),
                    Value = device.HeaderBitmapId.ToString(),
                    IsNumeric = true,
                    ValueChanged = v =>
                    {
                        // Same rule as the port: a value ToInt cannot give becomes bitmap id 0.
                        // The trailer row below does the same.
                        device.HeaderBitmapId = v.ToInt() ?? 0;
                    },
                    SectionIndex = 1
                });

                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue <DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.TrailerBitmapId, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue <DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.TrailerBitmapId, a => a.Description),
                    Value = device.TrailerBitmapId.ToString(),
                    IsNumeric = true,
                    ValueChanged = v =>
                    {
                        device.TrailerBitmapId = v.ToInt() ?? 0;
                    },
                    SectionIndex = 1
                });

                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.NonFiscalDocumentBanner, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.NonFiscalDocumentBanner, a => a.Description),
                    Value = device.NonFiscalDocumentBanner,
                    IsText = true,
                    ValueChanged = v =>
                    {
                        device.NonFiscalDocumentBanner = v;
                    },
                    SectionIndex = 1
                });

                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.NonFiscalDocumentFoot, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue< DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.NonFiscalDocumentFoot, a => a.Description),
                    Value = device.NonFiscalDocumentFoot,
                    IsText = true,
                    ValueChanged = v =>
                    {
                        device.NonFiscalDocumentFoot = v;
                    },
                    SectionIndex = 1
                });

                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, bool>(p => p.AutoExportJournlaToSDMemory, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue< DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, bool>(p => p.AutoExportJournlaToSDMemory, a => a.Description),
                    IsSwitch = true,
                    ValueSwitch = device.AutoExportJournlaToSDMemory,
                    ValueChanged = v =>
                    {
                        // Unlike the other switches, ToBool(true) makes an unconvertible value
                        // switch journal export on rather than off.
                        device.AutoExportJournlaToSDMemory = v.ToBool(true);
                    },
                    SectionIndex = 1
                });

                // Display-only row: it is disabled and has no ValueChanged, so SaleMode cannot be
                // changed from this page. It shows the Description attribute text of the current
                // SaleMode value, with an empty DescriptionAttribute passed as the fallback for a
                // member that has none.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, SaleMode>(p => p.SaleMode, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, SaleMode>(p => p.SaleMode, a => a.Description),
                    Value = device.SaleMode.GetAttribute<DescriptionAttribute>(new DescriptionAttribute("")).Description,
                    IsNumeric = true,
                    IsEnabled = false,
                    SectionIndex = 1
                });

                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.ExternDisplayCodes, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, string>(p => p.ExternDisplayCodes, a => a.Description),
                    Value = device.ExternDisplayCodes,
                    IsString = true,
                    ValueChanged = v =>
                    {
                        device.ExternDisplayCodes = v;
                    },
                    SectionIndex = 1
                });

                // The drawer number follows the same numeric pattern: nothing written other than
                // an int, and 0 when ToInt yields null.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.DrawerNo, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Efox.ConfigFPElcom, int>(p => p.DrawerNo, a => a.Description),
                    Value = device.DrawerNo.ToString(),
                    IsNumeric = true,
                    ValueChanged = v =>
                    {
                        device.DrawerNo = v.ToInt() ?? 0;
                    },
                    SectionIndex = 1
                });
            }
        }

        private void FillPOSServerClient()
        {
            // Same precondition as the fiscal printer method: a config of another type gives null
            // here and the first row throws.
            POSClientConfig device = Device.ConfigDeviceInternal as POSClientConfig;

            {
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.ServerService.POSClientConfig, string>(p => p.ServerIP, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.ServerService.POSClientConfig, string>(p => p.ServerIP, a => a.Description),
                    Value = device.ServerIP,
                    IsString = true,
                    IsEnabled = true,
                    ValueChanged = v =>
                    {
                        // The server IP is the only row added in every mode and the only one left
                        // enabled.
                        device.ServerIP = v;
                    }
                });


                // The debug rows show the derived connection details, namely the URL, path and
                // port, but set IsEnabled to false, so they are shown for inspection rather than
                // for editing. Outside debug mode, only the IP row exists.
                if (GlobalSarah.IsDebugMode)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.ServerService.POSClientConfig, Uri>(p => p.ServerUrl, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.ServerService.POSClientConfig, Uri>(p => p.ServerUrl, a => a.Description),
                        Value = device.ServerUrl.ToString(),
                        IsString = true,
                        IsEnabled = false,
                        ValueChanged = v =>
                        {
                            // new Uri needs an absolute URI: a string such as "localhost" throws
                            // UriFormatException instead of being stored.
                            device.ServerUrl = new Uri(v);
                        }
                    });

                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.ServerService.POSClientConfig, string>(p => p.ServerPath, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.ServerService.POSClientConfig, string>(p => p.ServerPath, a => a.Description),
                        Value = device.ServerPath,
                        IsString = true,
                        IsEnabled = false,
                        ValueChanged = v =>
                        {
                            device.ServerPath = v;
                        }
                    });

                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.ServerService.POSClientConfig, int>(p => p.ServerPort, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.ServerService.POSClientConfig, int>(p => p.ServerPort, a => a.Description),
                        Value = device.ServerPort.ToString(),
                        IsNumeric = true,
                        IsEnabled = false,
                        ValueChanged = v =>
                        {
                            // As with the printer's port, a value ToInt cannot give is written as
                            // port 0.
                            device.ServerPort = v.ToInt() ?? 0;
                        }
                    });
                }
            }
        }
    }
}
