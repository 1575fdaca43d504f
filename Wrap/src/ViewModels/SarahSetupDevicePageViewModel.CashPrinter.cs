/*
 * Builds the editable settings rows for a cash printer device. One method reads the device's
 * CashPrinterConfig and appends PropSetup entries to PropList. Each entry takes its label and help
 * text from the DisplayName and Description attributes of the config property it edits. Which rows
 * appear depends on current config values: the communication type, the USB driver, the serial
 * number flag, the drawer connector and the discount flag. Each row's ValueChanged callback writes
 * the edited value straight back into the same config object. Callbacks for choices that decide
 * the row set then call RefreshTable, and the rows from PrintItemsHeader onward are placed in
 * section 1.
 */
using Artemis.Shared;
using Callisto.Api.Core;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Sarah;
using Galviren.Devices;
using Galviren.Devices.ScaleWeight;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text.Json;
using Tools;
using Tools.ConvertObjects;
using Wrap.Helpers;
using Galviren.Devices.Printers;

namespace Wrap.ViewModels;

#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
#pragma warning disable CA1506 // Avoid excessive class coupling
public partial class SarahSetupDevicePageViewModel : BaseViewModel
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
#pragma warning restore CA1506 // Avoid excessive class coupling
{
    /// <summary>
    /// Appends the cash printer rows to PropList in display order. It never clears PropList, so
    /// calling it twice on the same list appends every row twice. Each row captures
    /// cashPrinterDevice in its lambdas and reads the config's current values once, when the row is
    /// built.
    /// </summary>
    private void FillCashPrinterConfig()
    {
      // The as cast yields null when ConfigDeviceInternal is not a CashPrinterConfig, and the
      // first member access below would then throw NullReferenceException. So this method must
      // only run for cash printer devices. The cast copies the reference, not the object, so every
      // ValueChanged lambda below changes the device's own config instance.
      CashPrinterConfig cashPrinterDevice = Device.ConfigDeviceInternal as CashPrinterConfig;
      // This is the communication type picker. Its items come from SarahCommTypeFilter.Picker,
      // which is given both CashPrinterCommType and CashPrinterCommTypeAndroid. The selection is
      // parsed back as CashPrinterCommType only, so every item the picker offers must be a
      // CashPrinterCommType member name, or Enum.Parse throws ArgumentException.
      PropList.Add(  new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, CashPrinterCommType>(p => p.CommType, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, CashPrinterCommType>(p => p.CommType, a => a.Description),
          IsList = true,
          ListItems = SarahCommTypeFilter.Picker(typeof(CashPrinterCommType), typeof(CashPrinterCommTypeAndroid)),
          Value = cashPrinterDevice.CommType.ToString(),
          ValueChanged = v =>
          {
              // This Enum.Parse overload matches member names case-sensitively, so the picker text
              // must equal a name exactly, for example "Tcp". The parsed value replaces CommType
              // before the rebuild.
              cashPrinterDevice.CommType = (CashPrinterCommType)Enum.Parse(typeof(CashPrinterCommType), v);
              // The rows added below for the transport were chosen for the old CommType.
              // RefreshTable follows so the row set can be rebuilt for the newly selected
              // transport.
              RefreshTable();
          },
          Orientation = PropSetup.OrientationType.Vertical
      });

      // The Expernal, Windows and File checks are separate if statements, unlike the
      // Usb/Tcp/BT/Android else-if chain below. CommType holds a single value, so at most one of
      // all these blocks adds rows.
      if (cashPrinterDevice.CommType == CashPrinterCommType.Expernal)
      {
        // Building the rows for this type is handed to FillSerialPortProps. It receives the same
        // config object, so its edits land on this device as well.
        FillSerialPortProps(cashPrinterDevice);
      }

      // Windows mode needs only a printer name. The name is edited as free text, and nothing here
      // checks it before storing.
      if (cashPrinterDevice.CommType == CashPrinterCommType.Windows)
      {
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.PrinterName, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.PrinterName, a => a.Description),
          Value = cashPrinterDevice.PrinterName,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.PrinterName = v,
          Orientation = PropSetup.OrientationType.Vertical
        });
      }

      // File mode adds a target directory and an ESC output switch. Switch rows take their initial
      // state from ValueSwitch instead of Value. Their callback receives text, which ToBool turns
      // back into a bool.
      if (cashPrinterDevice.CommType == CashPrinterCommType.File)
      {
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.FileDirectory, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.FileDirectory, a => a.Description),
          Value = cashPrinterDevice.FileDirectory,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.FileDirectory = v,
          Orientation = PropSetup.OrientationType.Vertical
        });
        // FileEscOutput has a plain setter with no RefreshTable, because no row here depends on
        // it.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.FileEscOutput, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.FileEscOutput, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.FileEscOutput,
          ValueChanged = v => cashPrinterDevice.FileEscOutput = v.ToBool(),
        });
      }

      // USB mode. The driver type picker comes first because its value decides whether the serial
      // line rows at the end of this block are added.
      if (cashPrinterDevice.CommType == CashPrinterCommType.Usb)
      {
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, UsbDriverType>(p => p.UsbDriverType, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, UsbDriverType>(p => p.UsbDriverType, a => a.Description),
          IsList = true,
          ListItems = new(typeof(UsbDriverType)),
          Value = cashPrinterDevice.UsbDriverType.ToString(),
          ValueChanged = v =>
          {
              // Changing the driver can add or remove the Port, Speed, StopBits and Parity rows,
              // which are skipped for kDriverTypeAndroid. That is why the table is rebuilt.
              cashPrinterDevice.UsbDriverType = (UsbDriverType)Enum.Parse(typeof(UsbDriverType), v);
              RefreshTable();
          },
          Orientation = PropSetup.OrientationType.Vertical
        });
        #region USB
        // The vendor ID is shown and entered in hexadecimal. ToString("X") writes uppercase digits
        // with no prefix, so a stored 6790 appears as "1A86". Typing "1A86" is turned back into
        // 6790 by ToIntFromHex.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.UsbVID,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.UsbVID,
            a => a.Description),
          Value = cashPrinterDevice.UsbVID.ToString("X"),
          IsString = true,
          ValueChanged = v => cashPrinterDevice.UsbVID = v.ToIntFromHex()
        });

        // The product ID uses the same hex round trip as UsbVID. For example, a stored 29987 shows
        // as "7523" and is parsed back to 29987.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.UsbPID,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.UsbPID,
            a => a.Description),
          Value = cashPrinterDevice.UsbPID.ToString("X"),
          IsString = true,
          ValueChanged = v => cashPrinterDevice.UsbPID = v.ToIntFromHex()
        });

        // Toggling this switch rebuilds the table, because the UsbSN text row just below exists
        // only while UsbSNValid is true.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.UsbSNValid, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.UsbSNValid, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.UsbSNValid,
          ValueChanged = v =>
          {
            cashPrinterDevice.UsbSNValid = v.ToBool();
            RefreshTable();
          },
        });
        // The UsbSN row is added only while the flag is on. Turning the flag off hides the row but
        // leaves the stored UsbSN string unchanged, since nothing here clears it.
        if (cashPrinterDevice.UsbSNValid)
        {
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.UsbSN, a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.UsbSN, a => a.Description),
            Value = cashPrinterDevice.UsbSN,
            IsString = true,
            ValueChanged = v => cashPrinterDevice.UsbSN = v,
            Orientation = PropSetup.OrientationType.Vertical
          });
        }
        // The serial line settings for USB are skipped only when the driver is kDriverTypeAndroid.
        // Every other driver type gets all four rows.
        if (cashPrinterDevice.UsbDriverType != UsbDriverType.kDriverTypeAndroid)
        {
          // Numeric rows parse the text with ToInt. When ToInt yields no value, GetValueOrDefault
          // stores 0, so an empty or invalid entry sets Port to 0 instead of keeping the previous
          // value.
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.Port,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.Port,
              a => a.Description),
            Value = cashPrinterDevice.Port.ToString(),
            IsNumeric = true,
            ValueChanged = v => cashPrinterDevice.Port = v.ToInt()!.GetValueOrDefault()
          });
          // Speed is stored as an int but offered as Galviren.Comm.UsbSerialPort.Speed member
          // names. The current value becomes a name by prefixing "Speed", so 9600 turns into
          // "Speed9600". On change, the chosen name is parsed, its numeric value is taken with
          // ToInt, and 9600 is used if that yields nothing. The shown value matches a list item
          // only when each member's numeric value equals the number in its name.
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.Speed,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.Speed,
              a => a.Description),
            IsList = true,
            ListItems = new(typeof(Galviren.Comm.UsbSerialPort.Speed)),
            Value = "Speed" + cashPrinterDevice.Speed.ToString(),
            ValueChanged = v => cashPrinterDevice.Speed = Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.Speed), v).ToInt().GetValueOrDefault(9600)
          });
          // StopBits is stored as the enum itself. Unlike Speed, it is shown with a plain ToString
          // and parsed straight back by member name.
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, Galviren.Comm.UsbSerialPort.StopBits>(p => p.StopBits,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, Galviren.Comm.UsbSerialPort.StopBits>(p => p.StopBits,
              a => a.Description),
            IsList = true,
            ListItems = new(typeof(Galviren.Comm.UsbSerialPort.StopBits)),
            Value = cashPrinterDevice.StopBits.ToString(),
            ValueChanged = v => cashPrinterDevice.StopBits = (Galviren.Comm.UsbSerialPort.StopBits)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.StopBits), v)
          });
          // Parity uses the same name-based round trip as StopBits. An unknown name makes
          // Enum.Parse throw.
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, Galviren.Comm.UsbSerialPort.Parity>(p => p.Parity,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, Galviren.Comm.UsbSerialPort.Parity>(p => p.Parity,
              a => a.Description),
            IsList = true,
            ListItems = new(typeof(Galviren.Comm.UsbSerialPort.Parity)),
            Value = cashPrinterDevice.Parity.ToString(),
            ValueChanged = v => cashPrinterDevice.Parity = (Galviren.Comm.UsbSerialPort.Parity)Enum.Parse(typeof(Galviren.Comm.UsbSerialPort.Parity), v)
          });
          #endregion
        }
      }
      else
      if (cashPrinterDevice.CommType == CashPrinterCommType.Tcp)
      {
        // Tcp mode. The IP address is free text and is stored as typed, with no format check here.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.IpAddress,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.IpAddress,
            a => a.Description),
          Value = cashPrinterDevice.IpAddress,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.IpAddress = v
        });
        // An empty or non-numeric TCP port becomes 0 through GetValueOrDefault.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.TcpPort,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.TcpPort,
            a => a.Description),
          Value = cashPrinterDevice.TcpPort.ToString(),
          IsNumeric = true,
          ValueChanged = v => cashPrinterDevice.TcpPort = v.ToInt()!.GetValueOrDefault()
        });
      }
      else
      if (cashPrinterDevice.CommType == CashPrinterCommType.BT || cashPrinterDevice.CommType == CashPrinterCommType.BTLE)
      {
        // BT and BTLE share the name and address rows. Only BTLE adds the switches and the debug
        // rows further down.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.BtName,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.BtName,
            a => a.Description),
          Value = cashPrinterDevice.BtName,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.BtName = v
        });
        // BtAddress is stored exactly as typed, like BtName above.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.BtAddress,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.BtAddress,
            a => a.Description),
          Value = cashPrinterDevice.BtAddress,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.BtAddress = v
        });
        // These rows are added only for BTLE, not for classic BT.
        if (cashPrinterDevice.CommType == CashPrinterCommType.BTLE)
        {
          // BLEAutoConnect and the BLEWriteWaitResponse switch that follows have plain setters
          // with no rebuild, since no other row depends on them.
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.BLEAutoConnect,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.BLEAutoConnect,
              a => a.Description),
            IsSwitch = true,
            ValueSwitch = cashPrinterDevice.BLEAutoConnect,
            ValueChanged = v => cashPrinterDevice.BLEAutoConnect = v.ToBool()
          });
          PropList.Add(new()
          {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.BLEWriteWaitResponse,
              a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.BLEWriteWaitResponse,
              a => a.Description),
            IsSwitch = true,
            ValueSwitch = cashPrinterDevice.BLEWriteWaitResponse,
            ValueChanged = v => cashPrinterDevice.BLEWriteWaitResponse = v.ToBool()
          });
          // The BLE identifier rows appear only when GlobalSarah.IsDebugMode is set. Even then
          // they have IsEnabled false, so BLEGuid, BLEService and BLEWrite are shown but not
          // offered for editing. Their ValueChanged setters are still wired like those of editable
          // rows.
          if (GlobalSarah.IsDebugMode)
          {
            // These use IsText rather than IsString, the same editor kind as the document banner
            // and foot rows in section 1.
            PropList.Add(new()
            {
              Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.BLEGuid,
                a => a.DisplayName),
              Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.BLEGuid,
                a => a.Description),
              Value = cashPrinterDevice.BLEGuid,
              IsText = true,
              IsEnabled = false,
              ValueChanged = v => cashPrinterDevice.BLEGuid = v
            });
            PropList.Add(new()
            {
              Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.BLEService,
                a => a.DisplayName),
              Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.BLEService,
                a => a.Description),
              Value = cashPrinterDevice.BLEService,
              IsText = true,
              IsEnabled = false,
              ValueChanged = v => cashPrinterDevice.BLEService = v
            });
            PropList.Add(new()
            {
              Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.BLEWrite,
                a => a.DisplayName),
              Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.BLEWrite,
                a => a.Description),
              Value = cashPrinterDevice.BLEWrite,
              IsText = true,
              IsEnabled = false,
              ValueChanged = v => cashPrinterDevice.BLEWrite = v
            });
          }
        }
      }
      else
      if (cashPrinterDevice.CommType == CashPrinterCommType.Android)
      {
        // Android mode selects a CommService by member name from
        // CashPrinterCommTypeAndroidServices. Choosing one does not rebuild the table.
        PropList.Add(new()
        {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, CashPrinterCommTypeAndroidServices>(p => p.CommService,
            a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, CashPrinterCommTypeAndroidServices>(p => p.CommService,
            a => a.Description),
          IsList = true,
          ListItems = new(typeof(CashPrinterCommTypeAndroidServices)),
          Value = cashPrinterDevice.CommService.ToString(),
          ValueChanged = v => cashPrinterDevice.CommService = (CashPrinterCommTypeAndroidServices)Enum.Parse(typeof(CashPrinterCommTypeAndroidServices), v)
        });
      }

      // All rows from here on are added whatever the CommType. Choosing a printer type sets
      // SetConfigDefaults first, then stores the type, then rebuilds. So the flag is already true
      // when the new type is assigned.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, CashPrinterType>(p => p.CashPrinterType, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, CashPrinterType>(p => p.CashPrinterType, a => a.Description),
          IsList = true,
          ListItems = new(typeof(CashPrinterType)),
          Value = cashPrinterDevice.CashPrinterType.ToString(),
          ValueChanged = v => {
            // Keep this line before the assignment below. Setting the flag afterwards would store
            // the new type while SetConfigDefaults still held its old value.
            cashPrinterDevice.SetConfigDefaults = true;
            cashPrinterDevice.CashPrinterType = (CashPrinterType)Enum.Parse(typeof(CashPrinterType), v);
            // The rebuild re-reads every value from the config, so the rows show whatever the
            // config holds after the type change.
            RefreshTable();
          },
          Orientation = PropSetup.OrientationType.Vertical
      });
      // The text conversion mode is picked by TextConvertType member name and parsed back with
      // Enum.Parse. No rebuild follows.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, TextConvertType>(p => p.TextConvertType, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, TextConvertType>(p => p.TextConvertType, a => a.Description),
          IsList = true,
          ListItems = new(typeof(TextConvertType)),
          Value = cashPrinterDevice.TextConvertType.ToString(),
          ValueChanged = v => cashPrinterDevice.TextConvertType = (TextConvertType)Enum.Parse(typeof(TextConvertType), v)
      });
      // This is the line length for font A. An entry that ToInt cannot read is stored as 0.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.FontALineLength, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.FontALineLength, a => a.Description),
          Value = cashPrinterDevice.FontALineLength.ToString(),
          IsNumeric = true,
          ValueChanged = v => cashPrinterDevice.FontALineLength = v.ToInt()!.GetValueOrDefault()
      });
      // The font B line length follows the same rule: text is parsed with ToInt, and no value
      // gives 0.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.FontBLineLength, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.FontBLineLength, a => a.Description),
          Value = cashPrinterDevice.FontBLineLength.ToString(),
          IsNumeric = true,
          ValueChanged = v => cashPrinterDevice.FontBLineLength = v.ToInt()!.GetValueOrDefault()
      });
      // DisableFormating is a plain switch. Its text value goes through ToBool and nothing else
      // reacts here.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.DisableFormating, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.DisableFormating, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.DisableFormating,
          ValueChanged = v => cashPrinterDevice.DisableFormating = v.ToBool(),
      });
      // BarCodePrint is a plain switch with no dependent rows.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.BarCodePrint, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.BarCodePrint, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.BarCodePrint,
          ValueChanged = v => cashPrinterDevice.BarCodePrint = v.ToBool(),
      });
      // FooterEnterCount is an integer entry. Invalid or empty text stores 0.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.FooterEnterCount, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.FooterEnterCount, a => a.Description),
          Value = cashPrinterDevice.FooterEnterCount.ToString(),
          IsNumeric = true,
          ValueChanged = v => cashPrinterDevice.FooterEnterCount = v.ToInt()!.GetValueOrDefault()
      });
      // CutSequence is kept as the raw string typed by the user. Nothing in this method parses or
      // checks it.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.CutSequence, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.CutSequence, a => a.Description),
          Value = cashPrinterDevice.CutSequence,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.CutSequence = v
      });
      // OpenDrawerAfterPrint is a switch only. It does not affect which drawer rows appear;
      // DrawerConnectorType below decides that.
      PropList.Add(new()
      {
        Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.OpenDrawerAfterPrint, a => a.DisplayName),
        Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.OpenDrawerAfterPrint, a => a.Description),
        IsSwitch = true,
        ValueSwitch = cashPrinterDevice.OpenDrawerAfterPrint,
        ValueChanged = v => cashPrinterDevice.OpenDrawerAfterPrint = v.ToBool(),
      });
      // The drawer connector picker rebuilds the table on change, because its value decides which
      // drawer text row follows.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, DrawerConnectorType>(p => p.DrawerConnectorType, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, DrawerConnectorType>(p => p.DrawerConnectorType, a => a.Description),
          IsList = true,
          ListItems = new(typeof(DrawerConnectorType)),
          Value = cashPrinterDevice.DrawerConnectorType.ToString(),
          ValueChanged = v =>
          {
              // The parsed connector must be stored before RefreshTable runs, so the rebuild sees
              // the new choice.
              cashPrinterDevice.DrawerConnectorType = (DrawerConnectorType)Enum.Parse(typeof(DrawerConnectorType), v);
              RefreshTable();
          },
      });
      // External gets the ExternalDrawerCodes row. Every other connector value gets
      // OpenDrawerSequence. Exactly one of the two is shown, and the hidden one keeps its stored
      // text.
      if(cashPrinterDevice.DrawerConnectorType == DrawerConnectorType.External)
      {
        PropList.Add(new()
        {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.ExternalDrawerCodes, a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.ExternalDrawerCodes, a => a.Description),
            Value = cashPrinterDevice.ExternalDrawerCodes,
            IsString = true,
            ValueChanged = v => cashPrinterDevice.ExternalDrawerCodes = v
        });
      }
      else
      {
        // This row is shown for every connector type except External.
        PropList.Add(new()
        {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.OpenDrawerSequence, a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.OpenDrawerSequence, a => a.Description),
            Value = cashPrinterDevice.OpenDrawerSequence,
            IsString = true,
            ValueChanged = v => cashPrinterDevice.OpenDrawerSequence = v
        });
      }
      // The logo position is picked by LogoPosition member name. The LogoSequence row below is
      // added regardless of the chosen position.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, LogoPosition>(p => p.Logo, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, LogoPosition>(p => p.Logo, a => a.Description),
          IsList = true,
          ListItems = new(typeof(LogoPosition)),
          Value = cashPrinterDevice.Logo.ToString(),
          ValueChanged = v => cashPrinterDevice.Logo = (LogoPosition)Enum.Parse(typeof(LogoPosition), v)
      });
      // LogoSequence is stored as the typed string, with no parsing here.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.LogoSequence, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.LogoSequence, a => a.Description),
          Value = cashPrinterDevice.LogoSequence,
          IsString = true,
          ValueChanged = v => cashPrinterDevice.LogoSequence = v
      });
      // ControlPrinterState is a plain switch with no dependent rows.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.ControlPrinterState, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.ControlPrinterState, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.ControlPrinterState,
          ValueChanged = v => cashPrinterDevice.ControlPrinterState = v.ToBool(),
      });
      // SendDeviceInit is a plain switch with no dependent rows.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.SendDeviceInit, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.SendDeviceInit, a => a.Description),
          IsSwitch = true,
          ValueSwitch = cashPrinterDevice.SendDeviceInit,
          ValueChanged = v => cashPrinterDevice.SendDeviceInit = v.ToBool(),
      });
      // From this row onward every row sets SectionIndex to 1. The rows above do not set it, which
      // separates the printing and document options from the connection and printer options.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.PrintItemsHeader, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.PrintItemsHeader, a => a.Description),
          IsSwitch = true,
          SectionIndex = 1,
          ValueSwitch = cashPrinterDevice.PrintItemsHeader,
          ValueChanged = v => cashPrinterDevice.PrintItemsHeader = v.ToBool(),
      });
      // Toggling SendDiscountItem rebuilds the table, because the DiscountShowPercentage row
      // depends on it.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.SendDiscountItem, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.SendDiscountItem, a => a.Description),
          IsSwitch = true,
          SectionIndex = 1,
          ValueSwitch = cashPrinterDevice.SendDiscountItem,
          ValueChanged = v =>
          {
              // The flag is stored before the rebuild so the check below sees the new value.
              cashPrinterDevice.SendDiscountItem = v.ToBool();
              RefreshTable();
          },
      });
      // The percentage option is offered only while discount items are sent. Turning that off
      // hides the row but keeps the stored DiscountShowPercentage value.
      if(cashPrinterDevice.SendDiscountItem)
      {
        PropList.Add(new()
        {
            Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, bool>(p => p.DiscountShowPercentage, a => a.DisplayName),
            Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, bool>(p => p.DiscountShowPercentage, a => a.Description),
            IsSwitch = true,
            SectionIndex = 1,
            ValueSwitch = cashPrinterDevice.DiscountShowPercentage,
            ValueChanged = v => cashPrinterDevice.DiscountShowPercentage = v.ToBool(),
        });
      }
      // The document banner and the foot text below use IsText with vertical orientation, both in
      // section 1.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.DocumentBanner, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.DocumentBanner, a => a.Description),
          Value = cashPrinterDevice.DocumentBanner,
          IsText = true,
          SectionIndex = 1,
          ValueChanged = v => cashPrinterDevice.DocumentBanner = v,
          Orientation = PropSetup.OrientationType.Vertical
      });
      // DocumentFoot is stored as typed, like DocumentBanner.
      PropList.Add(new()
      {
          Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.DocumentFoot, a => a.DisplayName),
          Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.DocumentFoot, a => a.Description),
          Value = cashPrinterDevice.DocumentFoot,
          IsText = true,
          SectionIndex = 1,
          ValueChanged = v => cashPrinterDevice.DocumentFoot = v,
          Orientation = PropSetup.OrientationType.Vertical
      });
      // ExternDisplayCodes is kept as a raw string in section 1, with no parsing here.
      PropList.Add(new()
      {
        Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.ExternDisplayCodes, a => a.DisplayName),
        Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.ExternDisplayCodes, a => a.Description),
        Value = cashPrinterDevice.ExternDisplayCodes,
        IsString = true,
        SectionIndex = 1,
        ValueChanged = v => cashPrinterDevice.ExternDisplayCodes = v,
      });
      // ExternalDevices is free text stored as typed. The copy count that follows is its numeric
      // companion.
      PropList.Add(new()
      {
        Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, string>(p => p.ExternalDevices, a => a.DisplayName),
        Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, string>(p => p.ExternalDevices, a => a.Description),
        Value = cashPrinterDevice.ExternalDevices,
        IsString = true,
        SectionIndex = 1,
        ValueChanged = v => cashPrinterDevice.ExternalDevices = v,
      });
      // An invalid or empty copy count stores 0 through GetValueOrDefault, like the other numeric
      // rows.
      PropList.Add(new()
      {
        Name = cashPrinterDevice.GetPropertyAttributeValue<DisplayNameAttribute, string, CashPrinterConfig, int>(p => p.ExternalDevicesCopy, a => a.DisplayName),
        Description = cashPrinterDevice.GetPropertyAttributeValue<DescriptionAttribute, string, CashPrinterConfig, int>(p => p.ExternalDevicesCopy, a => a.Description),
        Value = cashPrinterDevice.ExternalDevicesCopy.ToString(),
        IsNumeric = true,
        SectionIndex = 1,
        ValueChanged = v => cashPrinterDevice.ExternalDevicesCopy = v.ToInt()!.GetValueOrDefault()
      });
    }
}
