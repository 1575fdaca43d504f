/*
 * Runs a local Kestrel endpoint that reports the Sarah server's state and executes jobs posted to
 * it. StartServer reads the settings from SetConfig and SetCertificate, binds loopback or all
 * interfaces on Port, and routes every request to Answer; StopServer and Dispose tear the app
 * down. Answer strips the base path, serves GET state from GetInfo, and runs POST job through
 * SarahJobRunner. It maps failures to 400, 404 or 500 with a SarahException body. A lazily created
 * CommServerState tracks start and stop and forwards its changes to the global server-state event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Sarah;

namespace Galviren.Comm.HttpServer
{
    /// <summary>
    /// What GET {base}/state answers.
    /// </summary>
    public class HttpServerInfo
    {
        public string InstanceId { get; set; }
        public string AppIdent { get; set; }
        public string State { get; set; }
        public ServerState ServerState { get; set; }
        /// <summary>
        /// Initialised empty, so the JSON carries [] when there are no output devices.
        /// </summary>
        public List<HttpDeviceInfo> Devices { get; set; } = new List<HttpDeviceInfo>();
    }

    public class HttpDeviceInfo
    {
        public DeviceType DeviceType { get; set; }
        public List<string> Codes { get; set; }
        public bool Connected { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// The local job server (Kestrel): listens on the Sarah port under the base path (on 127.0.0.1, or on every
    /// interface when published on the LAN, with https and the handed certificate when the config asks for it).
    /// GET {base}/state answers the server's state; POST {base}/job runs a SarahJob (JSON) and answers it.
    /// </summary>
    public class HttpServer : ICommServer
    {
        /// <summary>
        /// Defaults used when SetConfig is never called: instance "srh", app ident from the global
        /// config, and base path /api/v1.
        /// </summary>
        private string instanceId = "srh";
        private Func<string> appIdent = () => GlobalSarah.Config?.AppIdent;
        /// <summary>
        /// Null until SetConfig runs; Port then falls back to the config's POSServerPort, or 21210.
        /// </summary>
        private ushort? port;
        /// <summary>
        /// Decides both whether the listener binds to every interface and whether https can apply.
        /// </summary>
        private bool publishInMdns;
        private string basePath = "/api/v1";
        /// <summary>
        /// Invoked only when an https start needs the PFX bytes.
        /// </summary>
        private Func<byte[]> certificate;
        /// <summary>
        /// Non-null exactly while the app is running; IsRunning and Dispose depend on this.
        /// </summary>
        private WebApplication listener;
        private CommServerState serverState;

        public HttpServer()
        {
            // Reading ServerState creates the state object, and linking the server here makes its
            // change events carry this server as sender.
            ServerState.Server = this;
        }

        public void SetConfig(string instanceId, Func<string> appIdent, ushort port, bool publishInMdns, string basePath)
        {
            this.instanceId = instanceId;
            this.appIdent = appIdent;
            this.port = port;
            this.publishInMdns = publishInMdns;
            // Normalises the base path: "api/v1/" becomes "/api/v1", and null or "" becomes "/".
            this.basePath = "/" + (basePath ?? "").Trim('/');
        }

        /// <summary>
        /// The PFX of the HTTPS certificate, read when the server starts with https.
        /// </summary>
        public void SetCertificate(Func<byte[]> pfx)
        {
            certificate = pfx;
        }

        /// <summary>
        /// The port SetConfig gave, else the config's POSServerPort.
        /// </summary>
        public ushort Port => port ?? (ushort)(GlobalSarah.Config?.POSServerPort ?? 21210);

        /// <summary>
        /// https on the LAN listener; localhost is always plain http.
        /// </summary>
        public bool UseHttps => publishInMdns && GlobalSarah.Config?.UseHttps == true;

        public Task StartServer()
        {
            // A second start is a no-op while a listener exists.
            if (IsRunning)
                return Task.CompletedTask;
            var prefix = string.Format("{0}://{1}:{2}{3}/", UseHttps ? "https" : "http", publishInMdns ? "+" : "127.0.0.1", Port, basePath == "/" ? "" : basePath);
            X509Certificate2 cert = null;
            if (UseHttps)
            {
                // A missing delegate or null bytes throws before anything is bound.
                var bytes = certificate?.Invoke() ?? throw new Tools.MessageException("HTTPS: no certificate.");
                // Loaded as PKCS#12 with no password.
                cert = X509CertificateLoader.LoadPkcs12(bytes, null);
            }
            // The empty builder brings only what is added here: Kestrel core, and no default
            // middleware or configuration sources.
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            // Binds to IPAddress.Any when published on the LAN and to loopback otherwise, matching
            // the prefix that is logged.
            builder.WebHost.UseKestrelCore().ConfigureKestrel(o => o.Listen(publishInMdns ? IPAddress.Any : IPAddress.Loopback, Port, l =>
            {
                if (cert != null)
                    l.UseHttps(cert);
            }));
            var app = builder.Build();
            // Answer is the terminal handler for every method and path; routing happens inside it.
            app.Run(Answer);
            // off the caller's context (the UI thread): ASP.NET Core resumes on the context it was awaited on
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            // listener is assigned only after StartAsync succeeds, so a failed start leaves
            // IsRunning false.
            listener = app;
            ServerState.SetStateStart();
            GlobalSarah.HandleMessage(TraceEventType.Information, "HTTP server listens on " + prefix);
            return Task.CompletedTask;
        }

        public void StopServer()
        {
            // The field is cleared first, so IsRunning turns false at once and a repeated
            // StopServer skips the stop.
            var l = listener;
            listener = null;
            if (l != null)
            {
                Task.Run(() => l.StopAsync()).GetAwaiter().GetResult();
                ((IDisposable)l).Dispose();
            }
            // The stopped state is set even when nothing was running.
            ServerState.SetStateStop();
        }

        public bool IsRunning => listener != null;

        /// <summary>
        /// Reflects whether the config wants the server, independent of whether it is running.
        /// </summary>
        public bool IsActive => GlobalSarah.Config?.HttpServer == true;

        public CommServerState ServerState
        {
            get
            {
                if (serverState == null)
                {
                    // Starts in the stopped text at error level and not connected; SetStateStop
                    // reuses the same text.
                    serverState = new CommServerState("HTTP server stopped", TraceEventType.Error, false, CommServerType.Http);
                    serverState.ChangeState += GlobalSarah.SarahEvents.ServerStateChange;
                }
                return serverState;
            }
            set { serverState = value; }
        }

        public CommClientType ServerType => CommClientType.HttpServer;

        public void Dispose()
        {
            if (listener != null)
                StopServer();
        }

        private async Task Answer(HttpContext context)
        {
            var response = context.Response;
            int status = 200;
            object body;
            try
            {
                // Trailing slashes are removed, so "/api/v1/job/" is handled like "/api/v1/job".
                var path = context.Request.Path.Value.TrimEnd('/');
                // The route is whatever follows the base path, compared case-insensitively: base
                // "/api/v1" with "/API/v1/state" gives "state", and base "/" gives the path
                // without slashes. A path outside the base gives null, which falls through to 404.
                var route = path.StartsWith(basePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? path.Substring(basePath.TrimEnd('/').Length).Trim('/') : null;
                var method = context.Request.Method;
                // GET on the base path itself or on /state both answer the info.
                if (method == "GET" && (route == "" || route == "state"))
                    body = GetInfo();
                else if (method == "POST" && route == "job")
                {
                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                    // The whole body is read as UTF-8 before deserialising; a JsonException here
                    // becomes a 400 below.
                    var job = JsonConvert.DeserializeObject<SarahJob>(await reader.ReadToEndAsync());
                    body = SarahJobRunner.Run(job, CommServerType.Http);
                }
                else
                {
                    status = 404;
                    // The 404 body has the same SarahException shape as the error answers, which
                    // HttpPosClient reads on a failed status.
                    body = new SarahException { EventType = TraceEventType.Error, Message = "No route " + method + " " + path };
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, "HTTP job: " + ex.Message);
                // MessageException and JsonException count as the caller's error (400); anything
                // else is 500.
                status = ex is Tools.MessageException || ex is JsonException ? 400 : 500;
                body = new SarahException { EventType = TraceEventType.Error, Message = ex.Message };
            }
            try
            {
                // Sending has its own try so that a failure while writing is only logged.
                // ContentLength is the UTF-8 byte count, which can exceed the character count.
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                response.StatusCode = status;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength = bytes.Length;
                await response.Body.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, "HTTP answer: " + ex.Message);
            }
        }

        private HttpServerInfo GetInfo()
        {
            return new HttpServerInfo
            {
                InstanceId = instanceId,
                AppIdent = appIdent?.Invoke(),
                State = GlobalSarah.ServerManager.ServerState.NewState.ToString(),
                ServerState = new ServerState(GlobalSarah.SarahShortVersion) { ServerVersion = GlobalSarah.SarahVersion, DeviceIsReady = GlobalSarah.IsOutputDevicesLoaded },
                Devices = GlobalSarah.OutputDevices.Select(d => new HttpDeviceInfo
                {
                    DeviceType = d.ConfigDevice.DeviceType,
                    Codes = d.ConfigDevice.Codes,
                    Connected = d.DeviceState.DeviceConnected,
                    Text = d.DeviceState.EventText
                }).ToList()
            };
        }
    }

    public class Factory
    {
        public static void Init()
        {
            GlobalGalviren.GalvirenEvents.InitServer += GalvirenEvents_InitServer;
        }

        internal static void GalvirenEvents_InitServer(object sender, GalvirenGlobalEvents.InitServerArgs e)
        {
            // Creates the server only for the HttpServer type and only when no other handler has
            // supplied one.
            if (e.Server == null && e.ServerType == CommClientType.HttpServer)
                e.Server = new HttpServer();
        }
    }
}
