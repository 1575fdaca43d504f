// Stand-in for the maker's cloud: the sign-in and device service (store look-up, e-mail and PIN login, device
// registration, token refresh and validation) that Artemis.Shared.Api.ApiAuthService calls.
namespace CloudServer;

public static class AuthRoutes
{
    public record LoginBody(string? Email, string? Password, string? AppIdent, string? DeviceId);
    public record PinBody(string? Pin, string? AppIdent, string? DeviceId);
    public record DeviceBody(string? DeviceId, string? AppIdent, string? DeviceName);
    public record TokenBody(string? Token, string? DeviceId, string? AppIdent);

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapGet("/auth/store/{name}", (string name) =>
            state.Store(name) is { } store ? Results.Ok(new { appIdent = store.AppIdent }) : Results.NotFound());

        app.MapPost("/auth/login", (LoginBody body) =>
        {
            var user = state.User(body.AppIdent ?? "", u => string.Equals(u.Email, body.Email, StringComparison.OrdinalIgnoreCase));
            if (user is null) return Results.NotFound();
            if (user.Password != body.Password) return Results.Unauthorized();
            return Results.Ok(new { user = CloudState.UserDto(user), userCredentials = state.Issue("user", user.Guid, state.Store(body.AppIdent)!.AppIdent) });
        });

        // PIN login runs on a registered device: the device's token is the bearer.
        app.MapPost("/auth/login/pin", (PinBody body, HttpRequest request) =>
        {
            var device = state.Caller(request, "device");
            if (device is null || !string.Equals(device.AppIdent, body.AppIdent, StringComparison.OrdinalIgnoreCase)) return Results.Unauthorized();
            var user = state.User(device.AppIdent, u => !string.IsNullOrEmpty(u.Pin) && u.Pin == body.Pin);
            if (user is null) return Results.NotFound();
            return Results.Ok(new { user = CloudState.UserDto(user), userCredentials = state.Issue("user", user.Guid, device.AppIdent) });
        });

        // A signed-in user registers the device; its credentials carry Guid = device id.
        app.MapPost("/auth/device", (DeviceBody body, HttpRequest request) =>
        {
            var user = state.Caller(request, "user");
            if (user is null) return Results.Unauthorized();
            if (string.IsNullOrEmpty(body.DeviceId) || !string.Equals(user.AppIdent, body.AppIdent, StringComparison.OrdinalIgnoreCase)) return Results.BadRequest();
            var device = state.Device(user.AppIdent, body.DeviceId, d => d.Name = body.DeviceName ?? d.Name);
            return Results.Ok(new
            {
                deviceCredentials = state.Issue("device", device.DeviceId, device.AppIdent),
                device = new { guid = device.DeviceId, name = device.Name, appIdent = device.AppIdent },
            });
        });

        // Takes a refresh token, or a live access token; the refresh token used is spent.
        app.MapPost("/auth/refresh", (TokenBody body) =>
        {
            var old = state.Find(body.Token, "refresh") ?? state.Find(body.Token, "access");
            if (old is null) return Results.Unauthorized();
            if (old.Kind == "refresh") state.Revoke(old.Token);
            return Results.Ok(state.Issue(old.Subject, old.Guid, old.AppIdent));
        });

        app.MapPost("/auth/validate", (TokenBody body) =>
        {
            var token = state.Find(body.Token, "access", "user");
            var user = token is null ? null : state.User(token.AppIdent, u => u.Guid == token.Guid);
            return user is null ? Results.Unauthorized() : Results.Ok(new { user = CloudState.UserDto(user), validToTimestamp = token!.Expires });
        });
    }
}
