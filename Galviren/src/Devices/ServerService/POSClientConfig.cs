using System;
using System.ComponentModel;
using Sarah;

namespace Galviren.Devices.ServerService
{
    /// <summary>
    /// Config of a POS client device that sends its jobs to another Sarah server.
    /// </summary>
    public class POSClientConfig : IConfigDevice
    {
        [DisplayName("Server IP")]
        [Description("IP address of the Sarah server")]
        public string ServerIP { get; set; }

        [DisplayName("Server URL")]
        [Description("Address of the Sarah server's job API")]
        public Uri ServerUrl { get; set; }

        [DisplayName("Server path")]
        [Description("Base path of the job API")]
        public string ServerPath { get; set; } = "/api/v1";

        [DisplayName("Server port")]
        [Description("Port of the Sarah server")]
        public int ServerPort { get; set; } = 21210;

        public bool UseHttps { get; set; }
        public bool UseHttp { get; set; } = true;
        public bool TryTSClientIP { get; set; }
        public bool DnsBackup { get; set; }
        public CommClientType ClientType { get; set; }
        public string ClientKey { get; set; }
        public string DeviceName { get; set; }

        /// <summary>
        /// The job API of the server: ServerUrl, else built from the address, port and path.
        /// </summary>
        public Uri GetServerUri() => ServerUrl ?? new Uri(string.Format("{0}://{1}:{2}{3}", UseHttps ? "https" : "http", ServerIP, ServerPort, ServerPath));

        public bool IsPossible(Operation operation) => true;
    }
}
