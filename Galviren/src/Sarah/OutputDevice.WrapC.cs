using System;
using System.Diagnostics;
using System.Threading;

namespace Sarah
{
    public partial class OutputDevice
    {
        private int testing;

        /// <summary>
        /// The driver's name of the device, else its type.
        /// </summary>
        public string GetDeviceName()
        {
            return Driver?.MyDeviceName ?? ConfigDevice?.DeviceTypeName;
        }

        /// <summary>
        /// Tests whether the device answers (its port is open) and sets its state. A test already running is
        /// not repeated unless forced; an inactive device is tested only when ignoreOutputModeDisabled; with
        /// showResult the outcome is also shown to the user.
        /// </summary>
        public void TestDeviceReady(bool force = false, bool showResult = false, bool ignoreOutputModeDisabled = false)
        {
            if (!ignoreOutputModeDisabled && ConfigDevice?.Active == false)
                return;
            if (Interlocked.Exchange(ref testing, 1) == 1 && !force)
                return;
            DeviceState.DeviceTestMode = true;
            try
            {
                var ready = Driver?.PortOpen == true;
                var text = string.Format("{0}: {1}", GetDeviceName(), ready ? "ready" : "not ready");
                var eventType = ready ? TraceEventType.Information : TraceEventType.Warning;
                DeviceState.SetState(text, eventType, ready);
                if (showResult)
                    GlobalSarah.HandleMessage(eventType, text, true, false, string.Join(",", ConfigDevice?.Codes ?? new System.Collections.Generic.List<string>()));
            }
            catch (Exception ex)
            {
                DeviceState.SetState(ex.Message, TraceEventType.Error, false);
                GlobalSarah.HandleException(ex, showResult);
            }
            finally
            {
                DeviceState.DeviceTestMode = false;
                Interlocked.Exchange(ref testing, 0);
            }
        }
    }
}
