/*
 * Builds the editable setup rows for a weight-scale device and appends them as PropSetup entries
 * to PropList. Each row's ValueChanged callback writes the edited text straight back into the same
 * config object. Which rows appear depends on the current CommType: serial port, serial service
 * and USB each add their own set. Callbacks for choices that decide the row set call RefreshTable.
 * Plain value edits only store the value.
 */
using System;
using System.ComponentModel;
using Galviren.Devices;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;
using Sarah;

namespace Wrap.ViewModels
{
    public partial class SarahSetupDevicePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Precondition: Device.ConfigDeviceInternal must be a ConfigScaleWeight. Otherwise the
        /// `as` cast gives null and the first device access throws NullReferenceException.
        /// </summary>
        private void FillWeightScaleConfig()
        {
            // Every lambda below captures this one device reference, so each edit lands on the
            // live config object and no copy is made here.
            var device = Device.ConfigDeviceInternal as Galviren.Devices.ScaleWeight.ConfigScaleWeight;
            // CommType
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue(
                    (p) => p.CommType,
                    a => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.CommType,
                    (a) => a.Description),
                IsList = true,
                ListItems = SarahCommTypeFilter.Picker(typeof(Galviren.Devices.ScaleWeight.ScaleCommType), typeof(Galviren.Devices.ScaleWeight.ScaleCommTypeAndroid)),
                Value = device.CommType.ToString(),
                ValueChanged = (v) =>
                {
                    // The picker value is the enum name that ToString produced, so Enum.Parse maps
                    // it back. A name outside ScaleCommType throws ArgumentException. RefreshTable
                    // follows because CommType selects which of the blocks below add rows.
                    device.CommType=(Galviren.Devices.ScaleWeight.ScaleCommType)Enum.Parse(typeof(Galviren.Devices.ScaleWeight.ScaleCommType), v);
                    this.RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // Each block tests CommType against a single value. The rows a user sees after the
            // CommType row come only from the block or blocks whose value matches.
            if (device.CommType == Galviren.Devices.ScaleWeight.ScaleCommType.CommSerialPort)
            {
                // This protocol picker draws its items from two enum types through
                // SarahCommTypeFilter.Picker. The USB block below lists only
                // ScaleCommProtocolAndroid.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue(
                        (p) => p.ScaleProtocol, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.ScaleProtocol,
                        (a) => a.Description),
                    IsList = true,
                    ListItems = SarahCommTypeFilter.Picker(typeof(Galviren.Devices.ScaleWeight.ScaleCommProtocol), typeof(Galviren.Devices.ScaleWeight.ScaleCommProtocolAndroid)),
                    Value = device.ScaleProtocol.ToString(),
                    ValueChanged = (v) =>
                    {
                        // Enum.Parse maps the chosen name back to ScaleCommProtocol; a name that
                        // is not a member of that enum throws ArgumentException. The refresh
                        // rebuilds the rows after the protocol change.
                        device.ScaleProtocol = (Galviren.Devices.ScaleWeight.ScaleCommProtocol)Enum.Parse(typeof(Galviren.Devices.ScaleWeight.ScaleCommProtocol), v);
                        this.RefreshTable();
                    },
                    Orientation = PropSetup.OrientationType.Vertical
                });
                // The shared serial-port rows are appended after the protocol row and receive the
                // same device object, so their edits also write into it.
                FillSerialPortProps(device);
            }
            if (device.CommType == Galviren.Devices.ScaleWeight.ScaleCommType.CommSerialService)
            {
                // The service row is the only row this method adds for the serial-service
                // transport.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue(
                       (p) => p.CommService, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.CommService,
                        (a) => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.ScaleWeight.ScaleCommServiceAndroid)),
                    Value = device.CommService.ToString(),
                    ValueChanged = (v) =>
                    {
                        // The chosen name is parsed as ScaleCommServiceAndroid, the same enum the
                        // picker items came from, so any listed name parses.
                        device.CommService = (Galviren.Devices.ScaleWeight.ScaleCommServiceAndroid)Enum.Parse(typeof(Galviren.Devices.ScaleWeight.ScaleCommServiceAndroid), v);
                        this.RefreshTable();
                    },
                    Orientation = PropSetup.OrientationType.Vertical
                });
            }
            if (device.CommType == Galviren.Devices.ScaleWeight.ScaleCommType.CommUsb)
            {
                // For USB, the protocol row comes first, then driver type, the ids, the
                // serial-number rows, the optional port settings and finally the read timeout.
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue(
                        (p) => p.ScaleProtocol, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.ScaleProtocol,
                        (a) => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.ScaleWeight.ScaleCommProtocolAndroid)),
                    Value = device.ScaleProtocol.ToString(),
                    ValueChanged = (v) =>
                    {
                        device.ScaleProtocol = (Galviren.Devices.ScaleWeight.ScaleCommProtocol)Enum.Parse(typeof(Galviren.Devices.ScaleWeight.ScaleCommProtocol), v);
                        this.RefreshTable();
                    },
                    Orientation = PropSetup.OrientationType.Vertical
                });
                if (device.CommType == Galviren.Devices.ScaleWeight.ScaleCommType.CommUsb)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue(
                    (p) => p.UsbDriverType, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.UsbDriverType,
                    (a) => a.Description),
                        IsList = true,
                        ListItems = new PropSetup.PickerItems(typeof(Sarah.UsbDriverType)),
                        Value = device.UsbDriverType.ToString(),
                        ValueChanged = (v) =>
                        {
                            // A refresh is needed because the port, speed, stop-bit and parity
                            // rows appear only when the driver type is not UsbSystemDefined.
                            device.UsbDriverType = (Sarah.UsbDriverType)Enum.Parse(typeof(Sarah.UsbDriverType), v);
                            this.RefreshTable();
                        },
                        Orientation = PropSetup.OrientationType.Vertical
                    });
                    // The id is shown and read back as hex.
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue(
                    (p) => p.UsbVID, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.UsbVID,
                    (a) => a.Description),
                        Value = device.UsbVID.ToString("X"),
                        IsString = true,
                        ValueChanged = (v) =>
                        {
                            // Example: a VID of 0x1A86 is shown as "1A86", and typing "1A86" back
                            // stores 1*4096 + 10*256 + 8*16 + 6 = 6790. No refresh is made, since
                            // the id does not change which rows exist.
                            device.UsbVID = HexDump.ToIntFromHex(v, 0);
                        }
                    });

                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue(
                    (p) => p.UsbPID, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.UsbPID,
                    (a) => a.Description),
                        Value = device.UsbPID.ToString("X"),
                        IsString = true,
                        ValueChanged = (v) =>
                        {
                            // This works like the VID row: the value is shown and read back as
                            // hex, and falls back to 0.
                            device.UsbPID = HexDump.ToIntFromHex(v, 0);
                        }
                    });

                    // This switch row carries its state in ValueSwitch rather than Value, but the
                    // callback still receives a string.
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue(
                    (p) => p.UsbSNValid, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.UsbSNValid,
                    (a) => a.Description),
                        IsSwitch = true,
                        ValueSwitch = device.UsbSNValid,
                        ValueChanged = (v) =>
                        {
                            // ToBool(false) turns the callback's string into a bool and yields
                            // false as the default. The refresh adds or removes the serial-number
                            // text row that follows.
                            device.UsbSNValid = v.ToBool(false);
                            RefreshTable();
                        },
                    });
                    // The serial-number row exists only while the switch is on. Turning the switch
                    // off hides the row but leaves the stored UsbSN untouched.
                    if (device.UsbSNValid)
                    {
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue(
                        (p) => p.UsbSN, (a) => a.DisplayName),
                            Description = device.GetPropertyAttributeValue((p) => p.UsbSN,
                        (a) => a.Description),
                            Value = device.UsbSN,
                            IsString = true,
                            ValueChanged = (v) =>
                            {
                                // The text is stored exactly as entered, with no trimming or
                                // validation here.
                                device.UsbSN = v;
                            },
                            Orientation = PropSetup.OrientationType.Vertical
                        });
                    }
                    // Port, speed, stop bits and parity are offered only for driver types other
                    // than UsbSystemDefined. Values set earlier stay in the config when these rows
                    // are hidden.
                    if (device.UsbDriverType != UsbDriverType.UsbSystemDefined)
                    {
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue(
                                (p) => p.Port, (a) => a.DisplayName),
                            Description = device.GetPropertyAttributeValue((p) => p.Port,
                                (a) => a.Description),
                            Value = device.Port.ToString(),
                            IsNumeric = true,
                            ValueChanged = (v) =>
                            {
                                // ToInt returns a nullable int, and GetValueOrDefault turns a
                                // missing value into 0. So text that yields no number sets Port to
                                // 0 instead of keeping the old port.
                                device.Port = v.ToInt().GetValueOrDefault();
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue(
                                (p) => p.Speed, (a) => a.DisplayName),
                            Description = device.GetPropertyAttributeValue((p) => p.Speed,
                                (a) => a.Description),
                            Value = device.Speed.ToString(),
                            IsNumeric = true,
                            ValueChanged = (v) =>
                            {
                                // This works like the port row: text that yields no number sets
                                // Speed to 0.
                                device.Speed = v.ToInt().GetValueOrDefault();
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue(
                                (p) => p.StopBits, (a) => a.DisplayName),
                            Description = device.GetPropertyAttributeValue((p) => p.StopBits,
                                (a) => a.Description),
                            IsList = true,
                            ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.StopBits)),
                            Value = device.StopBits.ToString(),
                            ValueChanged = (v) =>
                            {
                                // The stop-bit names come from the UsbSerialPort enum, so the
                                // picker and the parse use the same type. No refresh is made
                                // because no row depends on this value.
                                device.StopBits = (Galviren.Comm.UsbSerialPort.StopBits)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.StopBits), v);
                            }
                        });
                        PropList.Add(new PropSetup()
                        {
                            Name = device.GetPropertyAttributeValue(
                                (p) => p.Parity, (a) => a.DisplayName),
                            Description = device.GetPropertyAttributeValue((p) => p.Parity,
                                (a) => a.Description),
                            IsList = true,
                            ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.Parity)),
                            Value = device.Parity.ToString(),
                            ValueChanged = (v) =>
                            {
                                // Parity is parsed from the same enum that filled its picker. A
                                // name outside that enum throws ArgumentException.
                                device.Parity = (Galviren.Comm.UsbSerialPort.Parity)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.Parity), v);
                            }
                        });
                    }
                    // The read-timeout row sits outside the driver-type check, so every USB setup
                    // shows it whatever driver is chosen.
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue(
                                (p) => p.ReadTimeout, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.ReadTimeout,
                                (a) => a.Description),
                        Value = device.ReadTimeout.ToString(),
                        IsNumeric = true,
                        ValueChanged = (v) =>
                        {
                            // As with port and speed, text that yields no number stores 0 as the
                            // timeout.
                            device.ReadTimeout = v.ToInt().GetValueOrDefault();
                        }
                    });
                }
            }
        }
    }
}
