/*
 * Builds the scanner rows of the device setup page by reading the device's config as a
 * ConfigScanner and appending PropSetup entries to PropList. Each entry takes its label and help
 * text from the property's DisplayName and Description attributes, shows the current value, and
 * has a ValueChanged callback that writes the edited value back onto that same config object. The
 * rows in between depend on CommType: serial port, extern, Bluetooth or BLE, USB or INTERBASE. The
 * scanner type row always comes first and the data send type row always comes last. Edits that
 * change which rows apply call RefreshTable, because the branch choices are read only while the
 * list is being filled.
 */
using System.ComponentModel;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;

namespace Wrap.ViewModels;
public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Appends to PropList without clearing it, so whatever calls this decides what the list
    /// already holds. Every condition below is checked against the config values at the moment of
    /// the call, not at the moment of later edits.
    /// </summary>
    private void FillScannerConfig()
    {
        // The as cast yields null when the config is not a ConfigScanner, and the next statement
        // reads device.ScannerType, so this must only run for scanner devices.
        var device = Device.ConfigDeviceInternal as Galviren.Devices.Scanner.ConfigScanner;
        // The picker lists the names of ScannerType and shows the current name via ToString.
        // Enum.Parse turns the chosen string back into the enum, so picker items must match enum
        // names exactly; an unknown name makes Enum.Parse throw.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerType>(p => p.ScannerType, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerType>(p => p.ScannerType, a => a.Description),
            IsList = true,
            ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Scanner.ScannerType)),
            Value = device.ScannerType.ToString(),
            ValueChanged = v => device.ScannerType = (Galviren.Devices.Scanner.ScannerType)Enum.Parse(typeof(Galviren.Devices.Scanner.ScannerType), v),
            Orientation = PropSetup.OrientationType.Vertical
        });
        // The items come from SarahCommTypeFilter.Picker, which is given both ScannerCommType and
        // ScannerCommTypeAndroid. The result is still parsed as ScannerCommType, so each item the
        // helper yields must be a ScannerCommType name.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerCommType>(p => p.CommType, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerCommType>(p => p.CommType, a => a.Description),
            IsList = true,
            ListItems = SarahCommTypeFilter.Picker(typeof(Galviren.Devices.Scanner.ScannerCommType), typeof(Galviren.Devices.Scanner.ScannerCommTypeAndroid)),
            Value = device.CommType.ToString(),
            ValueChanged = v =>
            {
                // The new type is stored before RefreshTable runs, so the rebuild can read it.
                // Changing the comm type swaps the whole middle block of rows.
                device.CommType = (Galviren.Devices.Scanner.ScannerCommType)Enum.Parse(typeof(Galviren.Devices.Scanner.ScannerCommType), v);
                RefreshTable();
            },
            Orientation = PropSetup.OrientationType.Vertical
        });
        // At most one branch below adds rows. A comm type not named here gets only the scanner
        // type, comm type and data send type rows.
        if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.SerialPort)
        {
            // The serial-port rows come from a shared helper that receives this same config
            // object, so its edits land on the same device.
            FillSerialPortProps(device);
        }
        else if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.Extern)
        {
            // The extern codes are edited as free text and stored verbatim, with no parsing or
            // validation here.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.ExternScannerCodes, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.ExternScannerCodes, a => a.Description),
                Value = device.ExternScannerCodes,
                IsString = true,
                ValueChanged = v => device.ExternScannerCodes = v
            });
        }
        else if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.Bluetooth || device.CommType == Galviren.Devices.Scanner.ScannerCommType.BlueLE)
        {
            // Bluetooth and BLE share the name and address rows. Both are plain strings written
            // straight back to the config.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BtName, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BtName, a => a.Description),
                Value = device.BtName,
                IsString = true,
                ValueChanged = v => device.BtName = v
            });
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BtAddress, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BtAddress, a => a.Description),
                Value = device.BtAddress,
                IsString = true,
                ValueChanged = v => device.BtAddress = v
            });
            // Only BLE adds the auto-connect switch and the debug-only identifier rows; classic
            // Bluetooth stops after the address.
            if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.BlueLE)
            {
                // The switch reports its state as a string, which ToBool converts before it is
                // stored. No refresh follows, because nothing in this method depends on
                // BLEAutoConnect.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, bool>(p => p.BLEAutoConnect, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, bool>(p => p.BLEAutoConnect, a => a.Description),
                    IsSwitch = true,
                    ValueSwitch = device.BLEAutoConnect,
                    ValueChanged = v => device.BLEAutoConnect = v.ToBool()
                });
                // These three rows appear only when the global debug flag is set. They are shown
                // with IsEnabled false, so they are read-only in the UI even though ValueChanged
                // is still wired.
                if (Sarah.GlobalSarah.IsDebugMode)
                {
                    PropList.Add(new PropSetup
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLEGuid, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLEGuid, a => a.Description),
                        Value = device.BLEGuid,
                        IsText = true,
                        IsEnabled = false,
                        ValueChanged = v => device.BLEGuid = v
                    });
                    PropList.Add(new PropSetup
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLEService, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLEService, a => a.Description),
                        Value = device.BLEService,
                        IsText = true,
                        IsEnabled = false,
                        ValueChanged = v => device.BLEService = v
                    });
                    PropList.Add(new PropSetup
                    {
                        Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLENotify, a => a.DisplayName),
                        Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.BLENotify, a => a.Description),
                        Value = device.BLENotify,
                        IsText = true,
                        IsEnabled = false,
                        ValueChanged = v => device.BLENotify = v
                    });
                }
            }
        }
        else if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.Usb)
        {
            // Changing the driver refreshes the table because the port, speed, stop bits and
            // parity rows appear only when the driver is not None.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Sarah.UsbDriverType>(p => p.UsbDriverType, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Sarah.UsbDriverType>(p => p.UsbDriverType, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(Sarah.UsbDriverType)),
                Value = device.UsbDriverType.ToString(),
                ValueChanged = v =>
                {
                    // The value is stored first so the refresh sees the new driver when it
                    // re-evaluates the None check below.
                    device.UsbDriverType = (Sarah.UsbDriverType)Enum.Parse(typeof(Sarah.UsbDriverType), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // The vendor ID is shown in uppercase hex without a prefix; for example 1234 appears
            // as "4D2". ToIntFromHex turns the edited text back into an int, so the user types hex
            // digits, not decimal.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.UsbVID, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.UsbVID, a => a.Description),
                Value = device.UsbVID.ToString("X"),
                IsString = true,
                ValueChanged = v => device.UsbVID = v.ToIntFromHex()
            });
            // The product ID uses the same hex round trip as the vendor ID.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.UsbPID, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.UsbPID, a => a.Description),
                Value = device.UsbPID.ToString("X"),
                IsString = true,
                ValueChanged = v => device.UsbPID = v.ToIntFromHex()
            });
            // Toggling this switch refreshes the table so the serial-number row below appears or
            // disappears.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, bool>(p => p.UsbSNValid, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, bool>(p => p.UsbSNValid, a => a.Description),
                IsSwitch = true,
                ValueSwitch = device.UsbSNValid,
                ValueChanged = v =>
                {
                    // Stored before RefreshTable so the UsbSNValid check below sees the new state.
                    device.UsbSNValid = v.ToBool();
                    RefreshTable();
                }
            });
            // The serial-number text row is added only while the switch was on at fill time.
            // Turning it off hides the row but leaves the stored UsbSN unchanged.
            if (device.UsbSNValid)
            {
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.UsbSN, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, string>(p => p.UsbSN, a => a.Description),
                    Value = device.UsbSN,
                    IsString = true,
                    ValueChanged = v => device.UsbSN = v,
                    Orientation = PropSetup.OrientationType.Vertical
                });
            }
            // Port, speed, stop bits and parity are offered only when a USB driver other than None
            // is selected.
            if (device.UsbDriverType != Sarah.UsbDriverType.None)
            {
                // ToInt gives a nullable result. When it yields no value, GetValueOrDefault stores
                // 0 rather than keeping the old port.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.Port, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.Port, a => a.Description),
                    Value = device.Port.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.Port = v.ToInt().GetValueOrDefault()
                });
                // Speed uses the same conversion as Port, so text that ToInt cannot turn into a
                // number is stored as 0.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.Speed, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.Speed, a => a.Description),
                    Value = device.Speed.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.Speed = v.ToInt().GetValueOrDefault()
                });
                // The stop bits picker lists the UsbSerialPort StopBits names and parses the
                // choice back with Enum.Parse, so picker items must match those names exactly.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Comm.UsbSerialPort.StopBits>(p => p.StopBits, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Comm.UsbSerialPort.StopBits>(p => p.StopBits, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.StopBits)),
                    Value = device.StopBits.ToString(),
                    ValueChanged = v => device.StopBits = (Galviren.Comm.UsbSerialPort.StopBits)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.StopBits), v)
                });
                // Parity works like stop bits, using the UsbSerialPort Parity enum.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Comm.UsbSerialPort.Parity>(p => p.Parity, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Comm.UsbSerialPort.Parity>(p => p.Parity, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.Parity)),
                    Value = device.Parity.ToString(),
                    ValueChanged = v => device.Parity = (Galviren.Comm.UsbSerialPort.Parity)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.Parity), v)
                });
            }
            // The read timeout row is added for every USB configuration, whatever the driver. Text
            // that ToInt cannot convert is stored as 0.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.ReadTimeout, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, int>(p => p.ReadTimeout, a => a.Description),
                Value = device.ReadTimeout.ToString(),
                IsNumeric = true,
                ValueChanged = v => device.ReadTimeout = v.ToInt().GetValueOrDefault()
            });
        }
        else if (device.CommType == Galviren.Devices.Scanner.ScannerCommType.INTERBASE)
        {
            // The INTERBASE branch offers only the comm service picker, built from
            // ScannerCommServiceAndroid.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerCommServiceAndroid>(p => p.CommService, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerCommServiceAndroid>(p => p.CommService, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Scanner.ScannerCommServiceAndroid)),
                Value = device.CommService.ToString(),
                ValueChanged = v =>
                {
                    // The service is stored before RefreshTable, matching the order used by the
                    // other pickers that trigger a rebuild.
                    device.CommService = (Galviren.Devices.Scanner.ScannerCommServiceAndroid)Enum.Parse(typeof(Galviren.Devices.Scanner.ScannerCommServiceAndroid), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
        }
        // The data send type row is added after every branch, so it is always the last row.
        // Changing it does not refresh the table.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerDataSendType>(p => p.ScannerDataSendType, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, Galviren.Devices.Scanner.ConfigScanner, Galviren.Devices.Scanner.ScannerDataSendType>(p => p.ScannerDataSendType, a => a.Description),
            IsList = true,
            ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.Scanner.ScannerDataSendType)),
            Value = device.ScannerDataSendType.ToString(),
            ValueChanged = v => device.ScannerDataSendType = (Galviren.Devices.Scanner.ScannerDataSendType)Enum.Parse(typeof(Galviren.Devices.Scanner.ScannerDataSendType), v),
            Orientation = PropSetup.OrientationType.Vertical
        });
    }
}
