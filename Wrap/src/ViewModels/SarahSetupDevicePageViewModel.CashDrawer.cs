/*
 * Builds the setup rows for a cash drawer by appending PropSetup entries to PropList, each bound
 * to a property of the ConfigCashDrawer held in Device.ConfigDeviceInternal. Each row takes its
 * label and help text from the DisplayName and Description attributes of the property it edits.
 * Its ValueChanged callback writes the edited text straight back onto that same config object.
 * Which rows appear depends on the current DrawerType, CommType, UsbDriverType and UsbSNValid, and
 * the controls that change these call RefreshTable afterwards. For GPIO drawers on a USB serial
 * port, the port rows come from FillSerialPortProps.
 */
using Sarah;
using System.ComponentModel;
using Tools.ConvertObjects;
using System.Linq.Expressions;
using Galviren.Devices.Drawer;
using Galviren.Comm.UsbSerialPort;
using Galviren.Devices.ScaleWeight;
using Galviren.Comm.Mss;
using Tools;
using Wrap.Helpers;
using Galviren.Devices.Printers;
using Galviren.Devices.Scanner;
using Galviren.Devices.PayTerm;
using Galviren.Devices.PayOnepos;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.Efox;
using Galviren.Devices.Aegas;
using Galviren.Devices.PC3000;

namespace Wrap.ViewModels
{
    /// <summary>
    /// SarahSetupDevicePageViewModel
    /// </summary>
	public partial class SarahSetupDevicePageViewModel : BaseViewModel
	{
        #region FillCashDrawerConfig

