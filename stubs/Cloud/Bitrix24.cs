// Stand-in for Bitrix24 portals: the REST methods the program calls, kept in memory per portal.
// A portal lives under /b24/{portal}; its REST address is /b24/{portal}/rest/{method}, with the
// access token in "auth" (or as /rest/{token}/{method}). Tokens are the ones the relay stand-in
// (Relay.cs) issued for that portal, or an AUTH_ID the portal gave to a user for the card widget
// (POST /b24/{portal}/widget-auth?user=N). Parameters come as JSON, as a form, or in the query,
// with PHP-style keys (fields[NAME]=…); "batch" runs its commands against the same data.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Web;

namespace Cloud;

/// <summary>
/// Serves Bitrix24 REST calls from portals kept in memory. Each REST request is checked by
/// Bitrix24Store.Authorize, and Call then runs every method, batch commands included, under that
/// portal's lock. Entity lists and user.get come in pages of 50, with total and next. No request
/// rate limit is applied, unlike a real portal, which answers QUERY_LIMIT_EXCEEDED when calls come
/// too fast. So a tight loop of calls that a portal would throttle always succeeds here.
/// </summary>
public sealed class B24Error : Exception
{
    public string Code { get; }
    public int Status { get; }
    public B24Error(string code, string description, int status = 400) : base(description) { Code = code; Status = status; }
}

public sealed class B24Portal
{
    public readonly object Lock = new();
    public int NextId = 1;
    public readonly Dictionary<string, SortedDictionary<int, JsonObject>> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<JsonObject>> UserFields = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonNode> CardConfigurations = new();
    public readonly List<JsonObject> Users = new();
    public readonly List<JsonObject> Statuses = new();
    public readonly List<JsonObject> Categories = new();
    public readonly Dictionary<string, int> AuthIds = new();

    public B24Portal()
    {
        // What a new portal has: its administrator, the standard lead statuses and sources, and
        // the general deal pipeline with its stages.
        Users.Add(new JsonObject { ["ID"] = "1", ["ACTIVE"] = true, ["NAME"] = "Администратор", ["LAST_NAME"] = "Портала", ["SECOND_NAME"] = "", ["EMAIL"] = "admin@portal.local", ["USER_TYPE"] = "employee" });
        void Status(string entity, string id, string name, int sort, string? semantics = null, int? category = null)
        {
            var s = new JsonObject { ["ID"] = (Statuses.Count + 1).ToString(), ["ENTITY_ID"] = entity, ["STATUS_ID"] = id, ["NAME"] = name, ["SORT"] = sort.ToString() };
            if (semantics != null) s["SEMANTICS"] = semantics;
            if (category != null) s["CATEGORY_ID"] = category.Value.ToString();
            Statuses.Add(s);
        }
        Status("STATUS", "NEW", "Не обработан", 10);
        Status("STATUS", "IN_PROCESS", "В работе", 20);
        Status("STATUS", "PROCESSED", "Обработан", 30);
        Status("STATUS", "CONVERTED", "Качественный лид", 40, "S");
        Status("STATUS", "JUNK", "Некачественный лид", 50, "F");
        Status("SOURCE", "CALL", "Звонок", 10);
        Status("SOURCE", "EMAIL", "Электронная почта", 20);
        Status("SOURCE", "WEB", "Веб-сайт", 30);
        Status("SOURCE", "ADVERTISING", "Реклама", 40);
        Status("SOURCE", "OTHER", "Другое", 50);
        Status("DEAL_STAGE", "NEW", "Новая", 10, null, 0);
        Status("DEAL_STAGE", "PREPARATION", "Подготовка документов", 20, null, 0);
        Status("DEAL_STAGE", "EXECUTING", "В работе", 30, null, 0);
        Status("DEAL_STAGE", "WON", "Сделка успешна", 40, "S", 0);
        Status("DEAL_STAGE", "LOSE", "Сделка провалена", 50, "F", 0);
        Categories.Add(new JsonObject { ["id"] = 0, ["name"] = "Общая", ["sort"] = 100, ["isDefault"] = "Y", ["entityTypeId"] = 2 });
    }

    public SortedDictionary<int, JsonObject> Table(string name) =>
        Tables.TryGetValue(name, out var table) ? table : Tables[name] = new SortedDictionary<int, JsonObject>();

