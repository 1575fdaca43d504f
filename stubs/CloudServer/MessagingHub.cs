// Stand-in for the maker's cloud: the messaging hub (MSS/Fregy) at net.tcp://127.0.0.1:{--mss-port}/MessagingHub.svc.
// It speaks the .NET Message Framing of a duplex session over the socket by hand, with the WCF client package's
// binary session encoder for the envelopes, and routes the packets (JSON) between its connections.
// POST /mss/jobs/{group} sends a job to the Sarah server subscribed to that group and answers what it gave back.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace CloudServer;

public sealed class MessagingHub(CloudState state, int port) : BackgroundService
{
    private const string Contract = "http://tempuri.org/IMessagingHub/";
    private static readonly XNamespace Ns = "http://tempuri.org/";
    private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

    private sealed class Connection(Stream stream)
    {
        public readonly Stream Stream = stream;
        public readonly MessageEncoder Encoder =
            new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
        public readonly SemaphoreSlim Writing = new(1, 1);
        public string[] Groups = [];
    }

    private readonly ConcurrentDictionary<string, Connection> _clients = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _waiting = new();
    private readonly string _key = "cloud-" + Guid.NewGuid().ToString("N")[..8];

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException e)
        {
            state.Log($"mss hub: port {port}: {e.Message}");
            return;
        }
        state.Log($"mss hub: listens on net.tcp://127.0.0.1:{port}/MessagingHub.svc");
        try
        {
            while (!stop.IsCancellationRequested)
                _ = Serve(await listener.AcceptTcpClientAsync(stop), stop);
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task Serve(TcpClient tcp, CancellationToken stop)
    {
        using var _ = tcp;
        var connection = new Connection(tcp.GetStream());
        var stream = connection.Stream;
        try
        {
            // the preamble: version, mode, via, encoding, up to its end; answered by the ack
            for (var record = await Byte(stream, stop); record != 0x0C; record = await Byte(stream, stop))
            {
                var skip = record switch { 0x00 => 2, 0x01 or 0x03 => 1, 0x02 => await Size(stream, stop), _ => -1 };
                // Any other preamble record, such as an upgrade request for stream security, ends
                // the connection here without a reply, unlike a .NET Message Framing receiver,
                // which answers an upgrade it supports and sends a fault record for a record it
                // rejects before closing.
                if (skip < 0) return;
                await stream.ReadExactlyAsync(new byte[skip], stop);
            }
            await stream.WriteAsync(new byte[] { 0x0B }, stop);

            // sized envelopes until the end record
            while (await Byte(stream, stop) == 0x06)
            {
                var bytes = new byte[await Size(stream, stop)];
                await stream.ReadExactlyAsync(bytes, stop);
                var message = connection.Encoder.ReadMessage(new ArraySegment<byte>(bytes), Buffers);
                if (message.Headers.Action != Contract + "OnSendPacket") continue;
                var packetData = ((XElement)XNode.ReadFrom(message.GetReaderAtBodyContents())).Element(Ns + "packetData")!.Value;
                var reply = Message.CreateMessage(message.Version, Contract + "OnSendPacketResponse",
                    new XElement(Ns + "OnSendPacketResponse", new XElement(Ns + "OnSendPacketResult")).CreateReader());
                reply.Headers.RelatesTo = message.Headers.MessageId;
                await Write(connection, reply);
                await Receive(connection, JsonNode.Parse(packetData)!);
            }
            await connection.Writing.WaitAsync(stop);
            await stream.WriteAsync(new byte[] { 0x07 }, stop);
        }
        catch (Exception e)
        {
            state.Log($"mss hub: connection closed: {e.Message}");
        }
        finally
        {
            foreach (var pair in _clients.Where(p => p.Value == connection))
                _clients.TryRemove(pair);
        }
    }

    private static async Task<int> Byte(Stream stream, CancellationToken stop)
    {
        var one = new byte[1];
        await stream.ReadExactlyAsync(one, stop);
        return one[0];
    }

    /// <summary>A record's size: 7 bits a byte, lowest first, the top bit set while more follow.</summary>
    private static async Task<int> Size(Stream stream, CancellationToken stop)
    {
        int size = 0, shift = 0, b;
        do
        {
            b = await Byte(stream, stop);
            size |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return size;
    }

    private static async Task Write(Connection connection, Message message)
    {
        var body = connection.Encoder.WriteMessage(message, int.MaxValue, Buffers);
        var head = new List<byte> { 0x06 };
        for (var size = (uint)body.Count; ; size >>= 7)
        {
            head.Add((byte)(size < 0x80 ? size : (size & 0x7F) | 0x80));
            if (size < 0x80) break;
        }
        await connection.Writing.WaitAsync();
        try
        {
            await connection.Stream.WriteAsync(head.ToArray());
            await connection.Stream.WriteAsync(body);
        }
        finally { connection.Writing.Release(); }
    }

    private static Task Push(Connection connection, JsonObject packet)
    {
        var message = Message.CreateMessage(connection.Encoder.MessageVersion, Contract + "OnReceivePacket",
            new XElement(Ns + "OnReceivePacket", new XElement(Ns + "packetData", packet.ToJsonString())).CreateReader());
        message.Headers.MessageId = new UniqueId();
        message.Headers.ReplyTo = new EndpointAddress(EndpointAddress.AnonymousUri);
        return Write(connection, message);
    }

    private JsonObject Packet(string command, params string[] destinationGroups) => new()
    {
        ["Guid"] = Guid.NewGuid().ToString(),
        ["DestinationGroups"] = new JsonArray(destinationGroups.Select(g => (JsonNode?)g).ToArray()),
        ["Data"] = new JsonObject(),
        ["CommandText"] = command,
        ["CreationTime"] = DateTime.Now,
        ["SourceClientKey"] = _key,
    };

    private async Task Receive(Connection connection, JsonNode packet)
    {
        var command = (string?)packet["CommandText"];
        var source = (string?)packet["SourceClientKey"] ?? "";
        var groups = packet["DestinationGroups"]?.AsArray().Select(g => (string?)g ?? "").ToArray() ?? [];
        switch (command)
        {
            case "reg":
                var subscribed = ((string?)packet["Data"]?["SubscribedGroups"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (!_clients.TryGetValue(source, out var known) || known != connection || !known.Groups.SequenceEqual(subscribed))
                    state.Log($"mss hub: reg {source} groups [{string.Join(";", subscribed)}]");
                connection.Groups = subscribed;
                _clients[source] = connection;
                var info = Packet("state-info", source);
                info["ServerState"] = new JsonObject { ["ServerName"] = "MSS stand-in", ["ServerVersion"] = "1.0", ["ServerState"] = "Running" };
                info["ClientsState"] = new JsonObject { [source] = new JsonObject { ["ClientKeyState"] = 0, ["ReregistrationRequired"] = false } };
                await Push(connection, info);
                break;
            case "disconnect":
                _clients.TryRemove(new KeyValuePair<string, Connection>(source, connection));
                state.Log($"mss hub: disconnect {source}");
                break;
            case "get-free-destination-group":
                var group = "grp-" + Guid.NewGuid().ToString("N")[..10];
                var free = Packet(command, source);
                free["Data"]!["new-destination-group"] = group;
                state.Log($"mss hub: {source} gets the group {group}");
                await Push(connection, free);
                break;
            case "answer" or "sarah-exception":
                foreach (var g in groups)
                    if (_waiting.TryRemove(g, out var waiting)) waiting.TrySetResult(packet);
                break;
            case "job":
                foreach (var client in _clients.Values.Distinct().Where(c => c != connection && c.Groups.Intersect(groups).Any()))
                    await Push(client, packet.DeepClone().AsObject());
                break;
        }
    }

    /// <summary>Sends the job to the Sarah server subscribed to the group: its answer, 404 when none is, 504 after 60 s.</summary>
    private async Task<IResult> SendJob(string group, string job, CancellationToken ct)
    {
        var server = _clients.Values.FirstOrDefault(c => c.Groups.Contains(group));
        if (server is null) return Results.NotFound();
        var packet = Packet("job", group);
        var key = _key + "." + Guid.NewGuid().ToString("N")[..8];
        packet["SourceClientKey"] = key;
        packet["Data"]!["job"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(job));
        var answer = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[key] = answer;
        try
        {
            await Push(server, packet);
            var done = await answer.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
            var data = (string?)done["Data"]?[(string)done["CommandText"]!] ?? "";
            return Results.Content(Encoding.UTF8.GetString(Convert.FromBase64String(data)), "application/json");
        }
        catch (TimeoutException)
        {
            return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
        }
        finally { _waiting.TryRemove(key, out _); }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/mss/jobs/{group}", async (string group, HttpRequest request, MessagingHub hub, CancellationToken ct) =>
            await hub.SendJob(group, await new StreamReader(request.Body).ReadToEndAsync(ct), ct));
    }
}
