/*
 * Drives the Bitrix24 placement tab over HTTP. A portal posts to /b24/widget with its placement,
 * the entity ID, its domain and an AUTH_ID, and the app answers with a redirect to
 * /b24app/index.html carrying a ticket. That ticket is then exchanged at /api/b24/card for the
 * linked patient's card. PrepareAsync seeds one patient with a reception, syncs contacts to the
 * portal and adds a deal tied to that contact; AuthIdAsync gets an AUTH_ID from the portal's
 * widget-auth endpoint. The second test covers refusals: a foreign Origin, an unverified AUTH_ID,
 * an unknown or absent ticket, and a ticket sent with another User-Agent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PriteNix.Tests;

/// <summary>The «Пациент IDENT» tab a portal opens in contact and deal cards.</summary>
public class Bitrix24WidgetTests : Bitrix24TestBase
{
    public Bitrix24WidgetTests(StandIns standIns) : base(standIns) { }

    /// <summary>
    /// Each portal lives under /b24/&lt;name&gt; on the cloud URL; the same string is also sent as
    /// DOMAIN when a tab is opened.
    /// </summary>
    private string PortalUrl(string portal) => _standIns.CloudUrl + "/b24/" + portal;

    private async Task<(int ContactId, int DealId)> PrepareAsync(string portalName)
    {
        // Reception 100 belongs to patient 10, so the card test can expect the surname Иванова,
        // card К-100 and reception ID 100.
        _db.Exec(Clinic + """
            INSERT INTO Persons (ID, Surname, Name) VALUES (10, 'Иванова', 'Мария');
            INSERT INTO Patients (ID_Persons, CardNumber, DateTimeChanged) VALUES (10, 'К-100', '2026-01-01');
            INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, ReceptionEnded, DateTimeChanged) VALUES
                (100, 10, 1, 1, '2026-03-01 09:00', '2026-03-02 10:00', '2026-03-02 10:40', '2026-03-02 10:41');
            """);
        await ConnectAsync(portalName);
        await SyncContactsAsync();
        var portal = Portal(portalName);
        lock (portal.Lock)
        {
            var contact = portal.Table("CONTACT").Values.Single();
            int contactId = int.Parse(contact["ID"]!.ToString());
            // The deal is written straight into the portal's DEAL table with the next free ID. Its
            // CONTACT_ID points at the synced contact, so the deal tab resolves to the same
            // patient as the contact tab.
            int dealId = portal.NextId++;
            portal.Table("DEAL")[dealId] = new JsonObject { ["ID"] = dealId.ToString(), ["TITLE"] = "Сделка", ["CONTACT_ID"] = contactId.ToString() };
            return (contactId, dealId);
        }
    }

    private async Task<string> AuthIdAsync(string portal)
    {
        var response = await new HttpClient().PostAsync($"{PortalUrl(portal)}/widget-auth?user=1", null);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["AUTH_ID"]!.ToString();
    }

    /// <summary>
    /// PLACEMENT_OPTIONS is JSON text: the doubled braces in the interpolated string yield {"ID":5}
    /// for id 5. The Origin header is set per request so a test can send a foreign one.
    /// </summary>
    private static Task<HttpResponseMessage> OpenTabAsync(HttpClient client, string origin, string placement, int id, string domain, string authId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/b24/widget")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["PLACEMENT"] = placement,
                ["PLACEMENT_OPTIONS"] = $"{{\"ID\":{id}}}",
                ["DOMAIN"] = domain,
                ["AUTH_ID"] = authId,
            }),
        };
        request.Headers.Add("Origin", origin);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Auto-redirect is off so the redirect from /b24/widget can be inspected instead of followed.
    /// The User-Agent is set per client because the refusal test shows a ticket is rejected under a
    /// different one.
    /// </summary>
    private HttpClient Client(string userAgent)
    {
        var client = _standIns.App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return client;
    }

    [Fact]
    public async Task The_contact_and_deal_tabs_lead_to_the_card_of_the_linked_patient()
    {
        var (contactId, dealId) = await PrepareAsync("widget");
        var client = Client("Portal/1.0");
        string authId = await AuthIdAsync("widget");

        foreach (var (placement, id) in new[] { ("CRM_CONTACT_DETAIL_TAB", contactId), ("CRM_DEAL_DETAIL_TAB", dealId) })
        {
            var tab = await OpenTabAsync(client, _standIns.CloudUrl, placement, id, PortalUrl("widget"), authId);
            Assert.Equal(HttpStatusCode.Redirect, tab.StatusCode);
            // OriginalString keeps the relative location as sent. The ticket is the text after
            // ticket= and is passed unchanged to the card API.
            string location = tab.Headers.Location!.OriginalString;
            Assert.StartsWith("/b24app/index.html?ticket=", location);

            var data = await client.GetFromJsonAsync<JsonObject>("/api/b24/card?ticket=" + location.Split("ticket=")[1]);
            var card = data!["card"]!;
            Assert.Equal(("Иванова", "К-100"), ((string?)card["patient"]!["lastName"], (string?)card["patient"]!["cardNumber"]));
            Assert.Equal(100, (int)card["receptions"]![0]!["id"]!);
        }

        // The static page must contain the card API call with its ticket parameter, tying the
        // redirect target to the endpoint tested above.
        var page = await client.GetStringAsync("/b24app/index.html");
        Assert.Contains("/api/b24/card?ticket=", page);
    }

    [Fact]
    public async Task Foreign_origins_bad_auth_ids_and_foreign_unknown_or_missing_tickets_are_refused()
    {
        var (contactId, _) = await PrepareAsync("refuse");
        var client = Client("Portal/1.0");
        string authId = await AuthIdAsync("refuse");

        // An Origin other than the cloud URL is answered with a page carrying the denial text, so
        // the body is checked rather than the status code.
        var foreign = await OpenTabAsync(client, "https://evil.example.com", "CRM_CONTACT_DETAIL_TAB", contactId, PortalUrl("refuse"), authId);
        Assert.Contains("Доступ отклонён", await foreign.Content.ReadAsStringAsync());
        var badAuth = await OpenTabAsync(client, _standIns.CloudUrl, "CRM_CONTACT_DETAIL_TAB", contactId, PortalUrl("refuse"), "not-an-auth-id");
        Assert.Contains("AUTH_ID не прошёл проверку", await badAuth.Content.ReadAsStringAsync());

        // Unknown and missing tickets both answer 401, and the missing case also carries the
        // invalid-or-expired message in its body.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/b24/card?ticket=unknown")).StatusCode);
        var missing = await client.GetAsync("/api/b24/card");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Contains("Тикет недействителен или истёк", await missing.Content.ReadAsStringAsync());

        var tab = await OpenTabAsync(client, _standIns.CloudUrl, "CRM_CONTACT_DETAIL_TAB", contactId, PortalUrl("refuse"), authId);
        string ticket = tab.Headers.Location!.OriginalString.Split("ticket=")[1];
        // A valid ticket sent from a client with another User-Agent is refused. The original
        // client then gets 200 twice, so the ticket is bound to the User-Agent and survives more
        // than one use.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client("Other/2.0").GetAsync("/api/b24/card?ticket=" + ticket)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/b24/card?ticket=" + ticket)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/b24/card?ticket=" + ticket)).StatusCode);
    }
}
