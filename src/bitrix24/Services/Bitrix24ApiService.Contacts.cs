/*
 * Contact operations of the Bitrix24 CRM service: listing contact user fields, finding a contact
 * by a field value, creating and updating contacts, writing a single user field, and creating
 * leads. Each public method first fetches the webhook base URL. It then sends its request inside
 * ExecuteWithTokenRefreshAsync, which supplies the token that is appended as the auth query
 * parameter. Responses are read as text and parsed with Newtonsoft JSON. The list, find,
 * create-contact and update calls go through ParseResponse with the REST method name, while the
 * field listing and lead creation parse the text directly.
 */
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using System.Dynamic;
using System.Net.Http.Json;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Accepts a result that is either a JSON array or an object keyed by field, and turns each
        /// entry into a dynamic object. A missing or null result gives an empty list rather than an
        /// error.
        /// </summary>
        public async Task<List<object>> GetContactCustomFieldsAsync(string accessToken)
        {
            var baseUrl = await GetWebhookUrlAsync();

            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var request = new
                {
                    order = new { ID = "ASC" },
                    filter = new Dictionary<string, string> { { "LANG", "ru" } }
                };

                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.userfield.list?auth={token}", request);
                var responseString = await httpResponse.Content.ReadAsStringAsync();

                var json = JObject.Parse(responseString);
                var resultToken = json["result"];

                if (resultToken == null || resultToken.Type == JTokenType.Null)
                {
                    return new List<object>();
                }

                var result = new List<object>();

                if (resultToken.Type == JTokenType.Array)
                {
                    foreach (var item in resultToken)
                    {
                        dynamic field = new ExpandoObject();
                        // Reads uppercase ID first and falls back to a lowercase id key.
                        field.id = item["ID"]?.ToString() ?? item["id"]?.ToString();
                        field.name = BuildFieldDisplayName(item["EDIT_FORM_LABEL"]?.ToString(), item["FIELD_NAME"]?.ToString());
                        // The two fallbacks differ: a missing USER_TYPE_ID is mapped as "text",
                        // while userTypeId itself is reported as "string".
                        field.type = MapUserTypeToFieldType(item["USER_TYPE_ID"]?.ToString() ?? "text");
                        field.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                        field.code = item["FIELD_NAME"]?.ToString();
                        // Only the exact string "Y" counts as multiple; "N", a missing value or
                        // any other value gives false.
                        field.multiple = item["MULTIPLE"]?.ToString() == "Y";
                        field.list = ParseEnumList(item["LIST"]);
                        result.Add(field);
                    }
                }
                else if (resultToken.Type == JTokenType.Object)
                {
                    // In the object shape only the property values are used, and the keys are
                    // ignored.
                    foreach (var item in resultToken.Values())
                    {
                        dynamic field = new ExpandoObject();
                        field.id = item["ID"]?.ToString() ?? item["id"]?.ToString();
                        field.name = BuildFieldDisplayName(item["EDIT_FORM_LABEL"]?.ToString(), item["FIELD_NAME"]?.ToString());
                        field.type = MapUserTypeToFieldType(item["USER_TYPE_ID"]?.ToString() ?? "text");
                        field.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                        field.code = item["FIELD_NAME"]?.ToString();
                        field.multiple = item["MULTIPLE"]?.ToString() == "Y";
                        field.list = ParseEnumList(item["LIST"]);
                        result.Add(field);
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Returns the ID of the first contact whose field matches, or 0 when none does. For
        /// fieldCode "UF_CRM_7" and originId "42", the filter is { "%UF_CRM_7": "|42|" }.
        /// </summary>
        public async Task<int> CheckContactAsync(string accessToken, string fieldCode, string originId)
        {
            var baseUrl = await GetWebhookUrlAsync();

            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var filterKey = $"%{fieldCode}";
                var filterValue = $"|{originId}|";
                var filter = new Dictionary<string, object>
                {
                    { filterKey,  filterValue}
                };


                var request = new
                {
                    select = new string[] { "ID", "NAME", "LAST_NAME", fieldCode },
                    filter = filter
                };

                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.list?auth={token}", request);
                var responseString = await httpResponse.Content.ReadAsStringAsync();

                var json = ParseResponse(responseString, "crm.contact.list");
                // A result that is not an array is treated like an empty one.
                var result = json["result"] as JArray;

                if (result != null && result.Count > 0)
                {
                    // A matching row without a readable ID also yields 0, the same as not found.
                    return result[0]["ID"]?.Value<int>() ?? 0;
                }

                return 0;  // Контакт не найден
            });
        }

        /// <summary>
        /// Unlike CreateLeadAsync, a missing or non-positive ID here throws instead of returning 0.
        /// </summary>
        public async Task<int> CreateContactAsync(string accessToken, object contactData)
        {
            var baseUrl = await GetWebhookUrlAsync();

            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.add?auth={token}", new { fields = contactData });
                var responseString = await httpResponse.Content.ReadAsStringAsync();

                var json = ParseResponse(responseString, "crm.contact.add");
                var id = json["result"]?.Value<int>() ?? 0;
                if (id <= 0)
                {
                    throw new Exception("Bitrix24 crm.contact.add: не получен ID созданного контакта");
                }
                return id;
            });
        }

        /// <summary>
        /// Обновляет одно пользовательское поле контакта в смарт-процессном формате:
        /// uf_crm_NNNNNNNNNNNNN → ufCrmNNNNNNNNNNNNN (camelCase).
        /// </summary>
        public async Task UpdateContactCrmFieldAsync(string accessToken, int contactId, string fieldCode, string value)
        {
            // An empty or null code returns without any request.
            if (string.IsNullOrEmpty(fieldCode))
            {
                return;
            }

            // The name is converted once, before the request wrapper, so a retried request reuses
            // it.
            var itemField = ToCrmItemFieldName(fieldCode);

            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // Goes through the generic crm.item.update with the contact entity type, which is
                // why the field name must be in the camelCase form rather than the UF_ code.
                var payload = new
                {
                    entityTypeId = EntityTypeContact,
                    id = contactId,
                    fields = new Dictionary<string, object> { [itemField] = value }
                };
                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.update?auth={token}", payload);
                var responseString = await httpResponse.Content.ReadAsStringAsync();
                ParseResponse(responseString, "crm.item.update");
                return true;
            });
        }

        /// <summary>
        /// Worked example: "UF_CRM_12345" loses its "UF_" prefix (checked case-insensitively),
        /// leaving "CRM_12345". That splits into "CRM" and "12345" and becomes "uf" + "Crm" +
        /// "12345" = "ufCrm12345". A code without the prefix, such as "MY_FIELD", becomes
        /// "ufMyField".
        /// </summary>
        private static string ToCrmItemFieldName(string fieldCode)
        {
            var snake = fieldCode.StartsWith("UF_", StringComparison.OrdinalIgnoreCase)
                ? fieldCode.Substring(3)
                : fieldCode;
            // RemoveEmptyEntries drops the empty pieces left by doubled or trailing underscores,
            // so part[0] below never indexes an empty string.
            var parts = snake.Split('_', StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder("uf");
            foreach (var part in parts)
            {
                // Digits pass through the case changes unchanged, so numeric segments keep their
                // value.
                sb.Append(char.ToUpperInvariant(part[0]));
                if (part.Length > 1) sb.Append(part.Substring(1).ToLowerInvariant());
            }
            return sb.ToString();
        }

        public async Task UpdateContactAsync(string accessToken, int contactId, object contactData)
        {
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // The contact ID and the caller's field set are sent together. Only the fields
                // present in contactData are included in the request.
                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.update?auth={token}", new { id = contactId, fields = contactData });
                var responseString = await httpResponse.Content.ReadAsStringAsync();
                ParseResponse(responseString, "crm.contact.update");
                return true;
            });
        }

        /// <summary>
        /// Parses the response directly rather than through ParseResponse, and returns 0 when there
        /// is no result instead of throwing.
        /// </summary>
        public async Task<int> CreateLeadAsync(string accessToken, object leadData)
        {
            var baseUrl = await GetWebhookUrlAsync();

            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var httpResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.lead.add?auth={token}", new { fields = leadData });
                var responseString = await httpResponse.Content.ReadAsStringAsync();

                var json = JObject.Parse(responseString);
                return json["result"]?.Value<int>() ?? 0;
            });
        }
    }
}
