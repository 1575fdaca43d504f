/*
 * Forwards a device's jobs to another Sarah instance over HTTP, and registers itself as the driver
 * for the client device types. The Factory hooks two global events. InitializeDeviceConfig
 * supplies an empty POSClientConfig, and InitDevice later builds an HttpPosClient only when the
 * device's internal config is of that type. JobExecute wraps the JobData in a SarahJob with a
 * fresh TaskGuid and the "SendXml" command. It posts that job as JSON to the server's /job route
 * and returns the ServerAnswer of the SarahJob that comes back. Each device keeps one HttpClient
 * for all its calls and releases it in Dispose.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Galviren.Devices.ServerService;
using Newtonsoft.Json;
using Sarah;
using Tools;

namespace Galviren.Comm.Http
{
    /// <summary>
    /// A POS client device: sends the jobs for its codes to another Sarah's HTTP server (POST {ServerUrl}/job).
    /// </summary>
    public class HttpPosClient : IOutputDriver, IJobForwarder, IDisposable
    {
        private readonly ConfigDevice configDevice;
        private readonly POSClientConfig config;
        /// <summary>
        /// Shared by every JobExecute call of this device; HttpClient abandons a request that takes
        /// longer than 100 seconds.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        public HttpPosClient(ConfigDevice configDevice)
        {
            this.configDevice = configDevice;
            // The constructor fails at once when the internal config is not a POSClientConfig, so
            // config is non-null in every other member.
            config = configDevice.ConfigDeviceInternal as POSClientConfig ?? throw new MessageException("POS client without a server config.");
        }

        public DeviceType DeviceType => configDevice.DeviceType;

        public string MyDeviceName => "Sarah " + config.GetServerUri();

        /// <summary>
        /// Constant true: there is no port held open between calls, since each job is a separate
        /// request.
        /// </summary>
        public bool PortOpen => true;

        public AnswerCollection JobExecute(JobData jobData)
        {
            var job = new SarahJob { TaskGuid = Guid.NewGuid().ToString(), CommandName = "SendXml", JobData = jobData };
            var uri = config.GetServerUri().ToString().TrimEnd('/') + "/job";
            using var content = new StringContent(JsonConvert.SerializeObject(job), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                // Blocks the calling thread on the async post; only HttpRequestException is
                // translated, into a CommunicationException that names the URI.
                response = client.PostAsync(uri, content).GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                throw new CommunicationException(string.Format("Sarah server {0} does not answer: {1}", uri, ex.Message));
            }
            using (response)
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    var error = JsonConvert.DeserializeObject<SarahException>(text);
                    throw new MessageException(error?.Message ?? ("Sarah server " + uri + ": " + (int)response.StatusCode), error?.EventType ?? TraceEventType.Error);
                }
                // An empty or null answer body gives an empty AnswerCollection rather than null.
                return JsonConvert.DeserializeObject<SarahJob>(text)?.ServerAnswer ?? new AnswerCollection();
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    public class Factory
    {
        public static void Init()
        {
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
            GlobalGalviren.GalvirenEvents.InitDevice += GalvirenEvents_InitDevice;
        }

        /// <summary>
        /// Both POSClient and SarahClient device types are served by this one client.
        /// </summary>
        private static bool IsClient(DeviceType deviceType) => deviceType == DeviceType.POSClient || deviceType == DeviceType.SarahClient;

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            if (e.ConfigDevice == null && IsClient(e.DeviceType))
                e.ConfigDevice = new POSClientConfig();
        }

        internal static void GalvirenEvents_InitDevice(object sender, GalvirenGlobalEvents.InitDeviceArgs e)
        {
            // The null check leaves a driver set by another handler untouched, and the config type
            // check keeps the constructor from throwing.
            if (e.OutputDriver == null && IsClient(e.DeviceType) && e.ConfigDevice.ConfigDeviceInternal is POSClientConfig)
                e.OutputDriver = new HttpPosClient(e.ConfigDevice);
        }
    }
}
