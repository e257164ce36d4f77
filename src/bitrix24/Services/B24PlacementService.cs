using PriteNix.Models;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Регистрация и снятие вкладки карточки пациента в карточках CRM-сущностей Битрикс24.
/// Привязывает вкладку к публичному адресу обработчика /b24/widget.
/// </summary>
public class B24PlacementService
{
    private readonly Bitrix24ApiService _api;
    private readonly Bitrix24SettingsService _settings;
    private readonly Logger _logger;

    public B24PlacementService(Bitrix24ApiService api, Bitrix24SettingsService settings, Logger logger)
    {
        _api = api;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Регистрация вкладки: для каждой выбранной сущности ставит привязку к обработчику,
    /// с невыбранных снимает.
    /// Базовый адрес: переданный явно либо настроенный HandlerBaseUrl; иначе адрес запроса.
    /// </summary>
    public async Task<(bool Success, string Message)> RegisterAsync(string? configuredBaseUrl, string requestBaseUrl,
                                                                    bool dealTab, bool contactTab, string? title)
    {
        Bitrix24Integration? integration = await _settings.GetIntegrationAsync();
        BitrixWidgetSettings widget = integration?.Widget ?? new BitrixWidgetSettings();

        string baseUrl = ResolveBaseUrl(!string.IsNullOrWhiteSpace(configuredBaseUrl) ? configuredBaseUrl : widget.HandlerBaseUrl,
                                        requestBaseUrl);
        (bool baseOk, string baseError) = ValidateBaseUrl(baseUrl);
        // The address is validated before the settings checks, so a bad address is reported even
        // when Bitrix24 is not connected.
        if (!baseOk)
        {
            return (false, baseError);
        }

        _logger.DoLog($"Карточка пациента: регистрация вкладки, обработчик {baseUrl}/b24/widget", Logger.Types.INFO);

        // An empty selection is rejected here, which is before any unbind call. So this method
        // never clears both tabs at once; UnregisterAsync does that.
        if (!dealTab && !contactTab)
        {
            return (false, "Не выбрано ни одной вкладки: включите сделку или контакт");
        }

        if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
        {
            return (false, "Сначала подключите Bitrix24 и проверьте токен");
        }

        // Без префикса сопоставление невозможно: модуль не сможет понять, карточка чья.
        if (string.IsNullOrWhiteSpace(integration.Prefix))
        {
            return (false, "Не задан префикс инстанса: без него сопоставление по ORIGIN_ID не работает");
        }

        // ResolveBaseUrl strips trailing slashes, so joining "/b24/widget" never produces "//".
        string handlerUrl = baseUrl + "/b24/widget";
        string tabTitle = string.IsNullOrWhiteSpace(title) ? "Пациент IDENT" : title.Trim();

        // Every call binds or unbinds each placement, so the portal ends up matching the two
        // flags. An unchecked tab is removed; a checked one is unbound first, since the portal
        // refuses to bind a placement to a handler it is already bound to.
        if (dealTab)
        {
            await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementDealTab);
            await _api.BindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementDealTab, handlerUrl, tabTitle);
        }
        else
        {
            await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementDealTab);
        }

        if (contactTab)
        {
            await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementContactTab);
            await _api.BindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementContactTab, handlerUrl, tabTitle);
        }
        else
        {
            await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementContactTab);
        }

        _logger.DoLog($"Карточка пациента: вкладки зарегистрированы. Обработчик {handlerUrl}", Logger.Types.INFO);

        // Both flags false was rejected above, so one of the three wordings always applies.
        string where = dealTab && contactTab ? "сделках и контактах" : dealTab ? "сделках" : "контактах";
        return (true, $"Вкладка «{tabTitle}» доступна в карточках {where}");
    }

    /// <summary>
    /// Базовый адрес обработчика: сперва настроенный адрес,
    /// иначе адрес текущего запроса.
    /// </summary>
    private static string ResolveBaseUrl(string? configured, string requestBaseUrl)
    {
        string baseUrl = !string.IsNullOrWhiteSpace(configured) ? configured : requestBaseUrl;
        return (baseUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    private (bool Ok, string Error) ValidateBaseUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return (false, "Не указан публичный адрес программы для обработчика");
        }

        // Битрикс24 грузит вкладки в iframe - только HTTPS.
        if (!baseUrl.ToLowerInvariant().StartsWith("https://", StringComparison.Ordinal))
        {
            return (false, "Обработчик должен работать по HTTPS: Битрикс24 не грузит iframe с http");
        }

        // Простейшая проверка, что адрес разбирается.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
        {
            return (false, $"Не удалось разобрать адрес: {baseUrl}");
        }

        return (true, string.Empty);
    }

    /// <summary>Снять вкладку со сделок и контактов.</summary>
    public async Task<(bool Success, string Message)> UnregisterAsync()
    {
        Bitrix24Integration? integration = await _settings.GetIntegrationAsync();
        if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
        {
            return (false, "Сначала подключите Bitrix24 и проверьте токен");
        }

        // Both placements are unbound whichever ones were registered.
        await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementDealTab);
        await _api.UnbindPlacementAsync(integration.AccessToken, B24PatientCardService.PlacementContactTab);

        _logger.DoLog("Карточка пациента: вкладки сняты с регистрации", Logger.Types.INFO);
        return (true, "Вкладка карточки пациента отключена");
    }
}
