/*
 * Loads and edits the CRM parts of the Settings page: Bitrix24 pipeline stages, lead statuses and
 * sources, amoCRM reception statuses, ticket contact groups from the local database, and whether
 * the lead user fields exist on the portal. Each Bitrix24 or amoCRM loader first reads the stored
 * integration and returns without changes when it or its token or account is missing. Otherwise it
 * fills a component field and re-renders through InvokeAsync(StateHasChanged). Service errors are
 * caught inside each loader, which then resets, logs or reports. The two "create fields now"
 * handlers call the settings service and then reload the matching row list, so the table shows the
 * portal's state after creation.
 */
using PriteNix.Components.Layout;
using PriteNix.ident;
using PriteNix.bitrix24.Services;
using PriteNix.bitrix24.Models;
using PriteNix.amocrm.Services;
using PriteNix.ident.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PriteNix.Models;
using Microsoft.AspNetCore.Components.Web;
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.CSharp.RuntimeBinder;

namespace PriteNix.Components.Pages;

public partial class Settings : ComponentBase
{
    /// <summary>
    /// Fills target, or receptionStatuses when target is null, with the stages of one Bitrix24
    /// pipeline. When there is no integration or no access token it returns early, and the list
    /// keeps whatever it held before.
    /// </summary>
    private async Task LoadBitrixReceptionStatuses(int pipelineId, List<Status>? target = null)
    {
        var destination = target ?? receptionStatuses;
        try
        {
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            if (integration == null) return;
            if (string.IsNullOrEmpty(integration.AccessToken))
                return;

            var stages = await Bitrix24ApiService.GetStagesByPipelineAsync(
                integration.AccessToken, pipelineId);

            // The list is cleared and refilled in place rather than replaced. A list the caller
            // passed as target therefore receives the stages itself.
            destination.Clear();
            // Each stage is read dynamically. A null id or name becomes "". An item whose member
            // access throws is skipped by the empty catch, so one malformed stage does not drop
            // the rest.
            foreach (dynamic stage in stages)
            {
                try
                {
                    destination.Add(new Status
                    {
                        Id = stage.id?.ToString() ?? "",
                        Name = stage.name?.ToString() ?? ""
                    });
                }
                catch { }
            }
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // On any failure the destination is left empty, and the message names the pipeline,
            // for example "(воронка 7)" for pipelineId 7.
            destination.Clear();
            statusMessage = $"Ошибка загрузки стадий приемов (воронка {pipelineId}): {ex.Message}";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Replaces leadStatuses with a new list holding the stage objects exactly as the API returned
    /// them, with no conversion to Status. Because a new list is assigned, code holding the old
    /// list does not see the update.
    /// </summary>
    private async Task LoadBitrixLeadStatuses()
    {
        try
        {
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
                return;

            var stages = await Bitrix24ApiService.GetLeadStatusesAsync(integration.AccessToken);
            leadStatuses = new List<object>();
            foreach (dynamic stage in stages)
            {
                try
                {
                    leadStatuses.Add(stage);
                }
                catch { }
            }
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            leadStatuses = new List<object>();
            // Failures are only logged at INFO and emptied, and statusMessage is not touched, so
            // the page shows an empty list without an error text.
            _logger.DoLog($"Ошибка загрузки стадий лидов: {ex.Message}", Logger.Types.INFO);
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Same pattern as LoadBitrixLeadStatuses, applied to lead sources, with the raw objects kept
    /// in leadSources.
    /// </summary>
    private async Task LoadBitrixLeadSources()
    {
        try
        {
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
                return;

            var sources = await Bitrix24ApiService.GetLeadSourcesAsync(integration.AccessToken);
            leadSources = new List<object>();

            foreach (dynamic source in sources)
            {
                try
                {
                    leadSources.Add(source);
                }
                catch { }
            }

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            leadSources = new List<object>();
            _logger.DoLog($"Ошибка загрузки источников лидов: {ex.Message}", Logger.Types.INFO);
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Reads contact groups synchronously through a fresh Database and ManualTicket built from
    /// ConnectionString on every call. On failure ticketContactGroups becomes an empty list.
    /// </summary>
    private async Task LoadTicketContactGroups()
    {
        try
        {
            var database = new Database(ConnectionString, _logger);
            var manualTicket = new ManualTicket(database, _logger);
            var groups = manualTicket.GetContactGroups();
            ticketContactGroups = groups;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            ticketContactGroups = new List<ContactGroupRecord>();
            _logger.DoLog($"Ошибка загрузки групп обращений: {ex.Message}", Logger.Types.INFO);
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Builds one row per LeadFieldCatalog entry by comparing the expected field name (prefix plus
    /// definition) with the lead user fields present on the portal. A null integration makes codes
    /// null, so no row is marked Disabled.
    /// </summary>
    private async Task LoadLeadFieldStates()
    {
        try
        {
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            var codes = integration?.LeadUserFieldCodes;
            var contactFields = await Bitrix24ApiService.GetLeadUserFieldsAsync();

            var rows = new List<LeadFieldStateRow>();
            foreach (var def in LeadFieldCatalog.All)
            {
                var fieldName = LeadFieldCatalog.BuildFieldName(prefix, def);
                // Disabled is true only when the stored codes contain this key and IsNoneCode
                // accepts its value. A key missing from codes counts as enabled.
                rows.Add(new LeadFieldStateRow
                {
                    Key = def.Key,
                    Label = def.Label,
                    TypeLabel = ContactFieldCatalog.TypeLabel(def),
                    FieldName = fieldName,
                    ExistsOnPortal = contactFields.ContainsKey(fieldName),
                    Disabled = codes != null && codes.TryGetValue(def.Key, out var v) && LeadFieldCatalog.IsNoneCode(v)
                });
            }
            leadFieldRows = rows;
        }
        catch (Exception ex)
        {
            _logger.DoLog($"Не удалось прочитать поля лида на портале: {ex.Message}", Logger.Types.INFO);
            // If the portal cannot be read, the rows still list every catalog field, but
            // ExistsOnPortal and Disabled keep their default values.
            leadFieldRows = BuildLeadFieldRowsOffline();
        }

        // Sits outside the try so the page re-renders after both the portal and the offline path.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Rows carry only key, label, type label and field name; the portal-dependent flags are left
    /// unset.
    /// </summary>
    private List<LeadFieldStateRow> BuildLeadFieldRowsOffline()
    {
        return LeadFieldCatalog.All
            .Select(def => new LeadFieldStateRow
            {
                Key = def.Key,
                Label = def.Label,
                TypeLabel = ContactFieldCatalog.TypeLabel(def),
                FieldName = LeadFieldCatalog.BuildFieldName(prefix, def)
            })
            .ToList();
    }

    /// <summary>
    /// The isCreatingLeadFields flag makes a second click while creation is running return at once.
    /// </summary>
    private async Task OnCreateLeadFieldsNow()
    {
        if (isCreatingLeadFields) return;
        isCreatingLeadFields = true;
        leadFieldsMessage = "";

        try
        {
            (bool success, string message) = await BitrixSettingsService.EnsureLeadFieldsAsync(
                Bitrix24ApiService,
                force: false);

            leadFieldsHaveErrors = !success;
            leadFieldsMessage = message;
            _logger.DoLog($"Ручное создание полей лида: {message}", Logger.Types.INFO);

            // Reloads the rows so ExistsOnPortal reflects the fields the service has just created.
            await LoadLeadFieldStates();
        }
        catch (Exception ex)
        {
            leadFieldsHaveErrors = true;
            leadFieldsMessage = ex.Message;
            _logger.DoLog($"Ошибка создания полей лида: {ex.Message}", Logger.Types.INFO);
        }
        finally
        {
            // The flag is reset in finally, so the button unlocks even when the service throws.
            isCreatingLeadFields = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void OnPrimaryReceptionModeChanged(ChangeEventArgs e)
    {
        // Only a boolean true selects LeadAndDeal. False, null or any non-bool value gives
        // DealOnly.
        primaryReceptionMode = e.Value is true
            ? PrimaryReceptionMode.LeadAndDeal
            : PrimaryReceptionMode.DealOnly;
    }

    /// <summary>
    /// Keeps only real selections in leadStageMapping. Choosing the empty option for status 3
    /// removes key 3 instead of storing "", so unmapped statuses are absent from the dictionary.
    /// </summary>
    private void OnLeadStageMappingChanged(int status, ChangeEventArgs e)
    {
        if (leadStageMapping == null) leadStageMapping = new();
        var v = e.Value?.ToString() ?? "";
        if (string.IsNullOrEmpty(v)) leadStageMapping.Remove(status);
        else leadStageMapping[status] = v;
    }

    /// <summary>
    /// Mirrors LoadLeadFieldStates for ReceptionLeadFieldCatalog and ReceptionLeadUserFieldCodes,
    /// writing receptionLeadFieldRows. Both methods check against the same portal lead user field
    /// list.
    /// </summary>
    private async Task LoadReceptionLeadFieldStates()
    {
        try
        {
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            var codes = integration?.ReceptionLeadUserFieldCodes;
            var contactFields = await Bitrix24ApiService.GetLeadUserFieldsAsync();

            var rows = new List<LeadFieldStateRow>();
            foreach (var def in ReceptionLeadFieldCatalog.All)
            {
                var fieldName = ReceptionLeadFieldCatalog.BuildFieldName(prefix, def);
                rows.Add(new LeadFieldStateRow
                {
                    Key = def.Key,
                    Label = def.Label,
                    TypeLabel = ContactFieldCatalog.TypeLabel(def),
                    FieldName = fieldName,
                    ExistsOnPortal = contactFields.ContainsKey(fieldName),
                    Disabled = codes != null && codes.TryGetValue(def.Key, out var v) && ReceptionLeadFieldCatalog.IsNoneCode(v)
                });
            }
            receptionLeadFieldRows = rows;
        }
        catch (Exception ex)
        {
            _logger.DoLog($"Не удалось прочитать поля лида приёма на портале: {ex.Message}", Logger.Types.INFO);
            // Offline fallback built inline. Like BuildLeadFieldRowsOffline, it leaves the portal
            // flags at their defaults.
            receptionLeadFieldRows = ReceptionLeadFieldCatalog.All
                .Select(def => new LeadFieldStateRow
                {
                    Key = def.Key,
                    Label = def.Label,
                    TypeLabel = ContactFieldCatalog.TypeLabel(def),
                    FieldName = ReceptionLeadFieldCatalog.BuildFieldName(prefix, def)
                })
                .ToList();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same flow as OnCreateLeadFieldsNow but with its own busy flag and message, so the two
    /// creations are guarded separately.
    /// </summary>
    private async Task OnCreateReceptionLeadFieldsNow()
    {
        if (isCreatingReceptionLeadFields) return;
        isCreatingReceptionLeadFields = true;
        receptionLeadFieldsMessage = "";

        try
        {
            (bool success, string message) = await BitrixSettingsService.EnsureReceptionLeadFieldsAsync(
                Bitrix24ApiService,
                force: false);

            receptionLeadFieldsHaveErrors = !success;
            receptionLeadFieldsMessage = message;
            _logger.DoLog($"Ручное создание полей лида приёма: {message}", Logger.Types.INFO);

            await LoadReceptionLeadFieldStates();
        }
        catch (Exception ex)
        {
            receptionLeadFieldsHaveErrors = true;
            receptionLeadFieldsMessage = ex.Message;
            _logger.DoLog($"Ошибка создания полей лида приёма: {ex.Message}", Logger.Types.INFO);
        }
        finally
        {
            isCreatingReceptionLeadFields = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Loads amoCRM statuses of one pipeline. It needs both a stored AccountId and a non-empty
    /// token from GetValidAccessTokenAsync, and otherwise leaves receptionStatuses unchanged.
    /// </summary>
    private async Task LoadReceptionStatuses(int pipelineId)
    {
        try
        {
            var integration = await AmoSettingsService.GetIntegrationAsync();
            if (integration == null || string.IsNullOrEmpty(integration.AccountId)) return;

            var token = await AmoSettingsService.GetValidAccessTokenAsync(AmoApiService);
            if (string.IsNullOrEmpty(token))
                return;

            var statuses = await AmoApiService.GetStatusesAsync(integration.AccountId, token, pipelineId);

            receptionStatuses = statuses.Select(s => new Status
            {
                Id = s.Id.ToString(),
                Name = s.Name
            }).ToList();

            // Перезагружаем сохраненные настройки для маппинга статусов
            InitializeReceptionStatusMapping();
            // The mapping is re-initialised only after receptionStatuses has been replaced, so it
            // works against the new status ids.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Unlike the Bitrix24 variant, a failure here leaves receptionStatuses as it was and
            // reports only through statusMessage.
            statusMessage = "Ошибка загрузки статусов приемов: " + ex.Message;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// In LeadAndDeal mode only APPEARED and WIN are offered for deal stage mapping. In every other
    /// mode all enum values are returned, in declaration order.
    /// </summary>
    private IEnumerable<ReceptionRecord.Statuses> PrimaryDealStatuses()
    {
        if (primaryReceptionMode == PrimaryReceptionMode.LeadAndDeal)
            return new[] { ReceptionRecord.Statuses.APPEARED, ReceptionRecord.Statuses.WIN };
        return Enum.GetValues<ReceptionRecord.Statuses>();
    }

    /// <summary>
    /// Maps each reception status to its Russian display label. A value without a case falls back
    /// to its enum name.
    /// </summary>
    private string GetStatusName(ReceptionRecord.Statuses status)
    {
        return status switch
        {
            ReceptionRecord.Statuses.NEW => "Записан",
            ReceptionRecord.Statuses.CONFIRMED => "Подтвержден",
            ReceptionRecord.Statuses.APPEARED => "Пришел",
            ReceptionRecord.Statuses.WIN => "Успешно",
            ReceptionRecord.Statuses.LOSE => "Не явился",
            ReceptionRecord.Statuses.DELETED => "Отменен",
            ReceptionRecord.Statuses.TRANSFERED => "Перенесен",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Matches only the exact type string "text". The lead variant below also accepts "string". All
    /// these filters compare case-sensitively.
    /// </summary>
    private List<CustomField> GetTextFields()
    {
        return customFields.Where(x => x.Type == "text").ToList();
    }

    /// <summary>
    /// В @bind поля лида используем стабильный код, а не числовой ID: при пересоздании полей ID
    /// меняется (UF_CRM_&lt;id&gt;), и привязки по ID «осиротели» бы.
    /// </summary>
    private string LeadOptionValue(CustomField field) => !string.IsNullOrEmpty(field.Code)
        ? field.Code
        : field.Id.ToString();


    /// <summary>
    /// Lead fields of type numeric, integer or double count as number fields.
    /// </summary>
    private List<CustomField> GetLeadNumberFields()
    {
        return leadCustomFields.Where(x => x.Type == "numeric" || x.Type == "integer" || x.Type == "double").ToList();
    }

    private List<CustomField> GetLeadTextFields()
    {
        return leadCustomFields.Where(x => x.Type == "text" || x.Type == "string").ToList();
    }

    private List<CustomField> GetLeadListFields()
    {
        return leadCustomFields.Where(x => x.Type == "enumeration" || x.Type == "list").ToList();
    }

    private List<CustomField> GetLeadDateFields()
    {
        return leadCustomFields.Where(x => x.Type == "date" || x.Type == "datetime").ToList();
    }

    private List<CustomField> GetNumberFields()
    {
        return customFields.Where(x => x.Type == "numeric" || x.Type == "integer" || x.Type == "double").ToList();
    }

    private List<CustomField> GetListFields()
    {
        return customFields.Where(x => x.Type == "enumeration" || x.Type == "list").ToList();
    }

    private List<CustomField> GetDateFields()
    {
        return customFields.Where(x => x.Type == "date" || x.Type == "datetime").ToList();
    }

    /// <summary>
    /// Narrows list fields to those whose lowercased name contains "пол" or "gender" anywhere, so
    /// both "Gender" and "Пол клиента" match.
    /// </summary>
    private List<CustomField> GetGenderFields()
    {
        return GetListFields().Where(x =>
            x.Name.ToLower().Contains("пол") || x.Name.ToLower().Contains("gender")
        ).ToList();
    }
}
