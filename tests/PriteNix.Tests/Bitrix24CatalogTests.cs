extern alias cloud;
using System.Text.Json.Nodes;
using cloud::Cloud;

namespace PriteNix.Tests;

/// <summary>The catalog step of the Bitrix24 sync pass, begun behind the licence check.</summary>
public class Bitrix24CatalogTests : Bitrix24TestBase
{
    public Bitrix24CatalogTests(StandIns standIns) : base(standIns) { }

    [Fact]
    public async Task Service_folders_and_services_become_sections_and_products_with_prices_and_a_new_price_updates()
    {
        _db.Exec("""
            INSERT INTO ServiceFolders (ID, Name, "order") VALUES (5, 'Терапия', 1);
            INSERT INTO ServiceFolderContents (ID, ID_ServiceFolders, ID_ServiceFoldersParent, LevelCache) VALUES (1, 5, 0, 1);
            INSERT INTO ServicePriceGroups (ID, Name) VALUES (1, 'Основной');
            INSERT INTO ServiceItems (ID, Name, DateTimeChanged) VALUES (1, 'Пломба', '2026-01-01');
            INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price, DateTimeFrom, DateTimeChanged) VALUES (1, 1, 1, 1500, '2025-01-01', '2026-01-01');
            INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 5);
            """);
        await ConnectAsync("catalog");
        await Settings.SaveCatalogSettingsAsync(true, Bitrix24.CatalogIblockId, 0, "");
        var portal = Portal("catalog");

        await Sync.SyncCatalogAsync(await Settings.GetIntegrationAsync());
        JsonObject Service() => portal.Table("catalog.service").Values.Single();
        JsonObject PriceOf(int productId) => portal.Table("catalog.price").Values.Single(p => p["productId"]?.ToString() == productId.ToString());
        int productId;
        lock (portal.Lock)
        {
            var section = portal.Table("catalog.section").Values.Single();
            Assert.Equal(("Терапия", "IDENT-F5"), ((string?)section["name"], (string?)section["xmlId"]));
            var service = Service();
            productId = (int)service["id"]!;
            Assert.Equal(("Пломба", section["id"]!.ToString()), ((string?)service["name"], service["iblockSectionId"]?.ToString()));
            Assert.Equal("1500", PriceOf(productId)["price"]!.ToString());
        }

        _db.Exec($"INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price, DateTimeFrom, DateTimeChanged) VALUES (2, 1, 1, 1700, '2026-01-01', '{DateTime.Now.AddMinutes(1):yyyy-MM-dd HH:mm:ss}')");
        await Sync.SyncCatalogAsync(await Settings.GetIntegrationAsync());
        lock (portal.Lock)
        {
            Assert.Single(portal.Table("catalog.service"));
            Assert.Equal("1700", PriceOf(productId)["price"]!.ToString());
        }
    }
}
