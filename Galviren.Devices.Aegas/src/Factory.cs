/*
 * Registers handlers on the global device events so that, for the Aegas device type, the host gets
 * a ConfigAegas configuration and an Aegas output driver built from it. Other device types are
 * left untouched. Init must run before those events are raised, or neither handler is called.
 */
using Galviren.Devices;
using Tools.ComponentModel;


namespace Galviren.Devices.Aegas
{
  public class Factory
  {
    public static void Init()
    {
      GlobalSarah.SarahEvents.InitDevice += SarahEvents_InitDevice;
      GlobalSarah.SarahEvents.InitializeDeviceConfig += SarahEvents_InitializeDeviceConfig;
    }

    internal static void SarahEvents_InitializeDeviceConfig(object sender, SarahGlobalEvents.InitializeDeviceConfigArgs e)
    {
      IConfigDevice configDevice = e.ConfigDevice;
      DeviceType deviceType = e.DeviceType;

      // A configuration already set by another handler is kept; this handler only fills an empty
      // slot.
      if (configDevice != null) return;

      switch (deviceType)
      {
        case DeviceType.Aegas:
          {
            configDevice = new ConfigAegas();
            break;
          }

        default: { return; }
      }

      if (configDevice != null)
        e.ConfigDevice = configDevice;
    }

    internal static void SarahEvents_InitDevice(object sender, SarahGlobalEvents.InitDeviceArgs e)
    {
      ConfigDevice configDevice = e.ConfigDevice;
      DeviceType deviceType = e.DeviceType;
      IOutputDriver driver = e.OutputDriver;

      // An existing driver wins, so only the first handler to supply one counts.
      if (driver != null) return;

      switch (deviceType)
      {
        case DeviceType.Aegas:
          {
            // For an Aegas device, e.ConfigDevice must be non-null here, because its
            // ConfigDeviceInternal is read to build the driver.
            driver = new Aegas(configDevice.ConfigDeviceInternal);
            break;
          }

        default: { return; }
      }

      if (driver != null)
        e.OutputDriver = driver;
    }
  }
}
