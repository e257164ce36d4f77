/*
 * Builds the Bitrix24 deal that mirrors a clinic reception and adjusts it afterwards.
 * BuildDealFieldsAsync puts standard deal fields, mapped UF_CRM_* user fields, list-field value
 * ids and a services comment into one dictionary, using the service, sum and discount helpers and
 * ResolveDealEnumValueAsync. ApplyDealTagsAsync may add TAGS to that same dictionary, and the
 * caller sends it. ShouldKeepCurrentStageAsync and TrySetDoctorObserverAsync each make their own
 * API calls. SyncReceptionPaidAmountsAsync runs apart from these: it finds patients whose payments
 * changed since a stored mark, writes the paid amounts to the deals of their orders' receptions,
 * and skips deals listed in _syncedDealIdsInCurrentRun. The fields _warnedChairMisses,
 * _dealFieldsLoggedAt and _syncedDealIdsInCurrentRun keep state between calls.
 */
namespace PriteNix.bitrix24.Services
{
    using Reception = PriteNix.ident.Reception;
    using Database = PriteNix.ident.Database;
    using ReceptionRecord = PriteNix.ident.Models.ReceptionRecord;
    using OrderServiceRecord = PriteNix.ident.Models.OrderServiceRecord;
    using OrderPayments = PriteNix.ident.OrderPayments;
    using TextNormalize = PriteNix.ident.TextNormalize;
    using DealFieldCatalog = PriteNix.bitrix24.Models.DealFieldCatalog;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Data.SqlClient;
    using System.Data;

    /// <summary>Фоновый сервис синхронизации с Bitrix24.</summary>
    public partial class Bitrix24SyncService : BackgroundService
    {

