/*
 * Seeds IDENT catalog tables with SQL, connects the program to a named portal, and checks what
 * SyncCatalogAsync leaves in that portal's catalog tables across two runs. It also renders the
 * CatalogSync page with bUnit, walks the catalog, section and property choices, and checks the
 * settings it saves. The portal's tables are read and written only under portal.Lock.
 */
extern alias cloud;
using System.Text.Json.Nodes;
using Bunit;
using cloud::Cloud;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.bitrix24.Services;

namespace PriteNix.Tests;

/// <summary>The catalog step of the Bitrix24 sync pass, begun behind the licence check.</summary>
public class Bitrix24CatalogTests : Bitrix24TestBase
{
    public Bitrix24CatalogTests(StandIns standIns) : base(standIns) { }

    [Fact]
    public async Task Service_folders_and_services_become_sections_and_products_with_prices_and_a_new_price_updates()
    {
        // One folder (ID 5, top level under parent 0), one price group, and one service priced
        // 1500 whose content row ties it to folder 5.
        _db.Exec("""
            INSERT INTO ServiceFolders (ID, Name, "order") VALUES (5, 'Терапия', 1);
            INSERT INTO ServiceFolderContents (ID, ID_ServiceFolders, ID_ServiceFoldersParent, LevelCache) VALUES (1, 5, 0, 1);
            INSERT INTO ServicePriceGroups (ID, Name) VALUES (1, 'Основной');
            INSERT INTO ServiceItems (ID, Name, DateTimeChanged) VALUES (1, 'Пломба', '2026-01-01');
            INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price, DateTimeFrom, DateTimeChanged) VALUES (1, 1, 1, 1500, '2025-01-01', '2026-01-01');
            INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 5);
            """);
        await ConnectAsync("catalog");
        // Turns catalog sync on for the portal's catalog iblock, with section 0 and no
        // service-code field.
        await Settings.SaveCatalogSettingsAsync(true, Bitrix24.CatalogIblockId, 0, "");
        var portal = Portal("catalog");

        await Sync.SyncCatalogAsync(await Settings.GetIntegrationAsync());
        // Both helpers use Single, so a duplicated product or price row fails the test.
        JsonObject Service() => portal.Table("catalog.service").Values.Single();
        JsonObject PriceOf(int productId) => portal.Table("catalog.price").Values.Single(p => p["productId"]?.ToString() == productId.ToString());
        int productId;
        lock (portal.Lock)
        {
            var section = portal.Table("catalog.section").Values.Single();
            // The xmlId joins the "IDENT" prefix saved in ConnectAsync with the folder ID 5,
            // giving "IDENT-F5".
            Assert.Equal(("Терапия", "IDENT-F5"), ((string?)section["name"], (string?)section["xmlId"]));
            var service = Service();
            // Kept so the price can be found again after the second run.
            productId = (int)service["id"]!;
            Assert.Equal(("Пломба", section["id"]!.ToString()), ((string?)service["name"], service["iblockSectionId"]?.ToString()));
            Assert.Equal("1500", PriceOf(productId)["price"]!.ToString());
        }

        // A second price row starts on 2026-01-01, later than the first's 2025-01-01. Its change
        // time is a minute past now, and the second run is expected to price the product at 1700.
        _db.Exec($"INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price, DateTimeFrom, DateTimeChanged) VALUES (2, 1, 1, 1700, '2026-01-01', '{DateTime.Now.AddMinutes(1):yyyy-MM-dd HH:mm:ss}')");
        await Sync.SyncCatalogAsync(await Settings.GetIntegrationAsync());
        lock (portal.Lock)
        {
            // Still one product: the new price updates the existing product rather than exporting
            // another.
            Assert.Single(portal.Table("catalog.service"));
            Assert.Equal("1700", PriceOf(productId)["price"]!.ToString());
        }
    }

    [Fact]
    public async Task The_catalog_page_offers_the_portals_catalogs_sections_and_properties_and_saves_the_choice()
    {
        await ConnectAsync("catalogpage");
        var portal = Portal("catalogpage");
        int sectionId, propertyId;
        lock (portal.Lock)
        {
            // NextId is the portal's shared id counter, advanced under the same lock as the
            // tables.
            sectionId = portal.NextId++;
            portal.Table("catalog.section")[sectionId] = new JsonObject { ["id"] = sectionId, ["iblockId"] = Bitrix24.CatalogIblockId, ["name"] = "Услуги клиники" };
            propertyId = portal.NextId++;
            portal.Table("catalog.property")[propertyId] = new JsonObject { ["id"] = propertyId, ["iblockId"] = Bitrix24.CatalogIblockId, ["name"] = "Код услуги", ["code"] = "SERVICE_CODE", ["propertyType"] = "S", ["multiple"] = "N" };
        }

        // Bitrix24ApiService is taken from a scope, while Logger and Settings come from the
        // application root; the page gets exactly these three services.
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(App.GetRequiredService<Logger>());
        ctx.Services.AddSingleton(Settings);
        ctx.Services.AddSingleton(scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>());
        var page = ctx.Render<PriteNix.Components.Pages.CatalogSync>();
        // The first render happens before the page's asynchronous load finishes; a second render
        // means the load is done.
        page.WaitForState(() => page.RenderCount > 1);

        // Each choice loads the next list from the portal. The wait between actions makes sure
        // that list's element exists before it is used.
        Act(page, () => page.Find("input[type=checkbox]").Change(true));
        page.WaitForAssertion(() => Assert.Contains("Товарный каталог CRM", page.Markup));
        Act(page, () => page.Find("#catalogIblock").Change(Bitrix24.CatalogIblockId.ToString()));
        page.WaitForAssertion(() => Assert.Contains("Услуги клиники", page.Markup));
        Act(page, () => page.Find("#catalogSection").Change(sectionId.ToString()));
        page.WaitForAssertion(() => Assert.Contains("Код услуги", page.Markup));
        // The field value has the form property{id}, which is also the form it is saved in.
        Act(page, () => page.Find("#catalogServiceCodeField").Change($"property{propertyId}"));
        Act(page, () => page.FindAll("button").First(b => b.TextContent.Contains("Сохранить")).Click());

        page.WaitForAssertion(() => Assert.Contains("Настройки сохранены успешно", page.Markup));
        var saved = await Settings.GetIntegrationAsync();
        // Checks all four saved catalog settings against the choices made on the page.
        Assert.Equal((true, Bitrix24.CatalogIblockId, sectionId, $"property{propertyId}"),
            (saved.CatalogSyncEnabled, saved.CatalogIblockId, saved.CatalogSectionId, saved.CatalogServiceCodeFieldCode));
    }
}
