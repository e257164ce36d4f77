/*
 * Builds the home page by hand in a render tree: a title, the app version, a licence card with a
 * key input and its status, and a card with process uptime and links. On start-up
 * OnInitializedAsync reads the stored key into license and schedules one extra redraw after a
 * second. The input writes back to license on change. Clicking save stores the key, resets
 * TokenService's licence status and asks it to validate the key, then shows a short saveStatus
 * that a background delay clears after three seconds. The licence card picks its branch from
 * TokenService.IsLicenceValid first and then from whether license is empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using PriteNix.amocrm.Services;
using PriteNix.Services.Licensing;
using System.Diagnostics;
using System.Net;

namespace PriteNix.Components.Pages;

/// <summary>Компонент</summary>
[Route("/")]
[Authorize]
[Home.InteractiveServerRenderModeAttribute]
public class Home: ComponentBase
{
    #region Разметка

    /// <summary>
    /// Sequence numbers 0–84 are fixed constants, one per source position, because Blazor's diffing
    /// matches frames by them. A new frame needs a number no other frame uses, and a number must
    /// never be computed or reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text through a ChildContent fragment, so sequence 2 belongs to that
        // nested fragment's own numbering.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Vireo DentalSync")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container mt-4");

        // Заголовок и версия
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col-12");
        builder.AddMarkupContent(9, "<h1>Vireo DentalSync</h1>");
        builder.AddMarkupContent(10, "<p class=\"lead\">Приложение ВИРЕО для интеграции CRM-систем с МИС IDENT</p>");
        builder.OpenElement(11, "p");
        builder.AddMarkupContent(12, "Версия приложения: ");
        builder.AddContent(13, AppVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Лицензия
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row mt-4");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-12");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card");
        builder.AddMarkupContent(20, "<div class=\"card-header\"><h5 class=\"mb-0\">Лицензия</h5></div>");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "card-body");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col-md-6");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "form-group");
        builder.AddMarkupContent(29, "<label class=\"small text-muted\">Ключ активации</label>");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "text");
        builder.AddAttribute(32, "placeholder", "лицензионный ключ");
        builder.AddAttribute(33, "class", "form-control lickey");
        // Two-way binding by hand: BindConverter formats license into the value attribute, and the
        // onchange binder writes the typed text back. The update fires on change, such as blur or
        // Enter, not on each keystroke.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(license));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => license = value, license));
        // Tells the renderer that the onchange event updates the value attribute, so it keeps the
        // DOM value and the license field in sync.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-primary mt-2");
        // An EventCallback created with this as receiver re-renders the component after
        // savelicense completes.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, savelicense));
        builder.AddContent(39, "сохранить ключ");
        builder.CloseElement();
        // The span appears only while saveStatus is non-empty, which is from a save until the
        // delayed clear in savelicense.
        if (!string.IsNullOrEmpty(saveStatus))
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "save-status ps-3");
            builder.AddContent(42, saveStatus);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "col-md-6 mt-3 mt-md-0 d-flex flex-column justify-content-start");
        builder.AddMarkupContent(45, "<label class=\"small text-muted mb-1\">Статус лицензии</label>");
        // Three-way choice. A valid licence shows green details. Otherwise an empty license shows
        // the "key not set" warning. Otherwise the red "invalid/expired" badge appears, with the
        // expiry time if TokenService has one and a "could not check" note if not.
        if (TokenService.IsLicenceValid)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "d-flex align-items-start flex-column text-success");
            builder.AddMarkupContent(48, "<div class=\"d-flex align-items-center mb-1\"><span class=\"badge bg-success me-2\">✅ Действительна</span></div>");
            if (TokenService.LicenceExpiryDate.HasValue)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "mt-1");
                builder.OpenElement(51, "span");
                builder.AddContent(52, "Срок действия: ");
                builder.OpenElement(53, "strong");
                builder.AddContent(54, TokenService.LicenceExpiryDate.Value.ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(TokenService.LicenceOwner))
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "mt-1");
                builder.OpenElement(57, "span");
                builder.AddContent(58, "Зарегистрирована на: ");
                builder.OpenElement(59, "strong");
                // AddContent HTML-encodes text, so the owner is decoded first. Otherwise a value
                // holding entities such as &amp; would show them literally.
                builder.AddContent(60, WebUtility.HtmlDecode(TokenService.LicenceOwner));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (string.IsNullOrEmpty(license))
        {
            builder.AddMarkupContent(61, "<div class=\"d-flex align-items-center text-warning\"><span class=\"badge bg-warning text-dark me-2\">⚠\uFE0F Ключ не задан</span> <span>Введите ключ для активации.</span></div>");
        }
        else
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "d-flex align-items-center text-danger");
            builder.AddMarkupContent(64, "<span class=\"badge bg-danger me-2\">❌ Недействительна / Истекла</span>");
            if (TokenService.LicenceExpiryDate.HasValue)
            {
                builder.OpenElement(65, "span");
                builder.AddContent(66, "Истекла: ");
                builder.AddContent(67, TokenService.LicenceExpiryDate.Value.ToString("dd.MM.yyyy HH:mm"));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(68, "<span>Не удалось проверить срок действия.</span>");
            }
            builder.CloseElement();
        }
        // Closes the right-hand column. The next five calls close, in order, the inner row,
        // card-body, card, col-12 and the outer row opened at sequence 14.
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Статус сервиса и быстрые действия
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "row mt-4");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "col-md-6");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "card");
        builder.AddMarkupContent(75, "<div class=\"card-header\"><h5 class=\"mb-0\">Статус сервиса</h5></div>");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "card-body");
        builder.AddMarkupContent(78, "<div class=\"d-flex align-items-center mb-2\"><span class=\"badge bg-success me-2\">Активен</span> <span>Сервис работает</span></div>");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "text-muted");
        builder.OpenElement(81, "small");
        builder.AddContent(82, "Время работы: ");
        // Uptime is computed only when the tree renders, so the shown value changes only when
        // something triggers a re-render.
        builder.AddContent(83, GetUptime());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84,
            "<div class=\"col-md-6\"><div class=\"card\">" +
            "<div class=\"card-header\"><h5 class=\"mb-0\">Быстрые действия</h5></div>" +
            "<div class=\"card-body\"><a href=\"/settings\" class=\"btn btn-primary me-2\">Настройки</a> " +
            "<a href=\"/amosetup.html\" class=\"btn btn-outline-secondary\" target=\"_blank\">Установка AmoCRM</a></div>" +
            "</div></div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Fixes the render mode to InteractiveServer. The onchange and onclick handlers above need an
    /// interactive circuit to run at all.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    #endregion

    #region Вспомогательные методы (приватные методы)

    /// <summary>
    /// Read once per component instance from the assembly containing Program. If the assembly has
    /// no version this is null, and AddContent then renders nothing after the label.
    /// </summary>
    private string AppVersion = typeof(Program).Assembly.GetName().Version?.ToString();

    /// <summary>
    /// Time since the process started. Process.StartTime is local time, so it is compared with
    /// DateTime.Now. For example, 1 day 2 h 5 m gives "1д 2ч 5м"; 2 h 3 m 4 s gives "2ч 3м 4с"; 45
    /// s gives "0м 45с". The day count comes from truncating TotalDays, while hours and minutes are
    /// the remainder components.
    /// </summary>
    private string GetUptime()
    {
        var elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
        if (elapsed.TotalDays >= 1)
            return $"{(int)elapsed.TotalDays}д {elapsed.Hours}ч {elapsed.Minutes}м";
        if (elapsed.TotalHours >= 1)
            return $"{elapsed.Hours}ч {elapsed.Minutes}м {elapsed.Seconds}с";
        return $"{elapsed.Minutes}м {elapsed.Seconds}с";
    }

    #endregion

    #region Основные методы (public методы)

    /// <summary>
    /// The order matters. The key is saved first. The licence status is then reset so the card
    /// cannot keep showing the previous result. Finally the new key is checked through
    /// GetValidTokenAsync. If any awaited call throws, the remaining steps are skipped, including
    /// the success message and log entry.
    /// </summary>
    private async Task savelicense(MouseEventArgs args)
    {
        await SettingsService.SaveKeyAsync(license);
        TokenService.ResetLicenceStatus();
        await TokenService.GetValidTokenAsync(license);
        saveStatus = "✅ Сохранено";

        Logger.DoLog("Лицензионный ключ сохранен в настройках. Инициирована проверка токена.", Logger.Types.INFO);

        // Принудительное обновление UI
        await InvokeAsync(StateHasChanged);

        // Скрыть статус через 3 секунды
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            saveStatus = "";
            _ = InvokeAsync(StateHasChanged);
        });
    }
    /// <summary>
    /// Schedules one redraw a second after initialisation, outside the render path, so the page
    /// shows whatever TokenService reports by then. It then reads the key synchronously. If the
    /// read throws, the failure is logged and license stays empty, so the card shows the "key not
    /// set" warning unless the licence is already valid.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            await InvokeAsync(StateHasChanged);
        });
        try
        {
            license = SettingsService.GetKey();
            Logger.DoLog("Получение лицензии из настроек", Logger.Types.INFO);
        }
        catch (Exception)
        {

            Logger.DoLog("Не удалось прочитать ключ лицензии из настроек", Logger.Types.INFO);
        }
    }

    #endregion

    #region Внедрение зависимостей (свойства)
    /// <summary>
    /// The three injected services are set by the framework before OnInitializedAsync runs.
    /// </summary>
    [Inject]
    private TokenService TokenService { get; set; }
    [Inject]
    private Logger Logger { get; set; }
    [Inject]
    private AmoCrmSettingsService SettingsService { get; set; }

    /// <summary>
    /// The current key text, bound to the input. It starts empty so the empty-key branch applies
    /// until a key is loaded or typed.
    /// </summary>
    private String license = string.Empty;
    private string saveStatus = string.Empty;

    #endregion
}
