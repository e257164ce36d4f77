using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PriteNix.Models;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Проверка AUTH_ID, пришедшего в запросе обработчику вкладки.
///
/// Сверяем домен запроса с порталом из настроек, затем по AUTH_ID узнаём пользователя
/// методом user.current, и Битрикс сам проверяет авторизацию - устаревший AUTH_ID он отклонит.
/// Результат кэшируем на 5 минут, чтобы не дёргать Битрикс на каждый показ виджета.
/// </summary>
public class B24WidgetAuthService
{
    private readonly Bitrix24SettingsService _settings;
    private readonly Bitrix24ApiService _api;
    private readonly Logger _logger;

    /// <summary>
    /// A refresh overwrites an entry. Nothing else removes one, so an expired entry stays until the
    /// same domain and AUTH_ID pass validation again.
    /// </summary>
    private readonly ConcurrentDictionary<string, AuthResult> _cache = new();
    private readonly TimeSpan _cacheLifetime = TimeSpan.FromMinutes(5);

    public B24WidgetAuthService(Bitrix24SettingsService settings, Bitrix24ApiService api, Logger logger)
    {
        _settings = settings;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Проверяет запрос обработчика. Успех - домен настроенного портала и AUTH_ID
    /// прошли проверку; возвращается идентификатор пользователя.
    /// </summary>
    public async Task<(bool Ok, string Error, string UserId)> ValidateAsync(string? domain, string? authId)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return (false, "В запросе нет домена портала", string.Empty);
        }

        // The request domain must normalize to the configured portal host before AUTH_ID is sent
        // anywhere.
        if (!await IsOurPortalAsync(domain))
        {
            return (false, $"Домен {domain} не соответствует настроенному порталу", string.Empty);
        }

        // Домен приходит от клиента, поэтому без AUTH_ID запрос не принимается.
        if (string.IsNullOrWhiteSpace(authId))
        {
            _logger.DoLog("Карточка пациента: запрос без AUTH_ID - запрос отклонён", Logger.Types.INFO);
            return (false, "В запросе нет AUTH_ID", string.Empty);
        }

        // Ключ кэша - хэш домена и authId, чтобы не хранить их в открытом виде.
        string key = HashKey(domain, authId);
        // A hit within the lifetime skips the portal entirely. An AUTH_ID that the portal later
        // rejects can keep passing until its entry expires, up to 5 minutes after the check.
        if (_cache.TryGetValue(key, out AuthResult? cached) && DateTime.UtcNow <= cached.ExpiresAt)
        {
            return (true, string.Empty, cached.UserId);
        }

        // AUTH_ID goes to the configured portal address, never to the scheme, port or path of the
        // request domain.
        string userId = await ResolveUserIdAsync((await _settings.GetIntegrationAsync())!.PortalDomain, authId);
        if (string.IsNullOrEmpty(userId))
        {
            // Failures are not cached, so each retry with a bad AUTH_ID calls the portal again.
            return (false, "AUTH_ID не прошёл проверку (возможно, сессия Битрикс24 истекла)", string.Empty);
        }

        _cache[key] = new AuthResult { UserId = userId, ExpiresAt = DateTime.UtcNow.Add(_cacheLifetime) };
        return (true, string.Empty, userId);
    }

    private async Task<bool> IsOurPortalAsync(string domain)
    {
        Bitrix24Integration? integration = await _settings.GetIntegrationAsync();
        string? portal = integration?.PortalDomain;
        if (string.IsNullOrWhiteSpace(portal))
        {
            _logger.DoLog("Карточка пациента: PortalDomain не настроен - запрос отклонён", Logger.Types.INFO);
            return false;
        }

        string requestHost = NormalizeHost(domain);
        string portalHost = NormalizeHost(portal);
        // An empty request host never matches, even when the configured portal also normalizes to
        // empty.
        bool match = !string.IsNullOrEmpty(requestHost) &&
                     string.Equals(requestHost, portalHost, StringComparison.OrdinalIgnoreCase);

        if (!match)
        {
            _logger.DoLog($"Карточка пациента: домен запроса {requestHost} != настроенный {portalHost}", Logger.Types.INFO);
        }

        return match;
    }

    /// <summary>
    /// POST user.current с AUTH_ID в query.
    /// </summary>
    private async Task<string> ResolveUserIdAsync(string domain, string authId)
    {
        try
        {
            var http = _api.CreateHttpClient();
            string baseUrl = NormalizeBaseUrl(domain);

            using HttpResponseMessage response = await http.PostAsync(
                baseUrl + "/rest/user.current?auth=" + Uri.EscapeDataString(authId),
                new StringContent("{}", Encoding.UTF8, "application/json"));

            // The outcome comes from the body only. An empty body, an "error" field or a missing
            // result.ID all mean rejection, whatever the HTTP status.
            string body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            var doc = JObject.Parse(body);
            if (doc["error"] != null)
            {
                _logger.DoLog($"Карточка пациента: user.current вернул {doc["error"]}", Logger.Types.INFO);
                return string.Empty;
            }

            // Any exception, including network errors and JSON that does not parse, yields an
            // empty id, which the caller treats as rejection.
            return doc["result"]?["ID"]?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.DoLog("Карточка пациента: ошибка проверки AUTH_ID: " + ex.Message, Logger.Types.INFO);
            return string.Empty;
        }
    }

    private static string NormalizeHost(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string candidate = value.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            candidate = "https://" + candidate;
        }

        return Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            ? uri.Host.ToLowerInvariant()
            : string.Empty;
    }

    private static string NormalizeBaseUrl(string domain)
    {
        // Unlike NormalizeHost, this keeps the port and path of the address; it only trims and
        // adds the scheme.
        string trimmed = domain.Trim().TrimEnd('/');
        return trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "https://" + trimmed;
    }

    private static string HashKey(string domain, string authId)
    {
        // SHA-256 hex gives a 64-character uppercase key for any length of domain and AUTH_ID.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(domain + "|" + authId));
        return Convert.ToHexString(bytes);
    }

    private sealed class AuthResult
    {
        public DateTime ExpiresAt { get; init; }
        public string UserId { get; init; } = string.Empty;
    }
}
