extern alias cloud;
using System.Text.Json.Nodes;
using cloud::Cloud;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.bitrix24.Services;
using PriteNix.ident.Models;
using PriteNix.Models;

namespace PriteNix.Tests;

/// <summary>The reception steps of the Bitrix24 sync pass, begun behind the licence check.</summary>
public class Bitrix24DealTests : Bitrix24TestBase
{
    public Bitrix24DealTests(StandIns standIns) : base(standIns) { }

    private const string Clinic = """
        INSERT INTO OwnCompanies (ID, BranchName) VALUES (1, 'Центр');
        INSERT INTO Armchairs (ID, ID_OwnCompanies, Name) VALUES (1, 1, 'Кресло 1');
        INSERT INTO Persons (ID, Surname, Name, Patronymic, MobilePhone) VALUES (1, 'Врачев', 'Олег', 'Ильич', NULL), (10, 'Иванова', 'Мария', NULL, '+79991234567');
        INSERT INTO Staffs (ID, ID_Persons) VALUES (1, 1);
        INSERT INTO Patients (ID_Persons, DateTimeChanged, Status) VALUES (10, '2026-01-01', 1);
        INSERT INTO ServiceItems (ID, Name, DateTimeChanged) VALUES (1, 'Пломба', '2026-01-01');
        INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, Price, DateTimeFrom) VALUES (1, 1, 3000, '2025-01-01');
        INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 1);
        INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, PlanEnd, DateTimeChanged) VALUES
            (100, 10, 1, 1, '2026-03-01 09:00', '2026-03-02 10:00', '2026-03-02 10:30', '2026-03-01 09:00');
        INSERT INTO Orders (ID, ID_Receptions, ID_Patients, ID_Staffs, DateTimeOrder) VALUES (1, 100, 10, 1, '2026-03-02 10:40');
        INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService) VALUES (1, 1, 1, 1, 1);
        """;

    /// <summary>Connects, syncs contacts and points receptions at a pipeline of the portal.</summary>
    private async Task<int> PrepareAsync(string portalName, PrimaryReceptionMode mode = PrimaryReceptionMode.DealOnly)
    {
        _db.Exec(Clinic);
        var portal = Portal(portalName);
        int category = portal.AddCategory("Приёмы", ("NEW", "Записан"), ("WON", "Приём проведён"), ("LOSE", "Не пришёл"));
        await ConnectAsync(portalName);
        await SyncContactsAsync();

        var integration = await Settings.GetIntegrationAsync();
        integration.ExportReceptions = true;
        integration.ReceptionSinglePipeline = true;
        integration.ReceptionPrimaryPipelineId = category;
        integration.PrimaryReceptionMode = mode;
        integration.ReceptionStatusMapping = new Dictionary<int, string>
        {
            [(int)ReceptionRecord.Statuses.NEW] = $"C{category}:NEW",
            [(int)ReceptionRecord.Statuses.LOSE] = $"C{category}:LOSE",
            [(int)ReceptionRecord.Statuses.WIN] = $"C{category}:WON",
        };
        await Settings.SaveUserSettingsAsync(integration);
        using var scope = App.CreateScope();
        var (ready, details) = await Settings.EnsureDealFieldsAsync(scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>(), false);
        Assert.True(ready, details);
        return category;
    }

    // Receptions changed since the start of the year (the settings file is shared by every test,
    // so the saved last-sync mark can't be relied on).
    private async Task SyncReceptionsAsync() =>
        await Step<object?>(Sync, "SyncReceptions", await Settings.GetIntegrationAsync(), DateTime.Now, new DateTime(2026, 1, 1), CancellationToken.None, null);

    [Fact]
    public async Task Receptions_become_deals_in_the_mapped_stage_and_move_when_the_status_changes()
    {
        int category = await PrepareAsync("deals");
        var portal = Portal("deals");

        await SyncReceptionsAsync();
        JsonObject Deal() => portal.Table("DEAL").Values.Single(d => (string?)d["ORIGIN_ID"] == "|IDENT-REC-100|");
        lock (portal.Lock)
        {
            var deal = Deal();
            Assert.Equal((category.ToString(), $"C{category}:LOSE"), (deal["CATEGORY_ID"]?.ToString(), (string?)deal["STAGE_ID"]));
            var contact = portal.Table("CONTACT").Values.Single(c => ((string?)c["ORIGIN_ID"])!.Contains("|IDENT-10|"));
            Assert.Equal(contact["ID"]!.ToString(), deal["CONTACT_ID"]?.ToString());
        }

        _db.Exec("UPDATE Receptions SET ReceptionEnded = '2026-03-02 10:40', DateTimeChanged = '2026-03-02 10:41' WHERE ID = 100");
        await SyncReceptionsAsync();
        lock (portal.Lock)
        {
            Assert.Single(portal.Table("DEAL"));
            Assert.Equal($"C{category}:WON", (string?)Deal()["STAGE_ID"]);
        }
    }
}
