extern alias cloud;
using System.Net;
using System.Text.RegularExpressions;
using cloud::Cloud;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.amocrm.Services;

namespace PriteNix.Tests;

public class AmoCrmConnectTests : IClassFixture<StandIns>
{
    private readonly StandIns _standIns;

    public AmoCrmConnectTests(StandIns standIns) => _standIns = standIns;

    [Fact]
    public async Task Webhook_credentials_and_the_authorization_code_give_saved_tokens()
    {
        var client = _standIns.App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The setup page's button carries the state that amoCRM hands back with the secrets and, once, to the callback;
        // only a signed-in administrator is given one.
        async Task<string> SetupStateAsync() => Regex.Match(await client.GetStringAsync("/amosetup.html"), "data-state=\"(\\w+)\"").Groups[1].Value;
        Task<HttpResponseMessage> WebhookAsync(string secret, string state) => client.PostAsync("/amocrm/webhook",
            new StringContent($"{{&quot;client_id&quot;:&quot;cid-1&quot;,&quot;client_secret&quot;:&quot;{secret}&quot;,&quot;state&quot;:&quot;{state}&quot;}}"));
        // Before sign-in, the setup page answers with a redirect instead of the page.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/amosetup.html")).StatusCode);
        await AuthTests.LoginAsync(client, "admin", "admin", "/");
        string state = await SetupStateAsync();
        var webhook = await WebhookAsync("secret-1", state);
        Assert.Equal(HttpStatusCode.OK, webhook.StatusCode);
        Assert.Contains("success", await webhook.Content.ReadAsStringAsync());
        // A second post with that state, used already, leaves the saved secret alone.
        Assert.Equal(HttpStatusCode.BadRequest, (await WebhookAsync("forged", state)).StatusCode);

        // The user installs the integration in the account: the account answers a one-time code.
        string code = await _standIns.InstallAmoCrmAsync("clinic", "cid-1", "secret-1", "http://localhost/amocrm/auth");

        // Without a code the callback is refused, and the next call shows that a valid code
        // without a state is refused too.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/amocrm/auth?referer=clinic.amocrm.ru&client_id=cid-1&state={await SetupStateAsync()}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/amocrm/auth?code={code}&referer=clinic.amocrm.ru&client_id=cid-1")).StatusCode);
        // With both code and a fresh state it succeeds, so the two refused calls left the code
        // usable.
        var auth = await client.GetAsync($"/amocrm/auth?code={code}&referer=clinic.amocrm.ru&client_id=cid-1&state={await SetupStateAsync()}");
        Assert.Equal(HttpStatusCode.OK, auth.StatusCode);

        var settings = _standIns.App.Services.GetRequiredService<AmoCrmSettingsService>();
        var integration = await settings.GetIntegrationAsync();
        Assert.Equal(("clinic", "cid-1", "secret-1"), (integration.AccountId, integration.ClientId, integration.ClientSecret));
        var account = _standIns.CloudServices.GetRequiredService<AmoCrmStore>().Account("clinic");
        // The account's token set is read under the account's lock.
        lock (account.Lock) Assert.Contains(integration.AccessToken, account.AccessTokens);
    }
}
