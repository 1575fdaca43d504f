using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galviren;
using Sarah.ProcessingData;

namespace Sarah
{
    /// <summary>
    /// Global state of the Sarah device server: config, server manager, events, output devices, logging.
    /// Galviren.GlobalGalviren is the same class under its second name.
    /// </summary>
    public partial class GlobalSarah
    {
        protected GlobalSarah()
        {
        }

        public static ConfigDriver Config { get; set; } = new ConfigDriver();

        public static ServerManager ServerManager { get; set; } = new ServerManager();

        public static SarahGlobalEvents SarahEvents { get; } = new SarahGlobalEvents();

        /// <summary>
        /// Devices created from the config, each with its driver.
        /// </summary>
        public static List<OutputDevice> OutputDevices { get; set; } = new List<OutputDevice>();

        public static bool Embedded { get; set; }
        public static bool IsDebugMode { get; set; }
        public static bool IsDebugMSS { get; set; }
        public static bool AspNetBackgroundApp { get; set; }
        public static string KelpDBGuid { get; set; }

        /// <summary>
        /// Named debug switches (e.g. "RawMSSLog").
        /// </summary>
        public static HashSet<string> DebugParams { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsDebugParams(string name)
        {
            return DebugParams.Contains(name);
        }

        public static string SarahVersion => typeof(GlobalSarah).Assembly.GetName().Version.ToString();

        public static string SarahShortVersion => typeof(GlobalSarah).Assembly.GetName().Version.ToString(2);

        public static void HandleException(Exception ex, bool show = false, string message = null, TraceEventType eventType = TraceEventType.Error,
            object source = null, object context = null, string deviceCode = null, object data = null)
        {
            var text = string.IsNullOrEmpty(message) ? ex?.Message : message;
            if (ex != null && IsDebugMode)
                text += Environment.NewLine + ex;
            HandleMessage(eventType, text, show, false, deviceCode, data);
        }

        public static void HandleMessage(TraceEventType eventType, string message, bool show = false, bool logOnly = false, string deviceCode = null, object data = null)
        {
            var text = string.IsNullOrEmpty(deviceCode) ? $"{eventType}: {message}" : $"{eventType}: [{deviceCode}] {message}";
            if (data != null && IsDebugMode)
                text += " | " + (data is Packet p ? p.Serialize() : data.ToString());
            ServerManager?.LogAction(text);
        }

        public static Task RunTask(Action action)
        {
            return Task.Run(action);
        }

        /// <summary>
        /// The functions that depend on the cloud connection were (un)available; nothing in the tree listens for it yet.
        /// </summary>
        public static void RefreshFunction(bool available)
        {
            if (IsDebugMode)
                ServerManager?.LogAction("RefreshFunction: " + available);
        }

        /// <summary>
        /// Runs the action on every output device whose code is in codes (separated by , or ;) and whose driver is a T.
        /// </summary>
        public static void DoOnExternalDevice<T>(Action<T> action, string codes) where T : class
        {
            var list = (codes ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToList();
            foreach (var device in OutputDevices.Where(d => d.ConfigDevice != null && d.ConfigDevice.Codes.Any(list.Contains)).ToList())
            {
                if (device.Driver is T driver)
                    action(driver);
            }
        }

        /// <summary>
        /// Writes the statistic line of a printed bill into the server log.
        /// </summary>
        public static void LogStat(Bill bill)
        {
            if (bill == null) return;
            ServerManager?.LogAction(string.Format("Stat: {0} {1} No:{2} items:{3} payments:{4}", bill.DocumentName, bill.Guid, bill.NewBillNo,
                bill.BillItems?.Count ?? 0, bill.Payments?.Sum(p => p.PaymentValue) ?? 0));
        }

        public static T GetAtt<T>(Enum value) where T : Attribute
        {
            return GetAtt<T>(value, null);
        }

        /// <summary>
        /// Reads the attribute T from the enum member; fallback when it has none.
        /// </summary>
        public static T GetAtt<T>(Enum value, T fallback) where T : Attribute
        {
            var field = value.GetType().GetField(value.ToString());
            return (field == null ? null : Attribute.GetCustomAttributes(field, typeof(T), false).OfType<T>().FirstOrDefault()) ?? fallback;
        }
    }
}
