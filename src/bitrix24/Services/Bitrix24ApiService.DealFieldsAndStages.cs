/*
 * Reads deal custom fields and pipeline stages from a Bitrix24 REST webhook and turns each
 * returned item into an ExpandoObject with lowercase properties for callers. Both methods resolve
 * the webhook base URL first, then run the request inside ExecuteWithTokenRefreshAsync, which
 * hands the auth token to the lambda. Each parses the body with Newtonsoft JObject and reads only
 * the "result" token; a missing or null result yields an empty list.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PriteNix.amocrm.Services;
using Newtonsoft.Json.Linq;

namespace PriteNix.bitrix24.Services;
public partial class Bitrix24ApiService : ICrmService
{
    public async Task<List<dynamic>> GetDealCustomFieldsAsync(string accessToken)
    {
        var baseUrl = await GetWebhookUrlAsync();
        // The URL is built from the lambda's token argument, not from the accessToken parameter.
        return await ExecuteWithTokenRefreshAsync(async (token) =>
        {
            // Fields are requested sorted ascending by SORT, with a LANG filter of "ru" for the
            // returned labels.
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.userfield.list?auth={token}", new { ORDER = new { SORT = "ASC" }, FILTER = new Dictionary<string, string> { { "LANG", "ru" } } });
            var content = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(content);
            var result = json["result"];
            if (result == null || result.Type == JTokenType.Null) return new List<dynamic>();

            var fields = new List<dynamic>();
            // Items may arrive as an array or as an object of field entries; both are read, and
            // any other result type gives an empty list.
            if (result.Type == JTokenType.Array)
            {
                foreach (var item in result)
                {
                    dynamic obj = new ExpandoObject();
                    obj.id = item["ID"]?.ToString() ?? item["id"]?.ToString();
                    // The display name is built from the edit-form label, or the list column label
                    // when that is absent, together with the field code.
                    obj.name = BuildFieldDisplayName(
                        item["EDIT_FORM_LABEL"]?.ToString() ?? item["LIST_COLUMN_LABEL"]?.ToString(),
                        item["FIELD_NAME"]?.ToString() ?? item["name"]?.ToString());
                    // A missing USER_TYPE_ID is mapped as "text" here but stored as "string" in
                    // userTypeId.
                    obj.type = MapUserTypeToFieldType(item["USER_TYPE_ID"]?.ToString() ?? "text");
                    obj.code = item["FIELD_NAME"]?.ToString() ?? item["name"]?.ToString();
                    obj.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                    // Only the exact value "Y" sets multiple; "N", null or anything else gives
                    // false.
                    obj.multiple = item["MULTIPLE"]?.ToString() == "Y";
                    fields.Add(obj);
                }
            }
            else if (result.Type == JTokenType.Object)
            {
                foreach (var item in result.Values())
                {
                    dynamic obj = new ExpandoObject();
                    obj.id = item["ID"]?.ToString() ?? item["id"]?.ToString();
                    // In this branch the name is the field code itself, not a label-based display
                    // name.
                    obj.name = item["FIELD_NAME"]?.ToString() ?? item["name"]?.ToString();
                    obj.type = MapUserTypeToFieldType(item["USER_TYPE_ID"]?.ToString() ?? "text");
                    obj.code = item["FIELD_NAME"]?.ToString() ?? item["name"]?.ToString();
                    obj.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                    obj.multiple = item["MULTIPLE"]?.ToString() == "Y";
                    fields.Add(obj);
                }
            }
            return fields;
        });
    }

    public async Task<List<dynamic>> GetStagesByPipelineAsync(string accessToken, int pipelineId)
    {
        var baseUrl = await GetWebhookUrlAsync();
        return await ExecuteWithTokenRefreshAsync(async (token) =>
        {
            // The pipeline id goes in the JSON body as ID.
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.dealcategory.stage.list?auth={token}", new { ID = pipelineId });
            var content = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(content);
            var result = json["result"];
            if (result == null || result.Type == JTokenType.Null) return new List<dynamic>();

            var stages = new List<dynamic>();
            // Only an array result yields stages; an object result returns an empty list.
            if (result.Type == JTokenType.Array)
            {
                foreach (var item in result)
                {
                    dynamic obj = new ExpandoObject();
                    // The stage id is taken from STATUS_ID and is null when that key is absent.
                    obj.id = item["STATUS_ID"]?.ToString();
                    obj.name = item["NAME"]?.ToString();
                    stages.Add(obj);
                }
            }
            return stages;
        });
    }
}