        /// <summary>
        /// Device.ConfigDeviceInternal must hold a ConfigCashDrawer: otherwise the as cast gives
        /// null and the first attribute lookup throws. Nothing here clears PropList, so each call
        /// appends a full new set of rows after whatever is already in it.
        /// </summary>
        private void FillCashDrawerConfig()
        {
            var device = Device.ConfigDeviceInternal as ConfigCashDrawer;
            // The fourth type argument of GetPropertyAttributeValue matches the type of the
            // property picked by the selector lambda, as in DrawerType here, int for UsbVID and
            // bool for UsbSNValid below.
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, DrawerType>(p => p.DrawerType, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, DrawerType>(p => p.DrawerType, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(DrawerType)),
                Value = device.DrawerType.ToString(),
                ValueChanged = (string v) =>
                {
                    // v must be a DrawerType member name, such as one offered by the picker.
                    // Enum.Parse here is case-sensitive and throws ArgumentException on any other
                    // text. The drawer type decides which of the rows below are built, so the
                    // table is refreshed after storing it.
                    device.DrawerType = (DrawerType)Enum.Parse(typeof(DrawerType), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // The picker is built by SarahCommTypeFilter from both DrawerCommType and
            // DrawerCommTypeAndroid, but the callback parses the choice as DrawerCommType, so any
            // name it offers has to be a DrawerCommType member.
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, DrawerCommType>(p => p.CommType, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, DrawerCommType>(p => p.CommType, a => a.Description),
                IsList = true,
                ListItems = SarahCommTypeFilter.Picker(typeof(DrawerCommType), typeof(DrawerCommTypeAndroid)),
                Value = device.CommType.ToString(),
                ValueChanged = (string v) =>
                {
                    // CommType chooses between the Android service row, the serial-port rows and
                    // the USB rows further down, hence the refresh after it changes.
                    device.CommType = (DrawerCommType)Enum.Parse(typeof(DrawerCommType), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // The Android service picker needs both conditions: a USBSP or USBSHV drawer and
            // ANDROID communication. For example, a USBSP drawer set to USB gets neither this row
            // nor the GPIO rows below, so only the two pickers above are shown.
            if ((DrawerType)device.DrawerType == DrawerType.USBSP || (DrawerType)device.DrawerType == DrawerType.USBSHV)
            {
                if (device.CommType == DrawerCommType.ANDROID)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, DrawerCommServiceAndroid>(p => p.CommService, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, DrawerCommServiceAndroid>(p => p.CommService, a => a.Description),
                        IsList = true,
                        ListItems = new PropSetup.PickerItems(typeof(DrawerCommServiceAndroid)),
                        Value = device.CommService.ToString(),
                        ValueChanged = (string v) =>
                        {
                            // Same parse rule as the other pickers: only DrawerCommServiceAndroid
                            // member names are accepted.
                            device.CommService = (DrawerCommServiceAndroid)Enum.Parse(typeof(DrawerCommServiceAndroid), v);
                            RefreshTable();
                        },
                        Orientation = PropSetup.OrientationType.Vertical
                    });
                }
            }
            // GPIO drawers get the connector and open-sequence rows for any CommType. The blocks
            // below add more rows only for USB_SERIAL_PORT or USB.
            if (device.DrawerType == DrawerType.GPIO)
            {
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, DrawerConnectorType>(p => p.DrawerConnectorType, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, DrawerConnectorType>(p => p.DrawerConnectorType, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(DrawerConnectorType)),
                    Value = device.DrawerConnectorType.ToString(),
                    ValueChanged = (string v) =>
                    {
                        // No row in this method depends on the connector, and this callback stores
                        // it without calling RefreshTable.
                        device.DrawerConnectorType = (DrawerConnectorType)Enum.Parse(typeof(DrawerConnectorType), v);
                    }
                });
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, string>(p => p.OpenDrawerSequence, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, string>(p => p.OpenDrawerSequence, a => a.Description),
                    Value = device.OpenDrawerSequence,
                    IsString = true,
                    ValueChanged = (string v) =>
                    {
                        // The sequence is stored as the raw text typed, with no parsing or
                        // checking here.
                        device.OpenDrawerSequence = v;
                    }
                });                
                if (device.CommType == DrawerCommType.USB_SERIAL_PORT)
                {
                    // The serial-port rows are built by FillSerialPortProps, which receives the
                    // same config object the other callbacks write to.
                    FillSerialPortProps(device);
                }
                if (device.CommType == DrawerCommType.USB)
                {
                    // Changing the driver type refreshes the table because the port, speed,
                    // stop-bit and parity rows depend on whether it is API.
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, UsbDriverType>(p => p.UsbDriverType, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, UsbDriverType>(p => p.UsbDriverType, a => a.Description),
                        IsList = true,
                        ListItems = new PropSetup.PickerItems(typeof(UsbDriverType)),
                        Value = device.UsbDriverType.ToString(),
                        ValueChanged = (string v) =>
                        {
                            device.UsbDriverType = (UsbDriverType)Enum.Parse(typeof(UsbDriverType), v);
                            RefreshTable();
                        },
                        Orientation = PropSetup.OrientationType.Vertical
                    });
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, int>(p => p.UsbVID, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, int>(p => p.UsbVID, a => a.Description),
                        Value = device.UsbVID.ToString("X"),
                        IsString = true,
                        ValueChanged = (string v) =>
                        {
                            // The typed text is read as hexadecimal, and anything that does not
                            // parse becomes 0. For example, "1A" is stored as 26, and a stored 26
                            // shows as "1A".
                            device.UsbVID = v.ToIntFromHex(0);
                        }
                    });
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, int>(p => p.UsbPID, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, int>(p => p.UsbPID, a => a.Description),
                        Value = device.UsbPID.ToString("X"),
                        IsString = true,
                        ValueChanged = (string v) =>
                        {
                            // Same hex handling as the vendor ID above. Shown with ToString("X"),
                            // the value appears in uppercase hex with no prefix, so a stored 1234
                            // shows as "4D2".
                            device.UsbPID = v.ToIntFromHex(0);
                        }
                    });
                    // The switch reads ValueSwitch rather than Value, and its callback gets the
                    // new state as text converted by ToBool. Toggling it refreshes the table so
                    // the serial-number row below can appear or disappear.
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, bool>(p => p.UsbSNValid, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, bool>(p => p.UsbSNValid, a => a.Description),
                        IsSwitch = true,
                        ValueSwitch = device.UsbSNValid,
                        ValueChanged = (string v) =>
                        {
                            device.UsbSNValid = v.ToBool();
                            RefreshTable();
                        },
                    });
                    // The serial-number text row exists only while UsbSNValid is true. Turning the
                    // switch off changes only UsbSNValid, so the stored UsbSN stays as it was.
                    if (device.UsbSNValid)
                    {
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, string>(p => p.UsbSN, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, string>(p => p.UsbSN, a => a.Description),
                            Value = device.UsbSN,
                            IsString = true,
                            ValueChanged = (string v) =>
                            {
                                device.UsbSN = v;
                            },
                            Orientation=PropSetup.OrientationType.Vertical
                            });
                    }
                    // Port, speed, stop bits and parity are offered for every USB driver type
                    // except API. The read timeout after this block is added for all USB driver
                    // types.
                    if (device.UsbDriverType != UsbDriverType.API)
                    {
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, int>(p => p.Port, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, int>(p => p.Port, a => a.Description),
                            Value = device.Port.ToString(),
                            IsNumeric = true,
                            ValueChanged = (string v) =>
                            {
                                // When ToInt yields null, the ?? stores 0 as the port instead.
                                device.Port = v.ToInt() ?? 0;
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, int>(p => p.Speed, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, int>(p => p.Speed, a => a.Description),
                            Value = device.Speed.ToString(),
                            IsNumeric = true,
                            ValueChanged = (string v) =>
                            {
                                // Same fallback as the port: a null from ToInt stores a speed of
                                // 0.
                                device.Speed = v.ToInt() ?? 0 ;
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, StopBits>(p => p.StopBits, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, StopBits>(p => p.StopBits, a => a.Description),
                            IsList = true,
                            ListItems = new PropSetup.PickerItems(typeof(StopBits)),
                            Value = device.StopBits.ToString(),
                            ValueChanged = (string v) =>
                            {
                                // StopBits and Parity changes are stored without calling
                                // RefreshTable, and no row in this method is conditional on either
                                // of them.
                                device.StopBits = (StopBits)Enum.Parse(typeof(StopBits), v);
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, Parity>(p => p.Parity, a => a.DisplayName),
                            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, Parity>(p => p.Parity, a => a.Description),
                            IsList = true,
                            ListItems = new PropSetup.PickerItems(typeof(Parity)),
                            Value = device.Parity.ToString(),
                            ValueChanged = (string v) =>
                            {
                                device.Parity = (Parity)Enum.Parse(typeof(Parity), v);
                            }
                        });
                    }

                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigCashDrawer, int>(p => p.ReadTimeout, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigCashDrawer, int>(p => p.ReadTimeout, a => a.Description),
                        Value = device.ReadTimeout.ToString(),
                        IsNumeric = true,
                        ValueChanged = (string v) =>
                        {
                            // Same null-to-0 fallback as port and speed; this row sits outside the
                            // API check, so it is built for every USB driver type.
                            device.ReadTimeout = v.ToInt() ?? 0;
                        }
                    });
                }

            }

        }
        #endregion FillCashDrawerConfig
    }
}
