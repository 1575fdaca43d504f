using Sarah;
using Galviren.Devices.Display;
using Galviren.Devices.Drawer;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.PayTerm;
using Galviren.Devices.Printers;
using Galviren.Devices.Scanner;
using Galviren.Devices.ScaleWeight;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Tools;
using Tools.ConvertObjects;
using Wrap.Devices;
using Wrap.Helpers;
#if ANDROID
using Android.Print;
using Android.Service.Quicksettings;
using Galviren.Devices;
#endif

#if WINDOWS
using Microsoft.UI.Xaml;
using Wrap.Views;
#endif

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
    private void FillFiskalProConfig()
    {
        var device = Device.ConfigDeviceInternal as ConfigFiskalPRO;
        PropList.Add(new PropSetup()
        {
            Name = device.GetPropertyAttributeValue((p) => p.CommunicationType, (a) => a.DisplayName),
            Description = device.GetPropertyAttributeValue((p) => p.CommunicationType, (a) => a.Description),
            IsList = true,
            ListItems = SarahCommTypeFilter.Picker(typeof(CommunicationType)),
            Value = device.CommunicationType.ToString(),
            ValueChanged = (v) =>
            {
                device.CommunicationType = (CommunicationType)Enum.Parse(typeof(CommunicationType), v);
                RefreshTable();
            },
            Orientation = PropSetup.OrientationType.Vertical
        });

        if (device.CommunicationType == CommunicationType.SerialPort) // Serial port
        {
            FillSerialPortProps(device);
        }


        if (device.AppMode == FiskalPROMode.Communication ||
            device.AppMode == FiskalPROMode.FiskalPROServerMode ||
            device.AppMode == FiskalPROMode.FiskalPROES
            )
        {
            if (device.CommunicationType != CommunicationType.SerialPort)
            {
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue((p) => p.IpAddress, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.IpAddress, (a) => a.Description),
                    Value = device.IpAddress,
                    IsString = true,
                    ValueChanged = (v) => device.IpAddress = v
                });
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue((p) => p.TcpPort, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.TcpPort, (a) => a.Description),
                    Value = device.TcpPort.ToString(),
                    IsNumeric = true,
                    ValueChanged = (v) => device.TcpPort = v.ToInt() ?? default
                });
            }

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.UsePayTerminal, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.UsePayTerminal, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.UsePayTerminal,
                ValueChanged = (v) => device.UsePayTerminal = v.ToBool(true)
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.NonFiscalDocumentBanner, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.NonFiscalDocumentBanner, (a) => a.Description),
                Value = device.NonFiscalDocumentBanner,
                IsText = true,
                ValueChanged = (v) => device.NonFiscalDocumentBanner = v
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.NonFiscalDocumentFoot, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.NonFiscalDocumentFoot, (a) => a.Description),
                Value = device.NonFiscalDocumentFoot,
                IsText = true,
                ValueChanged = (v) => device.NonFiscalDocumentFoot = v
            });

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.AppMode, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.AppMode, (a) => a.Description),
                IsEnabled = true,
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(FiskalPROMode)),
                Value = device.AppMode.ToString(),
                ValueChanged = (v) => { device.AppMode = (FiskalPROMode)Enum.Parse(typeof(FiskalPROMode), v); RefreshTable(); }
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.AppProtocol, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.AppProtocol, (a) => a.Description),
                IsEnabled = false,
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(FiskalPROProtocol)),
                Value = device.AppProtocol.ToString(),
                ValueChanged = (v) => device.AppProtocol = (FiskalPROProtocol)Enum.Parse(typeof(FiskalPROProtocol), v)
            });

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.ExternalDislay, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.ExternalDislay, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.ExternalDislay,
                ValueChanged = (v) => device.ExternalDislay = v.ToBool(false)
            });


            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.ExternDisplayCodes, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.ExternDisplayCodes, (a) => a.Description),
                Value = device.ExternDisplayCodes,
                IsString = true,
                ValueChanged = (v) => device.ExternDisplayCodes = v
            });

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.OpenDrawerAfterPrint, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.OpenDrawerAfterPrint, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.OpenDrawerAfterPrint,
                ValueChanged = (v) =>
                {
                    device.OpenDrawerAfterPrint = v.ToBool(false);
                    RefreshTable();
                },
                SectionIndex = 1
            });

            if (device.OpenDrawerAfterPrint)
            {
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue((p) => p.DrawerConnectionType, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.DrawerConnectionType, (a) => a.Description),
                    IsList = true,
                    ListItems = new PropSetup.PickerItems(typeof(ConfigFiskalPRO.FiskalPRODrawerConnectionType)),
                    Value = device.DrawerConnectionType.ToString(),
                    ValueChanged = (v) =>
                    {
                        device.DrawerConnectionType = (ConfigFiskalPRO.FiskalPRODrawerConnectionType)Enum.Parse(typeof(ConfigFiskalPRO.FiskalPRODrawerConnectionType), v);
                        RefreshTable();
                    },
                    SectionIndex = 1
                });
                if (device.DrawerConnectionType == ConfigFiskalPRO.FiskalPRODrawerConnectionType.External)
                {
                    PropList.Add(new PropSetup()
                    {
                        Name = device.GetPropertyAttributeValue((p) => p.ExternalDrawerCodes, (a) => a.DisplayName),
                        Description = device.GetPropertyAttributeValue((p) => p.ExternalDrawerCodes, (a) => a.Description),
                        Value = device.ExternalDrawerCodes,
                        IsString = true,
                        ValueChanged = (v) => device.ExternalDrawerCodes = v
                    });
                }
            }

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.ScannerUseFrontCamera, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.ScannerUseFrontCamera, (a) => a.Description),
                IsSwitch = true,
                ValueSwitch = device.ScannerUseFrontCamera,
                ValueChanged = (v) => device.ScannerUseFrontCamera = v.ToBool(false),
                SectionIndex = 1
            });

            if (Settings.Sarah.CountryCode == 0)
            {
                PropList.Add(new PropSetup()
                {
                    Name = device.GetPropertyAttributeValue((p) => p.NoEKasaNeeded, (a) => a.DisplayName),
                    Description = device.GetPropertyAttributeValue((p) => p.NoEKasaNeeded, (a) => a.Description),
                    IsSwitch = true,
                    ValueSwitch = device.NoEKasaNeeded,
                    ValueChanged = (v) => device.NoEKasaNeeded = v.ToBool(false),
                    SectionIndex = 1
                });
            }

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.MediumPaymentDefault, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.MediumPaymentDefault, (a) => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(ConfigFiskalPRO.FiskalPROPayType)),
                Value = device.MediumPaymentDefault.ToString(),
                ValueChanged = (v) =>
                {
                    device.MediumPaymentDefault = (ConfigFiskalPRO.FiskalPROPayType)Enum.Parse(typeof(ConfigFiskalPRO.FiskalPROPayType), v);
                    RefreshTable();
                },
                SectionIndex = 1
            });

            // On a serial port FillSerialPortProps has already added this row.
            if (device.CommunicationType != CommunicationType.SerialPort)
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.ReadTimeout, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.ReadTimeout, (a) => a.Description),
                Value = device.ReadTimeout.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => device.ReadTimeout = v.ToInt() ?? default,
                SectionIndex = 1
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.MaxWaitTransact, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.MaxWaitTransact, (a) => a.Description),
                Value = device.MaxWaitTransact.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => device.MaxWaitTransact = v.ToInt() ?? default,
                SectionIndex = 1
            });
            return;
        }
        if (device.AppMode == FiskalPROMode.Demo) // Demo
        {
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.IpAddress, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.IpAddress, (a) => a.Description),
                Value = device.IpAddress,
                IsString = true,
                ValueChanged = (v) => device.IpAddress = v
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.TcpPort, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.TcpPort, (a) => a.Description),
                Value = device.TcpPort.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => device.TcpPort = v.ToInt() ?? default
            });

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.AppMode, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.AppMode, (a) => a.Description),
                IsEnabled = false,
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(FiskalPROMode)),
                Value = device.AppMode.ToString(),
                ValueChanged = (v) => device.AppMode = (FiskalPROMode)Enum.Parse(typeof(FiskalPROMode), v)
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.AppProtocol, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.AppProtocol, (a) => a.Description),
                IsEnabled = true,
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(FiskalPROProtocol)),
                Value = device.AppProtocol.ToString(),
                ValueChanged = (v) => device.AppProtocol = (FiskalPROProtocol)Enum.Parse(typeof(FiskalPROProtocol), v)
            });

            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.MediumPaymentDefault, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.MediumPaymentDefault, (a) => a.Description),
                IsList = true,
                ListItems = new PropSetup.PickerItems(typeof(ConfigFiskalPRO.FiskalPROPayType)),
                Value = device.MediumPaymentDefault.ToString(),
                ValueChanged = (v) =>
                {
                    device.MediumPaymentDefault = (ConfigFiskalPRO.FiskalPROPayType)Enum.Parse(typeof(ConfigFiskalPRO.FiskalPROPayType), v);
                    RefreshTable();
                },
                SectionIndex = 1
            });
            // On a serial port FillSerialPortProps has already added this row.
            if (device.CommunicationType != CommunicationType.SerialPort)
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.ReadTimeout, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.ReadTimeout, (a) => a.Description),
                Value = device.ReadTimeout.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => device.ReadTimeout = v.ToInt() ?? default
            });
            PropList.Add(new PropSetup()
            {
                Name = device.GetPropertyAttributeValue((p) => p.MaxWaitTransact, (a) => a.DisplayName),
                Description = device.GetPropertyAttributeValue((p) => p.MaxWaitTransact, (a) => a.Description),
                Value = device.MaxWaitTransact.ToString(),
                IsNumeric = true,
                ValueChanged = (v) => device.MaxWaitTransact = v.ToInt() ?? default
            });
        }
    }
}
