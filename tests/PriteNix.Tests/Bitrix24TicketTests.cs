/*
 * Checks that one pass of the manual-ticket sync step turns only the tickets of the selected
 * contact groups into Bitrix24 leads. The test seeds two tickets in different groups and connects
 * a portal. It saves integration settings that enable ticket export and choose group 1, then makes
 * sure the lead fields exist on the portal. Finally it runs the step directly and reads the
 * portal's LEAD table under its lock.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PriteNix.Tests;

/// <summary>The manual-ticket step of the Bitrix24 sync pass, begun behind the licence check.</summary>
public class Bitrix24TicketTests : Bitrix24TestBase
{
    public Bitrix24TicketTests(StandIns standIns) : base(standIns) { }

    [Fact]
    public async Task Tickets_of_the_chosen_groups_become_leads_with_the_configured_status_source_and_responsible()
    {
        // Formats a time one minute after now into the SQL text, so both tickets carry a timestamp
        // later than the DateTime.Now passed to the step below.
        string added = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss");
        _db.Exec($"""
            INSERT INTO CommunicationContactGroups (ID, Name) VALUES (1, 'Новые'), (2, 'Прочие');
            INSERT INTO ManualTickets (ID, Phone, ID_CommunicationContactGroups, DateTimeAdded, Comment) VALUES
                (1, '+7 900 111-22-33', 1, '{added}', 'Хочу на чистку'),
                (2, '+7 900 444-55-66', 2, '{added}', 'Другое');
            """);
        await ConnectAsync("tickets");
        var integration = await Settings.GetIntegrationAsync();
        integration.ExportManualTickets = true;
        // Only group 1 is chosen, so ticket 2 in group 2 must produce no lead; Assert.Single below
        // checks exactly that.
        integration.TicketSelectedGroupIds = new List<int> { 1 };
        integration.LeadStatusId = "IN_PROCESS";
        integration.LeadSourceId = "CALL";
        integration.LeadAssignedUserId = 1;
        await Settings.SaveUserSettingsAsync(integration);
        using (var scope = App.CreateScope())
        {
            // Lead fields are ensured through an API service taken from a fresh scope before the
            // sync step runs; if ready is false, the details text becomes the assertion message.
            var (ready, details) = await Settings.EnsureLeadFieldsAsync(scope.ServiceProvider.GetRequiredService<PriteNix.bitrix24.Services.Bitrix24ApiService>(), false);
            Assert.True(ready, details);
        }
        var portal = Portal("tickets");

        await Step(Sync, "SyncManualTickets", await Settings.GetIntegrationAsync(), DateTime.Now, CancellationToken.None, null);
        lock (portal.Lock)
        {
            var lead = Assert.Single(portal.Table("LEAD").Values);
            // ORIGIN_ID is expected as |IDENT-TICKET-1|, carrying the source ticket's ID 1.
            // ASSIGNED_BY_ID is compared through ToString, so a numeric or a string value both
            // match "1".
            Assert.Equal(("IN_PROCESS", "CALL", "1", "|IDENT-TICKET-1|"),
                ((string?)lead["STATUS_ID"], (string?)lead["SOURCE_ID"], lead["ASSIGNED_BY_ID"]?.ToString(), (string?)lead["ORIGIN_ID"]));
        }
    }
}
