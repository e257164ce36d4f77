/*
 * Builds the patient card shown in the Bitrix24 CRM tab from IDENT data. BuildAsync checks the
 * integration and its prefix, gets an access token, and reads the originId of the candidate
 * contacts. For a contact that is the entity itself; for a deal it is each linked contact. The
 * first contact that ResolvePatient matches is used. For a deal with no match, it falls back to
 * the deal's own originId as a reception and asks IDENT which patient owns it.
 * BuildAsyncByPatientId skips the portal when the patient is already known. Every path that finds
 * a patient ends in BuildCard.
 */
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.ident;
using PriteNix.ident.Models;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Сборка карточки пациента для виджета сделки: контакт -> ORIGIN_ID -> пациент -> данные из IDENT.
///
/// Сначала ищем пациента по ORIGIN_ID контактов сущности. Если не нашли и это сделка,
/// разбираем ORIGIN_ID самой сделки как посещение и находим пациента по ID посещения.
/// </summary>
public class B24PatientCardService
{
    /// <summary>
    /// Placement codes for the contact and deal detail tabs; B24PlacementService binds and unbinds
    /// the widget under these names.
    /// </summary>
    public const string PlacementContactTab = "CRM_CONTACT_DETAIL_TAB";
    public const string PlacementDealTab = "CRM_DEAL_DETAIL_TAB";

    private readonly Bitrix24ApiService _api;
    private readonly Bitrix24SettingsService _settings;
    private readonly B24OriginResolver _origin;
    private readonly Database _database;
    private readonly Logger _logger;

    /// <summary>
    /// The CRM entity the widget was opened from. BuildAsync rejects Unknown, and BuildCard writes
    /// the name into the card's EntityType.
    /// </summary>
    public enum CardEntity
    {
        Unknown,
        Contact,
        Deal
    }

    public B24PatientCardService(Bitrix24ApiService api, Bitrix24SettingsService settings,
        Database database, Logger logger)
    {
        _api = api;
        _settings = settings;
        _database = database;
        _logger = logger;
        _origin = new B24OriginResolver();
    }

    /// <summary>
    /// Собирает карточку по сущности виджета. null - пациент в программе не найден
    /// (нет token, неверный ORIGIN_ID, пациента удалили в программе и т.п.).
    /// </summary>
    public async Task<PatientCardDto?> BuildAsync(CardEntity entity, int entityId)
    {
        // A non-positive ID or an Unknown entity returns null before any settings or portal call
        // is made.
        if (entityId <= 0 || entity == CardEntity.Unknown)
        {
            return null;
        }

        Bitrix24Integration? integration = await _settings.GetIntegrationAsync();
        if (integration == null)
        {
            _logger.DoLog("Карточка пациента: интеграция Bitrix24 не настроена", Logger.Types.INFO);
            return null;
        }

        // The prefix is what ResolvePatient and ResolveReception search for in originId. With a
        // blank one both would return null, so the method stops here.
        if (string.IsNullOrWhiteSpace(integration.Prefix))
        {
            _logger.DoLog("Карточка пациента: не задан префикс инстанса - сопоставление по ORIGIN_ID невозможно", Logger.Types.INFO);
            return null;
        }

        // The proxy service is only used to obtain a valid access token; the second element of the
        // returned tuple is discarded.
        Bitrix24ProxyService proxyService = _api.CreateProxyService(integration.ConnectionToken);
        (string accessToken, _) = await _settings.GetValidAccessTokenAsync(proxyService);
        if (string.IsNullOrEmpty(accessToken))
        {
            _logger.DoLog("Карточка пациента: не удалось получить access token Bitrix24", Logger.Types.INFO);
            return null;
        }

        // A deal with no contacts yields an empty list, which skips the loop and goes straight to
        // the deal fallback.
        List<int> contactIds = entity == CardEntity.Deal
            ? await _api.GetDealContactIdsAsync(accessToken, entityId)
            : new List<int> { entityId };

        // These stay null, 0 and empty when the patient comes from the deal fallback, so that card
        // carries ContactId 0 and an empty OriginId.
        B24OriginResolver.OriginMatch? match = null;
        int resolvedContactId = 0;
        string contactOriginId = string.Empty;

        // Contacts are tried in the order returned, and later ones are not requested after a hit.
        // For example, originId "Filial|ABC-42|..." with prefix ABC gives patient 42.
        foreach (int contactId in contactIds)
        {
            var contactItem = await _api.GetContactItemAsync(accessToken, contactId, new[] { "originId", "id" });
            // A missing item or field gives a null originId, which ResolvePatient treats as no
            // match.
            string? originId = contactItem?["originId"]?.ToString();

            match = _origin.ResolvePatient(originId, integration.Prefix);
            if (match != null)
            {
                resolvedContactId = contactId;
                contactOriginId = originId ?? string.Empty;
                break;
            }
        }

        // Запасной путь для сделки: ORIGIN_ID самой сделки с ID посещения.
        if (match == null && entity == CardEntity.Deal)
        {
            var dealItem = await _api.GetDealItemAsync(accessToken, entityId,
                new[] { "originId" });

            B24OriginResolver.OriginMatch? recMatch =
                _origin.ResolveReception(dealItem?["originId"]?.ToString(), integration.Prefix);
            // The pattern `is > 0` is false for null, so a deal originId without a
            // "|Prefix-REC-N|" segment leaves match null.
            if (recMatch?.ReceptionId is > 0)
            {
                int patientId = ResolvePatientByReception(recMatch.ReceptionId.Value);
                // ResolvePatientByReception returns 0 both for an unknown reception and on an
                // exception, so either case falls through to the "not found" log.
                if (patientId > 0)
                {
                    match = new B24OriginResolver.OriginMatch
                    {
                        PatientId = patientId,
                        ReceptionId = recMatch.ReceptionId,
                        Prefix = integration.Prefix
                    };
                }
            }
        }

        if (match == null)
        {
            _logger.DoLog($"Карточка пациента: ORIGIN_ID не содержит наш префикс ({integration.Prefix}). " +
                $"Сущность {entity}/{entityId}, контактов: {string.Join(",", contactIds)}", Logger.Types.INFO);
            return null;
        }

        return BuildCard(match, entity, entityId, resolvedContactId, contactOriginId);
    }

