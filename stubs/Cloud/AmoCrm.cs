// Stand-in for AmoCRM accounts (OAuth2 and the REST API v4 calls the program makes), in memory.
// An account lives under /amocrm/{subdomain}; the program's AmoCrm:BaseUrl points there, e.g.
// http://127.0.0.1:5090/amocrm/{0}. Installing the integration (what the user does with the
// amoCRM button) is POST /amocrm/{subdomain}/oauth2/authorize with client_id, client_secret and
// redirect_uri: it answers the one-time authorization code.
using System.Text.Json.Nodes;

namespace Cloud;

public sealed class AmoAccount
{
    public readonly object Lock = new();
    public int NextId = 1000;
    public readonly Dictionary<string, (string Secret, string RedirectUri)> Clients = new();
    public readonly Dictionary<string, string> Codes = new();          // code -> client id
    public readonly HashSet<string> AccessTokens = new();
    public readonly Dictionary<string, string> RefreshTokens = new();  // refresh token -> client id
    public readonly Dictionary<int, JsonObject> Contacts = new();
    public readonly Dictionary<int, JsonObject> Leads = new();
    public readonly List<(int LeadId, string Text)> Notes = new();
    public readonly Dictionary<string, List<JsonObject>> CustomFields = new();
    public readonly List<JsonObject> Pipelines = new();

    public AmoAccount()
    {
        // A new account has one pipeline with the usual stages, as amoCRM creates it.
        var statuses = new JsonArray();
        foreach (var (id, name) in new[] { (10, "Неразобранное"), (11, "Первичный контакт"), (12, "Переговоры"), (142, "Успешно реализовано"), (143, "Закрыто и не реализовано") })
            statuses.Add(new JsonObject { ["id"] = id, ["name"] = name, ["pipeline_id"] = 1 });
        Pipelines.Add(new JsonObject { ["id"] = 1, ["name"] = "Воронка", ["_embedded"] = new JsonObject { ["statuses"] = statuses } });
    }
}

public sealed class AmoCrmStore
{
    private readonly Dictionary<string, AmoAccount> _accounts = new(StringComparer.OrdinalIgnoreCase);

    public AmoAccount Account(string subdomain)
    {
        lock (_accounts)
        {
            if (!_accounts.TryGetValue(subdomain, out var account)) _accounts[subdomain] = account = new AmoAccount();
            return account;
        }
    }
}

