/*
 * Renders the Home page with bUnit, using the TokenService, Logger and AmoCrmSettingsService
 * instances taken from the running app, so the page and the test share their state. It types a key
 * and clicks save. It then checks that the page reports it saved and not valid, that the licence
 * server received the key, and that the settings service now returns it.
 */
extern alias cloud;
using Bunit;
using cloud::Cloud;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.amocrm.Services;
using PriteNix.Components.Pages;
using PriteNix.Services.Licensing;

namespace PriteNix.Tests;

public class HomeTests : IClassFixture<StandIns>
{
    private readonly StandIns _standIns;

    public HomeTests(StandIns standIns) => _standIns = standIns;

    [Fact]
    public void A_saved_key_is_checked_with_the_licence_server_and_shown_as_not_valid()
    {
        var app = _standIns.App.Services;
        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(app.GetRequiredService<TokenService>());
        ctx.Services.AddSingleton(app.GetRequiredService<Logger>());
        ctx.Services.AddSingleton(app.GetRequiredService<AmoCrmSettingsService>());

        var page = ctx.Render<Home>();
        page.Find("input.lickey").Change("KEY-0001");
        page.FindAll("button").First(b => b.TextContent == "сохранить ключ").Click();

        // The save completes asynchronously, so the markup is polled for up to ten seconds before
        // the other assertions run.
        page.WaitForAssertion(() => Assert.Contains("Сохранено", page.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("Недействительна", page.Markup);
        Assert.False(app.GetRequiredService<TokenService>().IsLicenceValid);
        Assert.Contains(Licence.Requests, body => body.Contains("KEY-0001"));
        Assert.Equal("KEY-0001", app.GetRequiredService<AmoCrmSettingsService>().GetKey());
    }
}
