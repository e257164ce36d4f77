/*
 * Part of the Settings page that maps program fields to Bitrix24 custom-field codes and saves
 * those choices. Contact and deal rows are built from ContactFieldCatalog and DealFieldCatalog.
 * Each row shows the code expected for the current prefix and the selected code, which falls back
 * to AutoMarker when nothing is saved. Selection handlers update both the row and a key-to-code
 * dictionary; the mapping save handlers send those dictionaries to BitrixSettingsService, and the
 * refresh handlers rebuild the rows from saved settings, dropping unsaved choices. This part also
 * reads medical-card fields from the IDENT database through the connection string built from the
 * form, and it filters the staff mapping rows by name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using PriteNix.bitrix24.Models;
using PriteNix.ident;

namespace PriteNix.Components.Pages;

public partial class Settings : ComponentBase
{
    /// <summary>
    /// Строка подключения к IDENT из полей формы - обратная к разбору в OnInitializedAsync:
    /// сервер[\экземпляр],порт, база, пользователь, пароль, доверие сертификату.
    /// </summary>
    private string ConnectionString => new SqlConnectionStringBuilder
    {
        DataSource = ServerIp + (string.IsNullOrWhiteSpace(InstanceName) ? "" : "\\" + InstanceName) + "," + Port,
        InitialCatalog = DatabaseName,
        UserID = UserId,
        Password = Password,
        TrustServerCertificate = TrustServerCertificate,
    }.ConnectionString;

    /// <summary>Выбранные значения списка с множественным выбором (или одно значение).</summary>
    private static List<string> GetSelectedValues(ChangeEventArgs e) => e.Value switch
    {
        string value => value.Length > 0 ? new List<string> { value } : new List<string>(),
        System.Collections.IEnumerable values => values.Cast<object>().Select(v => v?.ToString() ?? "").Where(v => v.Length > 0).ToList(),
        _ => new List<string>(),
    };

    /// <summary>Строки сопоставления полей контакта: каталог полей и сохранённые коды.</summary>
    private void LoadIdentFieldRows()
    {
        // Saved codes may be absent, and a null map makes every row start at AutoMarker.
        var codes = bitrixUserFieldCodes ?? new Dictionary<string, string>();
        // Rebuilt from scratch on each call and keyed case-insensitively by catalog key, so
        // unsaved choices are replaced by what is saved.
        identFieldSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        identFieldRows = ContactFieldCatalog.All.Select(def =>
        {
            // A saved code that is missing, empty or whitespace shows as AutoMarker. The same
            // value is written to identFieldSelections, so saving right after loading stores
            // exactly what the rows show.
            string selected = codes.TryGetValue(def.Key, out var code) && !string.IsNullOrWhiteSpace(code) ? code : ContactFieldCatalog.AutoMarker;
            identFieldSelections[def.Key] = selected;
            return new IdentFieldRow
            {
                Key = def.Key,
                Label = def.Label,
                Type = ContactFieldCatalog.TypeLabel(def),
                UserTypeId = def.UserTypeId,
                Multiple = def.Multiple,
                ExpectedCode = ContactFieldCatalog.BuildFieldName(prefix, def),
                SelectedCode = selected,
            };
        }).ToList();
    }

    /// <summary>Пользовательские поля сделок на портале; по ним строятся строки сопоставления.</summary>
    private async Task<List<CustomField>> LoadDealCustomFieldsAsync()
    {
        var integration = await BitrixSettingsService.GetIntegrationAsync();
        // Copies the saved deal mapping into a case-insensitive dictionary before the rows are
        // built, because BuildDealFieldRows reads it. A missing integration gives an empty map.
        dealFieldSelections = new Dictionary<string, string>(integration?.DealUserFieldCodes ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // Each portal deal user field is keyed by its code, which fills both Name and Code, and
        // the list is sorted by that code.
        var fields = (await Bitrix24ApiService.GetDealUserFieldsAsync())
            .Select(kv => new CustomField { Id = kv.Value.Id, Name = kv.Key, Code = kv.Key, Type = kv.Value.UserTypeId, UserTypeId = kv.Value.UserTypeId, Multiple = kv.Value.Multiple })
            .OrderBy(f => f.Code)
            .ToList();
        dealCustomFields = fields;
        // Rows are rebuilt from dealFieldSelections, which was just reset, so unsaved deal choices
        // are lost on every reload.
        BuildDealFieldRows();
        return fields;
    }

    /// <summary>Строки сопоставления полей сделки: каталог полей и выбранные коды.</summary>
    private void BuildDealFieldRows()
    {
        // Builds one row per DealFieldCatalog entry, and entries with no saved code or a blank one
        // show AutoMarker. Unlike LoadIdentFieldRows, this fallback is not written back into
        // dealFieldSelections.
        dealFieldRows = DealFieldCatalog.All.Select(def => new DealFieldRow
        {
            Key = def.Key,
            Label = def.Label,
            Type = DealFieldCatalog.TypeLabel(def),
            UserTypeId = def.UserTypeId,
            Multiple = def.Multiple,
            ExpectedCode = DealFieldCatalog.BuildFieldName(prefix, def),
            SelectedCode = dealFieldSelections.TryGetValue(def.Key, out var code) && !string.IsNullOrWhiteSpace(code) ? code : DealFieldCatalog.AutoMarker,
        }).ToList();
    }

    /// <summary>Поля медкарты IDENT для рекомендаций и примечаний приёма.</summary>
    private async Task LoadMedicalCardCustomsAsync()
    {
        // Reads through a new Database built from the form's connection string, so form values
        // that are not yet saved are used. The read is synchronous, and the re-render is then
        // queued through InvokeAsync.
        medicalCardCustoms = new Reception(new Database(ConnectionString, _logger), _logger).GetMedicalCardFormCustoms();
        await InvokeAsync(StateHasChanged);
    }

    // ========== Поля: обработчики таблиц сопоставления ==========

    private void OnIdentFieldSelectionChanged(IdentFieldRow row, ChangeEventArgs e)
    {
        // A null value maps to AutoMarker. The contact mapping is then marked unsaved until a save
        // succeeds or the fields are refreshed.
        row.SelectedCode = e.Value?.ToString() ?? ContactFieldCatalog.AutoMarker;
        identFieldSelections[row.Key] = row.SelectedCode;
        isMappingDirty = true;
    }

    private async Task SaveBitrixMappingAsync()
    {
        isSavingBitrixMapping = true;
        try
        {
            // After saving, UserFieldCodes is read back from settings; the rows themselves are not
            // rebuilt here.
            await BitrixSettingsService.SaveUserFieldMappingAsync(identFieldSelections);
            bitrixUserFieldCodes = (await BitrixSettingsService.GetIntegrationAsync()).UserFieldCodes;
            mappingSaveOk = true;
            // The dirty flag is cleared only on success. On failure the status carries the
            // exception text, and the selections stay as chosen.
            isMappingDirty = false;
            mappingSaveStatus = "Сопоставление полей сохранено";
        }
        catch (Exception ex)
        {
            mappingSaveOk = false;
            mappingSaveStatus = "Не удалось сохранить сопоставление: " + ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, so the busy flag is always reset.
            isSavingBitrixMapping = false;
        }
    }

    private async Task RefreshBitrixFieldsAsync()
    {
        isRefreshingBitrixFields = true;
        try
        {
            // There is no catch here, so errors reach the caller; CreateBitrixFieldsAsync reports
            // them in its own status.
            await LoadBitrixCustomFields();
            bitrixUserFieldCodes = (await BitrixSettingsService.GetIntegrationAsync()).UserFieldCodes;
            // Rebuilding the rows discards unsaved selections, which is why the dirty flag is
            // cleared next.
            LoadIdentFieldRows();
            isMappingDirty = false;
        }
        finally
        {
            isRefreshingBitrixFields = false;
        }
    }

    private async Task CreateBitrixFieldsAsync()
    {
        isCreatingBitrixFields = true;
        try
        {
            // force: true is passed to EnsureFieldsAndGroupsAsync, and its Success and Message are
            // shown before the refresh. If the refresh then fails, an error status replaces them.
            var result = await BitrixSettingsService.EnsureFieldsAndGroupsAsync(Bitrix24ApiService, force: true);
            createFieldsOk = result.Success;
            createFieldsStatus = result.Message;
            await RefreshBitrixFieldsAsync();
        }
        catch (Exception ex)
        {
            createFieldsOk = false;
            createFieldsStatus = "Ошибка создания полей: " + ex.Message;
        }
        finally
        {
            isCreatingBitrixFields = false;
        }
    }

    private void OnDealFieldSelectionChanged(DealFieldRow row, ChangeEventArgs e)
    {
        row.SelectedCode = e.Value?.ToString() ?? DealFieldCatalog.AutoMarker;
        // Unlike the contact table, no dirty flag is set for deal selections.
        dealFieldSelections[row.Key] = row.SelectedCode;
    }

    private async Task SaveDealMappingAsync()
    {
        isSavingDealMapping = true;
        try
        {
            await BitrixSettingsService.SaveDealUserFieldMappingAsync(dealFieldSelections);
            dealMappingOk = true;
            dealMappingStatus = "Сопоставление полей сделки сохранено";
        }
        catch (Exception ex)
        {
            dealMappingOk = false;
            dealMappingStatus = "Не удалось сохранить сопоставление: " + ex.Message;
        }
        finally
        {
            isSavingDealMapping = false;
        }
    }

    private async Task RefreshDealFieldsAsync()
    {
        isRefreshingDealFields = true;
        try
        {
            // Reloads the saved deal codes and the portal's deal fields, replacing any unsaved
            // deal selections. A failure is reported through the deal mapping status.
            await LoadDealCustomFieldsAsync();
        }
        catch (Exception ex)
        {
            dealMappingOk = false;
            dealMappingStatus = "Не удалось прочитать поля сделок: " + ex.Message;
        }
        finally
        {
            isRefreshingDealFields = false;
        }
    }

    private static void ToggleId(List<int> ids, int id, ChangeEventArgs e)
    {
        // A checked box adds the id only when it is absent, which keeps the list free of
        // duplicates. Any other value, including null, removes the id, and removing an absent id
        // changes nothing.
        if (e.Value is true) { if (!ids.Contains(id)) ids.Add(id); }
        else ids.Remove(id);
    }

    private async Task SaveMedicalCustomsAsync()
    {
        try
        {
            // No busy flag guards this save. Both lists are sent in one call, and the status shows
            // either success or the exception message.
            await BitrixSettingsService.SaveMedicalCardCustomsAsync(selectedRecommendationCustoms, selectedNoteCustoms);
            medicalCustomsOk = true;
            medicalCustomsStatus = "Сохранено";
        }
        catch (Exception ex)
        {
            medicalCustomsOk = false;
            medicalCustomsStatus = "Не удалось сохранить: " + ex.Message;
        }
    }

    /// <summary>Строки сопоставления сотрудников, отфильтрованные по ФИО.</summary>
    private IEnumerable<bitrix24.Models.StaffMappingRow> FilteredStaffRows =>
        string.IsNullOrWhiteSpace(staffSearch)
            ? staffMappingRows
            : staffMappingRows.Where(r => r.StaffName.Contains(staffSearch.Trim(), StringComparison.OrdinalIgnoreCase));
}
