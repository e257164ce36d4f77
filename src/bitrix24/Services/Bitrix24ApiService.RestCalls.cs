/*
 * Shared REST plumbing for the Bitrix24 portal, plus the calls built on it. Each call takes the
 * portal address from GetWebhookUrlAsync and runs inside ExecuteWithTokenRefreshAsync with a token
 * from settings. It posts JSON with that token in the auth query parameter and passes the reply to
 * ParseResponse, which throws on portal errors. When the portal rejects a token, a new one is
 * fetched through the proxy, saved, and the call is retried once. EnsureTimelineBrandAsync keeps
 * the chosen icon and logo codes in instance fields and checks each portal address only once.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        // Ошибки портала, означающие, что токен больше не принимается.
        private static readonly string[] TokenRejectedErrors = { "expired_token", "invalid_token", "NO_AUTH_FOUND", "WRONG_AUTH_TYPE" };

        /// <summary>
        /// Адрес REST портала из настроек подключения, с «/» в конце: к нему дописывается метод,
        /// например {адрес}crm.contact.add?auth=….
        /// </summary>
        private async Task<string> GetWebhookUrlAsync()
        {
            var integration = await _settingsService.GetIntegrationAsync();
            var url = integration?.WebhookUrl ?? string.Empty;
            // An empty address stays empty, and a trailing slash is added only when missing. For
            // example, '…/rest' becomes '…/rest/', while '…/rest/' is unchanged.
            return url.Length == 0 || url.EndsWith('/') ? url : url + "/";
        }

        /// <summary>
        /// Выполняет вызов с действующим токеном из настроек (при необходимости он обновляется
        /// через прокси). Если портал отклонил токен, токен запрашивается у прокси заново и вызов
        /// повторяется один раз.
        /// </summary>
        private async Task<T> ExecuteWithTokenRefreshAsync<T>(Func<string, Task<T>> call)
        {
            // Only the token from the returned pair is used.
            var (token, _) = await _settingsService.GetValidAccessTokenAsync(_proxyService);
            try
            {
                // The exception filter retries only token rejections; every other exception
                // propagates unchanged.
                return await call(token);
            }
            catch (Exception ex) when (IsTokenRejected(ex))
            {
                _logger.DoLog($"Bitrix24: портал отклонил токен ({ex.Message}) - новый токен через прокси", Logger.Types.WARNING);
                var fresh = await _proxyService.GetAccessTokenAsync();
                // The new token is saved before the retry, so later calls start with it. The retry
                // happens once, and if it fails that exception propagates.
                await _settingsService.SaveAccessTokenAsync(fresh.access_token!, fresh.expires_at, fresh.portal!);
                return await call(fresh.access_token!);
            }
        }

        /// <summary>
        /// Matches an HTTP 401 or any message containing one of the listed codes, ignoring case.
        /// Because ParseResponse puts the portal's error code into its message, JSON error replies
        /// qualify too.
        /// </summary>
        private static bool IsTokenRejected(Exception ex) =>
            ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }
            || TokenRejectedErrors.Any(code => ex.Message.Contains(code, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Разбирает ответ REST. Ответ с полем error (или не JSON) - исключение с кодом и описанием
        /// ошибки портала.
        /// </summary>
        private JObject ParseResponse(string json, string method)
        {
            JObject parsed;
            try
            {
                // Any parse failure becomes an exception quoting at most the first 200 characters
                // of the reply.
                parsed = JObject.Parse(json);
            }
            catch (Exception)
            {
                throw new Exception($"Bitrix24 {method}: ответ не JSON: {Truncate(json)}");
            }
            // The presence of the error field alone makes the call fail, whatever the HTTP status
            // was.
            if (parsed["error"] != null)
            {
                throw new Exception($"Bitrix24 {method}: {parsed["error"]}: {parsed["error_description"]}");
            }
            return parsed;
        }

        /// <summary>
        /// Keeps at most the first 200 characters.
        /// </summary>
        private static string Truncate(string text) => text.Length <= 200 ? text : text.Substring(0, 200);

        /// <summary>Клиент прокси с ключом подключения; адрес прокси - Bitrix24Proxy:ProxyUrl.</summary>
        public Bitrix24ProxyService CreateProxyService(string connectionToken) =>
            new Bitrix24ProxyService(new HttpClient(), _configuration["Bitrix24Proxy:ProxyUrl"] ?? string.Empty, connectionToken);

        private static void AddCategoryIds(List<string> ids, int categoryId)
        {
            // Only positive ids are added, so 0 and negative values are skipped.
            if (categoryId > 0) ids.Add(categoryId.ToString());
        }

        /// <summary>
        /// Иконка и логотип служебных записей таймлайна: собственные, если они есть на портале,
        /// иначе стандартные. Код попадает в разметку, только если портал его знает.
        /// Проверяется один раз на портал.
        /// </summary>
        public async Task EnsureTimelineBrandAsync(string accessToken)
        {
            var portal = await GetWebhookUrlAsync();
            // The check is keyed by the webhook address, so each portal is queried only once while
            // the dictionary holds it.
            if (_brandCheckedPerPortal.ContainsKey(portal)) return;

            // Each list request goes through the token-refresh wrapper, and an empty or missing
            // result gives an empty set.
            async Task<HashSet<string>> CodesAsync(string method) =>
                await ExecuteWithTokenRefreshAsync(async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync($"{portal}{method}?auth={token}", new { });
                    var json = ParseResponse(await response.Content.ReadAsStringAsync(), method);
                    return (json["result"] as JArray ?? new JArray())
                        .Select(item => item["code"]?.ToString() ?? string.Empty)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                });

            try
            {
                var icons = await CodesAsync("crm.timeline.icon.list");
                // The custom code is used when the portal lists it, otherwise the fallback. The
                // confirmed flag is true only if the chosen code is in the list, so it is false
                // when even the fallback is missing.
                _iconCode = icons.Contains(ReceptionActivityIconCode) ? ReceptionActivityIconCode : FallbackIconCode;
                _iconConfirmed = icons.Contains(_iconCode);

                var logos = await CodesAsync("crm.timeline.logo.list");
                _logoCode = logos.Contains(ReceptionActivityLogoCode) ? ReceptionActivityLogoCode : FallbackLogoCode;
                _logoConfirmed = logos.Contains(_logoCode);
            }
            catch (Exception ex)
            {
                // Both flags are cleared on any failure, including a logo-list failure after the
                // icons succeeded; the icon code chosen by then is kept.
                _iconConfirmed = _logoConfirmed = false;
                _logger.DoLog($"Bitrix24: не удалось проверить иконки таймлайна ({ex.Message}) - записи без иконки", Logger.Types.WARNING);
            }
            // The portal is marked as checked even after a failure, so the check is not repeated
            // for it.
            _brandChecked = true;
            _brandCheckedPerPortal[portal] = true;
        }

        /// <summary>
        /// Проверяет, что фильтр по полю поиска действительно отбирает контакты: заведомо
        /// отсутствующее значение не должно находить ничего. null - проверить не удалось.
        /// </summary>
        public async Task<bool?> ValidateLookupFieldAsync(string accessToken, string field)
        {
            try
            {
                var baseUrl = await GetWebhookUrlAsync();
                return await ExecuteWithTokenRefreshAsync(async token =>
                {
                    // A random value that no contact should contain, queried with the '%' filter
                    // prefix on the field.
                    var probe = $"|lookup-check-{Guid.NewGuid():N}|";
                    var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.list?auth={token}", new
                    {
                        filter = new Dictionary<string, object> { ["%" + field] = probe },
                        select = new[] { "ID" },
                    });
                    var json = ParseResponse(await response.Content.ReadAsStringAsync(), "crm.contact.list");
                    // True when the result is an empty array and false when any contact matches.
                    // It is also false when result is not an array, because a null count does not
                    // equal 0.
                    return (bool?)((json["result"] as JArray)?.Count == 0);
                });
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: проверка поля поиска {field} не удалась: {ex.Message}", Logger.Types.WARNING);
                return null;
            }
        }

        // ════════════ ICrmService ════════════

        public async Task<bool> TestConnectionAsync(string accessToken)
        {
            try
            {
                var baseUrl = await GetWebhookUrlAsync();
                // Any successful user.current reply means the connection works, because
                // ParseResponse throws on portal errors.
                return await ExecuteWithTokenRefreshAsync(async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync($"{baseUrl}user.current?auth={token}", new { });
                    ParseResponse(await response.Content.ReadAsStringAsync(), "user.current");
                    return true;
                });
            }
            catch (Exception ex)
            {
                // Every failure is logged at INFO level and returns false instead of throwing.
                _logger.DoLog($"Bitrix24: проверка подключения не удалась: {ex.Message}", Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>Воронки сделок (crm.category.list, тип 2), включая общую, как JObject с id и name.</summary>
        public async Task<List<object>> GetPipelinesAsync(string accessToken)
        {
            var baseUrl = await GetWebhookUrlAsync();
            return await ExecuteWithTokenRefreshAsync(async token =>
            {
                // Asks for the deal categories using the EntityTypeDeal type. Each category
                // becomes a JObject with only id and name, and a missing categories array gives an
                // empty list.
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.category.list?auth={token}", new { entityTypeId = EntityTypeDeal });
                var json = ParseResponse(await response.Content.ReadAsStringAsync(), "crm.category.list");
                return (json["result"]?["categories"] as JArray ?? new JArray())
                    .Select(c => (object)new JObject { ["id"] = c["id"], ["name"] = c["name"] })
                    .ToList();
            });
        }

        /// <summary>
        /// Delegates to GetStagesByPipelineAsync with the same arguments.
        /// </summary>
        public async Task<List<object>> GetStagesAsync(string accessToken, int pipelineId) =>
            await GetStagesByPipelineAsync(accessToken, pipelineId);

        /// <summary>
        /// Custom fields here are contact fields, delegated to GetContactCustomFieldsAsync.
        /// </summary>
        public Task<List<object>> GetCustomFieldsAsync(string accessToken) => GetContactCustomFieldsAsync(accessToken);
    }
}
