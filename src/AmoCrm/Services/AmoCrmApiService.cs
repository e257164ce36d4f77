/*
 * Calls the AmoCRM REST API v4 for an account chosen per call by subdomain: OAuth token exchange
 * and refresh, creating and updating contacts and leads, lead notes, and reading leads, custom
 * fields, pipelines and statuses. Token requests go through RequestTokenAsync. Every other call
 * goes through SendAsync, which adds the bearer token, serialises the body with Json and turns
 * error statuses into exceptions. Lead search and custom fields follow AmoCRM page links, while
 * pipelines and statuses are read in one request. Between calls the class keeps nothing but its
 * injected client, configuration and logger.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Dto;
using PriteNix.amocrm.Models;

namespace PriteNix.amocrm.Services
{
    /// <summary>
    /// Клиент REST API v4 AmoCRM. Адрес аккаунта строится из поддомена по шаблону
    /// AmoCrm:BaseUrl (по умолчанию https://{0}.amocrm.ru).
    /// </summary>
    public class AmoCrmApiService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Receives a warning line for each failed SendAsync request. Token requests are not
        /// logged.
        /// </summary>
        private readonly Logger _logger;

        public AmoCrmApiService(HttpClient httpClient, IConfiguration configuration, Logger logger)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _logger = logger;
        }

        private string BaseUrl(string subdomain) =>
            string.Format(_configuration["AmoCrm:BaseUrl"] is { Length: > 0 } template ? template : "https://{0}.amocrm.ru", subdomain).TrimEnd('/');

        /// <summary>
        /// Exchanges an authorization code for tokens. The anonymous object's property names become
        /// the JSON field names that the OAuth endpoint reads.
        /// </summary>
        public Task<AmoCrmTokenResponse> GetTokenAsync(string subdomain, string clientId, string clientSecret, string code, string redirectUri) =>
            RequestTokenAsync(subdomain, new { client_id = clientId, client_secret = clientSecret, grant_type = "authorization_code", code, redirect_uri = redirectUri });

        /// <summary>
        /// Same endpoint and error handling as GetTokenAsync, but with the refresh_token grant.
        /// </summary>
        public Task<AmoCrmTokenResponse> RefreshTokenAsync(string subdomain, string clientId, string clientSecret, string refreshToken) =>
            RequestTokenAsync(subdomain, new { client_id = clientId, client_secret = clientSecret, grant_type = "refresh_token", refresh_token = refreshToken });

        private async Task<AmoCrmTokenResponse> RequestTokenAsync(string subdomain, object body)
        {
            // Posts straight to the OAuth endpoint without a bearer header and bypasses SendAsync,
            // so failures here are not logged. A non-success status becomes an
            // HttpRequestException that carries the status code and the response body.
            var response = await _httpClient.PostAsync($"{BaseUrl(subdomain)}/oauth2/access_token", Json(body));
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"AmoCRM OAuth: {(int)response.StatusCode} {content}", null, response.StatusCode);
            // Fields missing from the response keep their defaults: 0 for expires_in and empty
            // strings for the tokens.
            return JsonConvert.DeserializeObject<AmoCrmTokenResponse>(content)!;
        }

        public async Task<int> CreateContactAsync(string subdomain, string accessToken, object contact)
        {
            // The contact is sent as a one-element array, and the new id is read from the first
            // element of _embedded.contacts. If there is no such id, 0 is returned; an empty 204
            // response also gives 0.
            var json = await SendAsync(HttpMethod.Post, subdomain, accessToken, "/api/v4/contacts", new[] { contact });
            return json?["_embedded"]?["contacts"]?.First?["id"]?.Value<int>() ?? 0;
        }

        public async Task<bool> UpdateContactAsync(string subdomain, string accessToken, int contactId, object contact)
        {
            // A 404 becomes an InvalidOperationException with 'Contact not found', and other
            // failures throw HttpRequestException. So true is returned only when the request
            // succeeded.
            await SendAsync(HttpMethod.Patch, subdomain, accessToken, $"/api/v4/contacts/{contactId}", contact, "Contact not found");
            return true;
        }

        public async Task<int> CreateLeadAsync(string subdomain, string accessToken, object lead)
        {
            // Works like CreateContactAsync: a one-element array goes in, the id of the first
            // created lead comes out, and 0 is returned when that id is absent.
            var json = await SendAsync(HttpMethod.Post, subdomain, accessToken, "/api/v4/leads", new[] { lead });
            return json?["_embedded"]?["leads"]?.First?["id"]?.Value<int>() ?? 0;
        }

        public async Task UpdateLeadAsync(string subdomain, string accessToken, int leadId, object lead)
        {
            await SendAsync(HttpMethod.Patch, subdomain, accessToken, $"/api/v4/leads/{leadId}", lead, "Lead not found");
        }

        public async Task AddNoteToLeadAsync(string subdomain, string accessToken, int leadId, string note)
        {
            // @params lets the C# keyword serve as a property name; it is serialized as params and
            // holds the note text under the common note type.
            await SendAsync(HttpMethod.Post, subdomain, accessToken, $"/api/v4/leads/{leadId}/notes",
                new[] { new { note_type = "common", @params = new { text = note } } }, "Lead not found");
        }

        /// <summary>
        /// Сделки воронки, в названии которых есть query целиком: поиск amoCRM текстовый, поэтому
        /// «IDENT-2» находит и «IDENT-20»; такие (query, за которым идёт цифра) отбрасываются.
        /// </summary>
        public async Task<List<AmoLead>> SearchLeadsByNameAsync(string subdomain, string accessToken, string query, int pipelineId)
        {
            var leads = new List<AmoLead>();
            // Pages are requested from 1 upward, 250 leads each. Paging stops when a page has no
            // _embedded.leads array (an empty 204 response gives null) or no _links.next link.
            for (int page = 1; ; page++)
            {
                var json = await SendAsync(HttpMethod.Get, subdomain, accessToken,
                    $"/api/v4/leads?query={Uri.EscapeDataString(query)}&filter[pipeline_id][]={pipelineId}&limit=250&page={page}", null);
                var items = json?["_embedded"]?["leads"] as JArray;
                if (items == null) break;
                leads.AddRange(items.Select(l => new AmoLead
                {
                    Id = l.Value<int>("id"),
                    Name = l.Value<string>("name") ?? "",
                    Price = l.Value<int?>("price") ?? 0,
                    StatusId = l.Value<int>("status_id"),
                }));
                if (json?["_links"]?["next"] == null) break;
            }
            // The query is regex-escaped and followed by a negative lookahead for a digit. For
            // query IDENT-2, 'IDENT-2 Ivanov' and 'IDENT-2' pass, while 'IDENT-20' is dropped. The
            // match is case-sensitive and may occur anywhere in the name.
            var key = new Regex(Regex.Escape(query) + @"(?!\d)");
            return leads.Where(l => key.IsMatch(l.Name)).ToList();
        }

        /// <summary>Пользовательские поля сущности (contacts, leads, …) со значениями списков.</summary>
        public async Task<List<AmoCustomField>> GetCustomFieldsAsync(string subdomain, string accessToken, string entity)
        {
            var fields = new List<AmoCustomField>();
            for (int page = 1; ; page++)
            {
                // entity is put into the path as given, for example contacts or leads. Paging
                // stops by the same rules as in SearchLeadsByNameAsync.
                var json = await SendAsync(HttpMethod.Get, subdomain, accessToken, $"/api/v4/{entity}/custom_fields?limit=250&page={page}", null);
                var items = json?["_embedded"]?["custom_fields"] as JArray;
                if (items == null) break;
                fields.AddRange(items.Select(f => new AmoCustomField
                {
                    Id = f.Value<int>("id"),
                    Enums = (f["enums"] as JArray)?.Select(e => new AmoEnum { Id = e.Value<int>("id"), Value = e.Value<string>("value") ?? "" }).ToList() ?? new(),
                }));
                if (json?["_links"]?["next"] == null) break;
            }
            return fields;
        }

        public async Task<List<AmoPipeline>> GetPipelinesAsync(string subdomain, string accessToken)
        {
            // One request without paging; a missing _embedded.pipelines array or an empty response
            // gives an empty list.
            var json = await SendAsync(HttpMethod.Get, subdomain, accessToken, "/api/v4/leads/pipelines", null);
            return (json?["_embedded"]?["pipelines"] as JArray)?
                .Select(p => new AmoPipeline { Id = p.Value<int>("id"), Name = p.Value<string>("name") ?? "" }).ToList() ?? new();
        }

        public async Task<List<AmoStatus>> GetStatusesAsync(string subdomain, string accessToken, int pipelineId)
        {
            // Same single-request pattern as GetPipelinesAsync, for the statuses of one pipeline.
            var json = await SendAsync(HttpMethod.Get, subdomain, accessToken, $"/api/v4/leads/pipelines/{pipelineId}/statuses", null);
            return (json?["_embedded"]?["statuses"] as JArray)?
                .Select(s => new AmoStatus { Id = s.Value<int>("id"), Name = s.Value<string>("name") ?? "" }).ToList() ?? new();
        }

        /// <summary>
        /// Запрос к API аккаунта. 204 - пустой ответ (null); 404 при notFoundMessage - исключение с
        /// этим текстом, по которому вызывающий код узнаёт удалённую сущность; прочие ошибки -
        /// HttpRequestException с кодом ответа.
        /// </summary>
        private async Task<JObject?> SendAsync(HttpMethod method, string subdomain, string accessToken, string path, object? body, string? notFoundMessage = null)
        {
            // using disposes the request and the response once the body has been read.
            using var request = new HttpRequestMessage(method, BaseUrl(subdomain) + path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            if (body != null) request.Content = Json(body);
            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // This check comes before the general failure branch, so a 404 on a call that passed
            // notFoundMessage is neither logged nor turned into HttpRequestException. Calls
            // without a message, such as the GET readers, still get the logged
            // HttpRequestException on 404.
            if (response.StatusCode == HttpStatusCode.NotFound && notFoundMessage != null)
                throw new InvalidOperationException($"{notFoundMessage}: {path}");
            if (!response.IsSuccessStatusCode)
            {
                _logger.DoLog($"AmoCRM {method} {path}: {(int)response.StatusCode} {content}", Logger.Types.WARNING);
                throw new HttpRequestException($"AmoCRM {method} {path}: {(int)response.StatusCode} {response.ReasonPhrase} {content}", null, response.StatusCode);
            }
            // An empty or whitespace body, as with 204, gives null. Any other body must be a JSON
            // object, or JObject.Parse throws.
            return string.IsNullOrWhiteSpace(content) ? null : JObject.Parse(content);
        }

        /// <summary>
        /// Serializes with Newtonsoft.Json, so anonymous-object property names go out unchanged as
        /// JSON field names, in UTF-8 with the application/json media type.
        /// </summary>
        private static StringContent Json(object body) =>
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
    }
}
