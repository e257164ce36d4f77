using Newtonsoft.Json;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PriteNix.ident;
using PriteNix.ident.Models;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        // Лимит Bitrix24 на количество команд в одном батч-вызове.
        private const int BatchMaxSize = 50;

        private const int MinPhoneDigits = 5;
        private const int MaxPhoneLength = 24;
        private const int PassportSeriesLength = 4;
        private const int EntityTypeDeal = 2;
        private const int EntityTypeContact = 3;

        private readonly HttpClient _httpClient;
        private readonly Bitrix24SettingsService _settingsService;
        private readonly Bitrix24ProxyService _proxyService;
        private readonly Logger _logger;
        private readonly IConfiguration _configuration;

        // Пользовательское поле Bitrix24 на контакте - хранит ID пациента из IDENT.
        public const string PatientIdField = "UF_CRM_PATIENT_ID";

        // Системное поле CRM-сущности - внешний идентификатор записи.
        public const string OriginIdField = "ORIGIN_ID";

        // Заголовки дела с услугами приёма.
        public const string ReceptionActivityTitle = "Услуги приёма";
        public const string ReceptionServicesTitle = "Состав и стоимость";

        // Коды собственной иконки и логотипа дела приёма.
        public const string ReceptionActivityIconCode = "brilebex_icon";
        public const string ReceptionActivityLogoCode = "brilebex_logo";

        // Стандартные иконка и логотип Б24 на случай, когда собственные недоступны.
        private const string FallbackIconCode = "document";
        private const string FallbackLogoCode = "document";

        // Признаки того, что иконка и логотип уже подтверждены.
        private bool _iconConfirmed;
        private bool _logoConfirmed;

        // Признак того, что проверка бренда уже выполнена.
        private bool _brandChecked;

        // Идентификатор типа сущности «Сделка» в Bitrix24.
        private const string DealEntityTypeId = "2";

        /// <summary>
        /// Выполняет метод Bitrix24 REST (crm.contact.add, crm.contact.update, crm.lead.add,
        /// crm.deal.add и т.д.) пакетно через /batch, порциями не больше BatchMaxSize команд.
        /// Поле "id" передаётся параметром запроса, остальные поля - как fields[...].
        /// </summary>
        public async Task<Dictionary<int, object>> BatchCallAsync(
            string accessToken, string cmd, IEnumerable<object> fieldsList)
        {
            var results = new Dictionary<int, object>();
            var items = fieldsList.Select((f, i) => (Index: i, Fields: f)).ToList();
            // Empty input returns without reading the webhook URL or sending any request.
            if (items.Count == 0) return results;

            // The URL is resolved once, before any chunk is sent. If it is missing, the method
            // throws and nothing is sent.
            var baseUrl = await GetWebhookUrlAsync();
            if (string.IsNullOrEmpty(baseUrl))
                throw new Exception("Не задан WebhookUrl Bitrix24 - проверьте подключение в настройках");

            // Команды отправляются порциями не больше BatchMaxSize,
            // каждая порция - отдельным батч-запросом (halt=0).
            for (var chunkStart = 0; chunkStart < items.Count; chunkStart += BatchMaxSize)
            {
                // For example, 120 items go out as three requests of 50, 50 and 20 commands.
                var chunk = items.Skip(chunkStart).Take(BatchMaxSize).ToList();

                // Команды порции: ключ - cmd_индекс, значение - строка вызова с параметрами.
                var cmdsMap = new Dictionary<string, object>();
                foreach (var (index, fields) in chunk)
                {
                    // The index comes from the whole list, not the chunk, so command keys stay
                    // unique across chunks. For example, item 57 becomes "crm.contact.add_57" in
                    // the second chunk.
                    var uid = $"{cmd}_{index}";
                    var fieldsDict = AsDictionary(fields);

                    // ID сущности для взаимодействия с конкретным элементом Bitrix24.
                    string? bitrixId = null;
                    var fieldsClean = new Dictionary<string, object?>();
                    if (fieldsDict != null)
                    {
                        if (fieldsDict.TryGetValue("id", out var idVal))
                            bitrixId = idVal?.ToString();

                        foreach (var kv in fieldsDict)
                        {
                            // "id" travels as its own query parameter, so it is left out of fields
                            // to avoid sending it twice.
                            if (kv.Key != "id")
                                fieldsClean[kv.Key] = kv.Value;
                        }
                    }
                    else if (fields != null)
                    {
                        // Не словарь - передаётся как есть в поле value.
                        fieldsClean["value"] = fields;
                    }

                    var sb = new StringBuilder();
                    sb.Append(cmd);
                    // id передаётся отдельным параметром запроса, поля - после него.
                    var hasId = false;
                    // A null or empty id sends the command without ?id. The fields are still sent.
                    if (!string.IsNullOrEmpty(bitrixId))
                    {
                        sb.Append($"?id={Uri.EscapeDataString(bitrixId)}");
                        hasId = true;
                    }

                    var fieldsSb = new StringBuilder();
                    if (fieldsClean.Count > 0)
                        AppendFields(fieldsSb, "fields", fieldsClean);
                    // The fields part can be empty even when fieldsClean is not, for example when
                    // every value is null. The command then has no field parameters.
                    if (fieldsSb.Length > 0)
                    {
                        // For example: crm.contact.update?id=7&fields[NAME]=Ann, or
                        // crm.contact.add?fields[NAME]=Ann when there is no id.
                        sb.Append(hasId ? '&' : '?');
                        sb.Append(fieldsSb);
                    }

                    cmdsMap[uid] = sb.ToString();
                }

                // With halt=0, Bitrix24 keeps executing the remaining commands of the chunk when
                // one of them fails.
                var request = new Dictionary<string, object?>
                {
                    ["halt"] = 0,
                    ["cmd"] = cmdsMap
                };

                // Запрос выполняется с обновлением токена при необходимости.
                await ExecuteWithTokenRefreshAsync<bool>(async currentToken =>
                {
                    HttpResponseMessage response;
                    // Tokens starting with "eyJ" are treated as JWT and posted to batch.json. Any
                    // other token is used as a webhook path segment.
                    if (currentToken.StartsWith("eyJ"))
                    {
                        // JWT токен
                        response = await _httpClient.PostAsJsonAsync($"{baseUrl}batch.json?auth={currentToken}", request);
                    }
                    else
                    {
                        // Webhook UID - /rest/UID/batch
                        response = await _httpClient.PostAsJsonAsync($"{baseUrl}{currentToken}/batch", request);
                    }

                    // A non-success status throws and stops the loop. Chunks already sent stay
                    // applied and the remaining chunks are not sent.
                    response.EnsureSuccessStatusCode();

                    // Результат команды - по её индексу во входном списке; команды с ошибкой
                    // результата не получают.
                    var json = ParseResponse(await response.Content.ReadAsStringAsync(), "batch");
                    foreach (var (index, _) in chunk)
                    {
                        if (json["result"]?["result"] is JObject done && done[$"{cmd}_{index}"] is JToken value && value.Type != JTokenType.Null)
                            results[index] = value;
                        else if (json["result"]?["result_error"] is JObject failed && failed[$"{cmd}_{index}"] is JToken error)
                            _logger.DoLog($"Bitrix24 batch {cmd}, элемент {index}: {error["error"]}: {error["error_description"]}", Logger.Types.WARNING);
                    }
                    return true;
                });
            }

            return results;
        }

        public async Task<Dictionary<int, object>> CreateContactsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.contact.add", fieldsList);
        }

        public async Task<Dictionary<int, object>> UpdateContactsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.contact.update", fieldsList);
        }

        public async Task<Dictionary<int, object>> CreateLeadsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.lead.add", fieldsList);
        }

        public async Task<Dictionary<int, object>> UpdateLeadsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.lead.update", fieldsList);
        }

        public async Task<Dictionary<int, object>> CreateDealsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.deal.add", fieldsList);
        }

        public async Task<Dictionary<int, object>> UpdateDealsBatchAsync(
            string accessToken, IEnumerable<object> fieldsList)
        {
            return await BatchCallAsync(accessToken, "crm.deal.update", fieldsList);
        }

        /// <summary>
        /// Приводит значение к общей форме ключ-значение: IDictionary, JObject
        /// или ExpandoObject. Для прочих форматов возвращает null.
        /// </summary>
        private static IDictionary<string, object>? AsDictionary(object? value)
        {
            if (value == null) return null;

            if (value is IDictionary<string, object> typed)
                return typed;

            // Необобщённый словарь - ключи приводятся к строкам.
            if (value is System.Collections.IDictionary dict)
            {
                var converted = new Dictionary<string, object>();
                foreach (System.Collections.DictionaryEntry entry in dict)
                    converted[entry.Key?.ToString() ?? ""] = entry.Value!;
                return converted;
            }

            // JObject из Newtonsoft.Json - вложенные значения разворачиваются рекурсивно.
            if (value is JObject jsonElementNewtonsoft)
            {
                var converted = new Dictionary<string, object>();
                foreach (var prop in jsonElementNewtonsoft.Properties())
                    converted[prop.Name] = ConvertJToken(prop.Value);
                return converted;
            }

            if (value is ExpandoObject expando)
                return new Dictionary<string, object>(expando);

            // For any other type the caller sends the object itself under "value".
            return null;
        }

        private static object ConvertJToken(JToken t)
        {
            switch (t)
            {
                case JObject jo:
                    return AsDictionary(jo)!;

                case JArray ja:
                    return ja.Select(ConvertJToken).ToList();

                case JValue jv:
                    // A JSON null yields null here, which AppendFields then skips.
                    return jv.Value!;

                default:
                    return t; // прочие токены отдаём как есть
            }
        }


        // Форматирует скалярное значение поля в строку с инвариантной культурой.
        private static string FormatFieldValue(object? value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>
        /// Разворачивает значение в параметры запроса вида prefix[key]=value:
        /// словари - по ключам, списки - по индексам, скаляры - как закодированная строка.
        /// </summary>
        private static void AppendFields(StringBuilder sb, string prefix, object? value)
        {
            // Null values produce no parameter at all, not an empty one.
            if (value == null) return;

            if (value is IDictionary<string, object> typed)
            {
                foreach (var kv in typed)
                {
                    // An empty prefix puts the key at the top level, without brackets.
                    var key = string.IsNullOrEmpty(prefix)
                        ? kv.Key
                        : prefix + "[" + kv.Key + "]";

                    AppendFields(sb, key, kv.Value);
                }

                return;
            }

            if (value is System.Collections.IDictionary dict)
            {
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    var k = entry.Key?.ToString() ?? "";
                    var key = string.IsNullOrEmpty(prefix)
                        ? k
                        : prefix + "[" + k + "]";

                    AppendFields(sb, key, entry.Value);
                }

                return;
            }

            // Strings are excluded because they are IEnumerable and would otherwise be split into
            // characters.
            if (value is System.Collections.IEnumerable enumerableValue && value is not string)
            {
                var idx = 0;
                foreach (var item in enumerableValue)
                {
                    // List items get positional keys, for example fields[PHONE][0][VALUE]=123.
                    var key = $"{prefix}[{idx}]";

                    AppendFields(sb, key, item);

                    idx++;
                }

                return;
            }

            // The '&' goes only between parameters. The caller adds the leading '?' or '&'.
            if (sb.Length > 0)
            {
                sb.Append('&');
            }

            // Only the value is escaped. Keys and brackets are appended as they are.
            sb.Append(prefix)
              .Append('=')
              .Append(Uri.EscapeDataString(FormatFieldValue(value)));
        }

        /// <summary>
        /// Возвращает ID контакта Bitrix24, ранее сопоставленный представителю IDENT.
        /// </summary>
        public bool TryGetRepresentativeContactId(int representativeId, out int contactId) =>
            _representativeContacts.TryGetValue(representativeId, out contactId);

        public void SetRepresentativeContactId(int representativeId, int contactId)
        {
            // Non-positive IDs are ignored, so 0 is never cached through this method.
            if (representativeId <= 0 || contactId <= 0) return;
            _representativeContacts[representativeId] = contactId;
        }

        /// <summary>
        /// Обеспечивает наличие в Bitrix24 контакта представителя из IDENT.
        /// Если представитель уже сопоставлен, возвращает его ID контакта,
        /// иначе синхронизирует его вместе с цепочкой его представителей.
        /// </summary>
        public async Task<int> EnsureRepresentativeAsync(
            string accessToken, int representativeId,
            Bitrix24Integration integration, PriteNix.ident.Patient patient)
        {
            // A non-positive ID means "no representative". Callers get 0 and nothing is sent.
            if (representativeId <= 0) return 0;
            if (_representativeContacts.TryGetValue(representativeId, out var cached)) return cached;

            // Each top-level call starts a fresh visited set, so loop detection covers one chain
            // only.
            var id = await UpsertRepresentativeAsync(
                accessToken, representativeId, integration, patient, new HashSet<int>());
            return id;
        }

        /// <summary>
        /// Рекурсия по цепочке представителей IDENT: сначала синхронизируется
        /// представитель самого представителя (ID_Agent), затем он сам как контакт
        /// со ссылкой на него. Возвращает ID контакта.
        /// </summary>
        private async Task<int> UpsertRepresentativeAsync(
            string accessToken, int representativeId,
            Bitrix24Integration integration, PriteNix.ident.Patient patient,
            HashSet<int> visited)
        {
            if (representativeId <= 0) return 0;
            // A repeated ID means the chain has looped back onto itself. Returning 0 leaves the
            // contact that points here without an agent link, so the recursion terminates.
            if (!visited.Add(representativeId))
            {
                // Цикл в данных IDENT - ссылка не проставляется.
                _logger.DoLog($"ВНИМАНИЕ: цикл в цепочке представителей на пациенте ID={representativeId} - ссылка не проставлена", Logger.Types.INFO);
                return 0;
            }
            // The cache is checked only after the loop check. An ID shared by several chains is
            // sent once per run, yet it is still reported when it reappears on its own chain.
            if (_representativeContacts.TryGetValue(representativeId, out var cached)) return cached;

            var representative = patient.GetById(representativeId);
            // A missing record is detected by a non-positive Id, not by null.
            if (representative.Id <= 0)
            {
                _logger.DoLog($"Не найден представитель ID={representativeId} в IDENT", Logger.Types.INFO);
                return 0;
            }

            // Stays 0 when there is no agent or the agent could not be resolved. In that case the
            // contact is upserted without a representative link.
            int repBitrixId = 0;

            // Сначала синхронизируется представитель самого представителя.
            if (representative.ID_Agent.HasValue && representative.ID_Agent.Value > 0)
                repBitrixId = await UpsertRepresentativeAsync(
                    accessToken, representative.ID_Agent.Value, integration, patient, visited);

            // Статистика представителя нужна только при заданных пользовательских полях.
            PatientContactStats? repStats = null;
            // A failure to read statistics is only logged. The contact is still synced, with null
            // stats.
            if (integration.UserFieldCodes is { Count: > 0 })
            {
                try { repStats = patient.GetContactStats(representativeId); }
                catch (Exception ex)
                {
                    _logger.DoLog($"Не удалось получить статистику для представителя ID={representativeId}: {ex.Message}", Logger.Types.INFO);
                }
            }

            // The contact is written after its agent, so the agent's Bitrix24 ID already exists
            // and can be referenced.
            var repBitrixIdResult = await UpsertPatientContactAsync(
                accessToken, representative, repBitrixId, integration, repStats);

            // The result is stored exactly as returned, so later lookups in this run reuse it
            // instead of resending the contact.
            _representativeContacts[representativeId] = repBitrixIdResult;
            _logger.DoLog($"Представитель ID={representativeId} синхронизирован: ID={repBitrixIdResult}", Logger.Types.INFO);
            return repBitrixIdResult;
        }
    }
}
