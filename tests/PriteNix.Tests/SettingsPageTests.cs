/*
 * Drives the Settings page through bUnit with the services taken from the program's own container,
 * so page actions reach the program's stored settings, the IDENT database and the cloud endpoints
 * the class fixture starts. Render copies each service from a scope into the bUnit container and
 * waits for the tab bar, and Tab, Click and Change send bUnit events through Act. Each test fills
 * fields, clicks, waits for a status text, then checks the outcome by reading stored settings, by
 * opening the page again in a new context, or by looking at the portal's recorded tables.
 */
extern alias cloud;
using System.Text.Json.Nodes;
using Bunit;
using cloud::Cloud;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Services;
using PriteNix.Components.Pages;
using PriteNix.ident;
using PriteNix.Models;
using PriteNix.Services;

namespace PriteNix.Tests;

/// <summary>The /settings page rendered with the running program's services, stand-ins running.</summary>
public class SettingsPageTests : Bitrix24TestBase
{
    public SettingsPageTests(StandIns standIns) : base(standIns) { }

    /// <summary>Renders the page with the program's own services, as a signed-in user opens it.</summary>
    private IRenderedComponent<Settings> Render(BunitContext ctx, IServiceScope scope)
    {
        // Every service is registered as a singleton taken from the caller's scope, whatever its
        // own lifetime, so the page shares instances with that scope; callers declare the scope
        // before the context, so it is disposed after it.
        var sp = scope.ServiceProvider;
        ctx.Services.AddSingleton(sp.GetRequiredService<Database>());
        ctx.Services.AddSingleton(sp.GetRequiredService<Logger>());
        ctx.Services.AddSingleton(sp.GetRequiredService<AdministrationService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<StaffUserMapService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<B24PlacementService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<Bitrix24ApiService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<Bitrix24SettingsService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<AmoCrmApiService>());
        ctx.Services.AddSingleton(sp.GetRequiredService<AmoCrmSettingsService>());
        var page = ctx.Render<Settings>();
        // Tab and the field selectors need the nav buttons present, so rendering waits up to ten
        // seconds for "<nav" in the markup and fails the test if it never appears.
        page.WaitForState(() => page.Markup.Contains("<nav"), TimeSpan.FromSeconds(10));
        return page;
    }

    /// <summary>
    /// Matches the button text exactly; First throws when no tab has that title, which fails the
    /// test at this point.
    /// </summary>
    private static void Tab(IRenderedComponent<Settings> page, string title) =>
        Act(page, () => page.FindAll("nav button").First(b => b.TextContent == title).Click());

    /// <summary>
    /// Find throws when the selector matches nothing, so a renamed element id fails here rather
    /// than in a later, misleading assertion.
    /// </summary>
    private static void Click(IRenderedComponent<Settings> page, string selector) => Act(page, () => page.Find(selector).Click());

    /// <summary>
    /// Raises the element's change event with value; for a multi-select an array of option values
    /// is passed, as with the plan statuses.
    /// </summary>
    private static void Change(IRenderedComponent<Settings> page, string selector, object value) => Act(page, () => page.Find(selector).Change(value));

    [Fact]
    public async Task The_sql_block_tests_the_ident_server_reports_a_wrong_password_and_saves_the_connection_string()
    {
        // The CRM type is saved before rendering so the page opens with AmoCRM chosen.
        await App.GetRequiredService<AmoCrmSettingsService>().SaveSelectedCrmTypeAsync(CrmType.AmoCRM);
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(_db.ConnectionString);
        var (host, port) = (builder.DataSource.Split(',')[0], builder.DataSource.Split(',')[1]);
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = Render(ctx, scope);

        Change(page, "#sql-server", host);
        // The instance is left empty because the server is reached by host and port alone.
        Change(page, "#sql-instance", "");
        Change(page, "#sql-port", port);
        Change(page, "#sql-database", builder.InitialCatalog);
        Change(page, "#sql-user", builder.UserID);
        // A wrong password comes first, so the status must show SQL Server's login error before
        // the right password is tried.
        Change(page, "#sql-password", "wrong");
        Click(page, "#sql-test");
        // The connection test finishes asynchronously; WaitForAssertion retries until the text
        // matches and fails after ten seconds.
        page.WaitForAssertion(() => Assert.Contains("Login failed", page.Find("#sql-status").TextContent), TimeSpan.FromSeconds(10));

        Change(page, "#sql-password", builder.Password);
        Click(page, "#sql-test");
        page.WaitForAssertion(() => Assert.Equal("✅ OK", page.Find("#sql-status").TextContent), TimeSpan.FromSeconds(10));
        Click(page, "#sql-save");
        page.WaitForAssertion(() => Assert.Contains("Сохранено", page.Find("#sql-save-status").TextContent), TimeSpan.FromSeconds(10));

        // Persistence is proven by opening the stored string itself, not by trusting the save
        // status text.
        string saved = await App.GetRequiredService<AdministrationService>().GetSqlConnectionStringAsync();
        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(saved);
        await connection.OpenAsync();
        // After opening, Database reports the catalog connected to, showing the saved string names
        // the chosen database and not only a reachable server.
        Assert.Equal(builder.InitialCatalog, connection.Database);
    }

