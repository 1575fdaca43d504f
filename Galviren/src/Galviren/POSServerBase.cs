/*
 * Runs a job on a configured device. JobExecute looks up the device whose config lists the job's
 * DeviceCode and holds an entry in GlobalSarah.ServerManager.JobQueue for the whole run. It then
 * passes the job either to a forwarding driver or to Execute, whose switch casts the driver to the
 * interface the command needs and builds one Answer. TestServerDevice goes through JobExecute when
 * the job has a command, and otherwise reads the driver's PortOpen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Sarah;
using Tools;

namespace Galviren
{
    /// <summary>
    /// Runs jobs on the devices of the server.
    /// </summary>
    public class POSServerBase
    {
        /// <summary>
        /// Runs the job's command on the driver of the device the job names.
        /// </summary>
        public static AnswerCollection JobExecute(JobData jobData, object session, bool remote)
        {
            // This check comes before the device lookup and the queue, so a null job never takes a
            // queue entry.
            if (jobData == null)
                throw new ArgumentNullException(nameof(jobData));

            // FindDevice throws before Enqueue, so an unknown code leaves the queue untouched and
            // needs no Dequeue.
            var device = FindDevice(jobData.DeviceCode);
            // The guid is the only handle Dequeue gets in the finally. Every way out of the try,
            // whether a return or a throw from the driver, releases this entry.
            var guid = GlobalSarah.ServerManager.JobQueue.Enqueue();
            try
            {
                // A forwarding driver gets the whole job and its answers are returned as they are.
                // Execute's command switch, its error event types and its missing-command check
                // are not applied.
                if (device.Driver is IJobForwarder forwarder)
                    return forwarder.JobExecute(jobData);
                return Execute(device, jobData);
            }
            finally
            {
                GlobalSarah.ServerManager.JobQueue.Dequeue(guid);
            }
        }

        /// <summary>
        /// Tests the device the job names: runs the job's command if it has one, else asks whether its port is open.
        /// </summary>
        public static ServerState TestServerDevice(JobData jobData, bool remote)
        {
            if (jobData == null)
                throw new ArgumentNullException(nameof(jobData));

            var device = FindDevice(jobData.DeviceCode);
            var state = new ServerState(GlobalSarah.SarahShortVersion)
            {
                ServerVersion = GlobalSarah.SarahVersion,
                DeviceType = device.ConfigDevice.DeviceType
            };
            // With a command, ready means no answer is flagged IsError, and an empty collection
            // counts as ready. Exceptions from JobExecute propagate and do not turn into false.
            state.DeviceIsReady = jobData.Command.HasValue ? !JobExecute(jobData, null, remote).Any(a => a.IsError) : device.Driver.PortOpen;
            return state;
        }

        private static OutputDevice FindDevice(string deviceCode)
        {
            // The match ignores case, so code "scale1" finds a device listing "SCALE1". Devices
            // whose ConfigDevice is null are skipped, and the first match in list order wins.
            var device = GlobalSarah.OutputDevices.FirstOrDefault(d => d.ConfigDevice?.Codes.Contains(deviceCode, StringComparer.OrdinalIgnoreCase) == true);
            // A device found without a Driver is reported the same as one not found.
            if (device?.Driver == null)
                throw new MessageException(string.Format("Device '{0}' not found.", deviceCode));
            return device;
        }

        private static T As<T>(OutputDevice device, Command command) where T : class
        {
            // The error joins every code of the device, so codes "A" and "B" read as "Device
            // 'A,B'".
            return device.Driver as T ?? throw new MessageException(string.Format("Device '{0}' ({1}) can't do {2}.",
                string.Join(",", device.ConfigDevice.Codes), device.Driver.MyDeviceName, command));
        }

        private static AnswerCollection Execute(OutputDevice device, JobData jobData)
        {
            // A job reaching here without a command throws, while TestServerDevice would instead
            // have read PortOpen.
            var command = jobData.Command ?? throw new MessageException("The job has no command.");
            // The answer starts as success, and each case below sets IsError.
            var answer = new Answer
            {
                Command = command,
                DeviceIsReady = true,
                ServerIsOn = true,
                EventType = TraceEventType.Information,
                EventTypeApp = TraceEventType.Information,
                Time = DateTime.Now
            };

            switch (command)
            {
                case Command.PrintBill:
                    var bill = jobData.Bill ?? throw new MessageException("The job has no bill.");
                    answer.IsError = !As<ICash>(device, command).SendBill(bill);
                    // If the driver filled ReturnedAnswerCollection, that collection replaces this
                    // answer. BillNo is not copied, and the event types are not changed to Error
                    // below.
                    if (bill.ReturnedAnswerCollection != null)
                        return bill.ReturnedAnswerCollection;
                    answer.BillNo = bill.NewBillNo;
                    break;
                case Command.OpenDrawer:
                    // An ICash driver uses its own drawer call, and any other driver must be an
                    // ICashDrawer or As throws.
                    answer.IsError = !(device.Driver is ICash cash ? cash.OpenCashDrawer() : As<ICashDrawer>(device, command).ExtOpenCashDrawer());
                    break;
                case Command.PrintTextFormats:
                    // No result is read, so the answer stays a success unless the call throws.
                    As<ICash>(device, command).PrintTextFormats();
                    break;
                case Command.Pay:
                    answer.PayData = As<ITerminal>(device, command).PayExecute(jobData.PayData ?? throw new MessageException("The job has no payment."));
                    // Failed and Error both count as an error. The message is copied even on
                    // success.
                    answer.IsError = answer.PayData.odpoved != PayResult.Succ;
                    answer.Message = answer.PayData.ErrorMessage;
                    break;
                case Command.PayDayReport:
                    // Only the report is filled in, and IsError stays false.
                    answer.DayReport = As<ITerminal>(device, command).PayDayReport(jobData.OnlySubTotal);
                    break;
                case Command.PayLinkTest:
                    answer.IsError = !As<ITerminal>(device, command).PayLinkTest();
                    break;
                case Command.PayPrintCopyLast:
                    answer.IsError = !As<ITerminalPrintCopyLast>(device, command).PayPrintCopyLast();
                    break;
                default:
                    // PrintBill to PayPrintCopyLast are the only commands handled. Any other
                    // throws, naming the job's device code.
                    throw new MessageException(string.Format("Command {0} is not supported by device '{1}'.", command, jobData.DeviceCode));
            }

            // Both event types move to Error together, so the answer never carries Error in one
            // and Information in the other.
            if (answer.IsError)
                answer.EventType = answer.EventTypeApp = TraceEventType.Error;
            return new AnswerCollection { answer };
        }
    }
}
