/*
 * Part of the settings page that loads contact and deal custom fields and pipeline stages from
 * Bitrix24 and maps IDENT staff to portal users. It also handles the default observer, the
 * assigned-user choices and the reception status mapping keys. LoadPortalUsersAsync fills
 * portalUsers and then calls LoadStaffMappingAsync, which builds the mapping rows from IDENT
 * staff, saved bindings and name-based suggestions. The row handlers change a row in place and
 * persist it through SaveStaffMappingAsync. portalUsers is shared state: DescribePortalUser,
 * DefaultObserverName and AssignedHint all read it, so their text depends on users having been
 * loaded first.
 */
using Microsoft.AspNetCore.Components;
using PriteNix.ident;
using PriteNix.ident.Models;
using PriteNix.bitrix24.Services;
using PriteNix.bitrix24.Models;
using PriteNix.Models;

namespace PriteNix.Components.Pages
{
    public partial class Settings : ComponentBase
    {
        /// <summary>
        /// Rebuilds customFields from contact fields and leadCustomFields from deal fields. Errors
        /// inside one field are logged and only that field is skipped; an error outside the loops
        /// sets the mapping status instead. StateHasChanged runs in both cases, so the page redraws
        /// even when loading fails.
        /// </summary>
        private async Task LoadBitrixCustomFields()
        {
            try
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                // With no integration the method returns before the final StateHasChanged, and
                // both field lists keep their previous contents.
                if (integration == null) return;

                // The list is reset before the request, so a failure afterwards leaves it empty or
                // partly filled rather than stale.
                customFields = new List<CustomField>();
                
                var fields = await Bitrix24ApiService.GetContactCustomFieldsAsync(integration.AccessToken);
                if (fields != null && fields.Count > 0)
                {
                    foreach (var field in fields)
                    {
                        try
                        {
                            dynamic f = field;
                            // Each field is read as a string-keyed dictionary; a field that cannot
                            // be cast throws and is skipped by the per-field catch.
                            var fieldDict = (IDictionary<string, object>)f;
                            
                            // A missing or null id gives int.Parse a null, which throws, so such a
                            // field lands in the catch below and is not added.
                            var fieldId = int.Parse(fieldDict.ContainsKey("id") ? fieldDict["id"]?.ToString() : null);
                            var fieldName = fieldDict.ContainsKey("name") ? fieldDict["name"]?.ToString() : null;
                            var fieldCode = fieldDict.ContainsKey("code") ? fieldDict["code"]?.ToString() : null;
                            var fieldType = fieldDict.ContainsKey("type") ? fieldDict["type"]?.ToString() : "text";
                            // Reads "multiple" without a key check, so a field lacking it throws
                            // KeyNotFoundException and is skipped like any other parse error.
                            var fieldMultiple = (bool)fieldDict["multiple"];
                            var userTypeId = fieldDict.ContainsKey("userTypeId") ? fieldDict["userTypeId"]?.ToString() : null;
                            
                            // An id of 0 or an empty name drops the field silently, without a log
                            // entry.
                            if (fieldId != 0 && !string.IsNullOrEmpty(fieldName))
                            {
                                customFields.Add(new CustomField
                                {
                                    Id = fieldId,
                                    Name = fieldName,
                                    Code = fieldCode,
                                    Type = fieldType ?? "text",
                                    Multiple = fieldMultiple,
                                    UserTypeId = userTypeId ?? ""
                                });
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            _logger.DoLog("Error parsing field: " + fieldEx.Message, Logger.Types.INFO);
                        }
                    }
                }
                
                // Fields from GetDealCustomFieldsAsync go into leadCustomFields. Unlike the
                // contact loop, ids here are parsed with TryParse, so a non-numeric id is skipped
                // without an exception.
                leadCustomFields = new List<CustomField>();
                var dealFields = await Bitrix24ApiService.GetDealCustomFieldsAsync(integration.AccessToken);
                if (dealFields != null && dealFields.Count > 0)
                {
                    foreach (var field in dealFields)
                    {
                        try
                        {
                            dynamic f = field;
                            var fieldDict = (IDictionary<string, object>)f;
                            
                            string fieldIdStr = fieldDict.ContainsKey("id") ? fieldDict["id"]?.ToString() : null;
                            string fieldName = fieldDict.ContainsKey("name") ? fieldDict["name"]?.ToString() : null;
                            string fieldCode = fieldDict.ContainsKey("code") ? fieldDict["code"]?.ToString() : null;
                            string fieldType = (fieldDict.ContainsKey("type") ? fieldDict["type"]?.ToString() : null) ??
                                               (fieldDict.ContainsKey("TYPE") ? fieldDict["TYPE"]?.ToString() : "text");
                            fieldType = fieldType ?? "text";
                            
                            if (!string.IsNullOrEmpty(fieldIdStr) && !string.IsNullOrEmpty(fieldName))
                            {
                                if (int.TryParse(fieldIdStr, out int fieldId))
                                {
                                    leadCustomFields.Add(new CustomField 
                                    { 
                                        Id = fieldId, 
                                        Name = fieldName, 
                                        Code = fieldCode ?? string.Empty, 
                                        Type = fieldType
                                    });
                                }
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            _logger.DoLog("Error parsing deal field: " + fieldEx.Message, Logger.Types.INFO);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the mapping status fields, so a load failure is shown where mapping save
                // results appear.
                mappingSaveOk = false;
                mappingSaveStatus = "Ошибка загрузки полей с портала: " + ex.Message;
            }

            await InvokeAsync(StateHasChanged);
        }
        
        private void OnDealObserversChanged(ChangeEventArgs e)
        {
            // Unboxes e.Value directly, so the event value must be a boxed bool or the cast
            // throws.
            dealObserversEnabled = (bool)e.Value;
        }

        private void OnTerminalStagesChanged(ChangeEventArgs e)
        {
            // Replaces the whole terminal stage selection with the values GetSelectedValues reads
            // from the event.
            terminalStageIds = GetSelectedValues(e);
        }

        // Стадии по воронкам из настроек.
        private async Task LoadAllBitrixStagesAsync()
        {
            var result = new List<Status>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only the first-visit and repeat-visit pipelines are read, in that order; a negative
            // id means the pipeline is not configured and is skipped.
            foreach (int pipelineId in new[] { receptionPipelineId, repeatReceptionPipelineId })
            {
                if (pipelineId < 0) continue;

                try
                {
                    // The integration is fetched inside the loop, so a missing token skips each
                    // pipeline and leaves the result empty.
                    var integration = await BitrixSettingsService.GetIntegrationAsync();
                    if (integration == null || string.IsNullOrEmpty(integration.AccessToken)) continue;

                    var stages = await Bitrix24ApiService.GetStagesByPipelineAsync(
                        integration.AccessToken, pipelineId);

                    foreach (dynamic stage in stages)
                    {
                        string sid = stage.id?.ToString();
                        // HashSet.Add returns false for an id already seen, ignoring case. When
                        // both pipeline ids are equal, for example 3 and 3, the second pass adds
                        // nothing, and a shared stage keeps the label of the first pipeline.
                        if (string.IsNullOrEmpty(sid) || !seen.Add(sid)) continue;

                        result.Add(new Status
                        {
                            Id = sid,
                            Name = string.Format("{0} (воронка {1})", stage.name, pipelineId)
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one pipeline is only logged, and the loop continues with the
                    // next pipeline.
                    _logger.DoLog($"Не удалось загрузить стадии воронки {pipelineId}: {ex.Message}",
                        Logger.Types.INFO);
                }
            }

            // Assigned even when empty, so the previous stage list is always replaced.
            bitrixAllStages = result;
        }

        /// <summary>
        /// Loads portal users, then rebuilds the staff rows even if loading users failed. In that
        /// case the rows still appear, just without suggestions and with ID-only names. The finally
        /// block clears the loading flag on every path.
        /// </summary>
        private async Task LoadPortalUsersAsync()
        {
            isLoadingPortalUsers = true;
            staffMapStatus = string.Empty;
            staffMapStatusOk = true;

            try
            {
                try
                {
                    var integration = await BitrixSettingsService.GetIntegrationAsync();
                    if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
                    {
                        staffMapStatus = "Сначала подключите Bitrix24";
                        staffMapStatusOk = false;
                    }
                    else
                    {
                        portalUsers = await Bitrix24ApiService.GetPortalUsersAsync();
                        // An empty user list counts as a failure for the status colour, although
                        // no exception occurred.
                        staffMapStatus = portalUsers.Count > 0
                            ? $"Загружено пользователей портала: {portalUsers.Count}"
                            : "Портал не вернул ни одного пользователя";
                        staffMapStatusOk = portalUsers.Count > 0;
                    }
                }
                catch (Exception ex)
                {
                    portalUsers = new List<PortalUser>();
                    staffMapStatusOk = false;
                    // Any error message containing "scope" is treated as a missing user_brief
                    // permission and gets the longer hint; other errors are shown as they are.
                    staffMapStatus = ex.Message.Contains("scope", StringComparison.OrdinalIgnoreCase)
                        ? "Не хватает прав: приложению нужен скоуп user_brief (Разработчикам → Другое → Права приложения). Без него сопоставление заполняется вручную из списка ниже."
                        : "Не удалось загрузить пользователей: " + ex.Message;
                }

                // Runs after portalUsers is set, because row suggestions and user names are
                // computed from it.
                await LoadStaffMappingAsync();
            }
            finally
            {
                isLoadingPortalUsers = false;
            }
        }

        /// <summary>
        /// Builds one row per IDENT staff member, joining saved bindings by StaffId and suggesting
        /// a portal user for unmapped staff. Any exception, including a duplicate StaffId in the
        /// saved bindings making ToDictionary throw, empties the table and reports the error.
        /// </summary>
        private async Task LoadStaffMappingAsync()
        {
            try
            {
                var connString = await BitrixSettingsService.GetSqlConnectionStringAsync();
                var dbase = new Database(connString, _logger);
                var staffService = new Staff(dbase, _logger);
                var staffList = staffService.List();

                var savedBindings = await StaffUserMapService.BuildRowsAsync();
                var savedByStaff = savedBindings.ToDictionary(r => r.StaffId, r => r.UserId);

                var rows = new List<StaffMappingRow>();

                foreach (var staff in staffList.Staff)
                {
                    // Staff without a positive ID cannot be saved (see SaveStaffMappingAsync), so
                    // they are left out of the table.
                    if (staff.ID <= 0) continue;

                    // Trim removes only the outer spaces, so a blank middle part leaves a double
                    // space inside. For example, surname "A", name "" and patronymic "B" give "A
                    // B".
                    string fullName = $"{staff.Surname} {staff.Name} {staff.Patronymic}".Trim();
                    if (string.IsNullOrWhiteSpace(fullName)) continue;

                    // A missing binding and a binding saved with user 0 both give userId 0.
                    int userId = savedByStaff.TryGetValue(staff.ID, out var saved) ? saved : 0;

                    var row = new StaffMappingRow
                    {
                        StaffId = staff.ID,
                        StaffName = fullName,
                        UserId = userId,
                        IsSaved = savedByStaff.ContainsKey(staff.ID)
                    };

                    // Suggestions are made only for rows without a user and only when portal users
                    // are loaded; the first candidate from FindCandidates is taken.
                    if (userId == 0 && portalUsers.Count > 0)
                    {
                        var match = StaffUserMapService.FindCandidates(
                            staff.Surname, staff.Name, staff.Patronymic, portalUsers).FirstOrDefault();
                        if (match != null)
                        {
                            row.SuggestedUserId = match.Id;
                            row.SuggestedUserName = match.FullName;
                        }
                    }

                    row.UserName = DescribePortalUser(row.UserId);
                    rows.Add(row);
                }

                // Rows are sorted by full name using the current culture, ignoring case.
                rows.Sort((a, b) => string.Compare(a.StaffName, b.StaffName,
                    StringComparison.CurrentCultureIgnoreCase));
                staffMappingRows = rows;
            }
            catch (Exception ex)
            {
                staffMappingRows = new List<StaffMappingRow>();
                staffMapStatusOk = false;
                staffMapStatus = "Не удалось загрузить сотрудников IDENT: " + ex.Message;
            }
        }

        /// <summary>
        /// Turns a user id into display text. An id of 0 or less reads as unmapped. An id missing
        /// from portalUsers is still shown, for example "ID 15 — нет среди пользователей портала"
        /// when the list has not been loaded.
        /// </summary>
        private string DescribePortalUser(int userId)
        {
            if (userId <= 0) return "Не сопоставлен";

            var user = portalUsers.FirstOrDefault(u => u.Id == userId);
            return user != null ? $"{user.FullName} (ID {user.Id})" : $"ID {userId} — нет среди пользователей портала";
        }

        /// <summary>
        /// Persists one row and sets the status message. There is no catch here, so an exception
        /// from the settings service passes to the calling event handler and the status is not
        /// updated.
        /// </summary>
        private async Task SaveStaffMappingAsync(StaffMappingRow row, string message)
        {
            if (row.StaffId <= 0)
            {
                staffMapStatusOk = false;
                staffMapStatus = "У сотрудника не задан ID в IDENT - строка не сохранена";
                return;
            }

            // Saving UserId 0 stores the staff member as unmapped, which is how clearing works.
            await BitrixSettingsService.SetStaffUserMappingAsync(row.StaffId, row.UserId);

            staffMapStatusOk = true;
            staffMapStatus = row.UserId > 0
                ? $"{message}: {row.StaffName} -> {DescribePortalUser(row.UserId)}"
                : $"{message}: {row.StaffName} не сопоставлен";
        }

        private async Task OnStaffUserChanged(StaffMappingRow row, ChangeEventArgs e)
        {
            // A value that does not parse leaves the row unchanged and nothing is saved; the
            // option "0" parses and clears the mapping.
            if (!int.TryParse(e.Value?.ToString(), out var userId)) return;

            row.UserId = userId;
            row.IsSaved = userId > 0;
            row.UserName = DescribePortalUser(userId);
            await SaveStaffMappingAsync(row, "Сохранено");
        }

        private async Task OnApplySuggestion(StaffMappingRow row)
        {
            // Does nothing when the row has no suggestion.
            if (row.SuggestedUserId <= 0) return;
            row.UserId = row.SuggestedUserId;
            row.IsSaved = true;
            row.UserName = DescribePortalUser(row.UserId);
            await SaveStaffMappingAsync(row, "Сохранено по подсказке");
        }

        private async Task OnClearStaffMapping(StaffMappingRow row)
        {
            // The row is reset locally before saving, so the table shows the cleared state even if
            // the save then throws.
            row.UserId = 0;
            row.IsSaved = false;
            row.UserName = DescribePortalUser(0);
            await SaveStaffMappingAsync(row, "Сопоставление снято");
        }

        private async Task OnDefaultObserverChanged(ChangeEventArgs e)
        {
            // defaultObserverUserId changes only after the save succeeds, so a failed save keeps
            // the old value while the select may show the new one.
            if (!int.TryParse(e.Value?.ToString(), out var userId)) return;

            defaultObserverStatus = "";
            try
            {
                await BitrixSettingsService.SaveDefaultObserverUserIdAsync(userId);
                defaultObserverUserId = userId;
                defaultObserverStatusOk = true;
                defaultObserverStatus = userId > 0
                    ? "Сохранено. Врачи без сопоставления будут наблюдателем сделки."
                    : "Сохранено. Сотрудник по умолчанию не назначается.";
            }
            catch (Exception ex)
            {
                defaultObserverStatusOk = false;
                defaultObserverStatus = "Не удалось сохранить: " + ex.Message;
            }
        }

        private string DefaultObserverName
        {
            get
            {
                // Returns empty text for no default observer, unlike DescribePortalUser, which
                // returns an "unmapped" label.
                if (defaultObserverUserId <= 0) return string.Empty;

                var user = portalUsers.FirstOrDefault(u => u.Id == defaultObserverUserId);
                return user != null ? $"{user.FullName} (ID {user.Id})" : $"ID {defaultObserverUserId} — нет среди пользователей портала";
            }
        }

        private void OnAssignedChanged(ChangeEventArgs e, bool isPrimary)
        {
            if (!int.TryParse(e.Value?.ToString(), out int userId)) return;

            // isPrimary picks the first-visit field, otherwise the repeat-visit field. Only the
            // page state changes here; nothing is saved.
            if (isPrimary) receptionPrimaryAssignedUserId = userId;
            else receptionRepeatAssignedUserId = userId;
        }

        private void OnContactAssignedChanged(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out int userId)) return;
            contactAssignedUserId = userId;
        }

        private void OnLeadAssignedChanged(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out int userId)) return;
            leadAssignedUserId = userId;
        }

        /// <summary>
        /// Hint text switches on whether portalUsers is loaded.
        /// </summary>
        private string AssignedHint => portalUsers.Count == 0
            ? "Список сотрудников портала не загружен. Нажмите «Загрузить сотрудников из портала» в блоке сопоставления - без него выбрать ответственного нельзя."
            : "Ставится только при создании: если менеджер потом переназначит сделку или контакт, программа это перезаписывать не будет.";

        /// <summary>
        /// Writes 0 only for rows that have a user, one awaited call at a time, and then resets
        /// every row locally. For example, with 5 rows of which 2 are mapped, it makes 2 save calls
        /// and reports 2. If a save throws partway, the loop stops and no row is reset.
        /// </summary>
        private async Task OnClearAllStaffMappings()
        {
            int mapped = staffMappingRows.Count(r => r.UserId > 0);
            if (mapped == 0)
            {
                staffMapStatusOk = true;
                staffMapStatus = "Сопоставлений нет - очищать нечего";
                return;
            }

            foreach (var row in staffMappingRows.Where(r => r.UserId > 0))
                await BitrixSettingsService.SetStaffUserMappingAsync(row.StaffId, 0);

            foreach (var row in staffMappingRows)
            {
                row.UserId = 0;
                row.IsSaved = false;
                row.UserName = DescribePortalUser(0);
            }

            staffMapStatusOk = true;
            staffMapStatus = $"Сопоставление снято со всех сотрудников: {mapped}. " +
                             "Врачей нужно назначить заново - наблюдателем сделки пока никто не станет.";
            _logger.DoLog($"Bitrix24: очищено сопоставление {mapped} сотрудников IDENT по команде администратора",
                Logger.Types.INFO);
        }

        /// <summary>
        /// Adds an empty string for each ReceptionRecord.Statuses value missing from the dictionary
        /// and leaves existing entries untouched, so every status has a key.
        /// </summary>
        private static void EnsureStatusKeys(Dictionary<int, string> mapping)
        {
            foreach (ReceptionRecord.Statuses status in Enum.GetValues<ReceptionRecord.Statuses>())
            {
                if (!mapping.ContainsKey((int)status))
                    mapping[(int)status] = "";
            }
        }

        /// <summary>
        /// True only for Bitrix24 with two configured pipelines that differ and single-pipeline
        /// mode off. For example, ids 2 and 5 give true, while 2 and 2, or -1 and 5, give false.
        /// </summary>
        private bool NeedSeparateStageMapping =>
            selectedCrmType == CrmType.Bitrix24 && !receptionSinglePipeline &&
            receptionPipelineId >= 0 && repeatReceptionPipelineId >= 0 &&
            receptionPipelineId != repeatReceptionPipelineId;

        private static string GetMappingValue(Dictionary<int, string> mapping, int statusKey)
        {
            // A missing key and an empty value both give "0". For example, a status never mapped
            // reads as "0".
            if (!mapping.TryGetValue(statusKey, out var value) || string.IsNullOrEmpty(value)) return "0";
            return value;
        }

        /// <summary>
        /// Fills missing status keys in all three mappings (common, first-visit and repeat-visit),
        /// so each one has an entry for every status.
        /// </summary>
        private void InitializeReceptionStatusMapping()
        {
            EnsureStatusKeys(receptionStatusMapping);
            EnsureStatusKeys(primaryStatusMapping);
            EnsureStatusKeys(repeatStatusMapping);
        }
    }
}
