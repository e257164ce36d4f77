// Stand-in for the relay server that Bitrix24ProxyService calls (/auth/token and /lock/*). It
// accepts the connection tokens it is configured with (Relay:ConnectionTokens, e.g.
// "CONNECT-1=clinic" binds that token to the stand-in portal "clinic"), issues access tokens for
// that portal with an expiry, and holds one sync lock per portal with an owner instance id.
namespace Cloud;

public sealed class RelayStore
{
    public readonly object Lock = new();
    public readonly Dictionary<string, string> ConnectionTokens = new();   // token -> portal
    public TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    public TimeSpan LockLifetime = TimeSpan.FromMinutes(5);
    public readonly Dictionary<string, (string InstanceId, DateTime Since, DateTime Until)> Locks = new();

    public RelayStore(IConfiguration configuration)
    {
        foreach (var pair in (configuration["Relay:ConnectionTokens"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            ConnectionTokens[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "portal";
        }
    }
}

public static class Relay
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/auth/token", (HttpRequest request, RelayStore relay, Bitrix24Store portals) =>
        {
            if (Portal(request, relay) is not string portal) return Unauthorized();
            var (token, expires) = portals.IssueToken(portal, relay.TokenLifetime);
            return Results.Json(new { access_token = token, expires_at = expires, portal = $"{request.Scheme}://{request.Host}/b24/{portal}" });
        });

        app.MapGet("/lock/status", (HttpRequest request, RelayStore relay) => Locked(request, relay, portal =>
        {
            var held = Held(relay, portal);
            return Results.Json(new { locked = held != null, instance_id = held?.InstanceId, timestamp = held?.Since ?? DateTime.Now });
        }));

        app.MapPost("/lock/acquire", (HttpRequest request, RelayStore relay) => Locked(request, relay, portal =>
        {
            var held = Held(relay, portal);
            if (held != null)
            {
                // The owner's heartbeat keeps asking while it works: the lock stays alive.
                relay.Locks[portal] = (held.Value.InstanceId, held.Value.Since, DateTime.Now + relay.LockLifetime);
                return Results.Json(new { status = "locked", extended = false, instance_id = held.Value.InstanceId, timestamp = held.Value.Since }, statusCode: 409);
            }
            var now = DateTime.Now;
            var instance = Guid.NewGuid().ToString("N");
            relay.Locks[portal] = (instance, now, now + relay.LockLifetime);
            return Results.Json(new { status = "acquired", extended = false, instance_id = instance, timestamp = now });
        }));

        app.MapPost("/lock/release", (HttpRequest request, RelayStore relay) => Locked(request, relay, portal =>
        {
            relay.Locks.Remove(portal);
            return Results.Json(new { status = "released", locked = false, timestamp = DateTime.Now });
        }));
    }

    /// <summary>A lock call: the portal of the connection token, answered under the relay's lock.</summary>
    private static IResult Locked(HttpRequest request, RelayStore relay, Func<string, IResult> answer)
    {
        if (Portal(request, relay) is not string portal) return Unauthorized();
        lock (relay.Lock) return answer(portal);
    }

    private static (string InstanceId, DateTime Since, DateTime Until)? Held(RelayStore relay, string portal) =>
        relay.Locks.TryGetValue(portal, out var held) && held.Until > DateTime.Now ? held : null;

    private static string? Portal(HttpRequest request, RelayStore relay)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ")) return null;
        lock (relay.Lock) return relay.ConnectionTokens.GetValueOrDefault(auth[7..].Trim());
    }

    private static IResult Unauthorized() => Results.Json(new { error = "invalid connection token" }, statusCode: 401);
}
