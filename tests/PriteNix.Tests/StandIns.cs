extern alias cloud;
using System.Net.Http.Json;
using System.Reflection;
using cloud::Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PriteNix.amocrm.Services;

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

    /// <summary>The user installs the AmoCRM integration in the stand-in account: it answers the one-time code.</summary>
    public async Task<string> InstallAmoCrmAsync(string sub, string clientId, string clientSecret, string redirectUri)
    {
        var install = await new HttpClient { BaseAddress = new Uri(CloudUrl) }.PostAsJsonAsync($"/amocrm/{sub}/oauth2/authorize",
            new { client_id = clientId, client_secret = clientSecret, redirect_uri = redirectUri });
        return (await install.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["code"].ToString()!;
    }

    /// <summary>The program connected to a new AmoCRM account: the integration installed, its code exchanged and the tokens saved.</summary>
    public async Task<string> ConnectAmoCrmAsync(string sub)
    {
        string code = await InstallAmoCrmAsync(sub, "cid-" + sub, "sec-" + sub, "");
        var token = await App.Services.GetRequiredService<AmoCrmApiService>().GetTokenAsync(sub, "cid-" + sub, "sec-" + sub, code, "");
        var settings = App.Services.GetRequiredService<AmoCrmSettingsService>();
        await settings.SaveIntegrationAsync("cid-" + sub, "sec-" + sub, sub);
        await settings.SaveTokenAsync(token);
        return token.access_token;
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        await _cloud.StopAsync();
        await _cloud.DisposeAsync();
    }
}

/// <summary>The running program and the stand-ins, with a fresh IDENT database for each test.</summary>
public abstract class ProgramTests : IClassFixture<StandIns>, IDisposable
{
    /// <summary>A branch with one armchair and doctor 1.</summary>
    protected const string Clinic = """
        INSERT INTO OwnCompanies (ID, BranchName) VALUES (1, 'Центр');
        INSERT INTO Armchairs (ID, ID_OwnCompanies, Name) VALUES (1, 1, 'Кресло 1');
        INSERT INTO Persons (ID, Surname, Name, Patronymic) VALUES (1, 'Врачев', 'Олег', 'Ильич');
        INSERT INTO Staffs (ID, ID_Persons) VALUES (1, 1);
        """;

    protected readonly StandIns _standIns;
    protected readonly IdentDb _db = new();

    protected ProgramTests(StandIns standIns) => _standIns = standIns;

    public void Dispose() => _db.Dispose();

    protected IServiceProvider App => _standIns.App.Services;

    /// <summary>Calls one of the sync pass's own (private) steps.</summary>
    protected static async Task<T> Step<T>(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        var task = (Task)method.Invoke(target, args)!;
        await task;
        return (T)task.GetType().GetProperty("Result")!.GetValue(task)!;
    }

    protected static Task Step(object target, string name, params object?[] args) => Step<object?>(target, name, args);
}