        /// <summary>
        /// Теги сделки приёма: при отмене записи/переносе тег при необходимости добавляется
        /// (пробелы по краям снимаются)
        /// </summary>
        private async Task ApplyDealTagsAsync(
            string accessToken, 
            Bitrix24ApiService apiService, 
            int dealId, 
            ReceptionRecord rec, 
            bitrix24.Models.Bitrix24Integration integration, 
            Dictionary<string, object> dealFields,
            bool isNew)
        {
            // Only cancelled (DELETED) or transferred receptions are tagged. For any other status
            // dealFields gets no TAGS key, so the deal's tags are not sent at all.
            if (rec.Status != ReceptionRecord.Statuses.DELETED &&
                rec.Status != ReceptionRecord.Statuses.TRANSFERED)
            {
                return;
            }

            // A TRANSFERED status, or a DELETED one whose cancel reason passes
            // IsTransferCancellation, takes TransferTag; any other DELETED reception takes
            // CancelTag.
            var tag = IsTransferCancellation(rec) ? integration.TransferTag : integration.CancelTag;
            // A blank tag in the settings turns tagging off for that case.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }
            tag = tag.Trim();

            // The list becomes the whole TAGS value, so for an existing deal it starts from the
            // tags already on the deal. For a new deal, or a dealId of 0 or less, it starts empty.
            var tags = new List<string>();
            if (!isNew && dealId > 0)
            {
                try
                {
                    tags.AddRange(await apiService.GetDealTagsAsync(accessToken, dealId));
                }
                catch (Exception ex)
                {
                    _logger.DoLog($"Bitrix24: не удалось прочитать теги сделки {dealId}: {ex.Message}", Logger.Types.INFO);
                    // не перезаписываем теги вслепую - иначе исчезнут чужие теги
                    return;
                }
            }

            // The duplicate check ignores case. If the tag is already there, TAGS is left out of
            // dealFields and the deal's tags are not rewritten.
            if (tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            tags.Add(tag);
            // No API call is made here; the tag list reaches Bitrix24 only when the caller sends
            // dealFields.
            dealFields["TAGS"] = tags;
            _logger.DoLog($"Сделка {dealId}: тег «{tag}» (причина: {rec.CancelReason})", Logger.Types.INFO);
        }

        /// <summary>Отмена записи оформлена как DELETED или TRANSFERED, но по смыслу - перенос</summary>
        private static bool IsTransferCancellation(ReceptionRecord rec)
        {
            // A TRANSFERED status counts as a transfer whatever the cancel reason says.
            if (rec.Status == ReceptionRecord.Statuses.TRANSFERED)
            {
                return true;
            }
            if (rec.Status != ReceptionRecord.Statuses.DELETED)
            {
                return false;
            }
            // The reason is matched as a substring, ignoring case. A null or blank reason counts
            // as a plain cancellation.
            return !string.IsNullOrWhiteSpace(rec.CancelReason) &&
                   rec.CancelReason.Contains("еренос", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Защита терминальной стадии: если сделка уже на одной из терминальных стадий
        /// (TerminalStageIds), а рассчитанная стадия другая - сделка остаётся на текущей
        /// стадии (откат блокируется).
        /// </summary>
        private async Task<bool> ShouldKeepCurrentStageAsync(
            string accessToken,
            Bitrix24ApiService apiService,
            int dealId,
            string desiredStageId,
            bitrix24.Models.Bitrix24Integration integration)
        {
            var terminal = integration.TerminalStageIds;
            // With no terminal stages configured, nothing is protected and the calculated stage is
            // used.
            if (terminal == null || terminal.Count == 0)
            {
                return false;
            }
            string current;
            try
            {
                // The current stage is read from Bitrix24 with one request on each check.
                current = await apiService.GetDealStageAsync(accessToken, dealId);
            }
            catch (Exception ex)
            {
                // не получилось прочитать текущую стадию - защиту не применяем
                _logger.DoLog($"Bitrix24: не удалось прочитать стадию сделки {dealId}: {ex.Message}", Logger.Types.INFO);
                return false;
            }
            // An empty current stage, or one equal to the desired stage (ignoring case), gives the
            // guard nothing to block.
            if (string.IsNullOrEmpty(current) || string.Equals(current, desiredStageId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The guard returns true only when the deal sits on a terminal stage and a different
            // stage was calculated. With terminal {"C1:WON"}: current "C1:WON" and desired
            // "C1:NEW" keeps the stage, while current "C1:NEW" and desired "C1:WON" lets the deal
            // move onto the terminal stage.
            if (!terminal.Any(s => string.Equals(s, current, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            _logger.DoLog(
                $"Сделка {dealId}: стадия {current} защищена от отката " +
                $"(рассчитывалась {desiredStageId})",
                Logger.Types.INFO);
            return true;
        }

        /// <summary>
        /// Добавляет в наблюдатели сделки сотрудника Bitrix24, сопоставленного с врачом приёма.
        /// </summary>
        private async Task TrySetDoctorObserverAsync(
            string accessToken,
            Bitrix24ApiService apiService,
            bitrix24.Models.Bitrix24Integration integration,
            ReceptionRecord rec,
            int dealId,
            Bitrix24SettingsService settingsService,
            Logger logger)
        {
            // The feature flag and a positive DoctorID are both required before any lookup.
            if (!integration.DealObserversEnabled)
            {
                return;
            }
            if (rec.DoctorID <= 0)
            {
                return;
            }

            // A result of 0 or less means the doctor has no portal user, so no observer is added.
            // The doctor's name can still reach the deal as text through the DOCTOR field in
            // BuildDealFieldsAsync.
            var portalUserId = settingsService.ResolvePortalUserId(integration, rec.DoctorID);
            var usedDefault = false;
            if (portalUserId <= 0)
            {
                logger.DoLog(
                    $"Приём {rec.ID}: врач (ID {rec.DoctorID}) не сопоставлен с пользователем " +
                    "Bitrix24 и сотрудник по умолчанию не задан - ФИО врача записано в поле сделки",
                    Logger.Types.INFO);
                return;
            }
            if (usedDefault)
            {
                logger.DoLog(
                    $"Приём {rec.ID}: врач (ID {rec.DoctorID}) не сопоставлен - наблюдателем " +
                    $"назначен сотрудник по умолчанию (ID {portalUserId})",
                    Logger.Types.INFO);
            }
            // Exceptions from AddDealObserverAsync are not caught here and go to the caller.
            await apiService.AddDealObserverAsync(accessToken, dealId, portalUserId);
        }

        /// <summary>
        /// Формирует поля сделки Bitrix24 из приёма: воронка, стадия, контакт (CONTACT_ID),
        /// ответственный, бюджет, даты, комментарий со списком услуг и пользовательские
        /// поля приёма согласно сопоставлению из настроек
        /// </summary>
        private async Task<Dictionary<string, object>> BuildDealFieldsAsync(
            bitrix24.Models.Bitrix24Integration integration,
            ReceptionRecord rec,
            string dealName,
            int contactId,
            string stageId,
            string originId,
            Database database,
            Logger logger,
            Bitrix24ApiService apiService,
            int pipelineId,
            bool isPrimaryReception)
        {
            // These five fields are set on every call, with the given values even when they are 0
            // or null.
            var fields = new Dictionary<string, object>
            {
                { "TITLE", dealName },
                { "CATEGORY_ID", pipelineId },
                { "STAGE_ID", stageId },
                { "CONTACT_ID", contactId },
                { "ORIGIN_ID", originId }
            };
            // ответственный - сотрудник отдела (первичный/повторные)
            var assignedUserId = integration.ReceptionAssignedUserFor(isPrimaryReception);
            // A value of 0 or less leaves ASSIGNED_BY_ID out of the request.
            if (assignedUserId > 0)
            {
                fields["ASSIGNED_BY_ID"] = assignedUserId;
            }
            // The total is the sum of the services' TotalPrice values, sent as a double. A zero
            // total leaves OPPORTUNITY out.
            var total = GetReceptionTotalSum(rec);
            if (total > 0)
            {
                fields["OPPORTUNITY"] = (double)total;
            }

            // дата начала - плановое начало приёма (иначе дата создания),
            // дата закрытия - фактическое окончание (иначе плановое)
            fields["BEGINDATE"] = (rec.ReceptionStartPlan ?? rec.DateTimeAdded).ToString("yyyy-MM-dd");
            // Only the date part is kept, as yyyy-MM-dd. CLOSEDATE is left out when neither an
            // actual nor a planned end is known.
            var closeDate = rec.ReceptionEnded ?? rec.ReceptionEndedPlan;
            if (closeDate != null)
            {
                fields["CLOSEDATE"] = closeDate.Value.ToString("yyyy-MM-dd");
            }

            // Наполняем комментарий с услугами
            var serviceLines = BuildServiceLines(rec);
            // The comment is empty when the reception has no services, and COMMENTS is then not
            // sent.
            var servicesComment = BuildServicesComment(rec, serviceLines);
            if (!string.IsNullOrEmpty(servicesComment))
            {
                fields["COMMENTS"] = servicesComment;
            }

            // Пользовательские поля сделки: ключ поля -> код UF_CRM_* из настроек
            var codes = integration.DealUserFieldCodes;
            // Without a field mapping, no UF_CRM_* values are written and no list lookups or API
            // calls are made.
            if (codes != null && codes.Count > 0)
            {
                // SetDealTextField drops null or whitespace values, and SetDealField drops only
                // null. Both skip keys whose mapped code is missing or rejected by
                // DealFieldCatalog.IsWritableCode.
                SetDealTextField("MANAGER", rec.Manager);
                // CREATED and PLAN_DATETIME carry the full date and time with seconds, unlike
                // BEGINDATE.
                SetDealField("CREATED", rec.DateTimeAdded.ToString("yyyy-MM-dd HH:mm:ss"));
                if (rec.ReceptionStartPlan != null)
                {
                    SetDealField("PLAN_DATETIME", rec.ReceptionStartPlan.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // A duration of 0 or less becomes null and is skipped. The cast to object gives
                // both branches of the conditional one type.
                SetDealField("DURATION", rec.DurationMinutes > 0 ? (object)rec.DurationMinutes : null);

                // Списочные поля сделки (STATUS/RECEPTION_TYPE/BRANCH/CHAIR): код значения
                // берётся из списка поля по тексту или XML_ID
                var statusValue = await ResolveDealEnumValueAsync(apiService, DealFieldCode("STATUS"), ReceptionStatusXmlId(rec.Status));
                if (!string.IsNullOrEmpty(statusValue))
                {
                    SetDealField("STATUS", statusValue);
                }

                // The reception type is sent as PRIMARY or REPEAT, and the lookup matches it by
                // item text or XML_ID.
                var receptionTypeValue = await ResolveDealEnumValueAsync(apiService, DealFieldCode("RECEPTION_TYPE"), isPrimaryReception ? "PRIMARY" : "REPEAT");
                if (!string.IsNullOrEmpty(receptionTypeValue))
                {
                    SetDealField("RECEPTION_TYPE", receptionTypeValue);
                }

                if (!string.IsNullOrEmpty(rec.BranchName))
                {
                    // The branch name is matched by text first and then by XML_ID.
                    var branchValue = await ResolveDealEnumValueAsync(apiService, DealFieldCode("BRANCH"), rec.BranchName);
                    if (!string.IsNullOrEmpty(branchValue))
                    {
                        SetDealField("BRANCH", branchValue);
                    }
                }
                if (!string.IsNullOrEmpty(rec.Chair))
                {
                    // кресло без совпадения в списке поля не записывается - в журнал
                    // одно предупреждение на кресло до перезапуска сервиса
                    var chairValue = await ResolveDealEnumValueAsync(apiService, DealFieldCode("CHAIR"), rec.Chair);
                    if (!string.IsNullOrEmpty(chairValue))
                    {
                        SetDealField("CHAIR", chairValue);
                    }
                    else if (!_warnedChairMisses.Contains(TextNormalize.NormalizeName(rec.Chair)))
                    {
                        var chairName = TextNormalize.NormalizeName(rec.Chair);
                        _warnedChairMisses.Add(chairName);
                        _logger.DoLog(
                            "Bitrix24: кресло «" + chairName + "» не найдено в списке поля сделки (UF_CRM_DB1_REC_CHAIR) - пропущено. Обновите поле на портале.",
                            Logger.Types.INFO);
                    }
                }
                // AMOUNT_DUE and SERVICES_SUM both receive the same services total, and neither is
                // written when the total is zero.
                if (total > 0)
                {
                    SetDealField("AMOUNT_DUE", (double)total);
                    SetDealField("SERVICES_SUM", (double)total);
                }
                // The discount is the sum of the services' Discount values.
                var discount = GetReceptionDiscount(rec);
                if (discount > 0)
                {
                    SetDealField("DISCOUNT", (double)discount);
                }
                // SyncReceptionPaidAmountsAsync later writes this same PAID field from order
                // payments.
                if (rec.PaidAmount > 0)
                {
                    SetDealField("PAID", (double)rec.PaidAmount);
                }
                // RECEPTION_ID is an int and is never null, so it is written whenever its code is
                // mapped and writable.
                SetDealField("RECEPTION_ID", rec.ID);
                if (rec.AppealID > 0)
                {
                    SetDealField("APPEAL_ID", rec.AppealID);
                }

                // ФИО врача текстом - всегда, даже если врач не сопоставлен с пользователем Bitrix24
                var doctorText = ResolveDoctorName(rec, database, logger);
                SetDealTextField("DOCTOR", doctorText);

                SetDealTextField("SERVICE_CODES", rec.ServiceCodes);
                SetDealTextField("TOPIC", rec.Topic);
                // COMMENTS занят списком услуг - комментарий приёма идёт в отдельное поле
                SetDealTextField("COMMENT", rec.ReceptionComment);
                // рекомендации/примечание могут браться из медицинской карты
                // по настроенным шаблонам
                var recommendText = rec.Recommendations;
                // When custom ids are configured, the medical-card text replaces
                // rec.Recommendations entirely. If that text comes back empty, RECOMMEND is not
                // set even when the record has recommendations.
                if (integration.RecommendationToReceptionCustoms?.Count > 0)
                {
                    // A new Reception helper is created for each medical-card lookup.
                    var reception = new Reception(database, logger);
                    recommendText = reception.GetMedicalCardTextByCustomsIds(integration.RecommendationToReceptionCustoms, rec.ID);
                }
                if (!string.IsNullOrEmpty(recommendText))
                {
                    SetDealTextField("RECOMMEND", recommendText);
                }
                var noteText = rec.ReceptionNote;
                // The note follows the same rule as the recommendations: configured custom ids
                // replace ReceptionNote, even with an empty result.
                if (integration.NoteToReceptionCustoms?.Count > 0)
                {
                    var reception = new Reception(database, logger);
                    noteText = reception.GetMedicalCardTextByCustomsIds(integration.NoteToReceptionCustoms, rec.ID);
                }
                if (!string.IsNullOrEmpty(noteText))
                {
                    SetDealTextField("NOTE", noteText);
                }
            }

            // The local functions below capture fields and codes. They are only called inside the
            // block above, where codes is known to be non-null.
            return fields;

            string DealFieldCode(string key)
            {
                // It returns null for a key with no mapping, or for a code DealFieldCatalog will
                // not write. SetDealField then does nothing, and ResolveDealEnumValueAsync returns
                // empty.
                if (!codes.TryGetValue(key, out var code) || !DealFieldCatalog.IsWritableCode(code))
                {
                    return null;
                }
                return code;
            }

            void SetDealField(string key, object value)
            {
                // Only null is dropped here; 0 and other values pass through.
                if (value == null)
                {
                    return;
                }
                var code = DealFieldCode(key);
                if (code != null)
                {
                    // The value is stored under the UF_CRM code and replaces any earlier value for
                    // that code.
                    fields[code] = value;
                }
            }

            void SetDealTextField(string key, string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                SetDealField(key, value);
            }
        }

        /// <summary>Диагностика записи полей сделки (не чаще раза в 10 минут): в журнале видно,
        /// сколько сопоставленных полей реально отправлено в Bitrix24. Если значений ноль или
        /// заметно меньше числа сопоставленных - перечисляются поля без значения</summary>
        private void LogDealFieldsOnce(bitrix24.Models.Bitrix24Integration integration, ReceptionRecord rec, Dictionary<string, object> fields)
        {
            // _dealFieldsLoggedAt is shared by all receptions. Only the first call ten minutes or
            // more after the last log writes anything, judged by local clock time.
            if (DateTime.Now - _dealFieldsLoggedAt < TimeSpan.FromMinutes(10))
            {
                return;
            }
            _dealFieldsLoggedAt = DateTime.Now;
            var mapped = integration.DealUserFieldCodes?.Count ?? 0;
            // Only UF_CRM_ keys are counted, so standard fields such as TITLE are ignored. For
            // example, 12 mapped and 9 sent leads to a list of the mapped keys that have no value.
            var sent = fields.Keys.Count(k => k.StartsWith("UF_CRM_", StringComparison.OrdinalIgnoreCase));
            _logger.DoLog(
                $"Bitrix24: поля сделки (диагностика) - приём {rec.ID}, сопоставлено полей в настройках: {mapped}, " +
                $"отправлено значений в поля сделки: {sent}" +
                (sent == 0 ? " ВНИМАНИЕ: ни одно поле сделки не заполнено - проверьте сопоставление полей в настройках." : string.Empty),
                Logger.Types.INFO);
            // When nothing was sent, the warning alone is logged and no list follows.
            if (sent > 0 && sent < mapped)
            {
                // Mappings with non-writable codes are left out, so this list can be empty even
                // when sent is less than mapped.
                var missing = (integration.DealUserFieldCodes ?? new())
                    .Where(kv => DealFieldCatalog.IsWritableCode(kv.Value) && !fields.ContainsKey(kv.Value))
                    .Select(kv => kv.Key)
                    .ToList();
                if (missing.Count > 0)
                {
                    _logger.DoLog(
                        $"Bitrix24: поля сделки без значения для этого приёма ({missing.Count}): {string.Join(", ", missing)}",
                        Logger.Types.INFO);
                }
            }
        }

        /// <summary>Код значения перечислимого поля сделки по тексту значения.</summary>
        private async Task<string> ResolveDealEnumValueAsync(Bitrix24ApiService apiService, string fieldCode, string value)
        {
            // An empty string, not null, means no value. Callers test the result with
            // IsNullOrEmpty.
            if (string.IsNullOrEmpty(fieldCode) || string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // An empty item list gives an empty result and nothing is logged.
            var items = await apiService.GetEnumerationItemsAsync(fieldCode);
            if (items.Count == 0)
            {
                return string.Empty;
            }
            // Item text is tried before XmlId, both compared with TextNormalize.SameName, and the
            // first matching item wins.
            var match = items.FirstOrDefault(i => TextNormalize.SameName(i.Value, value))
                ?? items.FirstOrDefault(i => TextNormalize.SameName(i.XmlId, value));
            // A matched item whose Id is empty is treated as no match.
            if (match != null && !string.IsNullOrEmpty(match.Id))
            {
                return match.Id;
            }
            // A miss is logged on every call; there is no once-only limit here.
            _logger.DoLog(
                $"Bitrix24: в поле {fieldCode} нет элемента со значением " +
                $"'{TextNormalize.NormalizeName(value)}' - значение не записано",
                Logger.Types.INFO);
            return string.Empty;
        }

        /// <summary>Сопоставление статуса приёма с XML_ID значения списка поля «Статус» сделки.</summary>
        private static string ReceptionStatusXmlId(ReceptionRecord.Statuses status)
        {
            // Each result equals the enum member's name. Statuses not listed fall back to NEW.
            return status switch
            {
                ReceptionRecord.Statuses.NEW => "NEW",
                ReceptionRecord.Statuses.CONFIRMED => "CONFIRMED",
                ReceptionRecord.Statuses.WIN => "WIN",
                ReceptionRecord.Statuses.LOSE => "LOSE",
                ReceptionRecord.Statuses.DELETED => "DELETED",
                ReceptionRecord.Statuses.TRANSFERED => "TRANSFERED",
                ReceptionRecord.Statuses.APPEARED => "APPEARED",
                _ => "NEW",
            };
        }

        /// <summary>Сумма скидок услуг приёма - DISCOUNT для поля «Сумма скидки».</summary>
        private static decimal GetReceptionDiscount(ReceptionRecord reception)
        {
            // A null or empty service list gives a discount of 0.
            if (reception.Services == null || reception.Services.Count == 0)
            {
                return 0m;
            }
            return reception.Services.Sum(s => s.Discount);
        }

        /// <summary>
        /// Строит список услуг приёма с деталями (цена, кол-во, зубы, скидка) для
        /// комментария сделки.
        /// Услуги агрегируются по (наименование, цена): одинаковые услуги по разным
        /// зубам дают одну строку
        /// </summary>
        private List<ReceptionServiceLine> BuildServiceLines(ReceptionRecord reception)
        {
            var lines = new List<ReceptionServiceLine>();
            if (reception.Services == null || !reception.Services.Any())
            {
                return lines;
            }

            // Services are grouped by their trimmed name (a null name becomes empty) and their
            // price. For example, two lines priced 3000 with Count 1 each on different teeth
            // become one line reading 3000.00 x 2 = 6000.00 with the decoded teeth joined. Empty
            // teeth strings are dropped and repeated ones appear once.
            var aggregated = reception.Services
                .GroupBy(s => ((s.Name ?? string.Empty).Trim(), s.Price))
                .Select(g => (
                    Name: g.Key.Item1,
                    Price: g.Key.Price,
                    Count: g.Sum(s => s.Count),
                    TotalPrice: g.Sum(s => s.TotalPrice),
                    Discount: g.Sum(s => s.Discount),
                    Teeth: string.Join(", ", g
                        .Select(s => PriteNix.ident.TeethDecoder.DecodeToString(s.TeethLong))
                        .Where(t => !string.IsNullOrEmpty(t)).Distinct())
                ));

            // GroupBy keeps the order in which each name and price first appears. The F2 amounts
            // use the current culture's number format.
            foreach (var a in aggregated)
            {
                lines.Add(new ReceptionServiceLine
                {
                    Name = a.Name,
                    Detail = $"{a.Price:F2} руб. x {a.Count} = {a.TotalPrice:F2} руб." +
                            (a.Discount > 0 ? $" (Скидка: {a.Discount:F2} руб.)" : "") +
                            (string.IsNullOrEmpty(a.Teeth) ? "" : $" (Зуб: {a.Teeth})"),
                    Total = a.TotalPrice
                });
            }
            return lines;
        }

        /// <summary>
        /// Формирует комментарий со списком услуг из строк приёма
        /// </summary>
        private string BuildServicesComment(ReceptionRecord reception, List<ReceptionServiceLine> serviceLines)
        {
            // No lines gives an empty string, and the caller then leaves COMMENTS out.
            if (serviceLines.Count == 0)
            {
                return string.Empty;
            }
            // The total is summed from reception.Services again, the same way as
            // GetReceptionTotalSum. Services is non-null here because lines exist.
            var totalSum = reception.Services.Sum(s => s.TotalPrice);
            // Each line is indented by two spaces and lines are joined with \n. A blank line comes
            // before the ИТОГО total.
            var servicesText = string.Join("\n", serviceLines
                .Select(l => (object)("  " + l.Text)));
            return servicesText + $"\n\nИТОГО: {totalSum:F2} руб.";
        }

        /// <summary>
        /// Подсчитывает общую сумму услуг
        /// </summary>
        private decimal GetReceptionTotalSum(ReceptionRecord reception)
        {
            // A null or empty service list gives 0, and the caller then leaves out OPPORTUNITY,
            // AMOUNT_DUE and SERVICES_SUM.
            if (reception.Services == null || !reception.Services.Any())
            {
                return 0;
            }
            return reception.Services.Sum(s => s.TotalPrice);
        }

        /// <summary>
        /// Инкрементная синхронизация сумм оплат: пациенты, у которых оплаты (PaymentsIn)
        /// изменены после прошлой синхронизации, - по их заказам обновляется поле
        /// «Фактически полученная сумма» у сделок приёмов. Сделки, уже обновлённые
        /// в текущем синке, пропускаются.
        /// </summary>
        private async Task SyncReceptionPaidAmountsAsync(bitrix24.Models.Bitrix24Integration integration, DateTime startTime, CancellationToken cancellationToken)
        {
            // Сделки этого прогона уже получили сумму; набор очищается, чтобы следующий прогон начал с пустого.
            var syncedThisRun = new HashSet<int>(_syncedDealIdsInCurrentRun);
            _syncedDealIdsInCurrentRun.Clear();
            // Сумма пишется в поле сделки «Фактически получено» (PAID), как и при выгрузке приёма.
            var fieldCode = integration.DealUserFieldCodes != null && integration.DealUserFieldCodes.TryGetValue("PAID", out var paidCode) && DealFieldCatalog.IsWritableCode(paidCode) ? paidCode : null;
            // When PAID is unmapped or not writable, the method returns after the set has been
            // cleared, and the mark is not saved.
            if (string.IsNullOrWhiteSpace(fieldCode))
            {
                _logger.DoLog("Bitrix24: поле «Фактически полученная сумма» не настроено - инкрементная синхронизация оплат пропущена.", Logger.Types.INFO);
                return;
            }

            // A separate DI scope is created so the scoped services and Database live only for
            // this run.
            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
            var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
            var mappingService = scope.ServiceProvider.GetRequiredService<Bitrix24MappingService>();
            var database = scope.ServiceProvider.GetRequiredService<Database>();

            var lastSync = await settingsService.GetLastPaidAmountSyncAsync();
            // Only patients with payment rows changed strictly after the mark are selected, each
            // one once because of DISTINCT.
            var sql = "SELECT DISTINCT [ID_Patients] FROM [dbo].[PaymentsIn]\r\n                                WHERE [DateTimeChanged] > @lastSync AND [ID_Patients] IS NOT NULL";
            var table = database.Query(sql, new[]
            {
                new SqlParameter("@lastSync", SqlDbType.DateTime) { Value = (object)lastSync ?? DateTime.Now }
            });

            var patientIds = new List<int>();
            foreach (DataRow row in table.Rows)
            {
                // Null patient ids are skipped.
                var patientId = row.Field<int?>("ID_Patients");
                if (patientId.HasValue)
                {
                    patientIds.Add(patientId.Value);
                }
            }
            // With no changed payments the mark is saved as at the end, so a new installation
            // (no mark, queried from now) gets one and the next run starts from it.
            if (patientIds.Count == 0)
            {
                _logger.DoLog("Инкрементная синхронизация оплат: изменений нет.", Logger.Types.INFO);
                await settingsService.SaveLastPaidAmountSyncAsync(startTime);
                return;
            }

            // The token is checked only after the query, so a run with no changes still saves the
            // mark even without a token.
            var accessToken = integration.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.DoLog("Bitrix24: AccessToken пуст для инкрементной синхронизация оплат.", Logger.Types.INFO);
                return;
            }

            var updated = 0;
            var skipped = 0;
            foreach (var patientId in patientIds)
            {
                // Cancellation is checked once per patient. The exception it throws leaves the
                // mark unsaved.
                cancellationToken.ThrowIfCancellationRequested();
                var orderPayments = new OrderPayments(database, _logger);
                // GetPaidByOrder gives one paid amount per order id for this patient.
                var paidByOrder = orderPayments.GetPaidByOrder(patientId);
                foreach (var kv in paidByOrder)
                {
                    var orderId = kv.Key;
                    var paidAmount = kv.Value;
                    // Each order is queried on its own to find its reception, and rows with a null
                    // reception id are skipped.
                    var orderSql = "SELECT [ID_Receptions] FROM [dbo].[Orders] WHERE [ID] = @orderId";
                    var receptions = database.Query(orderSql, new[]
                    {
                        new SqlParameter("@orderId", SqlDbType.Int) { Value = orderId }
                    });
                    foreach (DataRow row in receptions.Rows)
                    {
                        var receptionId = row.Field<int?>("ID_Receptions");
                        if (!receptionId.HasValue)
                        {
                            continue;
                        }
                        // Receptions with no mapped deal are skipped; no deal is created here.
                        var dealId = await mappingService.GetReceptionDealIdAsync(receptionId.Value);
                        if (!dealId.HasValue)
                        {
                            continue;
                        }
                        // A deal already filled during this run is counted as skipped and is not
                        // updated again.
                        if (syncedThisRun.Contains(dealId.Value))
                        {
                            skipped++;
                        }
                        else
                        {
                            // Only the paid field is sent. An exception from the update ends the
                            // method before the mark is saved.
                            await apiService.UpdateDealAsync(accessToken, dealId.Value, new Dictionary<string, object>
                            {
                                [fieldCode] = (double)paidAmount
                            });
                            updated++;
                        }
                    }
                }
            }

            // The mark saved is the run's start time, not its end, so payments changed while this
            // run was going are selected again next time. It is saved only when the loop finishes
            // without an exception; the return for an empty token leaves the old mark in place.
            await settingsService.SaveLastPaidAmountSyncAsync(startTime);
            _logger.DoLog(
                $"Инкрементная синхронизация оплат: обновлено {updated} сделок, пропущено {skipped} (уже синхронизированы в этом синке), пациентов {patientIds.Count}.",
                Logger.Types.INFO);
        }

        /// <summary>
        /// The semaphore is disposed before the base BackgroundService cleanup runs, and ?. allows
        /// for a null field.
        /// </summary>
        public override void Dispose()
        {
            _syncSemaphore?.Dispose();
            base.Dispose();
        }

    }
}
