/*
 * Builds the editable settings rows for a display device on the setup page by reading the device's
 * ConfigDisplay and appending one PropSetup per setting to the shared PropList. Each row takes its
 * label and help text from the DisplayName and Description attributes on the matching
 * ConfigDisplay property. It shows the current value as text, and its ValueChanged callback writes
 * edits straight back into that same config object. Which rows appear depends on CommType,
 * UsbDriverType, UsbSNValid and CommService. Editing any of those four calls RefreshTable, so the
 * conditional rows can be evaluated again against the new value.
 */
#region

using System.ComponentModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sarah;
using Galviren.Devices.Drawer;
using Galviren.Devices.Display;
using Galviren.Devices.Printers;
using Galviren.Devices.Scanner;
using Galviren.Devices.ScaleWeight;
using Tools;
using Tools.ConvertObjects;
using Microsoft.Maui.Graphics;
using Wrap.Helpers;
using Wrap.Services;

#endregion

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    /// <summary>
    /// Rows are appended in a fixed order: display type, connection type, then the block for the
    /// chosen connection, the WebSocket styling block, and finally the two demo text rows, which
    /// are added for every connection type.
    /// </summary>
    private void FillDisplayConfig()
    {
        // The as cast yields null when the current device config is not a ConfigDisplay, and the
        // first device.DisplayType read below would then throw. This method therefore has to be
        // reached only for display devices. Every lambda below captures this same instance, so
        // edits land in the live config.
        var device = Device.ConfigDeviceInternal as ConfigDisplay;

        // The label and help text come from attributes read through the p => p.DisplayType
        // selector. Renaming the property or its attributes changes what the user sees here.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, DisplayType>
                (p => p.DisplayType, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, DisplayType>
                (p => p.DisplayType, a => a.Description),
            IsList = true,
            ListItems = new PropSetup.PickerItems(typeof(DisplayType)),
            Value = device.DisplayType.ToString(),
            ValueChanged = v =>
            {
                // Enum.Parse takes the member name shown in the picker, for example "Foo" becomes
                // DisplayType.Foo. A string that is not a member name throws ArgumentException. No
                // refresh follows, because nothing in this method branches on DisplayType.
                device.DisplayType = (DisplayType)Enum.Parse(typeof(DisplayType), v);
            },
            Orientation = PropSetup.OrientationType.Vertical
        });

        // The connection type row drives every conditional block below. Its picker is built by
        // SarahCommTypeFilter from both DisplayCommType and DisplayCommTypeAndroid, so it is not
        // simply every DisplayCommType member.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, DisplayCommType>
                (p => p.CommType, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, DisplayCommType>
                (p => p.CommType, a => a.Description),
            IsList = true,
            ListItems = SarahCommTypeFilter.Picker(typeof(DisplayCommType), typeof(DisplayCommTypeAndroid)),
            Value = device.CommType.ToString(),
            ValueChanged = v =>
            {
                // The value is parsed as DisplayCommType even though the picker was built from two
                // enum types. A chosen name must therefore also be a DisplayCommType member, or
                // Enum.Parse throws.
                device.CommType = (DisplayCommType)Enum.Parse(typeof(DisplayCommType), v);
                // Refreshing is required because the serial, USB, Android and WebSocket rows are
                // added only for particular CommType values. Without it, the table would keep
                // showing rows for the old connection type.
                RefreshTable();
            },
            Orientation = PropSetup.OrientationType.Vertical
        });

        // The COM, USB and Android checks compare one CommType value, so at most one of these
        // blocks adds rows.
        if (device.CommType == DisplayCommType.COMPort)
        {
            // The serial port rows come from a shared helper that receives the same config object.
            FillSerialPortProps(device);
        }

        if (device.CommType == DisplayCommType.USBPort)
        {
            // The driver choice decides whether the serial line parameters further down are shown,
            // so changing it also refreshes the table.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, UsbDriverType>
                    (p => p.UsbDriverType, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, UsbDriverType>
                    (p => p.UsbDriverType, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(UsbDriverType)),
                Value = device.UsbDriverType.ToString(),
                ValueChanged = v =>
                {
                    device.UsbDriverType = (UsbDriverType)Enum.Parse(typeof(UsbDriverType), v);
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });

            // The vendor id is displayed as uppercase hex without a prefix; for example, 1027
            // shows as "403". The edit is parsed back with ToIntFromHex, so the user types hex
            // digits rather than decimal.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                    (p => p.UsbVID, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                    (p => p.UsbVID, a => a.Description),
                Value = device.UsbVID.ToString("X"),
                IsString = true,
                ValueChanged = v => device.UsbVID = v.ToIntFromHex()
            });

            // The product id uses the same hex round trip as the vendor id, where 4660 is shown as
            // "1234" and "1234" is read back as 4660.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                    (p => p.UsbPID, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                    (p => p.UsbPID, a => a.Description),
                Value = device.UsbPID.ToString("X"),
                IsString = true,
                ValueChanged = v => device.UsbPID = v.ToIntFromHex()
            });
            // This is a switch row, so its state comes from ValueSwitch rather than Value. The
            // callback still receives a string and converts it with ToBool.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, bool>
                    (p => p.UsbSNValid, a => a.DisplayName),
                Description =
                    device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, bool>
                        (p => p.UsbSNValid, a => a.Description),
                IsSwitch = true,
                ValueSwitch = device.UsbSNValid,
                ValueChanged = v =>
                {
                    // The serial number row below is added only while this flag is true, so the
                    // table is refreshed to show or hide it after the toggle.
                    device.UsbSNValid = v.ToBool();
                    RefreshTable();
                }
            });
            // The serial number field exists only when matching by serial number is turned on.
            // Turning the switch off hides the row but leaves the stored UsbSN in the config.
            if (device.UsbSNValid)
            {
                // The serial number is kept as entered, with no trimming or conversion.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                        (p => p.UsbSN, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                        (p => p.UsbSN, a => a.Description),
                    Value = device.UsbSN,
                    IsString = true,
                    ValueChanged = v => device.UsbSN = v,
                    Orientation = PropSetup.OrientationType.Vertical
                });
            }

            // Port, speed, stop bits and parity are offered only for a non-default USB driver.
            // With the Default driver these values stay in the config but cannot be edited here.
            if (device.UsbDriverType != UsbDriverType.Default)
            {
                // When the input does not convert to an int, ToInt gives null and the port is
                // stored as 0. An empty field therefore becomes 0 rather than keeping the old
                // value.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                        (p => p.Port, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                        (p => p.Port, a => a.Description),
                    Value = device.Port.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.Port = v.ToInt() ?? 0
                });
                // An empty or non-numeric speed falls back to 0 in the same way as the port.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                        (p => p.Speed, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                        (p => p.Speed, a => a.Description),
                    Value = device.Speed.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.Speed = v.ToInt() ?? 0
                });
                // The picker and the parse both use Galviren.Comm.UsbSerialPort.StopBits, the same
                // type as the config property. The list names and the parsed values must come from
                // one enum for the round trip to work.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string,
                        ConfigDisplay, Galviren.Comm.UsbSerialPort.StopBits>
                        (p => p.StopBits, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string,
                        ConfigDisplay, Galviren.Comm.UsbSerialPort.StopBits>
                        (p => p.StopBits, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.StopBits)),
                    Value = device.StopBits.ToString(),
                    ValueChanged = v => device.StopBits =
                        (Galviren.Comm.UsbSerialPort.StopBits)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.StopBits), v)
                });
                // Parity follows the same pattern as stop bits: the picker lists the enum's member
                // names, and the chosen name is parsed back into the same enum type.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, Galviren.Comm.UsbSerialPort.Parity>
                        (p => p.Parity, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, Galviren.Comm.UsbSerialPort.Parity>
                        (p => p.Parity, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Comm.UsbSerialPort.Parity)),
                    Value = device.Parity.ToString(),
                    ValueChanged = v =>
                        device.Parity = (Galviren.Comm.UsbSerialPort.Parity)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.Parity), v)
                });
            }
        }
        
        else if (device.CommType == DisplayCommType.Android)
        {
            // The service choice controls whether the font rows below are shown, so it also
            // triggers a refresh.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, DisplayCommServiceAndroid>
                    (p => p.CommService, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, DisplayCommServiceAndroid>
                    (p => p.CommService, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(DisplayCommServiceAndroid)),
                Value = device.CommService.ToString(),
                ValueChanged = v =>
                {
                    // The value is parsed as DisplayCommServiceAndroid, the same enum that built
                    // the picker for this row.
                    device.CommService = (DisplayCommServiceAndroid)Enum.Parse(typeof(DisplayCommServiceAndroid), v);
                    // The refresh is needed because the font size and colour rows exist only while
                    // CommService is Service.
                    RefreshTable();
                },
                Orientation = PropSetup.OrientationType.Vertical
            });
            // The two font sizes and the font colour apply only to the Service mode. Other service
            // values show just the service picker.
            if (device.CommService == DisplayCommServiceAndroid.Service)
            {
                // A blank or non-numeric entry stores 0 as the first line's font size.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                        (p => p.FontSizeLine1, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                        (p => p.FontSizeLine1, a => a.Description),
                    Value = device.FontSizeLine1.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.FontSizeLine1 = v.ToInt() ?? 0
                });
                // The second line's size uses the same fallback to 0 when the input does not
                // convert.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                        (p => p.FontSizeLine2, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                        (p => p.FontSizeLine2, a => a.Description),
                    Value = device.FontSizeLine2.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.FontSizeLine2 = v.ToInt() ?? 0
                });
                // The font colour is picked from the DisplayFontColorAndroid member names and
                // parsed back by name.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, DisplayFontColorAndroid>
                        (p => p.FontColor, a => a.DisplayName),
                    Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, DisplayFontColorAndroid>
                        (p => p.FontColor, a => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(DisplayFontColorAndroid)),
                    Value = device.FontColor.ToString(),
                    ValueChanged = v => device.FontColor = (DisplayFontColorAndroid)Enum.Parse(typeof(DisplayFontColorAndroid), v),
                    Orientation = PropSetup.OrientationType.Vertical
                });
            }
        }
        
        // Both WebSocket variants share this block of layout and styling rows. It is a separate if
        // rather than part of the chain above, but the CommType values do not overlap, so no USB
        // or Android rows appear alongside it.
        if (device.CommType == DisplayCommType.WebSocketAndroid || device.CommType == DisplayCommType.WebSocketIOS)
        {
            // SectionIndex = 1 places this row in the second section with the other styling and
            // demo rows. Rows without a SectionIndex keep the PropSetup default.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, DisplayLayoutMode>
                    (p => p.DisplayLayoutMode, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, DisplayLayoutMode>
                    (p => p.DisplayLayoutMode, a => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(DisplayLayoutMode)),
                Value = device.DisplayLayoutMode.ToString(),
                ValueChanged = v => device.DisplayLayoutMode = (DisplayLayoutMode)Enum.Parse(typeof(DisplayLayoutMode), v),
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });

            // The language is stored as free text with no validation against a list of languages.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.DisplayLanguage, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.DisplayLanguage, a => a.Description),
                Value = device.DisplayLanguage,
                IsString = true,
                ValueChanged = v => device.DisplayLanguage = v,
                SectionIndex = 1
            });

            // Unlike the other numeric rows, a font size that does not convert falls back to 18
            // rather than 0. Clearing the field therefore gives a readable default.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, int>
                    (p => p.CSSBodyFontSize, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, int>
                    (p => p.CSSBodyFontSize, a => a.Description),
                Value = device.CSSBodyFontSize.ToString(),
                IsNumeric = true,
                ValueChanged = v => device.CSSBodyFontSize = v.ToInt() ?? 18,
                SectionIndex = 1
            });

            // Colour values are stored exactly as typed. The code does not parse or check them as
            // colours.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.CSSBgColor, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.CSSBgColor, a => a.Description),
                Value = device.CSSBgColor,
                IsString = true,
                ValueChanged = v => device.CSSBgColor = v,
                SectionIndex = 1
            });

            // The text colour is free text, handled the same way as the background colour.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.CSSTextColor, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.CSSTextColor, a => a.Description),
                Value = device.CSSTextColor,
                IsString = true,
                ValueChanged = v => device.CSSTextColor = v,
                SectionIndex = 1
            });

            // The panel background colour is stored verbatim, like the other colour fields.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.CSSPanelBgColor, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.CSSPanelBgColor, a => a.Description),
                Value = device.CSSPanelBgColor,
                IsString = true,
                ValueChanged = v => device.CSSPanelBgColor = v,
                SectionIndex = 1
            });

            // The panel text colour is stored verbatim, like the other colour fields.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.CSSPanelTextColor, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.CSSPanelTextColor, a => a.Description),
                Value = device.CSSPanelTextColor,
                IsString = true,
                ValueChanged = v => device.CSSPanelTextColor = v,
                SectionIndex = 1
            });
            
           
            // The background image reference is kept as free text and laid out vertically.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.CSSBodyBgImage, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.CSSBodyBgImage, a => a.Description),
                Value = device.CSSBodyBgImage,
                IsString = true,
                ValueChanged = v => device.CSSBodyBgImage = v,
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });
            // The demo URL is kept as free text, vertical and in section 1.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                    (p => p.DisplayDemoURL, a => a.DisplayName),
                Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                    (p => p.DisplayDemoURL, a => a.Description),
                Value = device.DisplayDemoURL,
                IsString = true,
                ValueChanged = v => device.DisplayDemoURL = v,
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });
        }
        // The two demo text rows are added for every connection type, outside all of the CommType
        // checks. They always land in section 1, even when no WebSocket styling rows precede them.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                (p => p.DemoText1, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                (p => p.DemoText1, a => a.Description),
            Value = device.DemoText1,
            IsString = true,
            ValueChanged = v => device.DemoText1 = v,
            Orientation = PropSetup.OrientationType.Vertical,
            SectionIndex = 1
        });
        // The second demo text is stored as typed, the same as the first.
        PropList.Add(new PropSetup
        {
            Name = device.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigDisplay, string>
                (p => p.DemoText2, a => a.DisplayName),
            Description = device.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigDisplay, string>
                (p => p.DemoText2, a => a.Description),
            Value = device.DemoText2,
            IsString = true,
            ValueChanged = v => device.DemoText2 = v,
            Orientation = PropSetup.OrientationType.Vertical,
            SectionIndex = 1
        });
    }
}
