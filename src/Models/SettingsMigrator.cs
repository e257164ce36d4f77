/*
 * Upgrades older settings JSON, in which Bitrix keys sit directly under "Bitrix", into named
 * subsections and then deserializes the result as AppSettings. Each section merge copies values in
 * both directions between the flat key and the section key, so both layouts stay filled after the
 * load. IsEmpty decides which side counts as missing, treating null, blank and minimum-date values
 * alike. Section defaults and the reception pipeline migration run after the merges that create
 * those sections. A legacy connection string is also moved under Ident.Database. The resulting
 * object is stamped with SchemaVersion 2.
 */
using Newtonsoft.Json.Linq;

namespace PriteNix.Models;

/// <summary>Конвертирует устаревший плоский JSON AppSettings в текущую вложенную схему.</summary>
public static class SettingsMigrator
{
    /* ДЕСЕРИАЛИЗАЦИЯ С МИГРАЦИЕЙ */
    public static AppSettings Deserialize(string json)
    {
        // Blank input returns a fresh default object straight away, before any migration step or
        // schema stamp.
        if (string.IsNullOrWhiteSpace(json))
            return new AppSettings();

        // Invalid JSON throws here, and LoadSettingsAsync catches that along with decryption
        // errors.
        var root = JObject.Parse(json);

        // All migration steps below run only when "Bitrix" is a JSON object; otherwise the
        // document deserializes unchanged.
        if (root["Bitrix"] is JObject bitrix)
        {
            /* ПОЛЯ КОНТАКТОВ */
            MergeFlatAndSection(bitrix, "ContactFields",
                "ExportFieldCode", "GenderFieldCode", "BirthDateFieldCode",
                "VisitsFieldCode", "AgentFieldCode", "PaidAmountFieldCode",
                "DoctorFieldCode", "ReceptionDoctorFieldCode",
                "CardNumberFieldCode", "SMSReceiveFieldCode",
                "CommentFieldCode", "SupervisorFieldCode",
                "CommentAdditionalFieldId", "AdditionalCommentFieldCode",
                "InfoSourceFieldCode", "FirstConsultationFieldCode",
                "FirstTreatFieldCode", "BranchFieldCode", "BranchEnumerationMap",
                "UserFieldCodes", "FieldsEnsuredAt", "FieldsEnsuredPrefix");

            /* ПОЛЯ СДЕЛОК (имена в старом плоском JSON) */
            MergeFlatAndSection(bitrix, "DealFields",
                "DealUserFieldCodes:UserFieldCodes",
                "DealFieldsEnsuredAt:FieldsEnsuredAt",
                "DealFieldsEnsuredPrefix:FieldsEnsuredPrefix",
                "StaffUserMap",
                "DealObserversEnabled:ObserversEnabled",
                "DefaultObserverUserId",
                "TerminalStageIds", "CancelTag", "TransferTag");

            /* ExportFieldCode — всегда ORIGIN_ID */
            if (bitrix["ContactFields"] is JObject contactFields)
            {
                // The export code is forced to ORIGIN_ID in both the section and the flat key,
                // overwriting whatever either held.
                contactFields["ExportFieldCode"] = "ORIGIN_ID";
                bitrix["ExportFieldCode"] = "ORIGIN_ID";
            }

            /* AdditionalCommentFieldCode / CommentAdditionalFieldId */
            if (bitrix["ContactFields"] is JObject cf)
                MergeTokens(cf, "CommentAdditionalFieldId", "AdditionalCommentFieldCode");

            /* НАСТРОЙКИ ПРИЁМОВ */
            MergeFlatAndSection(bitrix, "Receptions",
                "ReceptionPipelineId:PipelineId",
                "ReceptionStatusMapping:StatusMapping",
                "ReceptionStartSync:StartSync",
                "ReceptionLastSyncTime:LastSyncTime",
                "ReceptionTimelineActivity:TimelineActivityEnabled",
                "ReceptionSinglePipeline:SinglePipelineEnabled",
                "ReceptionPrimaryPipelineId:PrimaryPipelineId",
                "ReceptionRepeatPipelineId:RepeatPipelineId",
                "ReceptionPrimaryAssignedUserId:PrimaryAssignedUserId",
                "ReceptionRepeatAssignedUserId:RepeatAssignedUserId",
                "ReceptionStatusMappingPrimary:StatusMappingPrimary",
                "ReceptionStatusMappingRepeat:StatusMappingRepeat",
                "PrimaryReceptionMode:PrimaryReceptionMode",
                "LeadStageMapping:LeadStageMapping");

            /* НАСТРОЙКИ ЛИДОВ */
            MergeFlatAndSection(bitrix, "Leads",
                "ExportManualTickets",
                "LeadStatusId:StatusId",
                "TicketSelectedGroupIds:SelectedGroupIds",
                "LeadStartSync:StartSync",
                "LeadLastSyncTime:LastSyncTime",
                "LeadAssignedUserId:AssignedUserId",
                "LeadUserFieldCodes:UserFieldCodes",
                "LeadSourceId:SourceId",
                "ReceptionLeadSourceId:ReceptionLeadSourceId",
                "ReceptionLeadUserFieldCodes:ReceptionLeadUserFieldCodes",
                "ReceptionLeadFieldsEnsuredAt:ReceptionLeadFieldsEnsuredAt",
                "ReceptionLeadFieldsEnsuredPrefix:ReceptionLeadFieldsEnsuredPrefix");

            // This runs after the DealFields merge, so defaults fill only values that neither the
            // flat key nor the section supplied.
            if (bitrix["DealFields"] is JObject dealFields)
            {
                // Only a missing key is checked here, while the tags below also count blank
                // strings and dates as missing.
                if (dealFields["ObserversEnabled"] == null)
                    dealFields["ObserversEnabled"] = true;
                if (IsEmpty(dealFields["CancelTag"]))
                    dealFields["CancelTag"] = "Отмена";
                if (IsEmpty(dealFields["TransferTag"]))
                    dealFields["TransferTag"] = "Перенос";
            }

            // This must follow the Receptions merge, because it reads PipelineId from the section
            // that the merge has just filled from ReceptionPipelineId.
            MigrateReceptionPipelines(bitrix);

            /* НАСТРОЙКИ СИНХРОНИЗАЦИИ */
            MergeFlatAndSection(bitrix, "Sync",
                "MinimalPrice", "SelectedPipelineId", "SelectedStatusIds",
                "Tag", "Prefix",
                "ExportTreatmentPlans", "ExportReceptions",
                "LastSyncTime", "TreatmentStartSync", "SyncEnabled");

            /* ПОДКЛЮЧЕНИЕ */
            MergeFlatAndSection(bitrix, "Connection",
                "CloudToken", "ConnectionToken", "PortalDomain", "WebhookUrl",
                "AccessToken", "AccessTokenExpiresAt");

            /* ОБЩИЕ НАСТРОЙКИ ИНТЕГРАЦИИ */
            MergeFlatAndSection(bitrix, "Runtime", "InstanceId", "CreatedAt", "UpdatedAt");

            /* НАСТРОЙКИ ВИДЖЕТА */
            MergeFlatAndSection(bitrix, "Widget",
                "DealTabEnabled", "ContactTabEnabled", "TabTitle",
                "RegisteredAt", "HandlerBaseUrl");

            /* ПЕРЕНОС СТРОКИ ПОДКЛЮЧЕНИЯ В IDENT.DATABASE */
            var legacyConnectionString = bitrix["ConnectionString"]?.ToString();
            // The legacy value is copied only when Ident.Database.ConnectionString is blank, so an
            // existing value is kept; the flat key itself is left in place.
            if (!string.IsNullOrWhiteSpace(legacyConnectionString))
            {
                if (root["Ident"] == null)
                    root["Ident"] = new JObject();
                var ident = (JObject)root["Ident"]!;

                if (ident["Database"] == null)
                    ident["Database"] = new JObject();
                var database = (JObject)ident["Database"]!;

                if (string.IsNullOrWhiteSpace(database["ConnectionString"]?.ToString()))
                    database["ConnectionString"] = legacyConnectionString;
            }
        }

        // ToObject falls back to a default object if it yields null.
        var settings = root.ToObject<AppSettings>() ?? new AppSettings();
        settings.SchemaVersion = 2;

        return settings;
    }

