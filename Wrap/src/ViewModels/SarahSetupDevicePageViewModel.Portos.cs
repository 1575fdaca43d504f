/*
 * Builds the editable setup entries for a Portos device. FillPortosConfig reads the device's
 * ConfigPortos and adds a PropSetup to PropList for each of its eight settings. Each entry takes
 * its name and description from the property's DisplayName and Description attributes and shows
 * the current value as text. Each entry's ValueChanged callback writes the edited text back into
 * that same config object, and numeric settings are converted with ToInt first.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Callisto.Api.Core;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Plugin.BLE.Abstractions.Contracts;
using Sarah;
using Tools;
using Tools.ConvertObjects;
using Wrap.Devices.Portos;

namespace Wrap.ViewModels;

public partial class SarahSetupDevicePageViewModel : BaseViewModel {
    #region Portos

    private void FillPortosConfig() {
        // The cast expects ConfigDeviceInternal to be a ConfigPortos. For any other type `as`
        // yields null, and the first member access below throws NullReferenceException, because
        // the null-forgiving operator only silences the compiler warning.
        var config = (Device.ConfigDeviceInternal as ConfigPortos)!;

        // Entries land in PropList in the order of these Add calls. The fourth generic argument
        // must match the selected property's type: string here, int for Port and the two startup
        // timings.
        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, string>(
                p => p.EKasaRegisterCode, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, string>(
                p => p.EKasaRegisterCode, a => a.Description),
            Value = config.EKasaRegisterCode,
            IsString = true,
            ValueChanged = (v) => {
                // The closure captures config itself, so an edit changes the device's
                // configuration object as soon as the callback runs, with no separate save step in
                // this method.
                config.EKasaRegisterCode = v;
            },
        });

        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, string>(
                p => p.IpAddress, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, string>(
                p => p.IpAddress, a => a.Description),
            Value = config.IpAddress,
            IsString = true,
            ValueChanged = (v) => {
                config.IpAddress = v;
            },
        });

        // Numeric settings are turned into text with ToString for display and flagged IsNumeric
        // instead of IsString, and their callbacks parse the text back with ToInt.
        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, int>(
                p => p.Port, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, int>(
                p => p.Port, a => a.Description),
            Value = config.Port.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => {
                // When ToInt returns null, Port gets default(int), which is 0, so the previous
                // port value is not kept.
                config.Port = v.ToInt() ?? default!;
            },
        });

        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, string>(
                p => p.Login, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, string>(
                p => p.Login, a => a.Description),
            Value = config.Login,
            IsString = true,
            ValueChanged = (v) => {
                config.Login = v;
            },
        });

        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, string>(
                p => p.Password, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, string>(
                p => p.Password, a => a.Description),
            Value = config.Password,
            IsString = true,
            ValueChanged = (v) => {
                config.Password = v;
            },
        });

        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, string>(
                p => p.ExternDisplayCodes, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, string>(
                p => p.ExternDisplayCodes, a => a.Description),
            Value = config.ExternDisplayCodes,
            IsString = true,
            ValueChanged = (v) => {
                config.ExternDisplayCodes = v;
            },
        });




        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, int>(
                p => p.StartupWaitMaxSeconds, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, int>(
                p => p.StartupWaitMaxSeconds, a => a.Description),
            Value = config.StartupWaitMaxSeconds.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => {
                // Unlike Port and the probe interval, a null result from ToInt stores -1 here
                // rather than 0.
                config.StartupWaitMaxSeconds = v.ToInt() ?? -1;
            },
        });

        PropList.Add(new PropSetup()
        {
            Name = config.GetPropertyAttributeValue<DisplayNameAttribute, string, ConfigPortos, int>(
                p => p.StartupProbeIntervalSeconds, a => a.DisplayName),
            Description = config.GetPropertyAttributeValue<DescriptionAttribute, string, ConfigPortos, int>(
                p => p.StartupProbeIntervalSeconds, a => a.Description),
            Value = config.StartupProbeIntervalSeconds.ToString(),
            IsNumeric = true,
            ValueChanged = (v) => {
                // A null result from ToInt stores default(int), which is 0, the same fallback as
                // Port.
                config.StartupProbeIntervalSeconds = v.ToInt() ?? default!;
            },
        });
    }

    #endregion
}
