/*
 * Serves a CRM card tab that a Bitrix24 portal embeds in a frame. A POST to b24/widget first
 * checks where the request came from. It then reads the placement fields, maps the tab to a
 * contact or a deal, extracts the element ID, validates AUTH_ID through the auth service and
 * builds the card. On success it issues a ticket bound to the caller's IP and User-Agent and
 * redirects the frame to the static card page, which exchanges that ticket at api/b24/card for
 * JSON patient data. Rejections on the HTML paths come back as rendered message pages with status
 * 200, and a GET to b24/widget shows administrators a configuration summary.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using PriteNix.bitrix24.Services;
using Helpers = PriteNix;

namespace PriteNix.bitrix24.Controllers
{
    /// <summary>
    /// Обработчик виджета вкладки «Пациент IDENT» в карточках Bitrix24.
    ///
    /// Один адрес (b24/widget) обслуживает обе вкладки: контакта (CRM_CONTACT_DETAIL_TAB)
    /// и сделки (CRM_DEAL_DETAIL_TAB); вкладка определяется полем PLACEMENT в теле POST-запроса.
    ///
    /// Запрос принимается только из портала (Origin/Referer) и после проверки AUTH_ID
    /// через B24WidgetAuthService.ValidateAsync. Затем фрейм перенаправляется на собственную
    /// страницу карточки (wwwroot/b24app/) с одноразовым тикетом, по которому страница
    /// сама получает данные пациента.
    /// </summary>
    [ApiController]
    public class B24CardController : Controller
    {
        /// <summary>Страница карточки пациента, открываемая во фрейме портала.</summary>
        private const string CardPageUrl = "/b24app/index.html";

        /// <summary>
        /// The services are injected once and shared by all actions; _tickets links the POST
        /// handler, which issues tickets, to the two GET endpoints, which resolve them.
        /// </summary>
        private readonly B24PatientCardService _cardService;
        private readonly B24WidgetAuthService _authService;
        private readonly Bitrix24SettingsService _settingsService;
        private readonly B24CardTicketStore _tickets;
        private readonly Helpers.Logger _logger;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public B24CardController(
            B24PatientCardService cardService,
            B24WidgetAuthService authService,
            Bitrix24SettingsService settingsService,
            B24CardTicketStore tickets,
            Helpers.Logger logger)
        {
            _cardService = cardService;
            _authService = authService;
            _settingsService = settingsService;
            _tickets = tickets;
            _logger = logger;
        }

        /// <summary>
        /// Диагностическая страница обработчика: открывается по ссылке (GET), только для администратора.
        /// Отображает конфигурацию интеграции и состояние регистрации виджета.
        /// </summary>
        [HttpGet("b24/widget")]
        public async Task<IActionResult> WidgetDiagnostics()
        {
            // Unauthenticated visitors are sent to login with the escaped path and query as
            // returnUrl, so they come back here afterwards; authenticated users outside the
            // Administrator role get 403 instead.
            if (User.Identity?.IsAuthenticated != true)
                return Redirect($"/login?returnUrl={Uri.EscapeDataString(Request.Path + Request.QueryString)}");
            if (!User.IsInRole("Administrator"))
                return StatusCode(StatusCodes.Status403Forbidden);

            // The integration may be null; every row below reads it with ?. and falls back to a
            // dash or a "not set" text.
            var integration = await _settingsService.GetIntegrationAsync();

            // Each row is (label, shown value, ok flag), and the flag picks the check or warning
            // icon. Token values are never printed, only whether they are present. The two tab
            // rows always carry true, so they show the check icon whether the tab is enabled or
            // not.
            var rows = new[]
            {
                ("Обработчик", $"POST {CardPageUrl.Replace(".html", "")} (работает)", true),
                ("Домен в настройках", integration?.PortalDomain ?? "—", !string.IsNullOrWhiteSpace(integration?.PortalDomain)),
                ("Токен интеграции", string.IsNullOrWhiteSpace(integration?.ConnectionToken) ? "не задан" : "задан", !string.IsNullOrWhiteSpace(integration?.ConnectionToken)),
                ("Access token", string.IsNullOrWhiteSpace(integration?.AccessToken) ? "не получен" : "получен", !string.IsNullOrWhiteSpace(integration?.AccessToken)),
                ("Префикс инстанса", string.IsNullOrWhiteSpace(integration?.Prefix) ? "не задан" : integration.Prefix, !string.IsNullOrWhiteSpace(integration?.Prefix)),
                ("Поле хранения ИД IDENT", "ORIGIN_ID (задано программой)", true),
                ("Вкладка сделок", (integration?.Widget?.DealTabEnabled is true) ? "включена" : "выключена", true),
                ("Вкладка контактов", (integration?.Widget?.ContactTabEnabled is true) ? "включена" : "выключена", true),
                ("Регистрация в портале", integration?.Widget?.RegisteredAt?.ToString("dd.MM.yyyy HH:mm") ?? "не выполнялась", integration?.Widget?.RegisteredAt != null)
            };

            // Label and value both pass through esc before insertion, because the domain and
            // prefix come from stored settings.
            var tbody = string.Join("", rows.Select(r => $@"<tr>
                <td style=""padding:6px 12px 6px 0;color:#5a6472"">{esc(r.Item1)}</td>
                <td style=""padding:6px 0;font-weight:600"">{esc(r.Item2)}</td>
                <td style=""padding:6px 0"">{(r.Item3 ? "✅" : "⚠️")}</td>
            </tr>"));

            // The curl sample echoes the current scheme, host and path so it targets this same
            // server; doubled braces yield literal JSON braces in the interpolated string.
            return Content($@"<div class=""box"" style=""max-width:640px;margin:0 auto;text-align:left"">
        <h3>Обработчик виджета работает</h3>
        <p style=""margin-bottom:16px"">Этот адрес отвечает на POST-запрос портала. Открытие по ссылке (GET) возвращает эту страницу.</p>
        <table style=""width:100%;border-collapse:collapse;font-size:14px"">{tbody}</table>
        <p style=""margin-top:16px;font-size:12px"">
            Проверить выдачу карточки:<br>
            <code>curl -i -X POST {Request.Scheme}://{Request.Host}{Request.Path} -d ""PLACEMENT=CRM_CONTACT_DETAIL_TAB"" -d ""PLACEMENT_OPTIONS={{\""ID\"":123}}""</code>
        </p>
    </div>", "text/html; charset=utf-8");
        }

        /// <summary>
        /// The ampersand is replaced first so that the entities produced for &lt; and &gt; are not
        /// escaped a second time; null becomes an empty string.
        /// </summary>
        private static string esc(string value) => (value ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Проверяет, что запрос пришёл из портала Bitrix24.
        /// Первичная проверка по Origin/Referer, далее - сравнение с настроенным доменом портала.
        /// </summary>
        private async Task<bool> IsBitrix24RequestAsync(string origin, string referer)
        {
            // Origin wins; Referer is used only when Origin is empty or whitespace. With neither
            // header, or with a relative or unparsable value, the request is rejected.
            var source = !string.IsNullOrWhiteSpace(origin) ? origin : referer;
            if (string.IsNullOrWhiteSpace(source)) return false;
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return false;
            var host = uri.Host.ToLowerInvariant();
            if (host.Contains("bitrix24")) return true;

            // Дополнительно: сравнение с доменом, сохранённым в настройках интеграции.
            var integration = await _settingsService.GetIntegrationAsync();
            var configuredDomain = integration?.PortalDomain;
            if (!string.IsNullOrWhiteSpace(configuredDomain))
            {
                var cleaned = configuredDomain.Trim().ToLowerInvariant();
                if (cleaned.Contains("://") && Uri.TryCreate(cleaned, UriKind.Absolute, out var cuUri))
                    cleaned = cuUri.Host.ToLowerInvariant();
                if (string.Equals(host, cleaned, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Точка входа обработчика виджета. Портал передаёт POST с application/x-www-form-urlencoded:
        /// PLACEMENT, PLACEMENT_OPTIONS, DOMAIN, AUTH_ID, AUTH_EXPIRES.
        /// </summary>
        [HttpPost("b24/widget")]
        public async Task<IActionResult> Widget()
        {
            // An absent header gives an empty string here, which IsBitrix24RequestAsync treats the
            // same as a missing one.
            var origin = Request.Headers.Origin.ToString();
            var referer = Request.Headers.Referer.ToString();
            var isFromBitrix24 = await IsBitrix24RequestAsync(origin, referer);

            if (!isFromBitrix24)
            {
                _logger.DoLog($"Карточка пациента: запрос отклонён - Origin/Referer не из Bitrix24: origin={origin}, referer={referer}", Helpers.Logger.Types.INFO);
                return Content(RenderMessage("Доступ отклонён", "Запрос должен прийти из портала Bitrix24."), "text/html; charset=utf-8");
            }

            // Each value comes from the form body, or from the query string when the form field is
            // missing or blank, so any of them may be null.
            var placement = ReadForm("PLACEMENT");
            var optionsRaw = ReadForm("PLACEMENT_OPTIONS");
            var authId = ReadForm("AUTH_ID");
            var domain = ReadForm("DOMAIN");

            _logger.DoLog($"Карточка пациента: вызов вкладки {placement}, домен {domain}", Helpers.Logger.Types.INFO);

            // Placement and ID are checked locally before AUTH_ID, so malformed calls are answered
            // without contacting the auth service.
            var entity = MapPlacement(placement);
            if (entity == B24PatientCardService.CardEntity.Unknown)
            {
                return Content(RenderMessage("Вкладка не поддерживается",
                    $"Обработчик вызван с PLACEMENT={placement}. Ожидается CRM_CONTACT_DETAIL_TAB или CRM_DEAL_DETAIL_TAB."), "text/html; charset=utf-8");
            }

            // A null from ParsePlacementId makes TryParse fail, and zero or negative IDs are
            // refused as well, so both {"ID":"abc"} and {"ID":0} end up on this message page.
            if (!int.TryParse(ParsePlacementId(optionsRaw), out var entityId) || entityId <= 0)
            {
                return Content(RenderMessage("Не удалось определить элемент CRM",
                    "В запросе нет PLACEMENT_OPTIONS.ID. Обновите вкладку или обратитесь в поддержку."), "text/html; charset=utf-8");
            }

            // Проверка AUTH_ID в портале обязательна для показа данных пациента.
            var (authorized, authError, _) = await _authService.ValidateAsync(domain, authId);
            // On failure the same authError text goes to the log and into the page shown in the
            // frame.
            if (!authorized)
            {
                _logger.DoLog($"Карточка пациента: запрос отклонён - {authError}", Helpers.Logger.Types.INFO);
                return Content(RenderMessage("Доступ отклонён", authError!), "text/html; charset=utf-8");
            }

            // A null card means the CRM element has no link to a patient, so a message is shown
            // and no ticket is issued.
            var card = await _cardService.BuildAsync(entity, entityId);
            if (card == null)
            {
                return Content(RenderMessage(
                    "Пациент не найден в IDENT",
                    "У элемента CRM нет нашего ORIGIN_ID. Значит, он не связан с пациентом или синхронизация с IDENT ещё не выполнялась."), "text/html; charset=utf-8");
            }

            // Карточку показывает собственная страница: выдаём одноразовый тикет
            // и перенаправляем фрейм на неё, данные страница запрашивает сама.
            var ticket = _tickets.Issue(
                card.Patient.Id,
                Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                Request.Headers.UserAgent.ToString());

            // The ticket travels in the query string of a relative redirect; the page then calls
            // api/b24/card from the same frame, so the IP and User-Agent bound at issue must match
            // that later call.
            return Redirect($"{CardPageUrl}?ticket={ticket}");
        }

        /// <summary>
        /// Проверяет тикет и перенаправляет на страницу карточки.
        /// Данные страница загружает сама (wwwroot/b24app/).
        /// </summary>
        [HttpGet("b24/card")]
        public IActionResult Card([FromQuery] string ticket)
        {
            // Resolve receives the same IP and User-Agent strings as Issue; a missing remote
            // address becomes an empty string on both sides. A null result means the ticket is not
            // accepted for this client.
            var patientId = _tickets.Resolve(
                ticket,
                Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                Request.Headers.UserAgent.ToString());

            if (patientId == null)
                return Content(RenderMessage("Ссылка истекла",
                    "Тикет действителен 5 минут. Закройте и заново откройте вкладку."), "text/html; charset=utf-8");

            // The resolved patient ID is not used here; the page fetches its data afterwards
            // through CardData with the same ticket.
            return LocalRedirect($"{CardPageUrl}?ticket={ticket}");
        }

        /// <summary>
        /// Данные для карточки: меняет ticket на данные пациента.
        /// Тикет проверяется по IP и User-Agent фрейма.
        /// </summary>
        [HttpGet("api/b24/card")]
        public async Task<IActionResult> CardData([FromQuery] string ticket)
        {
            // Same binding check as in Card, but a failure answers 401 with a JSON error body the
            // page can display instead of an HTML message.
            var patientId = _tickets.Resolve(
                ticket,
                Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                Request.Headers.UserAgent.ToString());

            if (patientId == null)
                return Unauthorized(new { status = "error", message = "Тикет недействителен или истёк" });

            // Build errors are logged with the full exception and turned into a 500 with a generic
            // message, so exception details stay out of the response.
            try
            {
                // Here the card is built from the patient ID stored with the ticket, not from the
                // CRM entity that was used when the ticket was issued.
                var card = await _cardService.BuildAsyncByPatientId(patientId.Value);
                if (card == null)
                    return NotFound(new { status = "error", message = "Пациент не найден в IDENT" });

                return Ok(new { status = "success", card });
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Карточка пациента: ошибка выдачи данных по тикету: {ex}", Helpers.Logger.Types.INFO);
                return StatusCode(StatusCodes.Status500InternalServerError,
                    new { status = "error", message = "Не удалось получить данные пациента" });
            }
        }

        private string? ReadForm(string key)
        {
            // The form is read only for form content types; a field that is absent or whitespace
            // falls through to the query string under the same key, so PLACEMENT sent only as
            // ?PLACEMENT=... still works.
            if (Request.HasFormContentType && Request.Form.TryGetValue(key, out StringValues value))
            {
                var result = value.ToString();
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }
            // A query value may be empty; only a missing key yields null.
            return Request.Query.TryGetValue(key, out StringValues queryValue) ? queryValue.ToString() : null;
        }

        private static B24PatientCardService.CardEntity MapPlacement(string? placement)
        {
            // Matching is exact and case-sensitive; any other value, including null, maps to
            // Unknown, which the caller rejects.
            return placement switch
            {
                "CRM_CONTACT_DETAIL_TAB" => B24PatientCardService.CardEntity.Contact,
                "CRM_DEAL_DETAIL_TAB" => B24PatientCardService.CardEntity.Deal,
                _ => B24PatientCardService.CardEntity.Unknown
            };
        }

        /// <summary>
        /// PLACEMENT_OPTIONS приходит как JSON-строка: либо "999", либо {"ID":"999"} / {"ID":999}.
        /// </summary>
        private static string? ParsePlacementId(string? optionsRaw)
        {
            // "\"999\"" parses to a JSON string and returns "999"; {"ID":999} returns "999"
            // through the indexer; an object without ID returns null. A bare 999 parses to an
            // integer token whose indexer throws, and the catch turns that, like invalid JSON,
            // into null.
            if (string.IsNullOrWhiteSpace(optionsRaw)) return null;
            try
            {
                var token = JToken.Parse(optionsRaw);
                if (token.Type == JTokenType.String) return token.ToObject<string>();
                return token["ID"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Простая HTML-страница сообщения (без TS/сборки).
        /// </summary>
        private static string RenderMessage(string title, string description)
        {
            // Title and description are escaped with esc, and the CSS braces are doubled to
            // survive interpolation; the title fills both the document title and the heading.
            return $@"<!DOCTYPE html>
<html lang=""ru"">
<head>
    <meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
    <title>{esc(title)}</title>
    <style>
        body {{
            font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Arial, sans-serif;
            margin: 0; padding: 40px 24px; background: #fff; color: #1c2530;
        }}
        .box {{ max-width: 520px; margin: 0 auto; text-align: center; }}
        .icon {{ font-size: 40px; line-height: 1; margin-bottom: 12px; }}
        h3 {{ font-size: 17px; margin: 0 0 8px; }}
        p {{ font-size: 14px; line-height: 1.5; color: #5a6472; margin: 0; }}
    </style>
</head>
<body>
    <div class=""box"">
        <div class=""icon"">🗂️</div>
        <h3>{esc(title)}</h3>
        <p>{esc(description)}</p>
    </div>
</body>
</html>";
        }
    }
}