    /* ПУСТОЙ ТОКЕН / ПУСТОЕ ЗНАЧЕНИЕ ДАТЫ */
    private static bool IsEmpty(JToken token)
    {
        // A missing key and an explicit JSON null both count as empty.
        if (token == null || token.Type is JTokenType.Null)
            return true;

        // A stored DateTime.MinValue, which is the default of a non-nullable date, counts as
        // unset.
        if (token is JValue { Value: DateTime dt } && dt == DateTime.MinValue)
            return true;

        var s = token.ToString();
        if (string.IsNullOrWhiteSpace(s))
            return true;
        // These are the text forms of the minimum date, caught when the date arrived as a string
        // token.
        if (s is "0001-01-01T00:00:00" or "1/1/0001 12:00:00 AM")
            return true;
        return false;
    }

    /* ПЕРЕНОС ЕДИНСТВЕННОГО ПАЙПЛАЙНА ПРИЁМОВ В ОСНОВНОЙ И ВКЛЮЧЕНИЕ «ОДИН ПАЙПЛАЙН» */
    private static void MigrateReceptionPipelines(JObject bitrix)
    {
        if (bitrix["Receptions"] is not JObject receptions)
            return;

        // Any existing PrimaryPipelineId key stops the migration, so it runs at most once per
        // file.
        if (receptions["PrimaryPipelineId"] != null)
            return;

        var legacyPipelineId = receptions["PipelineId"];
        if (legacyPipelineId == null)
            return;

        // Each target gets its own clone, so the section and flat keys can be changed
        // independently afterwards.
        receptions["PrimaryPipelineId"] = legacyPipelineId.DeepClone();
        receptions["SinglePipelineEnabled"] = true;

        // The flat keys are updated too, so the flat layout matches the new section values.
        bitrix["ReceptionPrimaryPipelineId"] = legacyPipelineId.DeepClone();
        bitrix["ReceptionSinglePipeline"] = true;
    }

