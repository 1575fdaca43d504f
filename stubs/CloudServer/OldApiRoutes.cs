// Stand-in for the maker's cloud: the old cloud API (under /api) that Callisto.Api.Core.ApiRequest calls. Tokens are
// the ones the sign-in service issued; the device is the one named by the X-Device-Id header or the device token.
using System.Text.Json;

namespace CloudServer;

public static class OldApiRoutes
{
    public record NameBody(string? Name);
    public record ConfigurationBody(string? Codes, string? Configuration);

    public static void Map(WebApplication app, CloudState state)
    {
        var api = app.MapGroup("/api");

        // The web app at its open-app address (ApiRequest.GetOpenAppUrlPath): a plain page for a signed-in user's token.
        app.MapGet("/open", (string? token) => state.Find(token, "access", "user") is { } t && state.Store(t.AppIdent) is { } store
            ? Results.Content($"<html><head><title>{store.VenueName}</title></head><body>POS</body></html>", "text/html")
            : Results.Unauthorized());

        api.MapGet("/ping", () => Results.Ok());

        api.MapGet("/token", (HttpRequest request) => state.Caller(request, "user") is { } t
            ? Results.Ok(new { tokenExpiration = DateTimeOffset.FromUnixTimeSeconds(t.Expires).LocalDateTime })
            : Results.Unauthorized());

        api.MapPost("/logout", (HttpRequest request) =>
        {
            if (state.Caller(request, "user") is not { } t) return Results.Unauthorized();
            state.Revoke(t.Token);
            return Results.Ok();
        });

        api.MapGet("/venue/ident", (HttpRequest request) => state.Caller(request, "user") is { } t && state.Store(t.AppIdent) is { } store
            ? Results.Ok(new { ident = store.AppIdent, message = store.VenueName })
            : Results.Unauthorized());

        api.MapGet("/venue/information", (HttpRequest request) => state.Caller(request, "device") is { } t && state.Store(t.AppIdent) is { } store
            ? Results.Ok(new { venueName = store.VenueName, legislative = store.Legislative })
            : Results.Unauthorized());

        api.MapPost("/device/register", (HttpRequest request) =>
        {
            var deviceId = request.Headers["X-Device-Id"].ToString();
            if (state.Caller(request, "user") is not { } t) return Results.Unauthorized();
            if (deviceId.Length == 0) return Results.BadRequest(new { message = "No device id" });
            state.Device(t.AppIdent, deviceId);
            return Results.Ok(new { message = "Device registered", deviceCredentials = state.Issue("device", deviceId, t.AppIdent) });
        });

        api.MapPut("/device/name", (NameBody body, HttpRequest request) => DeviceCall(request, d => d.Name = body.Name ?? d.Name));

        api.MapPut("/device/configuration", (ConfigurationBody body, HttpRequest request) =>
            DeviceCall(request, d => d.Configurations[body.Codes ?? ""] = body.Configuration ?? ""));

        api.MapPost("/device/phone-state", (JsonElement body, HttpRequest request) => DeviceCall(request, d => d.PhoneState = body.GetRawText()));

        api.MapPost("/device/gps", (JsonElement body, HttpRequest request) => DeviceCall(request, d => d.Position = body.GetRawText()));

        // Log events are kept one JSON line each in events.log, with the store of the token when there is one.
        api.MapPost("/log", (JsonElement body, HttpRequest request) =>
        {
            var appIdent = state.Caller(request, "user")?.AppIdent ?? request.Headers["X-App-Ident"].ToString();
            state.Log(JsonSerializer.Serialize(new { at = DateTime.UtcNow, appIdent, deviceId = request.Headers["X-Device-Id"].ToString(), @event = body }));
            return Results.Ok();
        });

        IResult DeviceCall(HttpRequest request, Action<DeviceEntry> change)
        {
            if (state.Caller(request, "device") is not { } t) return Results.Unauthorized();
            state.Device(t.AppIdent, t.Guid, change);
            return Results.Ok();
        }
    }
}
