extern alias cloud;
using Bunit;
using System.Text.Json.Nodes;
using cloud::Cloud;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.bitrix24.Services;
using PriteNix.Services;

namespace PriteNix.Tests;

/// <summary>The program running against the IDENT, relay and Bitrix24 stand-ins, connected the way the settings page connects it.</summary>
public abstract class Bitrix24TestBase : ProgramTests
{
    protected Bitrix24TestBase(StandIns standIns) : base(standIns) { }

    protected Bitrix24SettingsService Settings => App.GetRequiredService<Bitrix24SettingsService>();
    protected Bitrix24SyncService Sync => App.GetRequiredService<Bitrix24SyncService>();
    protected B24Portal Portal(string name) => _standIns.CloudServices.GetRequiredService<Bitrix24Store>().Portal(name);

    /// <summary>Connects the program to the stand-in portal the way the settings page does.</summary>
    protected async Task ConnectAsync(string portal)
    {
        var relay = _standIns.CloudServices.GetRequiredService<RelayStore>();
        lock (relay.Lock) relay.ConnectionTokens["CT-" + portal] = portal;
        var (ok, message) = await Settings.ValidateCloudTokenAsync("CT-" + portal);
        Assert.True(ok, message);
        await App.GetRequiredService<AdministrationService>().SaveSqlConnectionStringAsync(_db.ConnectionString);
        // Each test is an installation of its own: the settings start from their defaults (the
        // settings file is shared by every test in the run).
        await Settings.SaveUserSettingsAsync(new PriteNix.bitrix24.Models.Bitrix24Integration { Prefix = "IDENT" });
        await Settings.SaveUserFieldMappingAsync(new Dictionary<string, string>());
        await Settings.SaveDealUserFieldMappingAsync(new Dictionary<string, string>());
        await Settings.ResetSyncAsync();
        await Settings.SaveLastPaidAmountSyncAsync(null);
        // A new portal has no catalog from us yet: the first catalog run exports everything.
        await Settings.SaveCatalogStructureVersionAsync(0);
    }

    /// <summary>
    /// A user's action on the page: the element is found and its event raised on the page's
    /// dispatcher, so no re-render comes between; found afresh until it is there.
    /// </summary>
    protected static void Act<TComponent>(IRenderedComponent<TComponent> page, Action action) where TComponent : Microsoft.AspNetCore.Components.IComponent
    {
        for (int attempt = 1; ; attempt++)
        {
            try { page.InvokeAsync(action).GetAwaiter().GetResult(); return; }
            catch (Exception e) when (e is Bunit.Rendering.UnknownEventHandlerIdException or ElementNotFoundException or InvalidOperationException && attempt < 50) { Thread.Sleep(100); }
        }
    }

    /// <summary>The pass's field check and contact step, as the pass runs them.</summary>
    protected async Task SyncContactsAsync()
    {
        using (var scope = App.CreateScope())
            Assert.True(await Step<bool>(Sync, "EnsureFieldsBeforeSyncAsync", Settings, scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>()));
        await Step(Sync, "SyncContacts", await Settings.GetIntegrationAsync(), CancellationToken.None, null);
    }
}

/// <summary>
/// Connecting to Bitrix24 through the relay, and the contact sync, begun behind the licence check
/// (the licence stand-in refuses every key): the pass's own steps on the running program's
/// Bitrix24SyncService, lock included.
/// </summary>
public class Bitrix24ContactTests : Bitrix24TestBase
{
    public Bitrix24ContactTests(StandIns standIns) : base(standIns) { }

    [Fact]
    public async Task A_connection_token_is_checked_with_the_relay_and_the_portal_address_saved()
    {
        await ConnectAsync("connect");

        var integration = await Settings.GetIntegrationAsync();
        Assert.Equal(_standIns.CloudUrl + "/b24/connect", integration.PortalDomain);
        Assert.Equal(_standIns.CloudUrl + "/b24/connect/rest/", integration.WebhookUrl);
        Assert.True(integration.AccessTokenExpiresAt > DateTime.Now);
        Assert.Equal(1, _standIns.CloudServices.GetRequiredService<Bitrix24Store>().Authorize("connect", integration.AccessToken));

        // The pass checks IDENT first: a malformed connection string reads as no connection.
        using var scope = App.CreateScope();
        var status = scope.ServiceProvider.GetRequiredService<SyncStatusService>();
        Assert.True((await status.GetDBSyncStatusAsync()).IsConnected);
        await App.GetRequiredService<AdministrationService>().SaveSqlConnectionStringAsync("Data Source");
        Assert.False((await status.GetDBSyncStatusAsync()).IsConnected);
        await App.GetRequiredService<AdministrationService>().SaveSqlConnectionStringAsync(_db.ConnectionString);
    }