    /* ОБЪЕДИНЯЕТ ДВА КЛЮЧА, ЗАПОЛНЯЯ ПУСТОЙ НЕПУСТЫМ ЗНАЧЕНИЕМ */
    private static void MergeTokens(JObject section, string a, string b)
    {
        if (section == null)
            return;

        var ta = section[a];
        var tb = section[b];

        // Whichever key is filled copies into the empty one. For example, if a is blank and b is
        // "UF_X", both become "UF_X". If both are filled or both are empty, nothing changes.
        if (IsEmpty(ta) && !IsEmpty(tb))
            section[a] = tb.DeepClone();
        else if (IsEmpty(tb) && !IsEmpty(ta))
            section[b] = ta.DeepClone();
    }

    /* ПЕРЕНОС ПЛОСКИХ КЛЮЧЕЙ В ПОДРАЗДЕЛ */
    private static void MergeFlatAndSection(JObject parent, string section,
        params string[] names)
    {
        // A missing or non-object section is replaced by an empty object, so the copy below always
        // has a target.
        if (parent[section] is not JObject obj)
        {
            obj = [];
            parent[section] = obj;
        }

        foreach (var name in names)
        {
            /* РАЗБОР СТРОКИ НАЗВАНИЯ */
            var parts = name.Split(':');
            // A name such as "ReceptionPipelineId:PipelineId" reads the flat key
            // ReceptionPipelineId and writes section key PipelineId; a name with no colon uses the
            // same key on both sides.
            var srcFlat = parts[0];
            var dstKey = parts.Length > 1 ? parts[1] : parts[0];

            var parentValue = parent[srcFlat];
            var sectionValue = obj[dstKey];

            // When both sides hold values, neither is changed and the section value wins at
            // deserialization. When only one side holds a value, it is copied to the other side.
            if (IsEmpty(sectionValue) && !IsEmpty(parentValue))
                obj[dstKey] = parentValue.DeepClone();
            else if (IsEmpty(parentValue) && !IsEmpty(sectionValue))
                parent[srcFlat] = sectionValue.DeepClone();
        }
    }
}
