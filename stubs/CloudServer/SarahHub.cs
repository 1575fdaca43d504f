// Stand-in for the maker's cloud: the Pom server's job channel to the Sarah servers (SignalR hub /sarah/hub).
// A Sarah server connects with its access token; POST /sarah/jobs (bearer: that token) sends it a job and
// answers with what the Sarah server gave back.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace CloudServer;

public class SarahHub(CloudState state) : Hub
{
    /// <summary>Live connection of each access token.</summary>
    public static readonly ConcurrentDictionary<string, string> Connections = new();

    private static string? Token(HttpContext? http) =>
        http is null ? null : CloudState.Bearer(http.Request) ?? http.Request.Query["access_token"].ToString();

    public override Task OnConnectedAsync()
    {
        var token = Token(Context.GetHttpContext());
        if (state.Find(token, "access") is null)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Connections[token!] = Context.ConnectionId;
        state.Log($"sarah hub: connected {Context.ConnectionId}");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var pair in Connections.Where(p => p.Value == Context.ConnectionId))
            Connections.TryRemove(pair);
        return base.OnDisconnectedAsync(exception);
    }

    public static void Map(WebApplication app)
    {
        app.MapHub<SarahHub>("/sarah/hub");
        app.MapPost("/sarah/jobs", async (HttpRequest request, IHubContext<SarahHub> hub, CancellationToken ct) =>
        {
            var token = CloudState.Bearer(request);
            if (token is null || !Connections.TryGetValue(token, out var connection)) return Results.NotFound();
            var job = await new StreamReader(request.Body).ReadToEndAsync(ct);
            var answer = await hub.Clients.Client(connection).InvokeAsync<string>("Job", job, ct);
            return Results.Content(answer, "application/json");
        });
    }
}
