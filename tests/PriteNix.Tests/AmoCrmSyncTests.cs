extern alias cloud;
using cloud::Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.ident;
using PriteNix.ident.Models;
using PriteNix.Services;

namespace PriteNix.Tests;

/// <summary>
/// The AmoCRM sync pass, begun behind its licence checks (the licence stand-in refuses every key):
/// the pass's own steps are called on the running program's AmoCrmSyncService.
/// </summary>
public class AmoCrmSyncTests : ProgramTests
{
    public AmoCrmSyncTests(StandIns standIns) : base(standIns) { }

    private string _sub = "";
    /// <summary>
    /// Reads the store for the current _sub, so it names the account connected by the last
    /// ConnectAsync. Until then _sub is empty.
    /// </summary>
    private AmoAccount Account => _standIns.CloudServices.GetRequiredService<AmoCrmStore>().Account(_sub);

    private async Task<string> ConnectAsync(string sub)
    {
        _sub = sub;
        await App.GetRequiredService<AdministrationService>().SaveSqlConnectionStringAsync(_db.ConnectionString);
        string token = await _standIns.ConnectAmoCrmAsync(sub);
        await App.GetRequiredService<AmoCrmSettingsService>().ResetSyncAsync();
        var mapping = App.GetRequiredService<AmoCrmMappingService>();
        // Deletes the stored mappings for patients 2, 10, 11 and 20 and for reception 100, the ids
        // these tests seed. This way each test starts with no mapping for them.
        foreach (var id in new[] { 2, 10, 11, 20 }) await mapping.DeleteMappingAsync(id);
        await mapping.DeleteReceptionMappingAsync(100);
        return token;
    }

    /// <summary>
    /// Looks up the sync service among the registered hosted services. Single throws if none or
    /// more than one is registered.
    /// </summary>
    private AmoCrmSyncService Sync => App.GetServices<IHostedService>().OfType<AmoCrmSyncService>().Single();

