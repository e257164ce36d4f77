/*
 * Exercises the reception steps of the Bitrix24 sync pass. Each test seeds one patient, a service
 * priced 3000, reception 100 and an order with one unit of that service. It then connects to a
 * portal of its own, syncs contacts, and saves the reception settings, stage mappings and deal
 * fields. Private steps of Bitrix24SyncService are run by name through Step, and the results are
 * read from the portal's DEAL, LEAD, COMMENT and catalog tables under portal.Lock. Separate portal
 * names keep each test's records apart.
 */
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

    /// <summary>
    /// Appended to Clinic's SQL. Patient 10's phone and card make the contact step create a contact
    /// that the deals can link to.
    /// </summary>
    private const string Receptions = Clinic + """
        INSERT INTO Persons (ID, Surname, Name, MobilePhone) VALUES (10, 'Иванова', 'Мария', '+79991234567');
        INSERT INTO Patients (ID_Persons, DateTimeChanged, Status) VALUES (10, '2026-01-01', 1);
        INSERT INTO ServiceItems (ID, Name, DateTimeChanged) VALUES (1, 'Пломба', '2026-01-01');
        INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, Price, DateTimeFrom) VALUES (1, 1, 3000, '2025-01-01');
        INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 1);
        INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, PlanEnd, DateTimeChanged) VALUES
            (100, 10, 1, 1, '2026-03-01 09:00', '2026-03-02 10:00', '2026-03-02 10:30', '2026-03-01 09:00');
        INSERT INTO Orders (ID, ID_Receptions, ID_Patients, ID_Staffs, DateTimeOrder) VALUES (1, 100, 10, 1, '2026-03-02 10:40');
        INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService) VALUES (1, 1, 1, 1, 1);
        """;

    /// <summary>Connects, syncs contacts and points receptions at a new pipeline of the portal, or at the general one (0).</summary>
    private async Task PrepareAsync(string portalName, PrimaryReceptionMode mode = PrimaryReceptionMode.DealOnly, bool generalPipeline = false)
    {
        // The whole script is run once per test, before connecting.
        _db.Exec(Receptions);
        var portal = Portal(portalName);
        // A new pipeline gets NEW, WON and LOSE stages; category 0 stands for the portal's general
        // pipeline and adds none.
        int category = generalPipeline ? 0 : portal.AddCategory("Приёмы", ("NEW", "Записан"), ("WON", "Приём проведён"), ("LOSE", "Не пришёл"));
        await ConnectAsync(portalName);
        // Contacts come before receptions, and the deal tests expect CONTACT_ID to hold the
        // patient's contact.
        await SyncContactsAsync();

        var integration = await Settings.GetIntegrationAsync();
        integration.ExportReceptions = true;
        integration.ReceptionSinglePipeline = true;
        integration.ReceptionPrimaryPipelineId = category;
        integration.PrimaryReceptionMode = mode;
        // Maps IDENT reception statuses to stage ids of the chosen pipeline. Statuses left out,
        // such as DELETED, have no stage.
        integration.ReceptionStatusMapping = new Dictionary<int, string>
        {
            [(int)ReceptionRecord.Statuses.NEW] = Stage(category, "NEW"),
            [(int)ReceptionRecord.Statuses.LOSE] = Stage(category, "LOSE"),
            [(int)ReceptionRecord.Statuses.WIN] = Stage(category, "WON"),
        };
        await Settings.SaveUserSettingsAsync(integration);
        using var scope = App.CreateScope();
        // The deal user fields must exist before any reception step runs; details explains a
        // failure.
        var (ready, details) = await Settings.EnsureDealFieldsAsync(scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>(), false);
        Assert.True(ready, details);
    }

    /// <summary>
    /// Category 3 with "NEW" gives "C3:NEW"; category 0 gives plain "NEW", the general pipeline's
    /// id form.
    /// </summary>
    private static string Stage(int category, string stage) => category == 0 ? stage : $"C{category}:{stage}";

    // Receptions changed since the start of the year (the settings file is shared by every test,
    // so the saved last-sync mark can't be relied on).
    private async Task SyncReceptionsAsync() =>
        await Step(Sync, "SyncReceptions", await Settings.GetIntegrationAsync(), DateTime.Now, new DateTime(2026, 1, 1), CancellationToken.None, null);

    [Fact]
    public async Task Receptions_become_deals_in_the_mapped_stage_of_the_general_pipeline_and_move_and_update_their_services_comment_when_changed()
    {
        await PrepareAsync("deals", generalPipeline: true);
        var portal = Portal("deals");

        await SyncReceptionsAsync();
        JsonObject Deal() => portal.Table("DEAL").Values.Single(d => (string?)d["ORIGIN_ID"] == "|IDENT-REC-100|");
        lock (portal.Lock)
        {
            var deal = Deal();
            // A missing CATEGORY_ID is read as "0", the general pipeline. Reception 100, with no
            // ReceptionEnded yet, is expected in the LOSE stage.
            Assert.Equal(("0", "LOSE"), (deal["CATEGORY_ID"]?.ToString() ?? "0", (string?)deal["STAGE_ID"]));
            var contact = portal.Table("CONTACT").Values.Single(c => ((string?)c["ORIGIN_ID"])!.Contains("|IDENT-10|"));
            Assert.Equal(contact["ID"]!.ToString(), deal["CONTACT_ID"]?.ToString());
        }
        // Finds the deal's services comment by the deal's ID, so it also fails if there are two
        // comments.
        JsonObject Comment() => portal.Table("COMMENT").Values.Single(c => c["ENTITY_ID"]?.ToString() == Deal()["ID"]!.ToString());
        string commentId;
        // Kept to prove the comment is edited in place, not posted again.
        lock (portal.Lock) commentId = (string)Comment()["ID"]!;

        // The status and the services change: the deal moves and its services comment is updated in place.
        _db.Exec("""
            UPDATE Receptions SET ReceptionEnded = '2026-03-02 10:40', DateTimeChanged = '2026-03-02 10:41' WHERE ID = 100;
            UPDATE OrderServiceRelation SET CountService = 2 WHERE ID = 1;
            """);
        // With ReceptionEnded set, the deal should move to WON. CountService 2 at 3000 each gives
        // the expected total of 6000.
        await SyncReceptionsAsync();
        lock (portal.Lock)
        {
            Assert.Single(portal.Table("DEAL"));
            Assert.Equal("WON", (string?)Deal()["STAGE_ID"]);
            Assert.Equal(commentId, (string)Comment()["ID"]!);
            Assert.Contains("ИТОГО: 6000", (string?)Comment()["COMMENT"]);
        }
    }

    [Fact]
    public async Task Deals_carry_product_rows_and_the_paid_amount_and_a_later_payment_updates_it()
    {
        // Inserted before PrepareAsync, so the payment already exists when the receptions are
        // first sent.
        _db.Exec("INSERT INTO PaymentsIn (ID, ID_Orders, Payment, ID_Patients, DateTimePayment, DateTimeChanged) VALUES (1, 1, 1800, 10, '2026-03-02 11:00', '2026-03-02 11:00')");
        await PrepareAsync("paid");
        var portal = Portal("paid");
        // The catalog is exported first so the deal's product rows can point at the
        // catalog.service product.
        await Settings.SaveCatalogSettingsAsync(true, Bitrix24.CatalogIblockId, 0, "");
        await Sync.SyncCatalogAsync(await Settings.GetIntegrationAsync());
        // The paid-amount field code comes from the deal fields created by EnsureDealFieldsAsync.
        string paidField = (await Settings.GetIntegrationAsync()).DealUserFieldCodes!["PAID"];

        // A new installation: no paid-amount mark yet; the pass's start comes before its steps.
        DateTime firstRun = DateTime.Now;
        // firstRun is taken before the receptions step and passed to the paid-amount step as the
        // pass's start.
        await SyncReceptionsAsync();
        await Step(Sync, "SyncReceptionPaidAmountsAsync", await Settings.GetIntegrationAsync(), firstRun, CancellationToken.None);
        JsonObject Deal() => portal.Table("DEAL").Values.Single();
        lock (portal.Lock)
        {
            var product = portal.Table("catalog.service").Values.Single();
            var row = Assert.Single(Deal()["PRODUCT_ROWS"]!.AsArray());
            // One row: the exported product, quantity 1, price 3000.
            Assert.Equal((product["id"]!.ToString(), "1", "3000"), (row!["PRODUCT_ID"]!.ToString(), row["QUANTITY"]!.ToString(), row["PRICE"]!.ToString()));
            Assert.Equal("1800", Deal()[paidField]!.ToString());
        }

        // A second payment, changed now, for the same order: 1800 + 1200 gives a paid amount of
        // 3000.
        _db.Exec($"INSERT INTO PaymentsIn (ID, ID_Orders, Payment, ID_Patients, DateTimePayment, DateTimeChanged) VALUES (2, 1, 1200, 10, '2026-03-03 11:00', '{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}')");
        await Step(Sync, "SyncReceptionPaidAmountsAsync", await Settings.GetIntegrationAsync(), DateTime.Now, CancellationToken.None);
        lock (portal.Lock) Assert.Equal("3000", Deal()[paidField]!.ToString());
    }

    [Fact]
    public async Task With_leads_for_primary_receptions_a_planned_primary_reception_becomes_a_lead()
    {
        await PrepareAsync("leads", PrimaryReceptionMode.LeadAndDeal);
        // Moves reception 100 five days ahead with no planned end, so it is a planned reception.
        _db.Exec($"UPDATE Receptions SET PlanStart = '{DateTime.Now.AddDays(5):yyyy-MM-dd HH:mm}', PlanEnd = NULL WHERE ID = 100");
        var integration = await Settings.GetIntegrationAsync();
        // Only NEW gets a lead stage, and the lead is expected in that stage.
        integration.LeadStageMapping = new Dictionary<int, string> { [(int)ReceptionRecord.Statuses.NEW] = "IN_PROCESS" };
        await Settings.SaveUserSettingsAsync(integration);
        var portal = Portal("leads");

        await SyncReceptionsAsync();
        lock (portal.Lock)
        {
            // In LeadAndDeal mode this planned primary reception produces a lead and no deal.
            Assert.Empty(portal.Table("DEAL"));
            var lead = portal.Table("LEAD").Values.Single();
            Assert.Equal("IN_PROCESS", (string?)lead["STATUS_ID"]);
            Assert.Contains("|IDENT-", (string?)lead["ORIGIN_ID"]);
        }
    }

    [Fact]
    public async Task Re_uploading_from_a_date_sends_the_receptions_and_an_unmapped_reception_is_sent_on_retry_once_mapped()
    {
        await PrepareAsync("reupload");
        var portal = Portal("reupload");
        // The re-upload flag and date are saved and read back, and the date read back is the lower
        // bound for the step.
        await Settings.SaveReUploadReceptionsSettingsAsync(true, new DateTime(2026, 1, 1));
        var (_, from) = await Settings.GetReUploadReceptionsSettingsAsync();
        await Step(Sync, "SyncReceptions", await Settings.GetIntegrationAsync(), DateTime.Now, from, CancellationToken.None, null);
        lock (portal.Lock) Assert.Single(portal.Table("DEAL"));

        // A cancelled reception has no stage mapped yet: it waits in the conflicts queue, and once
        // its status is mapped, the retry sends it.
        _db.Exec("""
            INSERT INTO ReceptionCancelReasons (ID, Reason) VALUES (1, 'Заболел');
            INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, DateTimeChanged, ID_ReceptionCancelReasons) VALUES (101, 10, 1, 1, '2026-03-01 09:00', '2026-03-03 10:00', '2026-03-01 09:00', 1);
            """);
        // Reception 101 carries a cancel reason. It is expected to fail to send and land in the
        // conflicts queue as a non-contact entry.
        await SyncReceptionsAsync();
        var store = App.GetRequiredService<SyncConflictStore>();
        Assert.Contains(await store.GetPageAsync("open", 100, 0), c => !c.IsContact && c.EntityId == 101);

        var integration = await Settings.GetIntegrationAsync();
        // Maps DELETED to the same stage as LOSE, which gives the waiting reception a stage.
        integration.ReceptionStatusMapping![(int)ReceptionRecord.Statuses.DELETED] = integration.ReceptionStatusMapping[(int)ReceptionRecord.Statuses.LOSE];
        await Settings.SaveUserSettingsAsync(integration);
        // A null result means the retry sent the reception, which the deal table then shows.
        Assert.Null(await Sync.RetryReceptionAsync(101));
        lock (portal.Lock) Assert.Contains(portal.Table("DEAL").Values, d => (string?)d["ORIGIN_ID"] == "|IDENT-REC-101|");
        // Once sent, the reception's conflict no longer shows among the open ones.
        Assert.DoesNotContain(await store.GetPageAsync("open", 100, 0), c => !c.IsContact && c.EntityId == 101);
    }
}