    /// <summary>A deal pipeline with its stages, as the portal's user would create it.</summary>
    public int AddCategory(string name, params (string Id, string Name)[] stages)
    {
        lock (Lock)
        {
            int id = NextId++;
            Categories.Add(new JsonObject { ["id"] = id, ["name"] = name, ["sort"] = 100 + id, ["isDefault"] = "N", ["entityTypeId"] = 2 });
            int sort = 10;
            foreach (var (stage, title) in stages)
                Statuses.Add(new JsonObject { ["ID"] = (Statuses.Count + 1).ToString(), ["ENTITY_ID"] = $"DEAL_STAGE_{id}", ["STATUS_ID"] = $"C{id}:{stage}", ["NAME"] = title, ["SORT"] = (sort += 10).ToString(), ["CATEGORY_ID"] = id.ToString() });
            return id;
        }
    }
}

public sealed class Bitrix24Store
{
    private readonly Dictionary<string, B24Portal> _portals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Portal, DateTime Expires)> _tokens = new();

    public B24Portal Portal(string name)
    {
        lock (_portals)
            return _portals.TryGetValue(name, out var portal) ? portal : _portals[name] = new B24Portal();
    }

    public (string Token, DateTime Expires) IssueToken(string portal, TimeSpan lifetime)
    {
        lock (_tokens)
        {
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")[..8];
            var expires = DateTime.Now + lifetime;
            _tokens[token] = (portal, expires);
            return (token, expires);
        }
    }

    /// <summary>The user the token stands for on the portal.</summary>
    public int Authorize(string portalName, string? token)
    {
        if (string.IsNullOrEmpty(token)) throw new B24Error("NO_AUTH_FOUND", "Wrong authorization data", 401);
        lock (_tokens)
        {
            if (_tokens.TryGetValue(token, out var t) && string.Equals(t.Portal, portalName, StringComparison.OrdinalIgnoreCase))
            {
                if (t.Expires <= DateTime.Now) throw new B24Error("expired_token", "The access token provided has expired.", 401);
                // Any token the relay issued acts as user 1 here, whoever authorized the
                // application. On a real portal an OAuth token acts as the user who granted it, so
                // user.current and access rights follow that user there but not here.
                return 1;
            }
        }
        var portal = Portal(portalName);
        lock (portal.Lock)
            if (portal.AuthIds.TryGetValue(token, out int user)) return user;
        throw new B24Error("invalid_token", "The access token provided is invalid.", 401);
    }
}

