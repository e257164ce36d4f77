// Stand-in for Bitrix24 portals (see Bitrix24.cs): the catalog (crm.catalog.list, catalog.section,
// catalog.product.service, catalog.price, catalog.priceType, catalog.productProperty), deal
// product rows, timeline comments, configurable activities and widget placements.
using System.Text.Json.Nodes;

namespace Cloud;

public static partial class Bitrix24
{
    // catalog.{kind} -> (table, name of one item, name of the list) in the answers.
    private static readonly Dictionary<string, (string Table, string One, string Many)> CatalogKinds = new()
    {
        ["catalog.section"] = ("catalog.section", "section", "sections"),
        ["catalog.product.service"] = ("catalog.service", "service", "services"),
        ["catalog.price"] = ("catalog.price", "price", "prices"),
        ["catalog.productproperty"] = ("catalog.property", "productProperty", "productProperties"),
    };

    /// <summary>The product catalog every portal has (the CRM catalog's information block).</summary>
    public const int CatalogIblockId = 14;

    private static (JsonNode?, int?, int?)? CallCatalog(B24Portal p, string method, JsonObject args)
    {
        int dot = method.LastIndexOf('.');
        if (dot < 0) return null;
        string kind = method[..dot], action = method[(dot + 1)..];
        if (CatalogKinds.TryGetValue(kind, out var k))
        {
            var table = p.Table(k.Table);
            JsonObject Find() => table.TryGetValue(Int(args["id"]), out var found) ? found : throw new B24Error("ERROR_NOT_FOUND", $"Entity with id {Int(args["id"])} does not exist");
            switch (action)
            {
                case "add":
                {
                    var item = new JsonObject();
                    // The fields are stored as given, with no check of required fields such as
                    // iblockId or name, which Bitrix24 rejects when they are missing.
                    foreach (var (key, value) in Obj(args["fields"])) item[key] = value?.DeepClone();
                    int id = p.NextId++;
                    item["id"] = id;
                    table[id] = item;
                    return (new JsonObject { [k.One] = item.DeepClone() }, null, null);
                }
                case "update":
                {
                    var item = Find();
                    foreach (var (key, value) in Obj(args["fields"])) item[key] = value?.DeepClone();
                    return (new JsonObject { [k.One] = item.DeepClone() }, null, null);
                }
                case "list":
                {
                    var listArgs = new JsonObject { ["filter"] = CatalogFilter(args["filter"]), ["order"] = args["order"]?.DeepClone() };
                    var rows = List(table.Values, listArgs);
                    int start = Int(args["start"]);
                    int limit = args["pagination"]?["limit"] is JsonNode l ? Int(l) : PageSize;
                    var page = new JsonArray(rows.Skip(start).Take(limit).Select(r => (JsonNode)Select(r!.AsObject(), args["select"])).ToArray());
                    bool v3 = args["__v3"] != null;
                    return (new JsonObject { [v3 ? "items" : k.Many] = page }, rows.Count, start + limit < rows.Count ? start + limit : null);
                }
            }
        }

        switch (method)
        {
            case "crm.catalog.list":
                // Always answers the one catalog with the fixed id 14, whatever the portal asked;
                // on Bitrix24 the catalog id differs from portal to portal.
                return (new JsonArray(new JsonObject { ["ID"] = CatalogIblockId.ToString(), ["NAME"] = "Товарный каталог CRM", ["XML_ID"] = "crm_external_" + CatalogIblockId }), 1, null);
            case "catalog.pricetype.list":
                // Always answers one price type, BASE with id 1, and nothing can add another; on
                // Bitrix24 a portal can hold several price types.
                return (new JsonObject { ["priceTypes"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "BASE", ["base"] = "Y" }) }, 1, null);
            case "crm.deal.productrows.get":
                return ((Get(p, "DEAL", Int(args["id"]))["PRODUCT_ROWS"] as JsonArray)?.DeepClone() ?? new JsonArray(), null, null);
            case "crm.deal.productrow.replace":
            {
                var deal = Get(p, "DEAL", Int(args["ownerId"]));
                var rows = new JsonArray();
                foreach (var row in Arr(args["rows"]).OfType<JsonObject>())
                    rows.Add(new JsonObject { ["ID"] = (p.NextId++).ToString(), ["OWNER_ID"] = deal["ID"]!.DeepClone(), ["PRODUCT_ID"] = Int(row["productId"]), ["QUANTITY"] = row["quantity"]?.DeepClone(), ["PRICE"] = row["price"]?.DeepClone() });
                deal["PRODUCT_ROWS"] = rows;
                return (new JsonObject { ["productRows"] = rows.DeepClone() }, null, null);
            }
            case "crm.timeline.comment.add":
            {
                var fields = Obj(args["fields"]);
                string owner = ((string?)fields["ENTITY_TYPE"] ?? "").ToUpperInvariant();
                Get(p, owner, Int(fields["ENTITY_ID"]));
                int id = p.NextId++;
                var comment = fields.DeepClone().AsObject();
                comment["ID"] = id.ToString();
                p.Table("COMMENT")[id] = comment;
                return (id, null, null);
            }
            case "crm.timeline.comment.update":
            {
                var comment = Get(p, "COMMENT", Int(args["id"]));
                foreach (var (key, value) in Obj(args["fields"])) comment[key] = value?.DeepClone();
                return (Int(args["id"]), null, null);
            }
            case "crm.activity.configurable.add":
            {
                Get(p, ItemTypes.GetValueOrDefault(Int(args["ownerTypeId"]), "DEAL"), Int(args["ownerId"]));
                int id = p.NextId++;
                var activity = new JsonObject { ["id"] = id, ["ownerTypeId"] = args["ownerTypeId"]?.DeepClone(), ["ownerId"] = args["ownerId"]?.DeepClone(), ["completed"] = args["completed"]?.DeepClone(), ["layout"] = args["layout"]?.DeepClone(), ["fields"] = args["fields"]?.DeepClone() };
                p.Table("ACTIVITY")[id] = activity;
                return (new JsonObject { ["activity"] = activity.DeepClone() }, null, null);
            }
            case "crm.activity.configurable.update":
            {
                int id = Int(args["id"]);
                if (!p.Table("ACTIVITY").TryGetValue(id, out var activity)) throw new B24Error("NOT_FOUND", "Activity not found");
                foreach (var key in new[] { "completed", "layout", "fields" })
                    if (args[key] != null) activity[key] = args[key]!.DeepClone();
                return (new JsonObject { ["activity"] = activity.DeepClone() }, null, null);
            }
            case "placement.bind":
            {
                var placements = p.Table("PLACEMENT");
                string placement = (string?)args["PLACEMENT"] ?? "", handler = (string?)args["HANDLER"] ?? "";
                if (placement.Length == 0 || handler.Length == 0) throw new B24Error("ERROR_ARGUMENT", "PLACEMENT and HANDLER are required");
                if (placements.Values.Any(x => (string?)x["placement"] == placement && (string?)x["handler"] == handler))
                    throw new B24Error("ERROR_PLACEMENT_HANDLER_ALREADY_BINDED", "Handler already binded");
                int id = p.NextId++;
                placements[id] = new JsonObject { ["placement"] = placement, ["handler"] = handler, ["title"] = args["TITLE"]?.DeepClone(), ["langAll"] = args["LANG_ALL"]?.DeepClone() };
                return (true, null, null);
            }
            case "placement.unbind":
            {
                var placements = p.Table("PLACEMENT");
                string placement = (string?)args["PLACEMENT"] ?? "", handler = (string?)args["HANDLER"] ?? "";
                var gone = placements.Where(x => (string?)x.Value["placement"] == placement && (handler.Length == 0 || (string?)x.Value["handler"] == handler)).Select(x => x.Key).ToList();
                foreach (var id in gone) placements.Remove(id);
                return (new JsonObject { ["count"] = gone.Count }, null, null);
            }
        }
        return null;
    }

    /// <summary>A catalog filter as key/value ({iblockId: 14}) or as [field, op, value] triples.</summary>
    private static JsonObject CatalogFilter(JsonNode? filter)
    {
        if (filter is JsonObject obj) return obj.DeepClone().AsObject();
        var result = new JsonObject();
        foreach (var condition in Arr(filter).OfType<JsonArray>())
        {
            string op = (string?)condition[1] ?? "=";
            result[op + (string?)condition[0]] = condition[2]?.DeepClone();
        }
        return result;
    }
}
