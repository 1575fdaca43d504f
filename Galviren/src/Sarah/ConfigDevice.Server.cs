using System;
using System.Diagnostics;
using Galviren;
using Newtonsoft.Json;

namespace Sarah
{
    /// <summary>
    /// What a configured device is to the server: a device it drives, or a link to another Sarah server.
    /// </summary>
    public enum DeviceSystemTypes
    {
        Device,
        WrapServerConnect,
    }

    public partial class ConfigDevice
    {
        public bool Active { get; set; } = true;

        /// <summary>
        /// Created at run time (a Sarah server found on the LAN), not kept in the config.
        /// </summary>
        [JsonIgnore]
        public bool Dynamic { get; set; }

        [JsonIgnore]
        public string DeviceTypeName => DeviceType.ToString();

        [JsonIgnore]
        public DeviceSystemTypes DeviceSystemType =>
            DeviceType == DeviceType.POSClient || DeviceType == DeviceType.SarahClient ? DeviceSystemTypes.WrapServerConnect : DeviceSystemTypes.Device;
    }

    public partial class OutputDevice
    {
        private OutputDeviceState deviceState;

        /// <summary>
        /// The device's state; a change raises SarahEvents.OutputDeviceChangeState.
        /// </summary>
        public DeviceState4 DeviceState => deviceState ??= new OutputDeviceState(this);

        /// <summary>
        /// Registers the eKasa register's location in the device.
        /// </summary>
        public Answer SetLocation(EKasaLocation location)
        {
            var answer = new Answer { Time = DateTime.Now, EventType = TraceEventType.Information, EventTypeApp = TraceEventType.Information };
            try
            {
                if (Driver is not IEKasaRegisterLocation register)
                    throw new Tools.MessageException(string.Format("Device '{0}' can't register a location.", string.Join(",", ConfigDevice.Codes)));
                register.SetLocation(location);
                answer.DeviceIsReady = true;
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, null, TraceEventType.Error, null, null, string.Join(",", ConfigDevice.Codes));
                answer.IsError = true;
                answer.Message = ex.Message;
                answer.EventType = answer.EventTypeApp = TraceEventType.Error;
            }
            return answer;
        }

        private sealed class OutputDeviceState : DeviceState4
        {
            private readonly OutputDevice device;

            public OutputDeviceState(OutputDevice device)
            {
                this.device = device;
                DeviceCodes = device.ConfigDevice?.Codes;
                ChangeState += GlobalSarah.SarahEvents.ServerStateChange;
            }

            protected override IOutputDevice Sender => device;
        }
    }

    public partial class EKasaLocation
    {
        public override string ToString()
        {
            switch (Type)
            {
                case EKasaLocationType.LongLat:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "GPS {0}, {1}", Latitude, Longitude);
                case EKasaLocationType.RealEstateListing:
                    return string.Join(" ", StreetName, PropertyRegNumber + "/" + BuildingNumber, PostalCode, Municipality).Trim();
                default:
                    return Description ?? "";
            }
        }
    }

    /// <summary>
    /// The connection of the host changed.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsInternet { get; set; }
        public bool IsLocalNetwork { get; set; }
    }
}
