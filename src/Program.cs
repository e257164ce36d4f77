using Microsoft.AspNetCore.Authentication.Cookies;
using PriteNix;
using PriteNix.Components;
using PriteNix.Services;
using PriteNix.Services.Licensing;
using PriteNix.bitrix24.Services;
using PriteNix.amocrm.Services;
using PriteNix.ident;

var builder = WebApplication.CreateBuilder(args);
// Файлы Blazor (_framework/…) отдаются и при запуске из сборки, без публикации.
builder.WebHost.UseStaticWebAssets();
GlobalConfig.configuration = builder.Configuration;

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
// [ValidateAntiForgeryToken] у AuthController работает только с фильтрами представлений.
// Отсутствующий параметр (например, ticket) приходит как null в действие, которое отвечает само,
// а не как 400 от [ApiController] при <Nullable>enable</Nullable>.
builder.Services.AddControllersWithViews(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o => o.LoginPath = "/login");
builder.Services.AddAuthorization();
builder.Services.AddCascadingAuthenticationState();

builder.Services.AddSingleton(new Logger());
builder.Services.AddSingleton<EncryptionService>();
builder.Services.AddSingleton<AdministrationService>();
builder.Services.AddSingleton<LogFileService>();
builder.Services.AddSingleton<AmoCrmMappingService>();
builder.Services.AddSingleton<Bitrix24MappingService>();
builder.Services.AddSingleton<SyncConflictStore>();

// Сервер лицензий: один общий экземпляр, адрес - из настройки Licensing:ServerUrl.
builder.Services.AddHttpClient(nameof(TokenService), c =>
{
    string? url = builder.Configuration["Licensing:ServerUrl"];
    if (!string.IsNullOrWhiteSpace(url)) c.BaseAddress = new Uri(url.TrimEnd('/') + "/");
});
builder.Services.AddSingleton(sp => new TokenService(
    sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(TokenService)),
    sp.GetRequiredService<Logger>()));

// AmoCRM: настройки - один экземпляр (каждое создание запускает проверку лицензии).
builder.Services.AddSingleton<AmoCrmSettingsService>();
builder.Services.AddHttpClient<AmoCrmApiService>();
builder.Services.AddHostedService<LicenseTokenRenewalService>();

// Bitrix24: прокси с ключом подключения из настроек, REST-клиент и служба синхронизации -
// один экземпляр, он же фоновая служба (страница конфликтов вызывает его напрямую).
builder.Services.AddSingleton<Bitrix24SettingsService>();
builder.Services.AddTransient(sp => new Bitrix24ProxyService(new HttpClient(),
    builder.Configuration["Bitrix24Proxy:ProxyUrl"] ?? string.Empty,
    sp.GetRequiredService<Bitrix24SettingsService>().GetIntegrationAsync().GetAwaiter().GetResult()?.ConnectionToken ?? string.Empty));
builder.Services.AddHttpClient<Bitrix24ApiService>();
builder.Services.AddScoped<StaffUserMapService>();
builder.Services.AddScoped<B24PlacementService>();
builder.Services.AddScoped<B24PatientCardService>();
builder.Services.AddSingleton<B24WidgetAuthService>();
builder.Services.AddSingleton<B24CardTicketStore>();
builder.Services.AddSingleton<Bitrix24SyncService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<Bitrix24SyncService>());

builder.Services.AddScoped<SyncStatusService>();
builder.Services.AddHostedService<AmoCrmSyncService>();

// База IDENT: строка подключения из сохранённых настроек, на каждую область своя.
builder.Services.AddScoped(sp => new Database(
    sp.GetRequiredService<AdministrationService>().GetSqlConnectionStringAsync().GetAwaiter().GetResult(),
    sp.GetRequiredService<Logger>()));

var app = builder.Build();

// Кэш настроек загружается сразу: страницы читают из него без ожидания (ключ лицензии и т.п.).
await app.Services.GetRequiredService<AmoCrmSettingsService>().GetFullSettingsAsync();

app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapControllers();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

public partial class Program { }
