using System.Net.Http.Json;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriteNix.src.classes;

namespace PriteNix.Services.Licensing;

/// <summary>
/// Reply of the token endpoint, bound by JsonPropertyName. LicenceUntil arrives as a dd.MM.yyyy
/// string and is parsed by ParseLicenceUntil.
/// </summary>
public class BitrixTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("owner")]
    public string Owner { get; set; }

    [JsonPropertyName("licence_until")]
    public string LicenceUntil { get; set; }
}

/// <summary>
/// Holds one cached JWT plus licence state shared by all callers. The state fields are read and
/// written under _lockObject, and _renewalLock allows only one request to the API at a time.
/// </summary>
public class TokenService
{
    private readonly HttpClient _httpClient;
    private readonly Logger _logger;

    private const string BitrixTokenEndpoint = "ident/api.php";
    /// <summary>
    /// With a token expiring at 12:00, any call from 11:50 on triggers renewal. IsHardExpired
    /// ignores this buffer and treats the token as usable until 12:00 itself.
    /// </summary>
    private const int TokenRenewalBufferMinutes = 10;

    // Поля состояния лицензии
    private string? _jwtToken;
    public string LicenceOwner { get; private set; }
    public bool IsLicenceValid { get; private set; }
    public DateTime? LicenceExpiryDate { get; private set; }

    private readonly object _lockObject = new();
    private readonly SemaphoreSlim _renewalLock = new(1, 1);

    // Срок действия текущего JWT-токена (локальное время)
    private DateTime _tokenExpiry = DateTime.MinValue;
    
    public TokenService(HttpClient httpClient, Logger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _logger.DoLog("TokenService инициализирован и готов к работе.", Logger.Types.INFO);
    }

    /// <summary>
    /// Возвращает true, если токена нет или срок его действия уже истёк.
    /// </summary>
    public bool IsHardExpired()
    {
        lock (_lockObject)
        {
            // Both sides are local time, since GetTokenExpirationTime converts exp to local. The
            // MinValue default makes a fresh instance count as expired.
            return string.IsNullOrEmpty(_jwtToken) || DateTime.Now >= _tokenExpiry;
        }
    }


    /// <summary>
    /// Сбрасывает статус лицензии и очищает все связанные данные.
    /// </summary>
    public void ResetLicenceStatus()
    {
        lock (_lockObject)
        {
            IsLicenceValid = false;
            LicenceExpiryDate = null;
            LicenceOwner = null;
            _jwtToken = null;
            _tokenExpiry = DateTime.MinValue;

        }
        _logger.DoLog("Статус лицензии принудительно сброшен. Ключ отсутствует.", Logger.Types.INFO);
    }

    /// <summary>
    /// Асинхронно получает действительный лицензионный токен доступа.
    /// Обрабатывает логику обновления и кэширования.
    /// </summary>
    /// <param name="licenceKey">Ключ лицензии, используемый для запроса токена.</param>
    /// <returns>Действительный токен доступа в виде строки; в противном случае <c>null</c>, если его нельзя получить.</returns>

    public async Task<string?> GetValidTokenAsync(string licenceKey)
    {
        // Шаг 1: Быстрая проверка на буферизованное истечение.
        // Обновляем, только если срок истек ИЛИ до истечения меньше TokenRenewalBufferMinutes.
        bool needsRenewal;
        lock(_lockObject)
        {
            // Only the decision is taken under the lock; the renewal runs outside it, and
            // RenewTokenAsync checks again before calling the API.
            needsRenewal = string.IsNullOrEmpty(_jwtToken) || (DateTime.Now.AddMinutes(TokenRenewalBufferMinutes) >= _tokenExpiry);
        }

        if (needsRenewal)
        {
            await RenewTokenAsync(licenceKey);
        }

        if (IsHardExpired())
        {
            lock (_lockObject)
            {
                // After this, later callers see "no token" rather than a stale one.
                _jwtToken = null;
            }
            return null;
        }

        lock (_lockObject)
        {
            return _jwtToken;
        }
    }

