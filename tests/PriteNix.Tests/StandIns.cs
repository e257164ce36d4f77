extern alias cloud;
using cloud::Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PriteNix.Tests;

/// <summary>
/// The cloud stand-ins (licence server, AmoCRM, …) on a loopback port, and the program itself
/// (WebApplicationFactory) configured to call them.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    private WebApplication _cloud = default!;
    public string CloudUrl { get; private set; } = "";
    public WebApplicationFactory<Program> App { get; private set; } = default!;
    public IServiceProvider CloudServices => _cloud.Services;

    public async Task InitializeAsync()
    {
        _cloud = CloudStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _cloud.StartAsync();
        CloudUrl = _cloud.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        App = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(Settings(CloudUrl))));
    }

    public static Dictionary<string, string?> Settings(string cloudUrl) => new()
    {
        ["AmoCrm:BaseUrl"] = cloudUrl + "/amocrm/{0}",
        ["Licensing:ServerUrl"] = cloudUrl,
        ["Bitrix24Proxy:ProxyUrl"] = cloudUrl,
    };

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        await _cloud.StopAsync();
        await _cloud.DisposeAsync();
    }
}
