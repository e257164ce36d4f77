/*
 * Builds Bitrix24 lead fields from a reception record and uploads prepared reception leads in
 * batches. BuildReceptionLeadFieldsAsync assembles the standard lead fields, then adds user fields
 * only for keys that integration settings map to writable codes, and turns list-type values into
 * list item IDs through ResolveLeadEnumValueAsync. FlushReceptionLeadsAsync splits the leads into
 * a create batch and an update batch and matches each batch result back to its lead by position. A
 * lead that succeeds goes through FinalizeReceptionLeadAsync and has its reception conflicts
 * resolved, while a lead that fails is logged and recorded as a conflict.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;
using System.Collections.Concurrent;
using System.Data;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {

        // Пакетная выгрузка подготовленных лидов приёмов: новые лиды - одним пакетом создания,
        // уже существующие - одним пакетом обновления
        private async Task<(int Created, int Updated, int Failed)> FlushReceptionLeadsAsync(
            string accessToken, Bitrix24ApiService apiService,
            List<PreparedLead> leads)
        {
            int created = 0, updated = 0, failed = 0;
            // An empty list returns zeros without calling the API, which also keeps leads[0] below
            // from failing.
            if (leads.Count == 0) return (created, updated, failed);

            // Batch-level messages go to the first lead's logger, while per-lead messages below
            // use each lead's own logger.
            Logger logger = leads[0].Logger;

            // Both filters keep the input order, and that order matters because batch results are
            // keyed by position within each sublist.
            List<PreparedLead> toCreate = leads.Where(v => v.IsNewLead).ToList();
            List<PreparedLead> toUpdate = leads.Where(w => !w.IsNewLead).ToList();

            // Пакетное создание лидов приёмов, новых для Bitrix24
            if (toCreate.Count > 0)
            {
                logger.DoLog($"Пакетное создание лидов приёмов: {toCreate.Count} шт.", Logger.Types.INFO);
                try
                {
                    // The fields are sent in the same order as toCreate, so result key i belongs
                    // to toCreate[i].
                    List<object> fieldsList = toCreate.Select(x => (object)x.Fields).ToList();
                    var results = await apiService.CreateLeadsBatchAsync(accessToken, fieldsList);

                    for (int i = 0; i < toCreate.Count; i++)
                    {
                        PreparedLead p = toCreate[i];
                        int leadId = 0;
                        // A missing or null result leaves leadId at 0, which counts as a failure
                        // below.
                        if (results.TryGetValue(i, out object? idObj) && idObj != null)
                        {
                            // The result may be a JSON value wrapping a number, so its inner Value
                            // is unwrapped before parsing; for example, a JValue holding 1234
                            // gives "1234" and then 1234. Text that does not parse leaves leadId
                            // at 0.
                            if (idObj is Newtonsoft.Json.Linq.JValue jVal)
                                int.TryParse(jVal.Value?.ToString(), out leadId);
                            else
                                int.TryParse(idObj.ToString(), out leadId);
                        }

                        if (leadId > 0)
                        {
                            // The mapping is saved before conflicts are resolved, so a resolved
                            // conflict always has its reception mapped to the new lead.
                            await FinalizeReceptionLeadAsync(p, leadId, isNew: true);
                            created++;
                            await p.Conflicts.ResolveByEntityAsync("reception", p.Rec.ID);
                        }
                        else
                        {
                            failed++;
                            string msg = "Ошибка выгрузки лида: пустой ID в ответе пакета";
                            p.Logger.DoLog($"ОШИБКА создания лида для приёма {p.Rec.ID}: пустой ID в ответе пакета",
                                Logger.Types.INFO);
                            // The conflict is keyed by entity type "reception" and the reception
                            // ID, the same key that ResolveByEntityAsync clears on a later
                            // success.
                            await p.Conflicts.RecordAsync("reception", p.Rec.ID, msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in this block, whether from the API call or from per-lead
                    // finalizing, ends up here, and every lead in the create list is then logged
                    // and recorded as a conflict.
                    failed += toCreate.Count; // пакет целиком - как неудачный
                    foreach (PreparedLead p in toCreate)
                    {
                        p.Logger.DoLog($"ОШИБКА пакетного создания лида для приёма {p.Rec.ID}: {ex.Message}",
                            Logger.Types.INFO);
                        await p.Conflicts.RecordAsync("reception", p.Rec.ID, $"Ошибка выгрузки лида: {ex.Message}");
                    }
                }
            }

            // Пакетное обновление лидов приёмов, уже привязанных к своему лиду Bitrix24
            if (toUpdate.Count > 0)
            {
                logger.DoLog($"Пакетное обновление лидов приёмов: {toUpdate.Count} шт.", Logger.Types.INFO);
                try
                {
                    // ASSIGNED_BY_ID и SOURCE_ID при обновлении не перезаписываем
                    List<object> batchUpdFields = toUpdate.Select(by => {
                        // The fields are copied so that removing keys does not change the prepared
                        // lead's own dictionary, and "id" tells the batch which existing lead to
                        // update.
                        Dictionary<string, object> f = new Dictionary<string, object>(by.Fields);
                        f.Remove("ASSIGNED_BY_ID");
                        f.Remove("SOURCE_ID");
                        f["id"] = by.LeadId;
                        return (object)f;
                    }).ToList();
                    var results = await apiService.UpdateLeadsBatchAsync(accessToken, batchUpdFields);

                    for (int i = 0; i < toUpdate.Count; i++)
                    {
                        PreparedLead p = toUpdate[i];
                        bool success = false;
                        // Only a true result counts as success: a JSON boolean is read directly,
                        // and other values are parsed as text, so "True" passes while anything
                        // else, including a missing entry, stays false.
                        if (results.TryGetValue(i, out object? resultObj) && resultObj != null)
                        {
                            if (resultObj is Newtonsoft.Json.Linq.JValue jVal && jVal.Value is bool b)
                                success = b;
                            else
                                bool.TryParse(resultObj.ToString(), out success);
                        }

                        if (success)
                        {
                            await FinalizeReceptionLeadAsync(p, p.LeadId, isNew: false);
                            updated++;
                            await p.Conflicts.ResolveByEntityAsync("reception", p.Rec.ID);
                        }
                        else
                        {
                            failed++;
                            string msg = "Ошибка выгрузки лида: пакет вернул false";
                            p.Logger.DoLog($"ОШИБКА обновления лида для приёма {p.Rec.ID}: пакет вернул false",
                                Logger.Types.INFO);
                            await p.Conflicts.RecordAsync("reception", p.Rec.ID, msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As with creation, an exception marks the whole update list as failed and
                    // records a conflict for each lead in it.
                    failed += toUpdate.Count; // пакет целиком - как неудачный
                    foreach (PreparedLead p in toUpdate)
                    {
                        p.Logger.DoLog($"ОШИБКА пакетного обновления лида для приёма {p.Rec.ID}: {ex.Message}",
                            Logger.Types.INFO);
                        await p.Conflicts.RecordAsync("reception", p.Rec.ID, $"Ошибка выгрузки лида: {ex.Message}");
                    }
                }
            }

            return (created, updated, failed);
        }

        // Общая финализация лида приёма: сохранение маппинга, удаление маппинга перенесённой заявки, лог
        private async Task FinalizeReceptionLeadAsync(PreparedLead p, int leadId, bool isNew)
        {
            // The reception keeps its mapping to the lead ID, and for updates the same ID is saved
            // again.
            await p.MappingService.SaveReceptionLeadMappingAsync(p.Rec.ID, leadId);

            // Если к приёму была перенесена заявка - удаляем маппинг её отдельного лида
            if (p.AdoptedTicketId > 0)
                await p.MappingService.DeleteLeadMappingAsync(p.AdoptedTicketId);

            p.Logger.DoLog($"Лид {(isNew ? "создан" : "обновлён")}: ID={leadId}, приём {p.Rec.ID}, " +
                           $"стадия={p.StageId}", Logger.Types.INFO);
        }

        // Сборка полей ЛИДА для выгрузки приёма: название, стадия, контакт, ответственный, источник,
        // пользовательские поля лида, врач
        private async Task<Dictionary<string, object>> BuildReceptionLeadFieldsAsync(
            Bitrix24Integration integration, ReceptionRecord rec,
            string leadName, int contactId, string stageId, string originId,
            Database database, Logger logger, Bitrix24ApiService apiService)
        {
            // The zzz format adds the UTC offset, for example +03:00, so Bitrix24 gets the
            // creation time together with its time zone.
            var fields = new Dictionary<string, object>
            {
                { "TITLE", leadName },
                { "ORIGIN_ID", originId },
                { "DATE_CREATE", rec.DateTimeAdded.ToString("yyyy-MM-ddTHH:mm:sszzz") }
            };
            // STATUS_ID is left out when the stage is empty or "0".
            if (!string.IsNullOrEmpty(stageId) && stageId != "0")
                fields["STATUS_ID"] = stageId;
            if (contactId > 0)
                fields["CONTACT_ID"] = contactId;

            // Ответственный и источник лида - из настроек интеграции
            int assignedUserId = integration.ReceptionAssignedUserFor(rec.IsPrimaryReception);
            if (assignedUserId > 0)
                fields["ASSIGNED_BY_ID"] = assignedUserId;
            // A blank source setting falls back to "OTHER", so SOURCE_ID is always present in the
            // fields of a new lead.
            fields["SOURCE_ID"] = string.IsNullOrWhiteSpace(integration.ReceptionLeadSourceId)
                ? "OTHER" : integration.ReceptionLeadSourceId;

            // Пользовательские поля лида - по кодам из настроек интеграции
            Dictionary<string, string>? codes = integration.ReceptionLeadUserFieldCodes;
            // Without configured codes, none of the user fields below can be mapped, so the method
            // returns early.
            if (codes == null || codes.Count == 0)
                return fields; // пользовательские поля не настроены - поля лида только стандартные Bitrix24

            AddList(fields, codes, "MANAGER", rec.Manager);
            AddText(fields, codes, "CREATED", rec.DateTimeAdded.ToString("yyyy-MM-dd HH:mm:ss"));
            if (rec.ReceptionStartPlan.HasValue)
                AddText(fields, codes, "PLAN_DATETIME", rec.ReceptionStartPlan.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            // A duration of zero or less is passed as null, which AddText skips.
            AddText(fields, codes, "DURATION", rec.DurationMinutes > 0 ? (object)rec.DurationMinutes : null);

            // Списочные поля - ID элемента списка, найденного по значению или XML_ID

            string? statusId = await ResolveLeadEnumValueAsync(apiService, Code(codes, "STATUS"), ReceptionStatusXmlId(rec.Status));
            if (!string.IsNullOrEmpty(statusId))
                AddText(fields, codes, "STATUS", statusId);

            string? typeId = await ResolveLeadEnumValueAsync(apiService, Code(codes, "RECEPTION_TYPE"), "PRIMARY");
            if (!string.IsNullOrEmpty(typeId))
                AddText(fields, codes, "RECEPTION_TYPE", typeId);

            if (!string.IsNullOrEmpty(rec.BranchName))
            {
                string? branchId = await ResolveLeadEnumValueAsync(apiService, Code(codes, "BRANCH"), rec.BranchName);
                if (!string.IsNullOrEmpty(branchId)) AddText(fields, codes, "BRANCH", branchId);
            }

            if (!string.IsNullOrEmpty(rec.Chair))
            {
                string? chairId = await ResolveLeadEnumValueAsync(apiService, Code(codes, "CHAIR"), rec.Chair);
                if (!string.IsNullOrEmpty(chairId)) AddText(fields, codes, "CHAIR", chairId);
            }

            AddText(fields, codes, "RECEPTION_ID", rec.ID);
            if (rec.AppealID > 0)
                AddText(fields, codes, "APPEAL_ID", rec.AppealID);

            // Врач на приёме
            string? doctorName = ResolveDoctorName(rec, database, logger);
            if (!string.IsNullOrEmpty(doctorName))
                AddText(fields, codes, "DOCTOR", doctorName);

            // Тема и комментарий приёма
            if (!string.IsNullOrWhiteSpace(rec.Topic))
                AddText(fields, codes, "TOPIC", rec.Topic);
            if (!string.IsNullOrWhiteSpace(rec.ReceptionComment))
                AddText(fields, codes, "COMMENT", rec.ReceptionComment);

            // Рекомендации и примечание: при настроенных полях медкарты - текст из медкарты
            string? recommend = rec.Recommendations;
            // When medical card fields are configured, their text replaces rec.Recommendations
            // entirely, and an empty text then writes nothing.
            if (integration.RecommendationToReceptionCustoms?.Count > 0)
            {
                Reception receptionModel = new Reception(database, logger);
                recommend = receptionModel.GetMedicalCardTextByCustomsIds(integration.RecommendationToReceptionCustoms, rec.ID);
            }
            if (!string.IsNullOrEmpty(recommend)) AddList(fields, codes, "RECOMMEND", recommend);

            string? note = rec.ReceptionNote;
            // The note follows the same rule as the recommendations, using the note's own medical
            // card field IDs.
            if (integration.NoteToReceptionCustoms?.Count > 0)
            {
                Reception receptionModel = new Reception(database, logger);
                note = receptionModel.GetMedicalCardTextByCustomsIds(integration.NoteToReceptionCustoms, rec.ID);
            }
            if (!string.IsNullOrEmpty(note)) AddList(fields, codes, "NOTE", note);

            return fields;
        }

        // Код поля лида по ключу; несопоставленные и служебные коды дают null - поле не пишется.
        private static string? Code(Dictionary<string, string> codes, string key) =>
            codes.TryGetValue(key, out var code) && ReceptionLeadFieldCatalog.IsWritableCode(code) ? code : null;

        /// <summary>
        /// A null value or an unmapped key adds nothing, and a code that is already present is
        /// overwritten with the new value.
        /// </summary>
        private static void AddText(Dictionary<string, object> fields, Dictionary<string, string> codes, string key, object? value)
        {
            if (value == null) return;
            var code = Code(codes, key);
            if (code != null) fields[code] = value;
        }

        /// <summary>
        /// It also skips blank or whitespace strings, which AddText alone would still write.
        /// </summary>
        private static void AddList(Dictionary<string, object> fields, Dictionary<string, string> codes, string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            AddText(fields, codes, key, value);
        }

        private async Task<string?> ResolveLeadEnumValueAsync(Bitrix24ApiService apiService, string? fieldCode, string? value)
        {
            // An empty string rather than null is returned for an unmapped field or a blank value,
            // and callers check IsNullOrEmpty, so both mean "do not write".
            if (string.IsNullOrEmpty(fieldCode) || string.IsNullOrWhiteSpace(value)) return string.Empty;

            List<EnumListItem> items = await apiService.GetEnumerationItemsAsync(fieldCode!);
            // A match on the item's display value takes precedence, and the XML_ID is tried only
            // when no display value matches; both comparisons use TextNormalize.SameName.
            EnumListItem? found = items.FirstOrDefault(i => TextNormalize.SameName(i.Value, value!))
                                  ?? items.FirstOrDefault(i => TextNormalize.SameName(i.XmlId, value!));
            if (found != null && !string.IsNullOrEmpty(found.Id)) return found.Id;

            // Misses are logged to the service's own _logger with the normalized value and the
            // item count, to help diagnose why the list has no matching item.
            _logger.DoLog($"Bitrix24: в поле лида {fieldCode} нет элемента со значением " +
                          $"'{TextNormalize.NormalizeName(value!)}' (элементов списка: {items.Count})" +
                          $" - значение не записано", Logger.Types.WARNING);
            return string.Empty;
        }
    }
}
