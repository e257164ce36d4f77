/*
 * Drives the amoCRM install handshake over three endpoints. Setup serves a page with amoCRM's
 * OAuth button and issues a random state, kept in a cookie for the browser and in a static field
 * for the server-to-server secrets callback. amoCRM posts client_id and client_secret to Webhook,
 * which checks the static state and saves the integration. The browser then reaches Auth with a
 * code; Auth checks the cookie state, reads the saved secret, exchanges the code for a token and
 * stores it. Auth answers "Integration not found" unless an integration was saved first, and both
 * saving paths restart the sync service.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PriteNix.amocrm.Services;
using PriteNix.amocrm.Models;

namespace PriteNix.amocrm.Controllers
{
  public class AmoCrmController : Controller
  {
    private readonly IConfiguration _configuration;
    private readonly AmoCrmApiService _amoCrmService;
    private readonly AmoCrmSettingsService _settingsService;
    private readonly Logger _logger;
    // The state of the last setup page served: amoCRM posts it back with the integration's secrets.
    private static string? _issuedState;

    public AmoCrmController(
      IConfiguration configuration,
      AmoCrmApiService amoCrmService,
      AmoCrmSettingsService settingsService,
      Logger logger)
    {
      _configuration = configuration;
      _amoCrmService = amoCrmService;
      _settingsService = settingsService;
      _logger = logger;
    }

    /// <summary>
    /// Only Setup requires an authorized user; Auth and Webhook carry no attribute and rely on
    /// their state checks.
    /// </summary>
    [Authorize]
    [Route("amosetup.html")]
    public IActionResult Setup()
    {
      // Both URIs come from the current request's scheme and host, and Auth rebuilds the same
      // redirect URI for the token exchange.
      var baseUrl = $"{Request.Scheme}://{Request.Host}";
      var redirectUri = $"{baseUrl}/amocrm/auth";
      var webhookUri = $"{baseUrl}/amocrm/webhook";
      var logo = "https://logo-host.example/logo-512.png";
      // 16 random bytes become a 32-character uppercase hex string.
      var oauthState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
      // The field is static, so every request and user shares it: serving this page again replaces
      // the value, and Webhook accepts only the latest one.
      _issuedState = oauthState;
      // The path limits the cookie to the auth callback, Lax lets it travel on the top-level GET
      // redirect back from amoCRM, and Secure is set only when this page came over HTTPS.
      Response.Cookies.Append("amocrm_oauth_state", oauthState, new CookieOptions { HttpOnly = true, Secure = Request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/amocrm/auth" });

      // The state and URIs fill the script tag attributes that amoCRM's button script reads; CSS
      // braces are doubled so interpolation leaves them literal.
      var html = $@"<!DOCTYPE html>
<html>
<head>
    <title>Установка AmoCRM</title>
    <meta charset=""utf-8"">
    <link href=""https://cdn.jsdelivr.net/npm/bootstrap@5.0.2/dist/css/bootstrap.min.css"" rel=""stylesheet"">
    <style>
        body {{ padding: 20px; }}
        .alert {{ margin-bottom: 20px; }}
    </style>
</head>
<body>
    <div class=""alert alert-warning"">
        <strong>Внимание!</strong> Перед установкой убедитесь что:
        <ul>
            <li>Вы авторизованы в AmoCRM в этом браузере</li>
            <li>У вас есть права администратора в AmoCRM</li>
            <li>Ваша сессия в AmoCRM активна</li>
        </ul>
        Если возникает ошибка авторизации - <a href=""https://www.amocrm.ru"" target=""_blank"">войдите в AmoCRM</a> и повторите установку.
    </div>
    <p>Нажмите кнопку для авторизации в AmoCRM:</p>
    
    <script class=""amocrm_oauth""
            charset=""utf-8""
            data-name=""SELVALIX DentalSync""
            data-description=""Интеграция с МИС IDENT""
            data-redirect_uri=""{redirectUri}""
            data-secrets_uri=""{webhookUri}""
            data-logo=""{logo}""
            data-state=""{oauthState}""
            data-scopes=""crm,notifications""
            data-title=""Интеграция IDENT""
            data-compact=""false""
            data-mode=""popup""
            src=""https://www.amocrm.ru/auth/button.min.js""></script>
</body>
</html>";

      return Content(html, "text/html");
    }

    [Route("amocrm/auth")]
    public async Task<IActionResult> Auth()
    {
      try
      {
        _logger.DoLog("Auth callback received", Logger.Types.INFO);

        // Логируем все параметры запроса для отладки
        foreach (var param in Request.Query)
        {
          _logger.DoLog($"Query: {param.Key} = {param.Value}", Logger.Types.INFO);
        }

        // Получение параметров из запроса
        var code = Request.Query["code"].FirstOrDefault();
        var referer = Request.Query["referer"].FirstOrDefault();
        var platform = Request.Query["platform"].FirstOrDefault();
        var accountId = Request.Query["account_id"].FirstOrDefault();
        var state = Request.Query["state"].FirstOrDefault();

        _logger.DoLog($"Parsed - Code: {code}, Referer: {referer}, Platform: {platform}, AccountId: {accountId}, State: {state}", Logger.Types.INFO);

        // The query state must equal, ordinally, the cookie set by Setup; if either one is missing
        // the request is rejected.
        var expectedState = Request.Cookies["amocrm_oauth_state"];
        if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(expectedState) || !string.Equals(state, expectedState, StringComparison.Ordinal))
        {
          _logger.DoLog("Invalid state", Logger.Types.INFO);
          return BadRequest(new { error = "Invalid state" });
        }
        // The cookie is removed right after a match and before the code check, so a retry with the
        // same state fails and needs a fresh Setup page.
        Response.Cookies.Delete("amocrm_oauth_state", new CookieOptions { Path = "/amocrm/auth" });

        // Если code отсутствует - возвращаем ошибку
        if (string.IsNullOrEmpty(code))
        {
          _logger.DoLog("Missing authorization code", Logger.Types.INFO);
          return BadRequest(new { error = "Missing authorization code" });
        }

        // Получаем client_id из запроса
        var clientId = Request.Query["client_id"].FirstOrDefault();
        _logger.DoLog("Using client_id from query: " + clientId, Logger.Types.INFO);

        // Получаем client_secret из сохранённой интеграции
        var integration = await _settingsService.GetIntegrationAsync();
        // The secret comes from the record Webhook saved; the client_id from the query is not
        // compared with it.
        if (integration == null)
        {
          _logger.DoLog("Integration not found", Logger.Types.INFO);
          return BadRequest(new { error = "Integration not found" });
        }
        var clientSecret = integration.ClientSecret;

        // Формируем redirect URI
        var redirectUri = $"{Request.Scheme}://{Request.Host}/amocrm/auth";

        // Извлекаем subdomain из referer
        var subdomain = referer?.Split('.')[0] ?? "unknown";
        // The subdomain is the text before the first dot of the referer, so "example.amocrm.ru"
        // gives "example"; without a referer it is "unknown".
        _logger.DoLog("Extracted subdomain from referer: " + subdomain, Logger.Types.INFO);

        // Получаем токен
        var token = await _amoCrmService.GetTokenAsync(subdomain, clientId, clientSecret, code, redirectUri);

        // Сохраняем настройки и токен (с правильным subdomain и привязкой к clientId)
        await _settingsService.SaveIntegrationAsync(clientId, clientSecret, subdomain);
        // The integration was just saved again with the real subdomain, replacing the client_id
        // Webhook put in that slot; the token is written next and the sync service restarted after
        // both.
        await _settingsService.SaveTokenAsync(token);
        await _settingsService.RestartSyncServiceAsync();

        _logger.DoLog("Token saved for client_id: " + clientId, Logger.Types.INFO);

        // Успешный ответ для пользователя
        var html = @"<!DOCTYPE html>
<html>
<head>
    <title>Успешная установка</title>
    <meta charset=""utf-8"">
    <link href=""https://cdn.jsdelivr.net/npm/bootstrap@5.0.2/dist/css/bootstrap.min.css"" rel=""stylesheet"">
</head>
<body class=""d-flex justify-content-center align-items-center"" style=""height: 100vh;"">
    <div class=""alert alert-success text-center"">
        <h4>✅ Интеграция успешно установлена!</h4>
        <p>Вы можете закрыть это окно и перейти к настройкам.</p>
        <script>setTimeout(() => window.close(), 3000);</script>
    </div>
</body>
</html>";

        return Content(html, "text/html");
      }
      catch (Exception ex)
      {
        // Any failure, the token exchange included, returns 400 carrying the exception message.
        _logger.DoLog("Auth error: " + ex.Message, Logger.Types.INFO);
        return BadRequest(new { error = ex.Message });
      }
    }

    [Route("amocrm/webhook")]
    [HttpPost]
    public async Task<IActionResult> Webhook()
    {
      try
      {
        _logger.DoLog("AmoCRM Webhook called", Logger.Types.INFO);

        using var reader = new StreamReader(Request.Body);
        var body = await reader.ReadToEndAsync();
        // The body is read whole and HTML-decoded before parsing, so entities such as &quot;
        // become real JSON characters.
        _logger.DoLog("Webhook body length: " + body.Length, Logger.Types.INFO);

        // HTML-декодирование
        var decoded = System.Net.WebUtility.HtmlDecode(body);
        _logger.DoLog("Decoded body length: " + decoded.Length, Logger.Types.INFO);

        // Now deserialize the decoded string
        var webhookData = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(decoded);

        // Извлекаем данные напрямую из webhook
        string clientId = (string)webhookData.client_id;
        // A property absent from the JSON comes through the dynamic cast as null, which the check
        // below rejects.
        string clientSecret = (string)webhookData.client_secret;
        string state = (string)webhookData.state;

        // The secret is logged only as "<empty>" or "***".
        _logger.DoLog($"Webhook data - ClientId: {clientId}, ClientSecret: {(string.IsNullOrEmpty(clientSecret) ? "<empty>" : "***")}, State: {state}", Logger.Types.INFO);

        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
          _logger.DoLog("Missing client credentials in webhook", Logger.Types.INFO);
          return BadRequest(new { error = "Missing client credentials" });
        }

        // _issuedState is null if no setup page has been served since start or the state was
        // already used, so such calls are rejected.
        if (string.IsNullOrEmpty(state) || !string.Equals(state, _issuedState, StringComparison.Ordinal))
        {
          _logger.DoLog("Invalid state", Logger.Types.INFO);
          return BadRequest(new { error = "Invalid state" });
        }
        // Clearing the field makes each issued state usable for one secrets post only.
        _issuedState = null;

        // The third argument fills the subdomain slot with the client_id until Auth saves the real
        // subdomain.
        await _settingsService.SaveIntegrationAsync(clientId, clientSecret, clientId);
        await _settingsService.RestartSyncServiceAsync();
        _logger.DoLog("Saved credentials for ClientId: " + clientId, Logger.Types.INFO);

        return Ok(new { status = "success" });
      }
      catch (Exception ex)
      {
        // Parse and save errors are logged in full but still answered with 200 and "processed".
        _logger.DoLog($"AmoCRM Webhook error: {ex}", Logger.Types.INFO);
        return Ok(new { error = "processed" });
      }
    }
  }
}