public static class AmoCrm
{
    public static void Map(WebApplication app)
    {
        var amo = app.MapGroup("/amocrm/{sub}");

        amo.MapPost("/oauth2/authorize", (string sub, HttpRequest request, AmoCrmStore store) => OAuth(sub, request, store, (account, body, clientId) =>
        {
            account.Clients[clientId] = ((string?)body["client_secret"] ?? "", (string?)body["redirect_uri"] ?? "");
            var code = Guid.NewGuid().ToString("N");
            account.Codes[code] = clientId;
            return Results.Json(new { code, client_id = clientId, referer = $"{sub}.amocrm.ru" });
        }));

        amo.MapPost("/oauth2/access_token", (string sub, HttpRequest request, AmoCrmStore store) => OAuth(sub, request, store, (account, body, clientId) =>
        {
            if (!account.Clients.TryGetValue(clientId, out var client) || client.Secret != (string?)body["client_secret"])
                return Results.Json(new { hint = "Client authentication failed", status = 401 }, statusCode: 401);
            string grant = (string?)body["grant_type"] ?? "";
            if (grant == "authorization_code")
            {
                string code = (string?)body["code"] ?? "";
                if (!account.Codes.Remove(code, out var owner) || owner != clientId)
                    return Results.Json(new { hint = "Authorization code has been revoked", status = 400 }, statusCode: 400);
                if (client.RedirectUri.Length > 0 && client.RedirectUri != (string?)body["redirect_uri"])
                    return Results.Json(new { hint = "redirect_uri mismatch", status = 400 }, statusCode: 400);
            }
            else if (grant == "refresh_token")
            {
                if (!account.RefreshTokens.Remove((string?)body["refresh_token"] ?? "", out var owner) || owner != clientId)
                    return Results.Json(new { hint = "Token has been revoked", status = 400 }, statusCode: 400);
            }
            else return Results.Json(new { hint = "Unsupported grant type", status = 400 }, statusCode: 400);

            string access = "amo-" + Guid.NewGuid().ToString("N"), refresh = "amor-" + Guid.NewGuid().ToString("N");
            // Access tokens in this stub stay valid until the process ends, even though the answer
            // gives expires_in 86400; amoCRM stops accepting an access token once that lifetime
            // has passed.
            account.AccessTokens.Add(access);
            account.RefreshTokens[refresh] = clientId;
            return Results.Json(new { token_type = "Bearer", expires_in = 86400, access_token = access, refresh_token = refresh });
        }));

        var api = amo.MapGroup("/api/v4").AddEndpointFilter(async (context, next) =>
        {
            var account = context.HttpContext.RequestServices.GetRequiredService<AmoCrmStore>().Account((string)context.HttpContext.GetRouteValue("sub")!);
            string auth = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (account.Lock)
            {
                if (!auth.StartsWith("Bearer ") || !account.AccessTokens.Contains(auth[7..]))
                    return Results.Json(new { title = "Unauthorized", status = 401 }, statusCode: 401);
            }
            return await next(context);
        });

        api.MapPost("/contacts", (string sub, HttpRequest r, AmoCrmStore s) => Create(s.Account(sub), r, a => a.Contacts, "contacts"));
        api.MapPatch("/contacts/{id:int}", (string sub, int id, HttpRequest r, AmoCrmStore s) => Update(s.Account(sub), id, r, a => a.Contacts));
        api.MapPost("/leads", (string sub, HttpRequest r, AmoCrmStore s) => Create(s.Account(sub), r, a => a.Leads, "leads"));
        api.MapPatch("/leads/{id:int}", (string sub, int id, HttpRequest r, AmoCrmStore s) => Update(s.Account(sub), id, r, a => a.Leads));

        api.MapPost("/leads/{id:int}/notes", async (string sub, int id, HttpRequest request, AmoCrmStore store) =>
        {
            var notes = (await Body(request)).AsArray();
            var account = store.Account(sub);
            lock (account.Lock)
            {
                if (!account.Leads.ContainsKey(id)) return Results.NotFound();
                var created = new JsonArray();
                foreach (var note in notes)
                {
                    account.Notes.Add((id, (string?)note?["params"]?["text"] ?? ""));
                    created.Add(new JsonObject { ["id"] = account.NextId++, ["entity_id"] = id });
                }
                return Results.Json(new JsonObject { ["_embedded"] = new JsonObject { ["notes"] = created } });
            }
        });

        api.MapGet("/leads", (string sub, HttpRequest request, AmoCrmStore store) =>
        {
            var account = store.Account(sub);
            string query = request.Query["query"].ToString();
            var pipelines = request.Query["filter[pipeline_id][]"].Select(v => int.Parse(v!)).ToHashSet();
            lock (account.Lock)
            {
                var found = account.Leads.Values
                    .Where(lead => query.Length == 0 || lead.ToJsonString().Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Where(lead => pipelines.Count == 0 || pipelines.Contains((int?)lead["pipeline_id"] ?? 0))
                    .OrderBy(lead => (int)lead["id"]!).ToList();
                return Page(request, "leads", found);
            }
        });

        api.MapGet("/{entity}/custom_fields", (string sub, string entity, HttpRequest request, AmoCrmStore store) =>
        {
            var account = store.Account(sub);
            // A new account in this stub has no custom fields for any entity, so this answers 204
            // until something fills CustomFields. A real amoCRM account already lists predefined
            // contact fields such as phone and email.
            lock (account.Lock)
                return Page(request, "custom_fields", account.CustomFields.GetValueOrDefault(entity) ?? new List<JsonObject>());
        });

        api.MapGet("/leads/pipelines", (string sub, AmoCrmStore store) =>
        {
            var account = store.Account(sub);
            lock (account.Lock)
                return Results.Json(new JsonObject { ["_embedded"] = new JsonObject { ["pipelines"] = new JsonArray(account.Pipelines.Select(p => (JsonNode)p.DeepClone()).ToArray()) } });
        });

        api.MapGet("/leads/pipelines/{id:int}/statuses", (string sub, int id, AmoCrmStore store) =>
        {
            var account = store.Account(sub);
            lock (account.Lock)
            {
                var pipeline = account.Pipelines.FirstOrDefault(p => (int)p["id"]! == id);
                if (pipeline == null) return Results.NotFound();
                return Results.Json(new JsonObject { ["_embedded"] = new JsonObject { ["statuses"] = pipeline["_embedded"]!["statuses"]!.DeepClone() } });
            }
        });
    }

    private static async Task<IResult> Create(AmoAccount account, HttpRequest request, Func<AmoAccount, Dictionary<int, JsonObject>> table, string name)
    {
        var items = (await Body(request)).AsArray();
        lock (account.Lock)
        {
            var created = new JsonArray();
            foreach (var node in items)
            {
                var entity = node!.AsObject().DeepClone().AsObject();
                int id = account.NextId++;
                entity["id"] = id;
                if (name == "leads")
                {
                    entity["pipeline_id"] ??= (int)account.Pipelines[0]["id"]!;
                    entity["status_id"] ??= 10;
                }
                table(account)[id] = entity;
                created.Add(new JsonObject { ["id"] = id, ["request_id"] = entity["request_id"]?.DeepClone() ?? (JsonNode)id.ToString() });
            }
            return Results.Json(new JsonObject { ["_embedded"] = new JsonObject { [name] = created } });
        }
    }

    private static async Task<IResult> Update(AmoAccount account, int id, HttpRequest request, Func<AmoAccount, Dictionary<int, JsonObject>> table)
    {
        var changes = (await Body(request)).AsObject();
        lock (account.Lock)
        {
            if (!table(account).TryGetValue(id, out var entity)) return Results.NotFound();
            foreach (var (key, value) in changes) entity[key] = value?.DeepClone();
            entity["id"] = id;
            return Results.Json(new JsonObject { ["id"] = id, ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }
    }

    /// <summary>
    /// An OAuth call: the posted body and its client_id, answered under the account's lock.
    /// </summary>
    private static async Task<IResult> OAuth(string sub, HttpRequest request, AmoCrmStore store, Func<AmoAccount, JsonNode, string, IResult> answer)
    {
        var body = await Body(request);
        var account = store.Account(sub);
        lock (account.Lock) return answer(account, body, (string?)body["client_id"] ?? "");
    }

    /// <summary>
    /// One page of a list as amoCRM answers it: limit (at most 250) and page from the query,
    /// a next link while more follow, 204 past the end.
    /// </summary>
    private static IResult Page(HttpRequest request, string name, List<JsonObject> items)
    {
        int limit = int.TryParse(request.Query["limit"], out var l) ? Math.Clamp(l, 1, 250) : 50;
        int page = int.TryParse(request.Query["page"], out var p) ? Math.Max(p, 1) : 1;
        var slice = items.Skip((page - 1) * limit).Take(limit).Select(item => (JsonNode)item.DeepClone()).ToArray();
        if (slice.Length == 0) return Results.NoContent();
        var answer = new JsonObject { ["_embedded"] = new JsonObject { [name] = new JsonArray(slice) } };
        // The next link here is the literal word "next", whereas amoCRM gives a URL for the
        // following page, so a client must not follow this href.
        if (items.Count > page * limit) answer["_links"] = new JsonObject { ["next"] = new JsonObject { ["href"] = "next" } };
        return Results.Json(answer);
    }

    private static async Task<JsonNode> Body(HttpRequest request) =>
        await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
}