public static partial class Bitrix24
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/b24/{portal}/widget-auth", (string portal, int user, Bitrix24Store store) =>
        {
            var p = store.Portal(portal);
            lock (p.Lock)
            {
                if (!p.Users.Any(u => (string?)u["ID"] == user.ToString())) return Results.NotFound();
                var authId = Guid.NewGuid().ToString("N");
                p.AuthIds[authId] = user;
                return Results.Json(new JsonObject { ["AUTH_ID"] = authId, ["DOMAIN"] = $"{app.Urls.FirstOrDefault()}/b24/{portal}" });
            }
        });

        app.MapMethods("/b24/{portal}/rest/{**path}", new[] { "GET", "POST" }, async (string portal, string path, HttpRequest request, Bitrix24Store store) =>
        {
            var args = ParseQuery(request.QueryString.Value ?? "");
            if (request.HasFormContentType)
                Merge(args, ParseQuery(await new StreamReader(request.Body).ReadToEndAsync()));
            else if (request.ContentLength is > 0 || request.Headers.TransferEncoding.Count > 0)
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                if (body.TrimStart().StartsWith('{') && JsonNode.Parse(body) is JsonObject json)
                    foreach (var (key, value) in json.ToList()) args[key] = value?.DeepClone();
            }
            // /rest/api/… is the newer REST version: its lists answer under "items".
            if (path.StartsWith("api/", StringComparison.OrdinalIgnoreCase)) { path = path[4..]; args["__v3"] = true; }
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string method = segments[^1];
            method = method.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? method[..^5] : method;
            string? token = segments.Length > 1 ? segments[^2] : (string?)args["auth"];
            try
            {
                int user = store.Authorize(portal, token);
                var p = store.Portal(portal);
                var (result, total, next) = Call(p, method, args, user);
                var response = new JsonObject { ["result"] = result };
                if (total != null) response["total"] = total;
                if (next != null) response["next"] = next;
                return Results.Json(response);
            }
            catch (B24Error e)
            {
                return Results.Json(new { error = e.Code, error_description = e.Message }, statusCode: e.Status);
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or KeyNotFoundException or NullReferenceException)
            {
                return Results.Json(new { error = "INTERNAL_SERVER_ERROR", error_description = e.Message }, statusCode: 500);
            }
        });
    }

    private const int PageSize = 50;

    /// <summary>Runs one REST method against the portal's data.</summary>
    public static (JsonNode? Result, int? Total, int? Next) Call(B24Portal p, string method, JsonObject args, int user)
    {
        method = method.ToLowerInvariant();
        if (method == "batch") return (Batch(p, args, user), null, null);
        lock (p.Lock)
        {
            if (CallCatalog(p, method, args) is { } catalog) return catalog;
            var parts = method.Split('.');
            if (parts.Length == 3 && parts[0] == "crm" && Entities.ContainsKey(parts[1]))
                return Crud(p, Entities[parts[1]], parts[2], args);
            if (parts.Length == 4 && parts[0] == "crm" && parts[2] == "userfield" && Entities.ContainsKey(parts[1]))
                return (UserField(p, Entities[parts[1]], parts[3], args), null, null);
            if (parts.Length == 5 && parts[0] == "crm" && parts[2] == "details" && parts[3] == "configuration")
                return (CardConfiguration(p, parts[1], parts[4], args), null, null);
            switch (method)
            {
                case "crm.item.get":
                {
                    var (table, id) = Item(p, args);
                    return (new JsonObject { ["item"] = ToItem(Get(p, table, id)) }, null, null);
                }
                case "crm.item.update":
                {
                    var (table, id) = Item(p, args);
                    var entity = Get(p, table, id);
                    var fields = new JsonObject();
                    foreach (var (key, value) in Obj(args["fields"]))
                        fields[entity.Select(kv => kv.Key).FirstOrDefault(k => Camel(k) == key) ?? Snake(key)] = value?.DeepClone();
                    Update(entity, fields);
                    return (new JsonObject { ["item"] = ToItem(entity) }, null, null);
                }
                case "crm.duplicate.findbycomm":
                {
                    var wanted = Arr(args["values"]).Select(v => Digits((string?)v)).Where(d => d.Length > 0).ToHashSet();
                    string entityType = ((string?)args["entity_type"] ?? "CONTACT").ToUpperInvariant();
                    string multi = ((string?)args["type"] ?? "PHONE").ToUpperInvariant();
                    var ids = new JsonArray();
                    foreach (var (id, e) in p.Table(entityType))
                        if (Arr(e[multi]).Any(v => wanted.Contains(Digits((string?)v?["VALUE"])))) ids.Add(id);
                    return (ids.Count == 0 ? new JsonArray() : new JsonObject { [entityType] = ids }, null, null);
                }
                case "crm.status.list":
                    return (new JsonArray(List(p.Statuses, args).Select(x => x!.DeepClone()).ToArray()), null, null);
                case "crm.category.list":
                    return (new JsonObject { ["categories"] = new JsonArray(p.Categories.Select(c => (JsonNode)c.DeepClone()).ToArray()) }, null, null);
                case "crm.dealcategory.stage.list":
                {
                    int category = Int(args["ID"] ?? args["id"]);
                    string entity = category == 0 ? "DEAL_STAGE" : $"DEAL_STAGE_{category}";
                    return (new JsonArray(p.Statuses.Where(s => (string?)s["ENTITY_ID"] == entity)
                        .Select(s => (JsonNode)new JsonObject { ["NAME"] = s["NAME"]!.DeepClone(), ["SORT"] = s["SORT"]!.DeepClone(), ["STATUS_ID"] = s["STATUS_ID"]!.DeepClone() }).ToArray()), null, null);
                }
                case "user.current":
                    return (p.Users.First(u => (string?)u["ID"] == user.ToString()).DeepClone(), null, null);
                case "user.get":
                {
                    var users = List(p.Users, args);
                    int start = Int(args["start"]);
                    var page = new JsonArray(users.Skip(start).Take(PageSize).Select(u => u!.DeepClone()).ToArray());
                    return (page, users.Count, start + PageSize < users.Count ? start + PageSize : null);
                }
                case "crm.timeline.icon.list":
                    return (new JsonArray(new[] { "document", "call", "email", "info", "comment" }.Select(c => (JsonNode)new JsonObject { ["code"] = c, ["isSystem"] = true }).ToArray()), null, null);
                case "crm.timeline.logo.list":
                    return (new JsonArray(new[] { "document", "call", "email", "calendar" }.Select(c => (JsonNode)new JsonObject { ["code"] = c, ["isSystem"] = true }).ToArray()), null, null);
            }
        }
        throw new B24Error("ERROR_METHOD_NOT_FOUND", "Method not found!", 404);
    }

    // REST entity name -> table name; crm.item entityTypeId -> table name.
    private static readonly Dictionary<string, string> Entities = new() { ["contact"] = "CONTACT", ["deal"] = "DEAL", ["lead"] = "LEAD", ["product"] = "PRODUCT" };
    /// <summary>
    /// Only leads, deals and contacts are known to crm.item.* in this stub. Any other entityTypeId,
    /// such as 4 for companies or the id of a smart process, ends in NOT_FOUND here, while the real
    /// crm.item methods accept them.
    /// </summary>
    private static readonly Dictionary<int, string> ItemTypes = new() { [1] = "LEAD", [2] = "DEAL", [3] = "CONTACT" };
    private static readonly HashSet<string> MultiFields = new(StringComparer.OrdinalIgnoreCase) { "PHONE", "EMAIL", "WEB", "IM" };

    private static (JsonNode?, int?, int?) Crud(B24Portal p, string table, string action, JsonObject args)
    {
        // Only add, update, get and list are handled. Delete and any other action answer
        // ERROR_METHOD_NOT_FOUND here, although the real portal offers crm.contact.delete,
        // crm.deal.delete and the like.
        switch (action)
        {
            case "add":
            {
                var entity = new JsonObject();
                int id = p.NextId++;
                entity["ID"] = id.ToString();
                entity["DATE_CREATE"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                entity["DATE_MODIFY"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                Update(entity, Obj(args["fields"]), p);
                p.Table(table)[id] = entity;
                return (id, null, null);
            }
            case "update":
            {
                var entity = Get(p, table, Int(args["id"] ?? args["ID"]));
                Update(entity, Obj(args["fields"]), p);
                entity["DATE_MODIFY"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                return (true, null, null);
            }
            case "get":
                return (Get(p, table, Int(args["id"] ?? args["ID"])).DeepClone(), null, null);
            case "list":
            {
                var rows = List(p.Table(table).Values, args);
                int start = Int(args["start"]);
                var page = new JsonArray(rows.Skip(start).Take(PageSize).Select(r => (JsonNode)Select(r!.AsObject(), args["select"])).ToArray());
                return (page, rows.Count, start + PageSize < rows.Count ? start + PageSize : null);
            }
        }
        throw new B24Error("ERROR_METHOD_NOT_FOUND", "Method not found!", 404);
    }

    private static JsonObject Get(B24Portal p, string table, int id) =>
        p.Table(table).TryGetValue(id, out var entity) ? entity : throw new B24Error("NOT_FOUND", "Not found");

    /// <summary>Writes fields into an entity; multi-fields (PHONE, EMAIL…) add new values and change or delete those named by ID.</summary>
    private static void Update(JsonObject entity, JsonObject fields, B24Portal? p = null)
    {
        foreach (var (key, value) in fields)
        {
            string name = key.ToUpperInvariant().StartsWith("UF_") || key == key.ToUpperInvariant() ? key.ToUpperInvariant() : key;
            if (MultiFields.Contains(name) && value is JsonArray)
                entity[name] = MergeById(entity[name], value, "DELETE", (added, current) => added["ID"] = (p != null ? p.NextId++ : current.Count + 1).ToString());
            else entity[name] = value?.DeepClone();
        }
    }

    /// <summary>
    /// Changes a list of values by ID: an item with a known ID changes that value, or removes it
    /// when deleteKey is "Y"; any other item is added, after onAdd gives it its ID.
    /// </summary>
    private static JsonArray MergeById(JsonNode? list, JsonNode? items, string deleteKey, Action<JsonObject, JsonArray> onAdd)
    {
        var current = list as JsonArray ?? new JsonArray();
        foreach (var item in Arr(items).OfType<JsonObject>())
        {
            var existing = item["ID"] != null ? current.OfType<JsonObject>().FirstOrDefault(c => (string?)c["ID"] == item["ID"]!.ToString()) : null;
            if (existing != null && (string?)item[deleteKey] == "Y") current.Remove(existing);
            else if (existing != null) foreach (var (k, v) in item) existing[k] = v?.DeepClone();
            else
            {
                var added = item.DeepClone().AsObject();
                onAdd(added, current);
                current.Add(added);
            }
        }
        return current;
    }

    /// <summary>The rows that pass a Bitrix24 filter, in the requested order.</summary>
    private static List<JsonNode?> List(IEnumerable<JsonObject> rows, JsonObject args)
    {
        var filter = args["filter"] as JsonObject ?? new JsonObject();
        var result = rows.Where(r => filter.All(f => Matches(r, f.Key, f.Value))).Select(r => (JsonNode?)r).ToList();
        if (args["order"] is JsonObject order && order.Count > 0)
        {
            var (field, direction) = (order.First().Key, ((string?)order.First().Value ?? "ASC").ToUpperInvariant());
            result = (direction == "DESC"
                ? result.OrderByDescending(r => Value(r!.AsObject(), field), Comparer)
                : result.OrderBy(r => Value(r!.AsObject(), field), Comparer)).ToList();
        }
        return result;
    }

    private static readonly IComparer<string?> Comparer = Comparer<string?>.Create((a, b) =>
        decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y)
            : DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d1) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2)
                ? d1.CompareTo(d2)
                : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

    private static string? Value(JsonObject row, string field)
    {
        var node = row.FirstOrDefault(kv => string.Equals(kv.Key, field, StringComparison.OrdinalIgnoreCase)).Value;
        return node is JsonValue v ? v.ToString() : node?.ToJsonString();
    }

    private static bool Matches(JsonObject row, string key, JsonNode? expected)
    {
        string op = new[] { "!=", "!@", ">=", "<=", "=", "!", "<", ">", "%", "@" }.FirstOrDefault(o => key.StartsWith(o)) ?? "";
        string field = key[op.Length..];
        string? actual = Value(row, field);
        var values = expected is JsonArray arr ? arr.Select(v => v is JsonValue jv ? jv.ToString() : v?.ToJsonString()).ToList() : new List<string?> { expected is JsonValue ev ? ev.ToString() : expected?.ToJsonString() };
        bool Equal(string? v) => v == null || v.Length == 0 || v == "false" ? string.IsNullOrEmpty(actual) || actual == "false" || actual == "N" : Comparer.Compare(actual, v) == 0 || (v == "true" && actual == "Y");
        return op switch
        {
            "%" => actual != null && values.Any(v => actual.Contains(v ?? "", StringComparison.OrdinalIgnoreCase)),
            "!" or "!=" or "!@" => !values.Any(Equal),
            ">" => actual != null && Comparer.Compare(actual, values[0]) > 0,
            ">=" => actual != null && Comparer.Compare(actual, values[0]) >= 0,
            "<" => actual != null && Comparer.Compare(actual, values[0]) < 0,
            "<=" => actual != null && Comparer.Compare(actual, values[0]) <= 0,
            _ => values.Any(Equal),
        };
    }

    /// <summary>The fields a "select" asks for ("*" all, "UF_*" user fields); ID always.</summary>
    private static JsonObject Select(JsonObject row, JsonNode? select)
    {
        var wanted = Arr(select).Select(s => (string?)s ?? "").ToList();
        // An empty select returns every field here, including user fields and the PHONE, EMAIL and
        // other multi-fields, and "*" also brings the multi-fields. On a real portal an empty
        // select or "*" leaves out user fields and multi-fields, which come back only when named
        // in select (or "UF_*" for user fields).
        if (wanted.Count == 0 || wanted.Contains("*") && wanted.Contains("UF_*")) return row.DeepClone().AsObject();
        var result = new JsonObject { ["ID"] = row["ID"]?.DeepClone() };
        foreach (var (key, value) in row)
        {
            bool uf = key.StartsWith("UF_", StringComparison.OrdinalIgnoreCase);
            if (wanted.Contains("*") && !uf || wanted.Contains("UF_*") && uf || wanted.Any(w => string.Equals(w, key, StringComparison.OrdinalIgnoreCase)))
                result[key] = value?.DeepClone();
        }
        return result;
    }

    private static (string Table, int Id) Item(B24Portal p, JsonObject args) =>
        (ItemTypes.TryGetValue(Int(args["entityTypeId"]), out var table) ? table : throw new B24Error("NOT_FOUND", "Smart process not found"), Int(args["id"]));

    private static JsonObject ToItem(JsonObject entity)
    {
        var item = new JsonObject();
        foreach (var (key, value) in entity) item[Camel(key)] = value?.DeepClone();
        return item;
    }

    /// <summary>ORIGIN_ID → originId, UF_CRM_IDENT_AGENT → ufCrmIdentAgent, as crm.item names fields.</summary>
    private static string Camel(string key)
    {
        var parts = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Select((part, i) => i == 0 ? part.ToLowerInvariant() : char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
    }

    private static string Snake(string camel) =>
        string.Concat(camel.Select((c, i) => char.IsUpper(c) && i > 0 ? "_" + c : c.ToString())).ToUpperInvariant();

    private static JsonNode UserField(B24Portal p, string table, string action, JsonObject args)
    {
        var fields = p.UserFields.TryGetValue(table, out var list) ? list : p.UserFields[table] = new List<JsonObject>();
        JsonObject Find() => fields.FirstOrDefault(f => (string?)f["ID"] == (args["id"] ?? args["ID"])?.ToString()) ?? throw new B24Error("ERROR_NOT_FOUND", "The entity with ID is not found");
        switch (action)
        {
            case "list":
            {
                // LANG picks the language of the labels; it is no filter on the fields.
                var listArgs = args.DeepClone().AsObject();
                (listArgs["filter"] as JsonObject)?.Remove("LANG");
                return new JsonArray(List(fields, listArgs).Select(f => f!.DeepClone()).ToArray());
            }
            case "get":
                return Find().DeepClone();
            case "add":
            {
                // The fields come under "fields", or (as a form) at the top level.
                var input = args["fields"] as JsonObject ?? Without(args, "auth");
                string name = ((string?)input["FIELD_NAME"] ?? "").ToUpperInvariant();
                if (!name.StartsWith("UF_CRM_")) name = "UF_CRM_" + name;
                if (name.Length > 50) throw new B24Error("ERROR_CORE", "Код поля не может быть длиннее 50 символов");
                if (fields.Any(f => (string?)f["FIELD_NAME"] == name)) throw new B24Error("ERROR_CORE", $"Поле {name} уже существует");
                int id = p.NextId++;
                var field = new JsonObject { ["ID"] = id.ToString(), ["ENTITY_ID"] = "CRM_" + table, ["FIELD_NAME"] = name, ["USER_TYPE_ID"] = (string?)input["USER_TYPE_ID"] ?? "string", ["MULTIPLE"] = "N", ["MANDATORY"] = "N", ["SORT"] = "100" };
                SetUserField(p, field, input);
                field["FIELD_NAME"] = name;
                fields.Add(field);
                return id;
            }
            case "update":
                SetUserField(p, Find(), args["fields"] as JsonObject ?? Without(args, "auth", "id", "ID"));
                return true;
            case "delete":
            {
                var field = Find();
                fields.Remove(field);
                foreach (var row in p.Table(table).Values) row.Remove((string)field["FIELD_NAME"]!);
                return true;
            }
        }
        throw new B24Error("ERROR_METHOD_NOT_FOUND", "Method not found!", 404);
    }

    private static void SetUserField(B24Portal p, JsonObject field, JsonObject input)
    {
        foreach (var (key, value) in input)
        {
            if (key.ToUpperInvariant() != "LIST") { field[key.ToUpperInvariant()] = value?.DeepClone(); continue; }
            field["LIST"] = MergeById(field["LIST"], value, "DEL", (added, current) =>
            {
                added["ID"] = (p.NextId++).ToString();
                added["SORT"] ??= ((current.Count + 1) * 10).ToString();
                added["DEF"] ??= "N";
            });
        }
    }

    private static JsonNode CardConfiguration(B24Portal p, string entity, string action, JsonObject args)
    {
        string key = entity + ":" + (args["entityTypeId"]?.ToString() ?? "") + ":" + (args["extras"]?.ToJsonString() ?? "") + ":" + ((string?)args["scope"] ?? "P");
        if (action == "set")
        {
            p.CardConfigurations[key] = args["data"]?.DeepClone() ?? new JsonArray();
            return true;
        }
        return p.CardConfigurations.TryGetValue(key, out var stored)
            ? stored.DeepClone()
            : new JsonArray(new JsonObject { ["name"] = "main", ["title"] = "О контакте", ["type"] = "section", ["elements"] = new JsonArray(new JsonObject { ["name"] = "NAME" }, new JsonObject { ["name"] = "LAST_NAME" }, new JsonObject { ["name"] = "PHONE" }) });
    }

    private static JsonObject Batch(B24Portal p, JsonObject args, int user)
    {
        var results = new JsonObject();
        var errors = new JsonObject();
        var totals = new JsonObject();
        // Commands run in order, and an error is recorded for its key without stopping the rest,
        // whatever halt says. The real batch method stops at the first error when halt is set,
        // allows at most 50 commands and replaces $result[...] references with earlier commands'
        // results. None of this is done here, so a $result reference reaches Call as literal text.
        foreach (var (key, command) in Obj(args["cmd"]))
        {
            string text = (string?)command ?? "";
            int q = text.IndexOf('?');
            string method = q < 0 ? text : text[..q];
            try
            {
                var (result, total, _) = Call(p, method, ParseQuery(q < 0 ? "" : text[(q + 1)..]), user);
                results[key] = result;
                if (total != null) totals[key] = total;
            }
            catch (B24Error e)
            {
                errors[key] = new JsonObject { ["error"] = e.Code, ["error_description"] = e.Message };
            }
        }
        return new JsonObject { ["result"] = results.Count == 0 ? new JsonArray() : results, ["result_error"] = errors.Count == 0 ? new JsonArray() : errors, ["result_total"] = totals };
    }

    /// <summary>PHP-style query (fields[NAME]=x&amp;select[]=ID) as JSON; keys 0..n become arrays.</summary>
    public static JsonObject ParseQuery(string query)
    {
        var root = new JsonObject();
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = HttpUtility.UrlDecode(eq < 0 ? pair : pair[..eq]);
            string value = HttpUtility.UrlDecode(eq < 0 ? "" : pair[(eq + 1)..]);
            var path = new List<string>();
            int bracket = key.IndexOf('[');
            path.Add(bracket < 0 ? key : key[..bracket]);
            for (int i = bracket; i >= 0 && i < key.Length;)
            {
                int close = key.IndexOf(']', i);
                if (close < 0) break;
                path.Add(key[(i + 1)..close]);
                i = close + 1;
            }
            JsonObject node = root;
            for (int i = 0; i < path.Count; i++)
            {
                string part = path[i].Length == 0 ? node.Count.ToString() : path[i];
                if (i == path.Count - 1) node[part] = value;
                else node = node[part] as JsonObject ?? (JsonObject)(node[part] = new JsonObject());
            }
        }
        return (JsonObject)Arrays(root)!;
    }

    private static JsonNode? Arrays(JsonNode? node)
    {
        if (node is not JsonObject obj) return node;
        var keys = obj.Select(kv => kv.Key).ToList();
        var converted = keys.ToDictionary(k => k, k => Arrays(obj[k]?.DeepClone()));
        if (keys.Count > 0 && keys.Select((k, i) => k == i.ToString()).All(b => b))
            return new JsonArray(converted.Values.ToArray());
        var result = new JsonObject();
        foreach (var (k, v) in converted) result[k] = v;
        return result;
    }

    private static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source.ToList()) target[key] = value?.DeepClone();
    }

    private static JsonObject Without(JsonObject args, params string[] keys)
    {
        var copy = new JsonObject();
        foreach (var (key, value) in args)
            if (!keys.Contains(key)) copy[key] = value?.DeepClone();
        return copy;
    }

    private static JsonObject Obj(JsonNode? node) => node as JsonObject ?? new JsonObject();
    private static IEnumerable<JsonNode?> Arr(JsonNode? node) => node as JsonArray ?? (node == null ? Enumerable.Empty<JsonNode?>() : new[] { node });
    private static int Int(JsonNode? node) => node == null ? 0 : int.TryParse(node.ToString(), out var i) ? i : 0;
    private static string Digits(string? s)
    {
        var d = new string((s ?? "").Where(char.IsDigit).ToArray());
        return d.Length > 10 ? d[^10..] : d;
    }
}
