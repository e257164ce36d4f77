/*
 * Reads Bitrix24 deal and lead user-field definitions with their enumeration lists, fetches lead
 * card sections, and makes sure a named lead card section holds the integration's fields. The
 * user-field readers post to the webhook URL through ExecuteWithTokenRefreshAsync and flatten each
 * returned field into an ExpandoObject. EnsureLeadCardSectionCoreAsync keeps only the caller's
 * codes that exist on the portal, sorts them by catalog order, and then runs the per-type helper
 * for customer types 1 and 2. InvalidateEnumerationCache empties the shared enumeration cache and
 * the set of list misses already warned about.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Returns one dynamic entry per deal user field, with code, name, userTypeId, multiple and
        /// list; if the response has no result array, the list is empty.
        /// </summary>
        private async Task<List<dynamic>> GetDealUserFieldsWithListsAsync()
        {
            var result = new List<dynamic>();
            var baseUrl = await GetWebhookUrlAsync();

            result = await ExecuteWithTokenRefreshAsync(async token =>
            {
                // Sorted ascending by SORT; unlike the lead query below, this one also sends the
                // LANG=ru filter.
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.userfield.list?auth={token}", new
                {
                    order = new { SORT = "ASC" },
                    filter = new Dictionary<string, string> { { "LANG", "ru" } }
                });

                var jsonResponse = await response.Content.ReadAsStringAsync();
                var data = ParseResponse(jsonResponse, "crm.deal.userfield.list");

                if (data["result"] is JArray resultArray)
                {
                    foreach (var item in resultArray)
                    {
                        dynamic field = new System.Dynamic.ExpandoObject();
                        field.code = item["FIELD_NAME"]?.ToString();
                        // The label comes from EDIT_FORM_LABEL, falls back to LIST_COLUMN_LABEL,
                        // and is then combined with FIELD_NAME by BuildFieldDisplayName.
                        field.name = BuildFieldDisplayName(item["EDIT_FORM_LABEL"]?.ToString() ?? item["LIST_COLUMN_LABEL"]?.ToString(), item["FIELD_NAME"]?.ToString());
                        // A field without USER_TYPE_ID is treated as "string".
                        field.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                        // Only the exact value "Y" counts as multiple; "N", null or anything else
                        // gives false.
                        field.multiple = item["MULTIPLE"]?.ToString() == "Y";
                        field.list = ParseEnumList(item["LIST"]);
                        result.Add(field);
                    }
                }
                return result;
            });

            return result;
        }

        /// <summary>
        /// Same shape as the deal reader, but calls crm.lead.userfield.list with no LANG filter.
        /// </summary>
        private async Task<List<dynamic>> GetLeadUserFieldsWithListsAsync()
        {
            var result = new List<dynamic>();
            var baseUrl = await GetWebhookUrlAsync();

            result = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.lead.userfield.list?auth={token}", new
                {
                    order = new { SORT = "ASC" }
                });

                var jsonResponse = await response.Content.ReadAsStringAsync();
                var data = ParseResponse(jsonResponse, "crm.lead.userfield.list");

                if (data["result"] is JArray resultArray)
                {
                    foreach (var item in resultArray)
                    {
                        dynamic field = new System.Dynamic.ExpandoObject();
                        field.code = item["FIELD_NAME"]?.ToString();
                        field.name = BuildFieldDisplayName(item["EDIT_FORM_LABEL"]?.ToString() ?? item["LIST_COLUMN_LABEL"]?.ToString(), item["FIELD_NAME"]?.ToString());
                        field.userTypeId = item["USER_TYPE_ID"]?.ToString() ?? "string";
                        field.multiple = item["MULTIPLE"]?.ToString() == "Y";
                        field.list = ParseEnumList(item["LIST"]);
                        result.Add(field);
                    }
                }
                return result;
            });

            return result;
        }

        public void InvalidateEnumerationCache()
        {
            // Each collection is locked on itself, so this clear waits for any other code that
            // holds the same lock.
            lock (_enumCache) _enumCache.Clear();
            lock (_warnedListMisses) _warnedListMisses.Clear();
        }

        /// <summary>
        /// Секции карточки <b>лида</b> текущего портала — данные
        /// <c>crm.lead.details.configuration.get</c> для заданного leadCustomerType.
        /// </summary>
        public async Task<List<CardSection>> GetLeadCardSectionsAsync(int leadCustomerType = 1)
            => await GetLeadCardSectionsCoreAsync(leadCustomerType);

        private async Task<List<CardSection>> GetLeadCardSectionsCoreAsync(int leadCustomerType)
        {
            // Sent as form fields; the customer type goes in the extras[leadCustomerType] key.
            var form = new List<KeyValuePair<string, string>>
            {
                new("scope", "C"),
                new("extras[leadCustomerType]", leadCustomerType.ToString()),
            };
            var data = await PostFormAsync("crm.lead.details.configuration.get", form);
            // The Russian description names the lead card and customer type for ParseCardSections'
            // messages.
            return ParseCardSections(data, "crm.lead.details.configuration.get", $"карточки лида (leadCustomerType={leadCustomerType})");
        }

        /// <summary>
        /// Section name, title and sort catalog all come from LeadFieldCatalog, keyed by the
        /// integration prefix.
        /// </summary>
        public async Task<bool> EnsureLeadCardSectionAsync(Bitrix24Integration integration, Dictionary<string, string> fieldCodes)
            => await EnsureLeadCardSectionCoreAsync(LeadFieldCatalog.BuildSectionName(integration.Prefix), LeadFieldCatalog.BuildSectionTitle(integration.Prefix), fieldCodes, LeadFieldCatalog.All);

        /// <summary>
        /// Same flow as above, but uses ReceptionLeadFieldCatalog's names and ordering.
        /// </summary>
        public async Task<bool> EnsureReceptionLeadCardSectionAsync(Bitrix24Integration integration, Dictionary<string, string> fieldCodes)
            => await EnsureLeadCardSectionCoreAsync(ReceptionLeadFieldCatalog.BuildSectionName(integration.Prefix), ReceptionLeadFieldCatalog.BuildSectionTitle(integration.Prefix), fieldCodes, ReceptionLeadFieldCatalog.All);

        private async Task<bool> EnsureLeadCardSectionCoreAsync(string sectionName, string sectionTitle, Dictionary<string, string> fieldCodes, IReadOnlyList<ContactFieldDef> catalog)
        {
            var userFields = await GetLeadUserFieldsAsync();
            var portalCodes = userFields.Keys;

            // Codes missing on the portal are dropped and case-only duplicates collapse to the
            // first seen, e.g. values UF_A, uf_a, UF_B (all on the portal) give UF_A and UF_B,
            // then sorted by LeadSortOf.
            var elements = fieldCodes.Values
                .Where(portalCodes.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => LeadSortOf(code, fieldCodes, catalog))
                .ToList();

            // Nothing to place, so no section is attempted and the result is false.
            if (elements.Count == 0)
            {
                _logger.DoLog($"Bitrix24: группа лида '{sectionTitle}' не создана - на портале нет ни одного поля базы лида", Logger.Types.INFO);
                return false;
            }

            // Case-insensitive set lets the helper recognise its own fields in an existing layout.
            var ourCodes = new HashSet<string>(elements, StringComparer.OrdinalIgnoreCase);
            List<CardSection>? template = null;
            var allOk = true;

            // The template from the first type that yields one is passed to the later type; a
            // failure does not stop the loop, but it makes the overall result false.
            foreach (int customerType in new[] { 1, 2 })
            {
                var (ok, templateSource) = await EnsureLeadCardSectionForTypeAsync(customerType, sectionName, sectionTitle, ourCodes, elements, template, fieldCodes, catalog);
                if (ok && templateSource != null && template == null) template = templateSource;
                if (!ok) allOk = false;
            }

            return allOk;
        }
    }
}
