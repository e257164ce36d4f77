// Stand-in for Bitrix24 portals (see Bitrix24.cs): the catalog, deal product rows, timeline and
// widget placement methods.
using System.Text.Json.Nodes;

namespace Cloud;

public static partial class Bitrix24
{
    private static (JsonNode?, int?, int?)? CallCatalog(B24Portal p, string method, JsonObject args) => null;
}