    [Fact]
    public async Task New_admin_credentials_sign_in()
    {
        var admin = App.GetRequiredService<AdministrationService>();
        await admin.SaveSqlConnectionStringAsync(_db.ConnectionString);
        // The current credentials are read before the page changes them and restored in finally,
        // since they persist in the program shared by all tests of this class.
        var (oldUser, oldPassword) = await admin.GetAdminCredentialsAsync();
        try
        {
            using var scope = App.CreateScope();
            using var ctx = new BunitContext();
            var page = Render(ctx, scope);
            Change(page, "#admin-login", "doctor");
            Change(page, "#admin-password", "s3cret");
            // The login fields are filled before switching to the Общие tab, whose #settings-save
            // stores them, so their values must survive the tab switch.
            Tab(page, "Общие");
            Click(page, "#settings-save");
            page.WaitForAssertion(() => Assert.Contains("Сохранено", page.Find("#save-status").TextContent), TimeSpan.FromSeconds(10));

            // Redirects are not followed so the login response can be inspected; a Location of
            // "/", the requested return path, is taken as a successful sign-in with the new pair.
            var client = _standIns.App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            Assert.Equal("/", (await AuthTests.LoginAsync(client, "doctor", "s3cret", "/")).Headers.Location!.OriginalString);
        }
        finally
        {
            await admin.SaveAdminCredentialsAsync(oldUser, oldPassword);
        }
    }

    [Fact]
    public async Task A_valid_cloud_token_connects_and_loads_the_portals_pipelines_and_stages_and_an_invalid_one_shows_the_error()
    {
        // Adds a pipeline with two stages on the "settings" portal; the returned id is what the
        // reception pipeline select is later set to.
        int category = Portal("settings").AddCategory("Приёмы", ("NEW", "Записан"), ("WON", "Приём проведён"));
        var relay = _standIns.CloudServices.GetRequiredService<RelayStore>();
        // Maps token CT-settings to the "settings" portal under the relay's lock; CT-wrong is
        // absent from the table, which yields the invalid-token message.
        lock (relay.Lock) relay.ConnectionTokens["CT-settings"] = "settings";
        await App.GetRequiredService<AmoCrmSettingsService>().SaveSelectedCrmTypeAsync(CrmType.Bitrix24);
        await App.GetRequiredService<AdministrationService>().SaveSqlConnectionStringAsync(_db.ConnectionString);
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = Render(ctx, scope);

        Change(page, "#bitrix-token", "CT-wrong");
        Click(page, "#bitrix-test");
        page.WaitForAssertion(() => Assert.Contains("Invalid or revoked connection token", page.Find("#bitrix-status").TextContent), TimeSpan.FromSeconds(10));

        Change(page, "#bitrix-token", "CT-settings");
        Click(page, "#bitrix-test");
        // A successful connection is recognised by the portal's REST address, built from the cloud
        // URL and the portal name, appearing in the markup.
        page.WaitForAssertion(() => Assert.Contains(_standIns.CloudUrl + "/b24/settings/rest/", page.Markup), TimeSpan.FromSeconds(10));
        // Pipelines and stages load after connecting, so the selects are used only once the
        // loading text is gone.
        page.WaitForState(() => !page.Markup.Contains("Загрузка с портала"), TimeSpan.FromSeconds(10));
        Tab(page, "Синхронизация");
        Change(page, "#reception-pipeline", category.ToString());
        page.WaitForAssertion(() => Assert.Contains("Приём проведён", page.Markup), TimeSpan.FromSeconds(10));
        // The select also lists "Общая" next to the added pipeline.
        Assert.Contains("Общая", page.Find("#reception-pipeline").TextContent);
    }