    [Fact]
    public async Task Patients_become_contacts_and_a_second_run_updates_them()
    {
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name, Patronymic, MobilePhone) VALUES (10, 'Иванова', 'Мария', 'Петровна', '+79991234567'), (11, 'Петров', 'Пётр', NULL, NULL);
            INSERT INTO Patients (ID_Persons, DateTimeChanged) VALUES (10, '2026-01-01'), (11, '2026-01-02');
            """);
        await ConnectAsync("contacts");

        await Step(Sync, "SyncContacts");
        lock (Account.Lock)
        {
            Assert.Equal(2, Account.Contacts.Count);
            Assert.Contains(Account.Contacts.Values, c => (string?)c["request_id"] == "10" && ((string?)c["name"])!.StartsWith("Иванова Мария"));
        }

        // The surname changes and the step runs again. The count must stay at two, so the contact
        // with request_id "10" is updated in place rather than added a second time.
        _db.Exec("UPDATE Persons SET Surname = 'Смирнова' WHERE ID = 10");
        await Step(Sync, "SyncContacts");
        lock (Account.Lock)
        {
            Assert.Equal(2, Account.Contacts.Count);
            Assert.Contains(Account.Contacts.Values, c => (string?)c["request_id"] == "10" && ((string?)c["name"])!.StartsWith("Смирнова Мария"));
        }
    }

    [Fact]
    public async Task Treatment_plans_and_receptions_become_leads_with_notes_in_the_chosen_pipeline_and_status()
    {
        _db.Exec(Clinic + """
            INSERT INTO Persons (ID, Surname, Name) VALUES (10, 'Иванова', 'Мария');
            INSERT INTO Patients (ID_Persons, DateTimeChanged) VALUES (10, '2026-01-01');
            INSERT INTO ServiceItems (ID, Name) VALUES (1, 'Имплант');
            INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, Price) VALUES (1, 1, 45000);
            INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'I01', 1);
            INSERT INTO TreatmentPlans (ID, Name, DateTimeCreated, ID_Patients, ID_Staffs, DateTimeChanged) VALUES (1, 'Имплантация', '2026-02-01', 10, 1, '2026-02-01');
            INSERT INTO TreatmentPlanElementRelations (ID, ID_TreatmentPlans, ID_ServicePrices, ID_ServiceCodes, DateTimeAdded) VALUES (1, 1, 1, 1, '2026-02-01');
            INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, ReceptionEnded, DateTimeChanged) VALUES
                (100, 10, 1, 1, '2026-02-01 09:00', '2026-02-02 10:00', '2026-02-02 11:00', '2026-02-02 11:00');
            INSERT INTO Orders (ID, ID_Receptions, ID_Patients, ID_Staffs, DateTimeOrder) VALUES (1, 100, 10, 1, '2026-02-02 11:00');
            INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService) VALUES (1, 1, 1, 1, 1);
            """);
        string token = await ConnectAsync("leads");
        await Step(Sync, "SyncContacts");

        // The plan and reception steps are called directly with services from one scope, so the
        // api, mapping and database they share come from the same scope.
        var scope = App.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();
        var mapping = scope.ServiceProvider.GetRequiredService<AmoCrmMappingService>();
        var database = scope.ServiceProvider.GetRequiredService<Database>();
        var plans = new TreatementPlan(database, _db.Logger);
        var planList = plans.GetList(null, null).TreatementPlans.ToList();
        // Pipeline 1 and the status list { 11 } are passed. The assertions below expect the plan
        // lead in pipeline 1, status 11, with a price of 45000 from the plan's single service.
        await Step(Sync, "CreateOrUpdatePatientTreatmentPlanLead", api, _sub, token, planList, plans, mapping, _db.Logger, 1, new List<int> { 11 }, "IDENT", database);

        var reception = new Reception(database, _db.Logger).GetReceptionsByChangeTime(null, null).Receptions.Single();
        var integration = await App.GetRequiredService<AmoCrmSettingsService>().GetIntegrationAsync();
        // Only the WIN status is mapped, to 142. The assertion expects status 142, so this
        // reception, which has a ReceptionEnded time, must resolve to WIN.
        await Step(Sync, "CreateOrUpdateReceptionLead", api, _sub, token, reception, mapping, _db.Logger, 1,
            new Dictionary<int, int> { [(int)ReceptionRecord.Statuses.WIN] = 142 }, "IDENT", database, integration);

        lock (Account.Lock)
        {
            var planLead = Account.Leads.Values.Single(l => ((string?)l["name"])!.Contains("IDENT-10"));
            Assert.Equal((1, 11, 45000), ((int)planLead["pipeline_id"]!, (int)planLead["status_id"]!, (int)planLead["price"]!));
            Assert.Contains(Account.Notes, n => n.LeadId == (int)planLead["id"]! && n.Text.Contains("Имплантация"));

            // The lead name uses PlanStart (02.02.2026 10:00), not DateTimeAdded (09:00 on
            // 02.02.2026).
            var receptionLead = Account.Leads.Values.Single(l => ((string?)l["name"])!.Contains("Прием 02.02.2026 10:00"));
            Assert.Equal((1, 142), ((int)receptionLead["pipeline_id"]!, (int)receptionLead["status_id"]!));
            Assert.Contains(Account.Notes, n => n.LeadId == (int)receptionLead["id"]! && n.Text.Contains("Имплант"));
        }
    }

    [Fact]
    public async Task Patients_whose_ids_share_a_prefix_each_keep_their_own_plan_lead()
    {
        // Patients 2 and 20 share the prefix "2". A lookup that matches "IDENT-2" as a prefix of
        // "IDENT-20" would mix up their leads.
        _db.Exec("""
            INSERT INTO Persons (ID, Surname, Name) VALUES (20, 'Орлова', 'Анна'), (2, 'Лебедев', 'Артём');
            INSERT INTO Patients (ID_Persons, DateTimeChanged) VALUES (20, '2026-01-01'), (2, '2026-01-02');
            INSERT INTO ServiceItems (ID, Name) VALUES (1, 'Имплант');
            INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, Price) VALUES (1, 1, 45000);
            INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'I01', 1);
            INSERT INTO TreatmentPlans (ID, Name, DateTimeCreated, ID_Patients, DateTimeChanged) VALUES (1, 'План', '2026-02-01', 20, '2026-02-01'), (2, 'План', '2026-02-02', 2, '2026-02-02');
            INSERT INTO TreatmentPlanElementRelations (ID, ID_TreatmentPlans, ID_ServicePrices, ID_ServiceCodes, DateTimeAdded) VALUES (1, 1, 1, 1, '2026-02-01'), (2, 2, 1, 1, '2026-02-02');
            """);
        string token = await ConnectAsync("prefix");
        await Step(Sync, "SyncContacts");

        var scope = App.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<Database>();
        var plans = new TreatementPlan(database, _db.Logger);
        // Runs for 20, then 2, then 20 again. The third run must update 20's lead rather than
        // create one or take over 2's.
        foreach (var patient in new[] { 20, 2, 20 })
            await Step(Sync, "CreateOrUpdatePatientTreatmentPlanLead", scope.ServiceProvider.GetRequiredService<AmoCrmApiService>(), _sub, token,
                plans.GetList(null, null).TreatementPlans.Where(p => p.PatientID == patient).ToList(), plans,
                scope.ServiceProvider.GetRequiredService<AmoCrmMappingService>(), _db.Logger, 1, new List<int> { 11 }, "IDENT", database);

        lock (Account.Lock)
            Assert.Equal(new[] { "Лебедев Артём | IDENT-2", "Орлова Анна | IDENT-20" }, Account.Leads.Values.Select(l => (string)l["name"]!).OrderBy(n => n));
    }
}
