namespace Artemis.Shared.Data;

/// <summary>The device record the cloud returns on device registration, kept as JSON in preferences key "device".</summary>
public class DeviceItem
{
}
