/*
 * Blazor page at /catalog-sync that reads the stored Bitrix24 integration record, uses its access
 * token to fetch catalogs, the sections of the chosen catalog and that catalog's product
 * properties, and writes the catalog sync choices back through the settings service. All handlers
 * share the Settings object, which must be loaded first because every loader reads AccessToken and
 * CatalogIblockId from it. Loaders report failures through the shared Message and IsError pair
 * instead of throwing, so one failed step does not stop the steps after it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using PriteNix.bitrix24.Models;
using PriteNix.bitrix24.Services;

namespace PriteNix.Components.Pages;

[Route("/catalog-sync")]
public partial class CatalogSync : ComponentBase
{
    [Inject] private Logger Logger { get; set; } = null!;
    [Inject] private Bitrix24ApiService ApiService { get; set; } = null!;
    [Inject] private Bitrix24SettingsService SettingsService { get; set; } = null!;

    /// <summary>
    /// The selections made on the page are written into this object, and SaveSettings sends four of
    /// its fields.
    /// </summary>
    private Bitrix24Integration Settings = new();
    private List<Catalog> Catalogs = new();
    private List<CatalogSection> Sections = new();
    /// <summary>
    /// On failure each loader overwrites this pair, so the text of the last failing step is what
    /// remains. A successful load does not clear an earlier error.
    /// </summary>
    private string Message = string.Empty;
    private bool IsError = false;
    private bool IsSaving = false;
    private List<ProductFieldInfo> ProductFields = new();

    private class Catalog
    {
        public string Id { get; set; } = "0";
        public string Name { get; set; } = string.Empty;
    }

    private class CatalogSection
    {
        public string Id { get; set; } = "0";
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A value of "0" means no parent. Because idMap leaves out the id "0", the depth walk
        /// stops there.
        /// </summary>
        public string ParentId { get; set; } = "0";
        public int Depth { get; set; }
    }

    private class ProductFieldInfo
    {
        public string FieldName { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var integration = await SettingsService.GetIntegrationAsync();
            // A null result is replaced with defaults, so the later reads of Settings never
            // dereference null.
            Settings = integration ?? new Bitrix24Integration();

            // Загружаем каталоги и разделы
            await LoadCatalogs();
            // Sections need a chosen catalog. Product fields are requested either way, because
            // LoadProductFields clears itself when no catalog is set.
            if (Settings.CatalogIblockId > 0)
            {
                await LoadCatalogSections();
            }

            // Загружаем доступные поля товара
            await LoadProductFields();
        }
        catch (Exception ex)
        {
            Message = $"Ошибка загрузки настроек: {ex.Message}";
            IsError = true;
            Logger.DoLog($"CatalogSync: {Message}", Logger.Types.INFO);
        }
    }

    private async Task LoadCatalogs()
    {
        try
        {
            if (string.IsNullOrEmpty(Settings.AccessToken))
            {
                Message = "AccessToken не установлен";
                IsError = true;
                return;
            }

            var catalogsData = await ApiService.GetCatalogsAsync(Settings.AccessToken);
            // An item without an ID gets "0", and one without a NAME gets a placeholder label.
            Catalogs = catalogsData.Select(c => new Catalog
            {
                Id = c["ID"]?.ToString() ?? "0",
                Name = c["NAME"]?.ToString() ?? "Без названия"
            }).ToList();
        }
        catch (Exception ex)
        {
            Message = $"Ошибка загрузки каталогов: {ex.Message}";
            IsError = true;
            Logger.DoLog($"CatalogSync LoadCatalogs: {Message}", Logger.Types.INFO);
        }
    }

    private async Task OnIblockChanged(ChangeEventArgs e)
    {
        // A non-numeric or non-positive value clears only the sections. The previous
        // CatalogIblockId and the product fields stay as they were.
        if (int.TryParse(e.Value?.ToString(), out var iblockId) && iblockId > 0)
        {
            Settings.CatalogIblockId = iblockId;
            // The old section id would belong to the previous catalog, so it is reset to 0 before
            // the new sections load.
            Settings.CatalogSectionId = 0; // Сбрасываем раздел при смене инфоблока
            await LoadCatalogSections();
            await LoadProductFields();
        }
        else
        {
            Sections.Clear();
        }
    }

    private async Task OnSyncEnabledChanged(ChangeEventArgs e)
    {
        // Values that are not bool are ignored, and the flag stays unchanged.
        if (e.Value is bool enabled)
        {
            Settings.CatalogSyncEnabled = enabled;
            if (!enabled)
            {
                // Only the lists shown on the page are cleared. Settings keeps its catalog and
                // section ids, so a later save still sends them.
                Catalogs.Clear();
                Sections.Clear();
            }
            else
            {
                await LoadCatalogs();
            }
        }
    }

    private async Task LoadCatalogSections()
    {
        try
        {
            if (string.IsNullOrEmpty(Settings.AccessToken))
            {
                Message = "AccessToken не установлен";
                IsError = true;
                return;
            }

            if (Settings.CatalogIblockId <= 0)
            {
                Message = "Каталог не выбран";
                IsError = true;
                return;
            }

            var sectionsData = await ApiService.GetCatalogSectionsAsync(Settings.AccessToken, Settings.CatalogIblockId);

            // Парсим дерево разделов: плоский список + глубина (уровень вложенности)
            Sections = sectionsData.Select(s => new CatalogSection
            {
                Id = s["id"]?.ToString() ?? "0",
                Name = s["name"]?.ToString() ?? "Без названия",
                ParentId = s["iblockSectionId"]?.ToString() ?? "0"
            }).ToList();

            // Рассчитываем глубину: 0 — корневой раздел, иначе глубина = глубина родителя + 1
            var idMap = Sections
                .Where(s => s.Id != "0")
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Each section walks up through idMap, counting steps until it reaches a parent id
            // that is not in the map. For example, A has parent "0", B has parent A and C has
            // parent B. C reaches B, then A, then "0", so its depth is 2. A section whose parent
            // was not loaded gets depth 0. When an id is duplicated, the first entry with that id
            // is used.
            foreach (var section in Sections)
            {
                int depth = 0;
                var parentId = section.ParentId;
                int safety = 0;
                // The cap of 20 steps ends the walk even when the parent links loop back on
                // themselves.
                while (safety < 20 && idMap.TryGetValue(parentId, out var parent))
                {
                    depth++;
                    parentId = parent.ParentId;
                    safety++;
                }
                section.Depth = depth;
            }
        }
        catch (Exception ex)
        {
            Message = $"Ошибка загрузки разделов каталога: {ex.Message}";
            IsError = true;
            Logger.DoLog($"CatalogSync LoadSections: {Message}", Logger.Types.INFO);
        }
    }

    private async Task LoadProductFields()
    {
        try
        {
            // Without a token or a catalog, the list is emptied with no message.
            if (string.IsNullOrEmpty(Settings.AccessToken) || Settings.CatalogIblockId <= 0)
            {
                ProductFields.Clear();
                return;
            }

            // Only properties flagged IsStringSingle are kept, each one reduced to its key and
            // label.
            var fields = await ApiService.GetCatalogProductPropertiesAsync(
                Settings.AccessToken, Settings.CatalogIblockId);

            // Фильтруем только строковые/текстовые и единичные поля
            ProductFields = fields
                .Where(f => f.IsStringSingle)
                .Select(f => new ProductFieldInfo { FieldName = f.FieldKey, Label = f.Label })
                .ToList();
        }
        catch (Exception ex)
        {
            Message = $"Ошибка загрузки полей товара: {ex.Message}";
            IsError = true;
            Logger.DoLog($"CatalogSync LoadProductFields: {Message}", Logger.Types.INFO);
        }
    }

    private async Task SaveSettings()
    {
        try
        {
            // The flag is set before validation, so the finally block resets it after the early
            // return as well.
            IsSaving = true;

            // Валидация
            if (Settings.CatalogSyncEnabled && Settings.CatalogSectionId < 0)
            {
                // Only a negative section id is rejected while sync is on. The 0 set by
                // OnIblockChanged passes.
                Message = "Пожалуйста, выберите раздел каталога";
                IsError = true;
                return;
            }

            // Сохраняем через сервис настроек
            await SettingsService.SaveCatalogSettingsAsync(
                Settings.CatalogSyncEnabled,
                Settings.CatalogIblockId,
                Settings.CatalogSectionId,
                Settings.CatalogServiceCodeFieldCode);

            // Reached only when SaveCatalogSettingsAsync returns without throwing. IsError is
            // reset so the status reads as success.
            Message = "Настройки сохранены успешно";
            IsError = false;
            Logger.DoLog("CatalogSync: Настройки сохранены", Logger.Types.INFO);
        }
        catch (Exception ex)
        {
            Message = $"Ошибка сохранения настроек: {ex.Message}";
            IsError = true;
            Logger.DoLog($"CatalogSync SaveSettings: {Message}", Logger.Types.INFO);
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task ResetSettings()
    {
        // Reloading discards unsaved edits. No exception is caught here, so a failure in
        // GetIntegrationAsync reaches the caller.
        var integration = await SettingsService.GetIntegrationAsync();
        Settings = integration ?? new Bitrix24Integration();
        // Message is cleared, but IsError keeps its previous value.
        Message = string.Empty;

        // Unlike initialization, catalogs are reloaded only when sync is enabled, and product
        // fields are not reloaded.
        if (Settings.CatalogSyncEnabled)
        {
            await LoadCatalogs();
            if (Settings.CatalogIblockId > 0)
            {
                await LoadCatalogSections();
            }
        }
    }
}
