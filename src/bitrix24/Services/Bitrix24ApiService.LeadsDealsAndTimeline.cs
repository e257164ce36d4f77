/*
 * Wraps Bitrix24 REST calls for leads, deals, timeline comments, configurable timeline activities
 * and the deal card layout. Each public call fetches the webhook base URL first and then runs the
 * request inside ExecuteWithTokenRefreshAsync, which supplies the token that goes into the auth
 * query parameter. Most callers hand the response body, together with the REST method name, to
 * ParseResponse and read "result" from what it returns. The reception activity and deal comment
 * methods return the new record's ID so that later calls can overwrite that record; their update
 * counterparts turn failures into return values instead of exceptions. EnsureDealCardSectionAsync
 * rebuilds each reception pipeline's deal card layout: it reads the layout, moves the group's
 * fields out of other sections, appends the group as a new section, writes the layout back and
 * reads it again to confirm the write.
 */
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Extensions.Options;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Sends leadData unchanged as the "fields" object of crm.lead.update for leadId; the
        /// lambda's true is discarded, so the method reports nothing beyond what ParseResponse
        /// raises.
        /// </summary>
        public async Task UpdateLeadAsync(string accessToken, int leadId, object leadData)
        {
            // Resolved once, outside the lambda, so a token refresh resends to the same base URL
            // and only the auth token in the query changes.
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.lead.update?auth={token}", new
                {
                    id = leadId,
                    fields = leadData
                });
                var content = await response.Content.ReadAsStringAsync();
                ParseResponse(content, "crm.lead.update");

                return true;
            });
        }

        /// <summary>
        /// Adds a timeline comment bound to the lead through ENTITY_TYPE "lead". Unlike
        /// AddNoteToDealAsync it neither retries nor returns the comment ID.
        /// </summary>
        public async Task AddNoteToLeadAsync(string accessToken, int leadId, string note)
        {
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.timeline.comment.add?auth={token}", new
                {
                    fields = new
                    {
                        ENTITY_ID = leadId,
                        ENTITY_TYPE = "lead",
                        COMMENT = note
                    }
                });
                var content = await response.Content.ReadAsStringAsync();
                ParseResponse(content, "crm.timeline.comment.add");

                return true;
            });
        }

        /// <summary>
        /// Человекочитаемое имя поля. Приоритет у подписи из формы редактирования; иначе из кода поля
        /// убирается приставка UF_CRM_ / UF_, а каждое слово пишется с заглавной буквы.
        /// </summary>
        private static string BuildFieldDisplayName(string editFormLabel, string fieldName)
        {
            // A non-blank edit form label always wins and is returned trimmed, for example "
            // Visit source " becomes "Visit source". A blank field code returns an empty string.
            if (!string.IsNullOrWhiteSpace(editFormLabel))
                return editFormLabel.Trim();
            if (string.IsNullOrWhiteSpace(fieldName))
                return string.Empty;

            var name = fieldName;
            // UF_CRM_ must be tested before UF_, because UF_ also matches it and would leave
            // "CRM_" in the name. Worked example: "uf_crm_visit_date" (the prefix check ignores
            // case) becomes "visit_date", is split into "visit" and "date", and ends up as "Visit
            // Date".
            if (name.StartsWith("UF_CRM_", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("UF_CRM_".Length);
            else if (name.StartsWith("UF_", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("UF_".Length);

            // Первая буква каждого слова заглавная, остальные строчные.
            var words = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
            // Each word is rebuilt from its upper-cased first letter plus the lower-cased rest, so
            // "SOURCE" becomes "Source" and "a" stays "A".
            for (var i = 0; i < words.Length; i++)
            {
                if (words[i].Length == 0)
                    continue;

                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1).ToLowerInvariant();
            }

            // A code that is nothing but a prefix, such as "UF_CRM_", leaves no words, so the
            // result is an empty string.
            return string.Join(" ", words);
        }

        /// <summary>
        /// Maps a Bitrix24 user field type id to a local field kind. integer and double both map to
        /// "numeric", date and datetime both map to "date", and every other id, null included,
        /// falls back to "text".
        /// </summary>
        private string MapUserTypeToFieldType(string userTypeId)
        {
            return userTypeId switch
            {
                "string" => "text",
                "integer" => "numeric",
                "double" => "numeric",
                "date" => "date",
                "datetime" => "date",
                "enumeration" => "list",
                "boolean" => "boolean",
                "crm" => "crm",
                "chats_crm" => "text",
                _ => "text"
            };
        }

        /// <summary>
        /// Lists leads through crm.lead.list, filtered by TITLE and PIPELINE_ID.
        /// </summary>
        public async Task<List<object>> SearchLeadsByNameAsync(string accessToken, string query, int pipelineId)
        {
            var baseUrl = await GetWebhookUrlAsync();

            var result = await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.lead.list?auth={token}", new
                {
                    filter = new { TITLE = query, PIPELINE_ID = pipelineId }
                });
                var content = await response.Content.ReadAsStringAsync();
                // Parses the body directly rather than through ParseResponse, so a body without
                // "result" yields an empty list. Its rows come back as Newtonsoft tokens, with
                // each JSON object becoming a JObject.
                var json = JObject.Parse(content);
                return json["result"]?.ToObject<List<object>>() ?? new List<object>();
            });

            return result;
        }

        /// <summary>
        /// Creates a deal with dealData as its fields and returns the ID that the portal assigned.
        /// </summary>
        public async Task<int> CreateDealAsync(string accessToken, object dealData)
        {
            var baseUrl = await GetWebhookUrlAsync();

            var id = await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.add?auth={token}", new { fields = dealData });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.deal.add");

                // A missing "result" counts as 0, and any ID that is not positive throws inside
                // the lambda, so a failed creation is never handed back as an ID.
                int createdId = json["result"] == null ? 0 : json["result"]!.Value<int>();
                if (createdId <= 0)
                    throw new Exception("Bitrix24 crm.deal.add: не получен ID созданной сделки");

                return createdId;
            });

            return id;
        }

        /// <summary>
        /// ID и категория сделки по её ID.
        /// </summary>
        public async Task<(int DealId, int CategoryId)?> GetDealInfoAsync(string accessToken, int dealId)
        {
            var baseUrl = await GetWebhookUrlAsync();

            // Returns null only when no row carries an ID; the lambda casts each value to the
            // nullable tuple so that both branches share one type.
            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // Uses crm.deal.list filtered by ID and selects only ID and CATEGORY_ID, which
                // keeps the response to one small row.
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.list?auth={token}",
                    new
                    {
                        filter = new { ID = dealId },
                        select = new[] { "ID", "CATEGORY_ID" },
                        start = 0
                    });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.deal.list");

                var first = (json["result"] as JArray)?.FirstOrDefault() as JObject;
                // A row without CATEGORY_ID gets category 0, so a row {"ID":57} yields (57, 0) and
                // {"ID":57,"CATEGORY_ID":3} yields (57, 3).
                var category = first?["CATEGORY_ID"]?.ToObject<int>() ?? 0;
                // Only a missing deal returns null: category 0 is the general pipeline.
                if (first?["ID"] == null)
                    return ((int DealId, int CategoryId)?)null;

                return ((int DealId, int CategoryId)?)(first!["ID"]!.ToObject<int>(), category);
            });
        }

        /// <summary>
        /// Ищет сделку по значению поля-происхождения: ID и категория последней изменённой.
        /// </summary>
        public async Task<(int DealId, int CategoryId)?> FindDealByOriginAsync(string accessToken, string originValue)
        {
            var baseUrl = await GetWebhookUrlAsync();

            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // The filter key comes from MajorStatusPolicy.OriginField at runtime, so a
                // Dictionary is used in place of an anonymous type.
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.list?auth={token}",
                    new
                    {
                        filter = new Dictionary<string, object>
                        {
                            [MajorStatusPolicy.OriginField] = originValue
                        },
                        select = new[] { "ID", "CATEGORY_ID" },
                        order = new { DATE_MODIFY = "DESC" },
                        start = 0
                    });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.deal.list");

                var first = (json["result"] as JArray)?.FirstOrDefault() as JObject;
                if (first?["ID"] == null)
                    return ((int DealId, int CategoryId)?)null;

                var dealId = first["ID"]!.ToObject<int>();
                var categoryId = first["CATEGORY_ID"]?.ToObject<int>() ?? 0;
                // Category 0 is the general pipeline, so only a missing deal is reported as not found.
                if (dealId <= 0)
                    return ((int DealId, int CategoryId)?)null;

                return ((int DealId, int CategoryId)?)(dealId, categoryId);
            });
        }

        /// <summary>
        /// Sends dealData unchanged as the fields of crm.deal.update; the lambda's true is
        /// discarded.
        /// </summary>
        public async Task UpdateDealAsync(string accessToken, int dealId, object dealData)
        {
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.update?auth={token}", new { id = dealId, fields = dealData });
                var content = await response.Content.ReadAsStringAsync();
                ParseResponse(content, "crm.deal.update");
                return true;
            });
        }

        /// <summary>
        /// Служебная запись таймлайна сделки со списком услуг приёма, создаётся через
        /// crm.activity.configurable.add. Возвращает ID созданной записи.
        /// </summary>
        public async Task<int> AddReceptionActivityAsync(string accessToken, int dealId, IReadOnlyList<ReceptionServiceLine> services)
        {
            var baseUrl = await GetWebhookUrlAsync();

            // The payload is serialized once, compactly, with Newtonsoft because its layout is a
            // JObject. It is then posted as raw UTF-8 JSON rather than through PostAsJsonAsync,
            // and a token retry resends the identical string. The entry is created already marked
            // completed.
            var payload = new JObject
            {
                ["ownerTypeId"] = 2,
                ["ownerId"] = dealId,
                ["layout"] = BuildReceptionActivityLayout(services),
                ["completed"] = true,
                ["fields"] = new JObject
                {
                    ["typeId"] = "CONFIGURABLE"
                }
            }.ToString(Formatting.None);

            var id = await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // A new StringContent is built on each run of the lambda, so every attempt sends
                // its own request body.
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{baseUrl}crm.activity.configurable.add?auth={token}", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                var json = ParseResponse(responseContent, "crm.activity.configurable.add");
                // Формат ответа: "result":{"activity":{"id":236,...},...} - ID во вложенном объекте activity.
                int activityId = json["result"]?["activity"]?["id"]?.Value<int>() ?? 0;
                // When the nested activity id is missing or not positive, the method throws, and
                // the exception text carries at most the first 200 characters of the response,
                // trimmed by Shorten.
                if (activityId <= 0)
                    throw new Exception($"Bitrix24 crm.activity.configurable.add: не получен ID записи (ответ: {Shorten(responseContent)})");

                return activityId;
            });

            return id;
        }

        /// <summary>Итог перезаписи служебной записи приёма.</summary>
        public enum ActivityUpdateResult { Updated, NotFound, Failed }

        /// <summary>
        /// Перезаписывает уже созданную служебную запись через crm.activity.configurable.update.
        /// NotFound возвращаем лишь тогда, когда записи больше нет, чтобы вызывающий код создал её заново;
        /// иное падение запроса даёт Failed - иначе при каждой временной неполадке появлялись бы дубликаты.
        /// </summary>
        public async Task<ActivityUpdateResult> UpdateReceptionActivityAsync(string accessToken, int activityId, IReadOnlyList<ReceptionServiceLine> services)
        {
            var baseUrl = await GetWebhookUrlAsync();

            // This payload addresses the existing record by id instead of ownerTypeId/ownerId. The
            // layout comes from the same builder as on creation, so the whole service list is
            // replaced, not appended to.
            var payload = new JObject
            {
                ["id"] = activityId,
                ["completed"] = true,
                ["layout"] = BuildReceptionActivityLayout(services),
                ["fields"] = new JObject
                {
                    ["typeId"] = "CONFIGURABLE"
                }
            }.ToString(Formatting.None);

            try
            {
                // The type argument object? is explicit because a lambda that only returns null
                // gives the compiler nothing to infer a result type from.
                await ExecuteWithTokenRefreshAsync<object?>(async (token) =>
                {
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{baseUrl}crm.activity.configurable.update?auth={token}", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    ParseResponse(responseContent, "crm.activity.configurable.update");
                    return null;
                });
                return ActivityUpdateResult.Updated;
            }
            catch (Exception ex)
            {
                // The record counts as deleted only when IsActivityMissing recognises the
                // exception message; that case alone returns NotFound, which tells the caller it
                // may create a new record.
                if (IsActivityMissing(ex))
                {
                    _logger.DoLog($"Bitrix24 crm.activity.configurable.update: записи {activityId} больше нет " +
                                  $"({ex.Message}), создаём заново", Logger.Types.INFO);
                    return ActivityUpdateResult.NotFound;
                }

                // Any other exception, from the request, from ParseResponse or from the token
                // handling, is logged and becomes Failed, and the existing record stays as it was.
                _logger.DoLog($"ВНИМАНИЕ: служебную запись таймлайна {activityId} не удалось обновить ({ex.Message}). " +
                              $"Запись на портале осталась прежней, новую не создаю - иначе услуги задвоятся.", Logger.Types.INFO);
                return ActivityUpdateResult.Failed;
            }
        }

        /// <summary>
        /// Decides by substring tests on the exception message alone. "NOT_FOUND" also covers
        /// "ACTIVITY_NOT_FOUND", and the three Russian checks cover the masculine, feminine and
        /// neuter forms. An unrelated error whose text happens to contain "not found" in any case
        /// is classified the same way.
        /// </summary>
        private static bool IsActivityMissing(Exception ex)
        {
            var message = ex.Message;
            return message.Contains("ACTIVITY_NOT_FOUND")
                   || message.Contains("Could not find activity")
                   || message.Contains("not found", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("NOT_FOUND")
                   || message.Contains("не найден")
                   || message.Contains("не найдена")
                   || message.Contains("не найдено");
        }

        /// <summary>
        /// Разметка служебной записи: заголовок и блоки услуг.
        /// Картинка и логотип добавляются, только если соответствующий _*Confirmed = true.
        /// </summary>
        private JObject BuildReceptionActivityLayout(IReadOnlyList<ReceptionServiceLine> services)
        {
            // The service blocks go under body.blocks and the title under header.title; these two
            // parts are always present.
            var body = new JObject
            {
                ["blocks"] = BuildServiceBlocks(services)
            };

            var header = new JObject
            {
                ["title"] = ReceptionActivityTitle
            };

            var layout = new JObject
            {
                ["header"] = header,
                ["body"] = body
            };

            // The icon sits at the layout root while the logo sits inside body. When its flag is
            // false, the key is left out entirely rather than sent empty.
            if (_iconConfirmed)
                layout["icon"] = new JObject { ["code"] = _iconCode };
            if (_logoConfirmed)
                body["logo"] = new JObject { ["code"] = _logoCode };

            return layout;
        }

        private JObject BuildServiceBlocks(IReadOnlyList<ReceptionServiceLine> services)
        {
            // Block construction is delegated to ReceptionActivityBlocks.Build, so the create and
            // update paths produce the same markup for the same services.
            return ReceptionActivityBlocks.Build(services);
        }

        /// <summary>
        /// Обрезает ответ портала до 200 символов для текста ошибки.
        /// </summary>
        private static string Shorten(string value)
        {
            // A response of exactly 200 characters is returned whole; a 350-character one becomes
            // its first 200 characters plus "...", 203 characters in all.
            return value.Length <= 200 ? value : value.Substring(0, 200) + "...";
        }

        /// <summary>Возвращает ID созданного комментария (для обновления через crm.timeline.comment.update) или 0.</summary>
        public async Task<int> AddNoteToDealAsync(string accessToken, int dealId, string note)
        {
            var baseUrl = await GetWebhookUrlAsync();

            // CRLF is reduced to LF before the payload is serialized, so a multi-line note reaches
            // the portal with single line breaks; a null note throws here, before any request is
            // made.
            var payload = new JObject
            {
                ["fields"] = new JObject
                {
                    ["ENTITY_ID"] = dealId,
                    ["ENTITY_TYPE"] = "deal",
                    ["COMMENT"] = note.Replace("\r\n", "\n")
                }
            }
            .ToString(Formatting.None);

            // At most two rounds are made. A first failure lands in the filtered catch, waits 2
            // seconds and loops; a second failure falls through to the general catch, which logs
            // it and returns 0. So a failure of the request never escapes this method.
            int attempt = 1;
            while (attempt <= 2)
            {
                // Reset on every round, so the logged tail belongs to the last attempt, and it
                // stays empty if that attempt failed before a body was read.
                string lastResponse = "";
                try
                {
                    return await ExecuteWithTokenRefreshAsync(async (token) =>
                    {
                        var content = new StringContent(payload, Encoding.UTF8, "application/json");
                        var response = await _httpClient.PostAsync($"{baseUrl}crm.timeline.comment.add?auth={token}", content);
                        var responseContent = await response.Content.ReadAsStringAsync();
                        lastResponse = responseContent;

                        var json = ParseResponse(responseContent, "crm.timeline.comment.add");
                        // В ответе либо число, либо "result":{"item":{"id":153,...},...}
                        var resultRoot = json["result"];
                        // "result" may be a bare number or an object. Both "result":153 and
                        // "result":{"item":{"id":153}} give 153, while a missing result or an
                        // object without item.id gives 0.
                        int commentId = resultRoot == null || resultRoot is JObject
                            ? (json["result"]?["item"]?["id"]?.Value<int>() ?? 0)
                            : resultRoot.Value<int>();
                        return commentId;
                    });
                }
                catch when (attempt < 2)
                {
                    await Task.Delay(2000);
                    attempt++;
                }
                catch (Exception ex)
                {
                    // The same 200-character truncation as Shorten, done inline.
                    var tail = lastResponse.Length > 200 ? lastResponse.Substring(0, 200) + "..." : lastResponse;
                    _logger.DoLog($"ВНИМАНИЕ: комментарий к сделке {dealId} не добавлен ({ex.Message}). " +
                                  $"Сделка сохранена, список услуг доступен в поле COMMENTS. Ответ портала: {tail}",
                                  Logger.Types.INFO);
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>Возвращает false, если запись не удалось обновить (нет прав, запись удалена).</summary>
        public async Task<bool> UpdateNoteToDealAsync(string accessToken, int commentId, string note)
        {
            var baseUrl = await GetWebhookUrlAsync();

            // Only COMMENT is sent, with CRLF reduced to LF as on creation, so any other fields of
            // the comment are left untouched.
            var payload = new JObject
            {
                ["id"] = commentId,
                ["fields"] = new JObject
                {
                    ["COMMENT"] = note.Replace("\r\n", "\n")
                }
            }.ToString(Formatting.None);

            try
            {
                // There is no retry here. Every exception, from a deleted comment to a lack of
                // rights or a network error, is logged and reported as false, with no distinction
                // between them.
                return await ExecuteWithTokenRefreshAsync(async (token) =>
                {
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{baseUrl}crm.timeline.comment.update?auth={token}", content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    ParseResponse(responseContent, "crm.timeline.comment.update");
                    return true;
                });
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24 crm.timeline.comment.update для комментария {commentId} не выполнен ({ex.Message})", Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>
        /// Reads the card layout with scope "C" and no pipeline category, through
        /// GetCardSectionsAsync.
        /// </summary>
        public async Task<List<Bitrix24ApiService.CardSection>> GetDealCardSectionsAsync()
        {
            var raw = await GetCardSectionsAsync("C");
            return raw;
        }

        /// <summary>
        /// Разметка карточки сделки конкретной воронки: scope=C, категория передаётся в extras[dealCategoryId].
        /// </summary>
        async Task<List<CardSection>> GetDealCardSectionsCheckedAsync(string? dealCategoryId = null)
        {
            // A null dealCategoryId is passed on as-is.
            var raw = await GetItemCardSectionsAsync(DealEntityTypeId, "C", dealCategoryId);
            return raw;
        }

        /// <summary>
        /// Дописывает группу полей сделки в разметку карточки каждой воронки приёма. Поля группы
        /// убираются из прочих секций; воронка без прочитанной разметки получает разметку по образцу
        /// первой успешно настроенной. Возвращает true, если группа появилась во всех воронках.
        /// </summary>
        public async Task<bool> EnsureDealCardSectionAsync(Bitrix24Integration integration,
                                                           Dictionary<string, string> fieldCodes)
        {
            // The section name and title are both derived from the integration prefix, and the
            // name is what later identifies the group when an existing layout is rebuilt.
            var sectionName = DealFieldCatalog.BuildSectionName(integration.Prefix);
            var sectionTitle = DealFieldCatalog.BuildSectionTitle(integration.Prefix);

            var userFields = (await GetDealUserFieldsAsync()).Keys;
            // Keeps only the codes that exist as deal user fields on the portal, removes
            // duplicates that differ only in case (keeping the first), and sorts them by catalog
            // order through DealSortOf.
            var elements = fieldCodes.Values
                .Where(userFields.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => DealSortOf(code, fieldCodes))
                .ToList();

            // When none of the fields exist on the portal, no pipeline is touched and the method
            // returns false.
            if (elements.Count == 0)
            {
                _logger.DoLog($"Bitrix24: группа сделки '{sectionTitle}' не создана - на портале нет ни одного поля приёма",
                              Logger.Types.INFO);
                return false;
            }

            // Categories are processed in order, and the template stays null until one succeeds. A
            // category whose layout cannot be read therefore fails if it comes before the first
            // success, but gets a layout copied from the template if it comes after one.
            var categoryIds = GetDealCategoryIds(integration);
            List<CardSection>? template = null;
            bool allOk = true;

            foreach (var categoryId in categoryIds)
            {
                var (success, current) = await EnsureDealCardSectionForCategoryAsync(
                    fieldCodes, categoryId, sectionName, sectionTitle, elements, template);
                // разметку первой успешно настроенной воронки берём за образец для следующих
                if (success && current != null && template == null)
                    template = current;
                // A failure does not stop the loop; the remaining categories are still processed
                // and only the overall result turns false.
                if (!success)
                    allOk = false;
            }

            return allOk;
        }

        /// <summary>
        /// Категории приёма, в которых нужна группа полей; если ни одна не задана - категория 0.
        /// </summary>
        private static List<string> GetDealCategoryIds(Bitrix24Integration integration)
        {
            var ids = new List<string>();
            AddCategoryIds(ids, integration.ReceptionPrimaryPipelineId);
            if (!integration.ReceptionSinglePipeline)
                AddCategoryIds(ids, integration.ReceptionRepeatPipelineId);
            if (ids.Count == 0)
                ids.Add("0");
            return ids.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Returns whether the group section is present after the write, plus the layout read back
        /// afterwards, which the caller keeps as its template on the first success.
        /// </summary>
        private async Task<(bool Success, List<CardSection>? complete)> EnsureDealCardSectionForCategoryAsync(
            Dictionary<string, string> fieldCodes, string categoryId,
            string sectionName, string sectionTitle, List<string> elements,
            List<CardSection>? template)
        {
            List<CardSection>? current = null;
            try
            {
                // A read error is logged rather than thrown, and the method then falls back to the
                // template.
                current = await GetDealCardSectionsCheckedAsync(categoryId);
            }
            catch (Exception readEx)
            {
                _logger.DoLog($"Bitrix24: воронка {categoryId}: разметка карточки не прочитана " +
                              $"({readEx.Message}) - создаю её заново по образцу настроенной воронки",
                              Logger.Types.INFO);
            }
            // An empty layout is handled exactly like one that could not be read.
            if (current?.Count == 0)
                current = null;

            if (current == null)
            {
                // With neither a readable layout nor a template there is nothing to rebuild from,
                // so nothing is written and false is returned.
                if (template == null)
                {
                    _logger.DoLog($"Bitrix24: воронка {categoryId}: разметку создать не на чем - " +
                                  "нет ни одной прочитанной воронки для образца", Logger.Types.INFO);
                    return (false, null);
                }

                current = template;
            }

            // Field codes are compared ignoring case, both for skipping the group's fields and in
            // the check that follows.
            var declaredSet = new HashSet<string>(elements, StringComparer.OrdinalIgnoreCase);
            var complete = new List<CardSection>();
            var moved = new List<string>();
            // Any existing group section is dropped entirely, and its fields come back only from
            // elements, which makes repeated runs give the same layout.
            foreach (var section in current)
            {
                if (string.Equals(section.Name, sectionName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var rebuilt = new CardSection { Name = section.Name, Title = section.Title };
                foreach (var element in section.Elements)
                {
                    // The group's fields are taken out of every other section and recorded for the
                    // log. A section left empty this way is still written, with no elements.
                    if (declaredSet.Contains(element.Name))
                        moved.Add($"{element.Name} (из '{section.Name}')");
                    else
                        rebuilt.Elements.Add(element);
                }
                complete.Add(rebuilt);
            }

            // The layout is written as bracket-indexed form keys. For example, with two other
            // sections, those use data[0] and data[1] and the group is appended at data[2].
            var form = new List<KeyValuePair<string, string>>
            {
                new("entityTypeId", "2"),
                new("scope", "C"),
                new("extras[dealCategoryId]", categoryId)
            };
            for (var i = 0; i < complete.Count; i++)
            {
                form.Add(new($"data[{i}][name]", complete[i].Name));
                form.Add(new($"data[{i}][title]", complete[i].Title));
                form.Add(new($"data[{i}][type]", "section"));
                for (var j = 0; j < complete[i].Elements.Count; j++)
                {
                    form.Add(new($"data[{i}][elements][{j}][name]", complete[i].Elements[j].Name));
                    // Fields kept in other sections retain their OptionFlags, while the group's
                    // fields are always written with "0".
                    form.Add(new($"data[{i}][elements][{j}][optionFlags]", complete[i].Elements[j].OptionFlags));
                }
            }

            var tail = complete.Count;
            form.Add(new($"data[{tail}][name]", sectionName));
            form.Add(new($"data[{tail}][title]", sectionTitle));
            form.Add(new($"data[{tail}][type]", "section"));
            for (var j = 0; j < elements.Count; j++)
            {
                form.Add(new($"data[{tail}][elements][{j}][name]", elements[j]));
                form.Add(new($"data[{tail}][elements][{j}][optionFlags]", "0"));
            }

            // The result of the write is not inspected here; success is judged only from the
            // re-read that follows.
            await PostFormAsync("crm.item.details.configuration.set", form);

            // перечитываем разметку: запись могла молча не примениться
            var afterSet = await GetDealCardSectionsCheckedAsync(categoryId);
            // The section is matched by name, ignoring case. On failure the re-read layout is
            // still returned, but the caller uses it only after a success.
            var written = afterSet.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
            if (written == null)
            {
                _logger.DoLog($"Bitrix24: воронка {categoryId}: группа сделки '{sectionTitle}' " +
                              $"не появилась после записи", Logger.Types.INFO);
                return (false, afterSet);
            }

            _logger.DoLog($"Bitrix24: воронка {categoryId}: группа сделки '{sectionTitle}' готова - " +
                          $"полей в ней: {written.Elements.Count}" +
                          (moved.Count > 0 ? $"; перенесено из чужих секций: {moved.Count}" : ""),
                          Logger.Types.INFO);
            return (true, afterSet);
        }

        /// <summary>
        /// Порядок полей в группе - как в каталоге полей сделки; поля вне каталога идут в конец.
        /// </summary>
        static int DealSortOf(string code, Dictionary<string, string> fieldCodes)
        {
            // Finds the first catalog key whose mapped code equals this code, ignoring case, and
            // returns that catalog entry's Sort; a code with no key or no catalog entry gets
            // int.MaxValue. Because OrderBy is a stable sort, codes outside the catalog go last in
            // their original order.
            var key = fieldCodes.FirstOrDefault(kv => string.Equals(kv.Value, code, StringComparison.OrdinalIgnoreCase)).Key;
            if (!string.IsNullOrEmpty(key))
            {
                var def = DealFieldCatalog.All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
                if (def != null) return def.Sort;
            }
            return int.MaxValue;
        }
    }
}