    /// <summary>
    /// Собирает карточку по ID пациента IDENT напрямую - для страницы /b24/patient,
    /// когда пациент уже известен. Префикс берётся из настроек интеграции.
    /// </summary>
    public async Task<PatientCardDto?> BuildAsyncByPatientId(int patientId, string? userId = null)
    {
        if (patientId <= 0) return null;

        Bitrix24Integration? integration = await _settings.GetIntegrationAsync();
        // A missing integration gives an empty prefix. Unlike BuildAsync, this path does not stop
        // on it, because the prefix is only copied into the card.
        string prefix = integration?.Prefix ?? string.Empty;

        var match = new B24OriginResolver.OriginMatch { PatientId = patientId, Prefix = prefix };
        // No portal entity is involved here, so the card is marked Contact with entity and contact
        // IDs of 0 and an empty originId.
        return BuildCard(match, CardEntity.Contact, 0, 0, string.Empty);
    }

    /// <summary>
    /// ID пациента по ID посещения в IDENT. 0 - не найден или ошибка.
    /// </summary>
    private int ResolvePatientByReception(int receptionId)
    {
        // Exceptions from IDENT are logged and turned into 0, so the fallback ends with no match
        // instead of failing BuildAsync.
        try
        {
            Patient ident = new(_database, _logger);
            return ident.GetPatientIdByReception(receptionId);
        }
        catch (Exception ex)
        {
            _logger.DoLog($"Карточка пациента: не удалось получить пациента по приёму {receptionId}: {ex.Message}", Logger.Types.INFO);
            return 0;
        }
    }

    private PatientCardDto? BuildCard(B24OriginResolver.OriginMatch match, CardEntity entity, int entityId, int contactId, string contactOriginId)
    {
        Patient ident = new(_database, _logger);
        PatientCardProfileRecord profile = ident.GetCardProfile(match.PatientId);
        // A profile Id of 0 or less is how GetCardProfile reports a missing patient.
        if (profile.Id <= 0)
        {
            _logger.DoLog($"Карточка пациента: пациент {match.PatientId} не найден в IDENT", Logger.Types.INFO);
            return null;
        }

        Reception reception = new(_database, _logger);
        List<CardReceptionRecord> receptions = reception.GetCardReceptionsByPatient(profile.Id);

        TreatementPlan plan = new(_database, _logger);
        List<CardTreatmentPlanRecord> plans = plan.GetCardPlansByPatient(profile.Id);

        Staff staffService = new(_database, _logger);
        // Plans without a doctor keep their loaded DoctorName. A null full name becomes an empty
        // string. The name is looked up once per plan, even when several plans share a doctor.
        foreach (CardTreatmentPlanRecord tp in plans.Where(p => p.DoctorID > 0))
        {
            tp.DoctorName = staffService.GetStaffFullName(tp.DoctorID) ?? string.Empty;
        }

        return new PatientCardDto
        {
            Patient = profile,
            Receptions = receptions,
            TreatmentPlans = plans,
            EntityType = entity.ToString(),
            EntityId = entityId,
            ContactId = contactId,
            OriginId = contactOriginId,
            ReceptionId = match.ReceptionId,
            Prefix = match.Prefix
        };
    }
}