    [Fact]
    public async Task Patients_become_contacts_with_origin_and_user_fields_a_second_run_updates_and_a_phone_match_is_adopted()
    {
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name, Patronymic, MobilePhone, Birthday) VALUES
                (10, 'Иванова', 'Мария', 'Петровна', '+7 999 123-45-67', '1990-05-06'),
                (11, 'Петров', 'Пётр', NULL, NULL, NULL),
                (12, 'Сидоров', 'Иван', NULL, '8 (916) 000-11-22', NULL);
            INSERT INTO Patients (ID_Persons, CardNumber, DateTimeChanged) VALUES (10, 'К-10', '2026-01-01'), (11, 'К-11', '2026-01-01'), (12, 'К-12', '2026-01-01');
            """);
        var portal = Portal("contacts");
        lock (portal.Lock)
            portal.Table("CONTACT")[999] = new JsonObject { ["ID"] = "999", ["NAME"] = "Иван", ["LAST_NAME"] = "Сидоров",
                ["PHONE"] = new JsonArray(new JsonObject { ["ID"] = "1", ["VALUE"] = "+79160001122", ["VALUE_TYPE"] = "MOBILE" }) };
        await ConnectAsync("contacts");

        var integration = await Settings.GetIntegrationAsync();
        var configuration = App.GetRequiredService<IConfiguration>();
        var (locked, proxy, instance) = await Step<(bool, PriteNix.amocrm.Services.Bitrix24ProxyService?, string?)>(Sync, "TryAcquireSyncLockAsync", Settings, configuration, integration);
        Assert.True(locked);
        var relay = _standIns.CloudServices.GetRequiredService<RelayStore>();
        lock (relay.Lock) Assert.Equal(instance, relay.Locks["contacts"].InstanceId);

        using (var scope = App.CreateScope())
            Assert.True(await Step<bool>(Sync, "EnsureFieldsBeforeSyncAsync", Settings, scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>()));
        integration = await Settings.GetIntegrationAsync();
        string cardField = integration.UserFieldCodes["CARD"];
        lock (portal.Lock) Assert.Contains(portal.UserFields["CONTACT"], f => (string?)f["FIELD_NAME"] == cardField);

        await Step(Sync, "SyncContacts", integration, CancellationToken.None, null);

        JsonObject ContactOf(int patient) => portal.Table("CONTACT").Values.Single(c => ((string?)c["ORIGIN_ID"] ?? "").Contains($"|IDENT-{patient}|"));
        lock (portal.Lock)
        {
            Assert.Equal(3, portal.Table("CONTACT").Count);
            var maria = ContactOf(10);
            Assert.Equal(("Мария", "Иванова", "10"), ((string?)maria["NAME"], (string?)maria["LAST_NAME"], (string?)maria[cardField]));
            Assert.Equal("999", (string?)ContactOf(12)["ID"]);
        }

        _db.Exec("UPDATE Persons SET Surname = 'Смирнова' WHERE ID = 10");
        await Step(Sync, "SyncContacts", await Settings.GetIntegrationAsync(), CancellationToken.None, null);
        lock (portal.Lock)
        {
            Assert.Equal(3, portal.Table("CONTACT").Count);
            Assert.Equal("Смирнова", (string?)ContactOf(10)["LAST_NAME"]);
        }

        await Step(Sync, "ReleaseSyncLockSafeAsync", proxy, instance);
        lock (relay.Lock) Assert.False(relay.Locks.ContainsKey("contacts"));
    }

    [Fact]
    public async Task A_failed_contact_is_sent_again_from_the_conflicts_page_and_its_conflict_resolved_and_a_ticket_is_not_retried_as_a_reception()
    {
        await ConnectAsync("retry");
        var store = App.GetRequiredService<SyncConflictStore>();
        // A ticket that failed as the ticket step records it.
        await store.RecordAsync(SyncConflictStore.EntityLead, 2, "Ошибка выгрузки лида: тест");

        // The first attempt fails: the patient isn't in IDENT yet, and the failure is queued.
        Assert.NotNull(await Sync.RetryContactAsync(20));
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name) VALUES (20, 'Новикова', 'Ольга');
            INSERT INTO Patients (ID_Persons, DateTimeChanged) VALUES (20, '2026-01-01');
            """);

        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(Sync);
        ctx.Services.AddSingleton(store);
        var page = ctx.Render<PriteNix.Components.Pages.SyncConflicts>();
        var ticket = page.FindAll("tr").Single(r => r.QuerySelectorAll("td").Skip(1).FirstOrDefault()?.TextContent == "2");
        Assert.Equal("Обращение", ticket.QuerySelector("td .badge")!.TextContent);
        Assert.DoesNotContain(ticket.QuerySelectorAll("button"), b => b.TextContent.Contains("Повторить"));
        var row = page.FindAll("tr").Single(r => r.QuerySelectorAll("td").Skip(1).FirstOrDefault()?.TextContent == "20");
        row.QuerySelectorAll("button").First(b => b.TextContent.Contains("Повторить")).Click();

        page.WaitForAssertion(() => Assert.Contains("отправлено в Bitrix24 успешно", page.Markup), TimeSpan.FromSeconds(10));
        var portal = Portal("retry");
        lock (portal.Lock) Assert.Contains(portal.Table("CONTACT").Values, c => (string?)c["LAST_NAME"] == "Новикова" && ((string?)c["ORIGIN_ID"])!.Contains("|IDENT-20|"));
        Assert.DoesNotContain(await store.GetPageAsync("open", 100, 0), c => c.IsContact && c.EntityId == 20);
    }
}