    /// <summary>
    /// Запрашивает новый токен, если текущего нет или до его истечения осталось меньше
    /// TokenRenewalBufferMinutes. Одновременно обновление выполняет только один вызов.
    /// </summary>
    /// <param name="licenceKey">Ключ лицензии для запроса токена</param>
    /// <returns>An awaitable task. Completes when the token is renewed, when a valid token already exists, or when renewal failed.</returns>
    public async Task RenewTokenAsync(string licenceKey)
    {
        if (string.IsNullOrEmpty(licenceKey))
        {
            _logger.DoLog("RenewTokenAsync вызван без лицензионного ключа.", Logger.Types.INFO);
            return; 
        }

        // Быстрая повторная проверка перед попыткой блокировки
        lock (_lockObject)
        {
            // IsHardExpired takes _lockObject again, which is allowed because Monitor locks are
            // reentrant. This fast path avoids waiting on the semaphore while the token is still
            // fresh.
            if (!IsHardExpired() && DateTime.Now.AddMinutes(TokenRenewalBufferMinutes) < _tokenExpiry)
            {
                return; // Не нужно обновлять.
            }
        }

        // Callers that waited here find the token already renewed by the first caller at the check
        // below and return without a second request.
        await _renewalLock.WaitAsync();
        try
        {

            // Блокировка получена => повторная проверка - токен мог уже обновить другой вызов.
            lock (_lockObject)
            {
                if (!IsHardExpired() && DateTime.Now.AddMinutes(TokenRenewalBufferMinutes) < _tokenExpiry)
                {
                    // Returning inside try still runs finally, so the semaphore is always
                    // released.
                    return;
                }
            }
            
            _logger.DoLog("Запрос нового лицензионного токена у API.", Logger.Types.INFO);
            
            var tokenResponse = await FetchNewTokenFromBitrixAsync(licenceKey);

            if (tokenResponse is not null && !string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                // Parsing happens before the lock so that the lock covers only the assignments.
                DateTime newExpiry = GetTokenExpirationTime(tokenResponse.AccessToken);
                DateTime? newExpiryDate = ParseLicenceUntil(tokenResponse.LicenceUntil);

                lock (_lockObject)
                {
                    _jwtToken = tokenResponse.AccessToken;
                    _tokenExpiry = newExpiry;
                    IsLicenceValid = true;
                    LicenceExpiryDate = newExpiryDate;
                    LicenceOwner = tokenResponse.Owner;
                }
                _logger.DoLog($"Лицензионный токен успешно обновлен. Срок истечения (Local): {newExpiryDate?.ToShortDateString()}", Logger.Types.INFO);
            }
            else
            {
                // Токен не получен - лицензия недействительна.
                lock (_lockObject)
                {
                    // Only the licence info is cleared here. _jwtToken and _tokenExpiry are kept,
                    // so a token still in date stays usable until it expires.
                    IsLicenceValid = false;
                    LicenceExpiryDate = null;
                    LicenceOwner = null;
                }

                _logger.DoLog("Не удалось получить AccessToken. Лицензия недействительна.", Logger.Types.ERROR);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends up here and is not rethrown; the previous token and expiry stay
            // as they were.
            _logger.DoLog($"Ошибка при обращении к API. Используется старый токен. Детали: {ex.Message}", Logger.Types.ERROR);
        }
        finally
        {
            _renewalLock.Release();
        }

        // Дополнительная защита: если после всех попыток срок истек, явно сбрасываем состояние
        if (IsHardExpired())
        {
            lock (_lockObject)
            {
                IsLicenceValid = false;
                LicenceExpiryDate = null;
            }
        }
    }

    private async Task<BitrixTokenResponse?> FetchNewTokenFromBitrixAsync(string licenceKey)
    {
        var requestBody = new bx<string>(licenceKey);

        string responseBody = string.Empty;
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsJsonAsync(BitrixTokenEndpoint, requestBody);
            responseBody = await response.Content.ReadAsStringAsync();
        }
        catch(Exception ex)
        {
            _logger.DoLog("Сетевая ошибка при запросе токена: " + ex.Message, Logger.Types.ERROR);
            return null;
        }

        // Специальная обработка статусов, сигнализирующих о проблеме с ключом
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _logger.DoLog($"API вернул статус {response.StatusCode}. Лицензионный ключ, возможно, недействителен.", Logger.Types.ERROR);
            return null;
        }

        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            _logger.DoLog($"Запрос токена завершился ошибкой HTTP {response.StatusCode}. {ex.Message}", Logger.Types.INFO);
            return null;
        }

        try
        { 
            // A body of JSON null deserializes to null, which RenewTokenAsync treats the same as a
            // missing token.
            var tokenResponse = JsonSerializer.Deserialize<BitrixTokenResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return tokenResponse;
        }
        catch (JsonException ex)
        {
            _logger.DoLog("Ошибка десериализации ответа JSON: " + ex.Message, Logger.Types.INFO);
            return null;
        }
    }
    
    /// <summary>
    /// Метод для парсинга строки в DateTime. Лицензия действительна до конца
    /// указанных суток, поэтому возвращается последняя секунда этой даты (23:59:59).
    /// </summary>
    /// <param name="licenceUntil">строка, полученная в ответе от сервера, [dd.MM.yyyy]</param>
    /// <returns></returns>
    private DateTime? ParseLicenceUntil(string licenceUntil)
    {
        if (string.IsNullOrEmpty(licenceUntil)) 
        { 
            return null; 
        }
        
        // Ожидаем формат dd.MM.yyyy
        if (DateTime.TryParseExact(licenceUntil, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
        {
            // The result is the named day at 23:59:59, so the whole of that day counts as
            // licensed.
            return result.Date.AddDays(1).AddSeconds(-1); 
        }
        
        _logger.DoLog($"Не удалось распарсить дату окончания лицензии: {licenceUntil}", Logger.Types.INFO);
        return null;
    }

    /// <summary>
    /// Извлекает срок действия (claim exp) из JWT-токена.
    /// Если это невозможно, то возвращается DateTime.Now (токен считается истекшим).
    /// </summary>
    /// <param name="token"> Параметр с токеном, для которого извлекается дата</param>
    /// <returns></returns>
    private DateTime GetTokenExpirationTime(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (handler.CanReadToken(token))
            {
                JwtSecurityToken? jwtToken = handler.ReadJwtToken(token);


                var expClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;
                if (long.TryParse(expClaim, out long expSeconds))
                {
                    DateTimeOffset expDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(expSeconds);
                    // exp is seconds since the Unix epoch in UTC. LocalDateTime makes it
                    // comparable with the DateTime.Now checks elsewhere.
                    return expDateTimeOffset.LocalDateTime;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.DoLog("Ошибка парсинга JWT токена. " + ex.Message, Logger.Types.ERROR);
        }

        // Если токен не удалось распарсить, считаем его истекшим
        return DateTime.Now;
    }
}