    [Fact]
    public async Task AmoCrm_pipelines_stages_and_start_dates_are_saved_and_read_back()
    {
        var amo = App.GetRequiredService<AmoCrmSettingsService>();
        // Connects an AmoCRM account named settingspage, saving its integration and token, so the
        // page shows settingspage.amocrm.ru as the domain.
        await _standIns.ConnectAmoCrmAsync("settingspage");

        using (var scope = App.CreateScope())
        using (var ctx = new BunitContext())
        {
            var page = Render(ctx, scope);
            Assert.Equal("settingspage.amocrm.ru", page.Find("#amo-domain").TextContent);
            Tab(page, "Синхронизация");
            // The first checkbox on the tab is the one stored as exportPlans, checked to be true
            // once saved.
            Change(page, "input[type=checkbox]", true);
            Change(page, "#plan-pipeline", "1");
            page.WaitForAssertion(() => Assert.Contains("Переговоры", page.Find("#plan-statuses").TextContent), TimeSpan.FromSeconds(10));
            // The array selects status 12 alone, which comes back as the only id in statusIds.
            Change(page, "#plan-statuses", new[] { "12" });
            // The date inputs are addressed by position: the first is stored as plansFrom and the
            // second as receptionsFrom.
            Act(page, () => page.FindAll("input[type=date]")[0].Change("2026-01-15"));
            Act(page, () => page.FindAll("input[type=date]")[1].Change("2026-02-20"));
            Change(page, "#reception-pipeline", "1");
            page.WaitForAssertion(() => Assert.Contains("Успешно реализовано", page.Find("tr[data-status='3']").TextContent), TimeSpan.FromSeconds(10));
            // Each row keyed by data-status 1 to 4 gets a stage id; the stored reception stages
            // must come back as 1:11,2:12,3:142,4:143.
            foreach (var (status, stage) in new[] { (1, "11"), (2, "12"), (3, "142"), (4, "143") })
                Change(page, $"tr[data-status='{status}'] select", stage);
            Act(page, () => page.FindAll("button").First(b => b.TextContent == "Сохранить").Click());
            page.WaitForAssertion(() => Assert.Contains("Сохранено", page.Markup), TimeSpan.FromSeconds(10));
        }

        // Read from storage after the first context is disposed; the positions not checked are
        // discarded.
        var (_, pipelineId, statusIds, _, exportPlans, _, plansFrom, receptionsFrom, _, _) = await amo.GetUserSettingsAsync();
        Assert.Equal((1, "12", true), (pipelineId, string.Join(",", statusIds), exportPlans));
        Assert.Equal((new DateTime(2026, 1, 15), new DateTime(2026, 2, 20)), (plansFrom, receptionsFrom));
        var (receptionPipelineId, stages) = await amo.GetReceptionSettingsAsync();
        // Keys are sorted before joining, so the comparison does not depend on the stored map's
        // order.
        Assert.Equal((1, "1:11,2:12,3:142,4:143"), (receptionPipelineId, string.Join(",", stages.OrderBy(x => x.Key).Select(x => $"{x.Key}:{x.Value}"))));
        // A fresh context and render show the page loads what was saved: pipeline, selected status
        // 12, both dates and row 3's stage.
        using (var scope = App.CreateScope())
        using (var ctx = new BunitContext())
        {
            var page = Render(ctx, scope);
            Tab(page, "Синхронизация");
            Assert.Equal("1", page.Find("#plan-pipeline").GetAttribute("value"));
            Assert.True(page.Find("#plan-statuses option[value='12']").HasAttribute("selected"));
            Assert.Equal(new[] { "2026-01-15", "2026-02-20" }, page.FindAll("input[type=date]").Select(i => i.GetAttribute("value")));
            Assert.Equal("1", page.Find("#reception-pipeline").GetAttribute("value"));
            // The row selects fill only after the reception pipeline's stages arrive, hence a wait
            // here unlike the direct reads before it.
            page.WaitForAssertion(() => Assert.Equal("142", page.Find("tr[data-status='3'] select").GetAttribute("value")), TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task Start_stop_and_reset_change_the_stored_sync_switch_and_last_sync_mark()
    {
        await ConnectAsync("syncctl");
        await App.GetRequiredService<AmoCrmSettingsService>().SaveSelectedCrmTypeAsync(CrmType.Bitrix24);
        // Starting with sync off and a last-sync time set gives both the toggle and the reset
        // something to change.
        await Settings.SaveSyncEnabledAsync(false);
        await Settings.SaveLastSyncTimeAsync(DateTime.Now);
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = Render(ctx, scope);
        Tab(page, "Общие");

        // The same button switches sync on and then off; each click is checked both on the page
        // and in the stored settings, the first allowing fifteen seconds.
        Click(page, "#sync-toggle");
        page.WaitForAssertion(() => Assert.Equal("включена", page.Find("#sync-state").TextContent), TimeSpan.FromSeconds(15));
        Assert.True((await Settings.GetIntegrationAsync()).SyncEnabled);

        Click(page, "#sync-toggle");
        page.WaitForAssertion(() => Assert.Equal("выключена", page.Find("#sync-state").TextContent), TimeSpan.FromSeconds(10));
        Assert.False((await Settings.GetIntegrationAsync()).SyncEnabled);

        Click(page, "#sync-reset");
        page.WaitForAssertion(() => Assert.Contains("Сброшено", page.Find("#reset-status").TextContent), TimeSpan.FromSeconds(10));
        // Reset must leave no last-sync time at all, not some earlier date.
        Assert.Null(await Settings.GetLastSyncTimeAsync());
    }

    /// <summary>A connected Bitrix24 portal with its prefix, and the page open on it.</summary>
    private async Task<IRenderedComponent<Settings>> OpenConnectedAsync(BunitContext ctx, IServiceScope scope, string portal)
    {
        await ConnectAsync(portal);
        await App.GetRequiredService<AmoCrmSettingsService>().SaveSelectedCrmTypeAsync(CrmType.Bitrix24);
        var page = Render(ctx, scope);
        // Tabs that list portal data are used only after the loading text is gone.
        page.WaitForState(() => !page.Markup.Contains("Загрузка с портала"), TimeSpan.FromSeconds(10));
        return page;
    }

    [Fact]
    public async Task Missing_contact_fields_are_created_on_the_portal_and_the_saved_mapping_is_what_the_sync_writes()
    {
        // One patient with card number К-100; after the sync the test expects 100, the digits of
        // that number, in the integer field it is mapped to.
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name) VALUES (10, 'Иванова', 'Мария');
            INSERT INTO Patients (ID_Persons, CardNumber, DateTimeChanged) VALUES (10, 'К-100', '2026-01-01');
            """);
        var portal = Portal("fields");
        // The portal already holds one integer contact field, UF_CRM_MY_CARD, that the card is
        // mapped to later; it is set under the portal lock.
        lock (portal.Lock)
            portal.UserFields["CONTACT"] = new List<JsonObject> { new() { ["ID"] = "900", ["ENTITY_ID"] = "CRM_CONTACT", ["FIELD_NAME"] = "UF_CRM_MY_CARD", ["USER_TYPE_ID"] = "integer", ["MULTIPLE"] = "N", ["EDIT_FORM_LABEL"] = "Моя карта" } };
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = await OpenConnectedAsync(ctx, scope, "fields");
        Tab(page, "Поля");

        Click(page, "#fields-create");
        page.WaitForAssertion(() => Assert.Contains("Создано полей", page.Find("#fields-create-status").TextContent), TimeSpan.FromSeconds(10));
        // The expected name is UF_CRM_ plus the stored prefix plus _SNILS; e.g. prefix AB gives
        // UF_CRM_AB_SNILS.
        string expected = (await Settings.GetIntegrationAsync()).Prefix is var prefix ? $"UF_CRM_{prefix}_SNILS" : "";
        lock (portal.Lock) Assert.Contains(portal.UserFields["CONTACT"], f => (string?)f["FIELD_NAME"] == expected);

        // Points the CARD row at the existing field; saving stores it under the CARD key of
        // UserFieldCodes.
        Change(page, "#contact-mapping tr[data-key='CARD'] select", "UF_CRM_MY_CARD");
        Click(page, "#mapping-save");
        page.WaitForAssertion(() => Assert.Contains("сохранено", page.Markup), TimeSpan.FromSeconds(10));
        Assert.Equal("UF_CRM_MY_CARD", (await Settings.GetIntegrationAsync()).UserFieldCodes["CARD"]);

        // The sync runs after saving, so it uses the stored mapping; Single requires exactly one
        // contact on the portal.
        await SyncContactsAsync();
        lock (portal.Lock) Assert.Equal("100", portal.Table("CONTACT").Values.Single()["UF_CRM_MY_CARD"]!.ToString());
    }

    [Fact]
    public async Task Doctors_are_matched_to_portal_users_a_choice_survives_a_reload_and_clearing_removes_it()
    {
        // Doctor 1 and portal user 2 share surname, name and patronymic, so the page is expected
        // to suggest user 2 for staff 1.
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name, Patronymic) VALUES (1, 'Врачев', 'Олег', 'Ильич');
            INSERT INTO Staffs (ID, ID_Persons) VALUES (1, 1);
            """);
        var portal = Portal("staff");
        lock (portal.Lock)
            portal.Users.Add(new JsonObject { ["ID"] = "2", ["ACTIVE"] = true, ["NAME"] = "Олег", ["LAST_NAME"] = "Врачев", ["SECOND_NAME"] = "Ильич", ["USER_TYPE"] = "employee" });
        using var scope = App.CreateScope();
        using (var ctx = new BunitContext())
        {
            var page = await OpenConnectedAsync(ctx, scope, "staff");
            Tab(page, "Сотрудники");
            // Portal users must be loaded before a suggestion exists; the row's first button then
            // saves the suggested match.
            Click(page, "#staff-load");
            page.WaitForAssertion(() => Assert.Contains("Загружено пользователей портала", page.Find("#staff-status").TextContent), TimeSpan.FromSeconds(10));
            Act(page, () => page.Find("#staff-mapping tr[data-staff='1'] button").Click());
            page.WaitForAssertion(() => Assert.Contains("Сохранено по подсказке", page.Find("#staff-status").TextContent), TimeSpan.FromSeconds(10));
        }

        using (var ctx = new BunitContext())
        {
            // A new context on the same scope renders the page again, so value 2 in the select can
            // only come from what was saved.
            var page = Render(ctx, scope);
            Tab(page, "Сотрудники");
            page.WaitForAssertion(() => Assert.Equal("2", page.Find("#staff-mapping tr[data-staff='1'] select").GetAttribute("value")), TimeSpan.FromSeconds(10));
            Act(page, () => page.FindAll("#staff-mapping tr[data-staff='1'] button").First(b => b.TextContent == "Снять").Click());
            page.WaitForAssertion(() => Assert.Contains("Сопоставление снято", page.Find("#staff-status").TextContent), TimeSpan.FromSeconds(10));
        }
        // Read through the service directly: staff 1 must no longer have a positive user id once
        // the match is cleared.
        Assert.DoesNotContain(await scope.ServiceProvider.GetRequiredService<StaffUserMapService>().BuildRowsAsync(), r => r.StaffId == 1 && r.UserId > 0);
    }

    [Fact]
    public async Task The_chosen_ticket_groups_and_start_date_are_saved_and_the_lead_fields_created_on_the_portal()
    {
        // Two groups exist and only Прочие, id 2, is ticked, so the stored selection must be
        // exactly [2].
        _db.Exec("INSERT INTO CommunicationContactGroups (ID, Name) VALUES (1, 'Новые'), (2, 'Прочие')");
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = await OpenConnectedAsync(ctx, scope, "ticketpage");
        Tab(page, "Обращения");
        // The checkbox is found through the label containing its text, and the input must sit
        // inside that label or the null-forgiving access throws.
        Act(page, () => page.FindAll("#tab-tickets label").First(l => l.TextContent.Contains("Прочие")).QuerySelector("input")!.Change(true));
        Change(page, "#tab-tickets input[type=date]", "2026-04-01");
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Создать поля лида").Click());
        // "есть на портале" appearing is taken as the lead fields now existing; the portal's LEAD
        // field list is checked at the end.
        page.WaitForAssertion(() => Assert.Contains("есть на портале", page.Markup), TimeSpan.FromSeconds(10));
        Act(page, () => page.FindAll("button").First(b => b.TextContent == "Сохранить").Click());
        page.WaitForAssertion(() => Assert.Contains("Сохранено", page.Markup), TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { 2 }, (await Settings.GetIntegrationAsync()).TicketSelectedGroupIds);
        Assert.Equal(new DateTime(2026, 4, 1), (await Settings.GetIntegrationAsync()).LeadStartSync);
        using var reloaded = new BunitContext();
        // Reopens the page on the same scope to show the saved start date is loaded back into the
        // date input.
        var again = Render(reloaded, scope);
        Tab(again, "Обращения");
        again.WaitForAssertion(() => Assert.Equal("2026-04-01", again.Find("#tab-tickets input[type=date]").GetAttribute("value")), TimeSpan.FromSeconds(10));
        var portal = Portal("ticketpage");
        lock (portal.Lock) Assert.NotEmpty(portal.UserFields["LEAD"]);
    }

    [Fact]
    public async Task The_card_tab_is_bound_to_the_https_handler_again_on_a_second_registration_refused_for_http_and_unbound_again()
    {
        using var scope = App.CreateScope();
        using var ctx = new BunitContext();
        var page = await OpenConnectedAsync(ctx, scope, "widgettab");
        var portal = Portal("widgettab");
        Tab(page, "Виджет");

        // An http base address is refused with a message naming HTTPS, and nothing is added to the
        // portal's placements.
        Change(page, "#widget-base", "http://clinic.example");
        Click(page, "#widget-register");
        page.WaitForAssertion(() => Assert.Contains("HTTPS", page.Find("#widget-status").TextContent), TimeSpan.FromSeconds(10));
        lock (portal.Lock) Assert.Empty(portal.Table("PLACEMENT"));

        // The deal tab first; then the contact tab too, which registers the deal tab again.
        Change(page, "#widget-base", "https://clinic.example/");
        // Unticking the second checkbox limits the first registration to the deal card.
        Act(page, () => page.FindAll("#tab-widget input[type=checkbox]")[1].Change(false));
        Click(page, "#widget-register");
        page.WaitForAssertion(() => Assert.Contains("доступна в карточках сделках", page.Find("#widget-status").TextContent), TimeSpan.FromSeconds(10));
        Act(page, () => page.FindAll("#tab-widget input[type=checkbox]")[1].Change(true));
        Click(page, "#widget-register");
        page.WaitForAssertion(() => Assert.Contains("доступна в карточках сделках и контактах", page.Find("#widget-status").TextContent), TimeSpan.FromSeconds(10));
        // The handler is the base address without its trailing slash plus /b24/widget; sorted,
        // exactly these two placements must carry it, so the repeated deal registration left no
        // duplicate.
        lock (portal.Lock)
            Assert.Equal(new[] { "CRM_CONTACT_DETAIL_TAB", "CRM_DEAL_DETAIL_TAB" },
                portal.Table("PLACEMENT").Values.Where(p => (string?)p["handler"] == "https://clinic.example/b24/widget").Select(p => (string)p["placement"]!).OrderBy(p => p));
        // Registration is also stored with a time, and the page's registered field no longer reads
        // нет.
        Assert.NotNull((await Settings.GetIntegrationAsync()).Widget?.RegisteredAt);
        Assert.NotEqual("нет", page.Find("#widget-registered").TextContent);

        // Unregistering empties the portal's placement table and sets the registered field back to
        // нет.
        Click(page, "#widget-unregister");
        page.WaitForAssertion(() => Assert.Equal("нет", page.Find("#widget-registered").TextContent), TimeSpan.FromSeconds(10));
        lock (portal.Lock) Assert.Empty(portal.Table("PLACEMENT"));
    }
}
