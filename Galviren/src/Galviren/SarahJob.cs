using System;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;

namespace Galviren
{
    /// <summary>
    /// A job sent to a Sarah server from afar (MSS), and its answer.
    /// </summary>
    public class SarahJob
    {
        public string TaskGuid { get; set; }
        public string CommandName { get; set; }
        public JobData JobData { get; set; }
        public AnswerCollection ServerAnswer { get; set; }
        public Sarah.ServerState ServerState { get; set; }

        public string SerializeToBase64(Encoding encoding) => Base64Json.Serialize(this, encoding);

        public static SarahJob DeserializeFromBase64(string data, Encoding encoding) => Base64Json.Deserialize<SarahJob>(data, encoding);
    }

    /// <summary>
    /// What a job asks: the command, the device it names (one of its codes) and the command's data.
    /// </summary>
    public class JobData
    {
        public Command? Command { get; set; }
        public string DeviceCode { get; set; }
        public bool IsAsync { get; set; }
        public CommServerType SourceServerType { get; set; }
        public Bill Bill { get; set; }
        public PayData PayData { get; set; }
        public bool OnlySubTotal { get; set; }
    }

    /// <summary>
    /// An error sent back for a job.
    /// </summary>
    public class SarahException
    {
        public TraceEventType EventType { get; set; }
        public string Message { get; set; }
        public string TaskGuid { get; set; }

        public string SerializeToBase64(Encoding encoding) => Base64Json.Serialize(this, encoding);

        public static SarahException DeserializeFromBase64(string data, Encoding encoding) => Base64Json.Deserialize<SarahException>(data, encoding);
    }

    internal static class Base64Json
    {
        public static string Serialize(object value, Encoding encoding)
        {
            return Convert.ToBase64String(encoding.GetBytes(JsonConvert.SerializeObject(value)));
        }

        /// <summary>
        /// Null for empty data.
        /// </summary>
        public static T Deserialize<T>(string data, Encoding encoding) where T : class
        {
            if (string.IsNullOrEmpty(data))
                return null;
            return JsonConvert.DeserializeObject<T>(encoding.GetString(Convert.FromBase64String(data)));
        }
    }
}
