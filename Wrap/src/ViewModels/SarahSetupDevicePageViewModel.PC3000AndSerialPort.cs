/*
 * Builds the editable setting rows (PropSetup entries added to PropList) for a PC3000
 * configuration and for the serial-port settings of any device configuration. FillPC3000Config
 * reads the configuration object held by Device and adds one row per setting, taking each label
 * and help text from the property's DisplayName and Description attributes. Each row's
 * ValueChanged callback writes the edited value straight back into that same object. Some rows are
 * added only when the connection type is TCP or the drawer switch is on, and those two callbacks
 * also call RefreshTable, because which rows exist depends on their values. The serial helpers
 * find properties by name through reflection and skip any the object lacks, and
 * FillDeviceSerialPort copies a picked port into the configuration and switches its connection
 * type to RS232.
 */
using CommunityToolkit.Mvvm.Input;
using Sarah;
using Galviren.Comm.UsbSerialPort;
using Galviren.Devices.PC3000;
using System.Linq;
using System.Reflection;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;
using System.ComponentModel;

namespace Wrap.ViewModels
{
    public partial class SarahSetupDevicePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Requires Device.ConfigDeviceInternal to be a ConfigPC3000EKasa: the as-cast below yields
        /// null for any other type, and reading device.CommunicationType for the first row would
        /// then throw. Rows are appended in the order added here, so moving a block changes where
        /// it appears.
        /// </summary>
        private void FillPC3000Config()
        {
            // Every callback below captures this reference, so edits change the live configuration
            // object as soon as they are made.
            var device = Device.ConfigDeviceInternal as ConfigPC3000EKasa;

            // The picker lists the enum's names, and the chosen name is parsed back with
            // Enum.Parse. For example, picking "TCP" stores PtcCommType.TCP and calls
            // RefreshTable, since the TCP-only rows below depend on it.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.CommunicationType, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.CommunicationType, (DescriptionAttribute a) => a.Description),
                IsEnabled = true,
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.PC3000.PtcCommType)),
                Value = device.CommunicationType.ToString(),
                ValueChanged = v => { device.CommunicationType = (Galviren.Devices.PC3000.PtcCommType)Enum.Parse(typeof(Galviren.Devices.PC3000.PtcCommType), v); RefreshTable(); }
            });

            // The protocol, address, port and timeout rows are shown only for TCP.
            if (device.CommunicationType == Galviren.Devices.PC3000.PtcCommType.TCP)
            {
                // Unlike the connection type, changing the protocol does not call RefreshTable,
                // because no row depends on it.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue(p => p.Protocol, (DisplayNameAttribute a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue(p => p.Protocol, (DescriptionAttribute a) => a.Description),
                    IsEnabled = true,
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(Galviren.Devices.PC3000.PtcCommProtocol)),
                    Value = device.Protocol.ToString(),
                    ValueChanged = v => device.Protocol = (Galviren.Devices.PC3000.PtcCommProtocol)Enum.Parse(typeof(Galviren.Devices.PC3000.PtcCommProtocol), v)
                });

                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue(p => p.IpAddress, (DisplayNameAttribute a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue(p => p.IpAddress, (DescriptionAttribute a) => a.Description),
                    Value = device.IpAddress,
                    IsString = true,
                    ValueChanged = v => device.IpAddress = v
                });

                // ToInt gives a nullable int, and GetValueOrDefault turns a missing value into 0.
                // Whenever ToInt yields no value, the port becomes 0 rather than keeping its old
                // number.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue(p => p.TcpPort, (DisplayNameAttribute a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue(p => p.TcpPort, (DescriptionAttribute a) => a.Description),
                    Value = device.TcpPort.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.TcpPort = v.ToInt().GetValueOrDefault()
                });

                // Follows the same int conversion as the port row, so a value ToInt cannot read
                // sets the timeout to 0.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue(p => p.ReadTimeout, (DisplayNameAttribute a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue(p => p.ReadTimeout, (DescriptionAttribute a) => a.Description),
                    Value = device.ReadTimeout.ToString(),
                    IsNumeric = true,
                    ValueChanged = v => device.ReadTimeout = v.ToInt().GetValueOrDefault()
                });
            }

            // This numeric row and the two line-length rows after it are shown for every
            // connection type.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.PrintCharSizeInt, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.PrintCharSizeInt, (DescriptionAttribute a) => a.Description),
                Value = device.PrintCharSizeInt.ToString(),
                IsNumeric = true,
                ValueChanged = v => device.PrintCharSizeInt = v.ToInt().GetValueOrDefault()
            });

            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.FontALineLength, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.FontALineLength, (DescriptionAttribute a) => a.Description),
                Value = device.FontALineLength.ToString(),
                IsNumeric = true,
                ValueChanged = v => device.FontALineLength = v.ToInt().GetValueOrDefault()
            });

            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.FontBLineLength, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.FontBLineLength, (DescriptionAttribute a) => a.Description),
                Value = device.FontBLineLength.ToString(),
                IsNumeric = true,
                ValueChanged = v => device.FontBLineLength = v.ToInt().GetValueOrDefault()
            });

            // Switch rows carry their state in ValueSwitch instead of Value, but the callback
            // still receives the same parameter as text rows and converts it with ToBool.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.DisableFormating, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.DisableFormating, (DescriptionAttribute a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.DisableFormating,
                ValueChanged = v => device.DisableFormating = v.ToBool()
            });

            // Calls RefreshTable because the drawer-codes row just below is added only while this
            // switch is on.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.OpenDrawerAfterPrint, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.OpenDrawerAfterPrint, (DescriptionAttribute a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.OpenDrawerAfterPrint,
                ValueChanged = v => { device.OpenDrawerAfterPrint = v.ToBool(); RefreshTable(); }
            });

            if (device.OpenDrawerAfterPrint)
            {
                // The codes are kept as a plain string, so their format is not checked here.
                PropList.Add(new PropSetup
                {
                    Name = device.GetPropertyAttributeValue(p => p.ExternalDrawerCodes, (DisplayNameAttribute a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue(p => p.ExternalDrawerCodes, (DescriptionAttribute a) => a.Description),
                    Value = device.ExternalDrawerCodes,
                    IsString = true,
                    ValueChanged = v => device.ExternalDrawerCodes = v
                });
            }

            // SectionIndex 1 places this and the following rows in a separate section. Vertical
            // orientation suits the multi-line banner and footer text.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.DocumentBanner, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.DocumentBanner, (DescriptionAttribute a) => a.Description),
                Value = device.DocumentBanner,
                IsText = true,
                ValueChanged = v => device.DocumentBanner = v,
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });

            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.DocumentFoot, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.DocumentFoot, (DescriptionAttribute a) => a.Description),
                Value = device.DocumentFoot,
                IsText = true,
                ValueChanged = v => device.DocumentFoot = v,
                Orientation = PropSetup.OrientationType.Vertical,
                SectionIndex = 1
            });

            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.ExternDisplayCodes, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.ExternDisplayCodes, (DescriptionAttribute a) => a.Description),
                Value = device.ExternDisplayCodes,
                IsString = true,
                ValueChanged = v => device.ExternDisplayCodes = v,
                SectionIndex = 1
            });

            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.NoEKasaNeeded, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.NoEKasaNeeded, (DescriptionAttribute a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.NoEKasaNeeded,
                ValueChanged = v => device.NoEKasaNeeded = v.ToBool(),
                SectionIndex = 1
            });

            // The last row added, so it appears at the end of section 1.
            PropList.Add(new PropSetup
            {
                Name = device.GetPropertyAttributeValue(p => p.IsDebug, (DisplayNameAttribute a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue(p => p.IsDebug, (DescriptionAttribute a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.IsDebug,
                ValueChanged = v => device.IsDebug = v.ToBool(),
                SectionIndex = 1
            });
        }

        /// <summary>
        /// Accepts a configuration of any type. Each helper looks up its property by exact name and
        /// does nothing if it is missing, so one list serves different device classes. The call
        /// order fixes the row order.
        /// </summary>
        private void FillSerialPortProps(object? device)
        {
            AddIntProp(device, "Port");
            AddIntProp(device, "Speed");
            AddIntProp(device, "DataBits");
            AddEnumProp(device, "StopBits", typeof(StopBits));
            AddEnumProp(device, "Parity", typeof(Parity));
            AddIntProp(device, "ReadTimeout");
        }

        /// <summary>
        /// Adds nothing when device is null or has no property with this name. The property must
        /// accept an int, because the callback passes a boxed int to SetValue, and text ToInt
        /// cannot read is written as 0.
        /// </summary>
        private void AddIntProp(object? device, string propertyName)
        {
            var pi = device?.GetType().GetProperty(propertyName);
            if (pi == null) return;
            // Value is null when the property currently holds null, and otherwise is its ToString
            // text.
            PropList.Add(new PropSetup
            {
                Name = PropDisplayName(pi),
                Description = PropDescription(pi),
                Value = pi.GetValue(device)?.ToString(),
                IsNumeric = true,
                ValueChanged = v => pi.SetValue(device, v.ToInt().GetValueOrDefault())
            });
        }

        /// <summary>
        /// enumType must be the property's own type: the picker lists its names, and the callback
        /// parses the chosen name with Enum.Parse before passing it to SetValue.
        /// </summary>
        private void AddEnumProp(object? device, string propertyName, Type enumType)
        {
            var pi = device?.GetType().GetProperty(propertyName);
            if (pi == null) return;
            PropList.Add(new PropSetup
            {
                Name = PropDisplayName(pi),
                Description = PropDescription(pi),
                IsList = true,
                ListItems = new PropSetup.PickerItems(enumType),
                Value = pi.GetValue(device)?.ToString(),
                ValueChanged = v => pi.SetValue(device, Enum.Parse(enumType, v))
            });
        }

        /// <summary>
        /// Does nothing for a null port, a missing configuration, or a configuration lacking either
        /// the connection-type or the Port property.
        /// </summary>
        private void FillDeviceSerialPort(SerialPortItem serialPort)
        {
            if (serialPort == null) return;

            // Unlike FillPC3000Config, this works with any configuration type through reflection.
            var device = Device?.ConfigDeviceInternal;
            if (device == null) return;

            var deviceType = device.GetType();

            // Set communication type to RS232 if available
            var commProp = deviceType.GetProperty("CommType") ?? deviceType.GetProperty("CommunicationType");
            // Both properties must exist; finding only one of them makes the method return before
            // anything is written.
            var portProp = deviceType.GetProperty("Port");
            
            if (commProp == null || portProp == null) return;

            // Only connection-type enums that define a member named "RS232" (in any case) are
            // switched; for any other device the picked serial port is ignored and nothing is
            // written, so the selection has no effect.
            var rs232 = Enum.GetNames(commProp.PropertyType).FirstOrDefault(n => n.Equals("RS232", StringComparison.OrdinalIgnoreCase));
            // The comparison ignores case, so an enum member named Rs232 also matches. Its exact
            // spelling is then reused for the parse below.
            if (rs232 == null) return;

            // The connection type is set before the port, and RefreshTable runs last so the rows
            // are rebuilt from both new values. portProp must accept the type of PortNo.
            commProp.SetValue(device, Enum.Parse(commProp.PropertyType, rs232));
            portProp.SetValue(device, serialPort.PortNo);
            RefreshTable();
        }

        /// <summary>
        /// Falls back to the bare property name, such as "Speed", so a row always has a label even
        /// without a DisplayName attribute.
        /// </summary>
        private static string? PropDisplayName(PropertyInfo pi)
        {
            return pi.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? pi.Name;
        }

        /// <summary>
        /// Returns null when the property has no Description attribute, with no fallback.
        /// </summary>
        private static string? PropDescription(PropertyInfo pi)
        {
            return pi.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
        }
    }
}
