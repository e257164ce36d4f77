/*
 * Renders a static login page, with no interactivity, that is reachable without authentication and
 * uses EmptyLayout. Its plain HTML form posts the username, password, an antiforgery token and a
 * ReturnUrl to /api/Auth/login. OnInitialized checks the query for an error marker to show a
 * message, and GetReturnUrl takes the return address from the query, with "/" as the default.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Authorization;
using PriteNix.Components.Layout;

namespace PriteNix.Components.Pages;

/// <summary>Компонент аутентификации на странице</summary>
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Route("/login")]
[Layout(typeof(EmptyLayout))]
public class Login : ComponentBase
{
    #region Разметка

    /// <summary>
    /// The form is plain HTML with action and method, not an EditForm, so submission is a normal
    /// browser post straight to the endpoint with no Blazor event handling.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Вход")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-layout");
        builder.OpenElement(5, "form");
        builder.AddAttribute(6, "action", "/api/Auth/login");
        builder.AddAttribute(7, "method", "post");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card shadow-lg p-4 rounded-3 login-card-width");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body");

        builder.AddMarkupContent(12,
            "<h3 class=\"card-title text-center mb-4\"><div><img src=\"/img/dentalsync-logo.png\" width=\"48\"> " +
            "<span class=\"dental-text1\">Dental</span><span class=\"dental-text2\">Sync</span></div></h3>");
        builder.AddMarkupContent(13, "<div class=\"text-muted text-center text-uppercase mb-4\"><i class=\"bi bi-lock-fill me-2\"></i> Вход в систему</div>");

        // Renders a hidden antiforgery token field inside the form so that it is posted along with
        // the credentials.
        builder.OpenComponent<AntiforgeryToken>(14);
        builder.CloseComponent();

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "hidden");
        builder.AddAttribute(17, "name", "ReturnUrl");
        // Passes the requested return address through the post as a hidden field. The renderer
        // encodes the attribute value.
        builder.AddAttribute(18, "value", GetReturnUrl());
        builder.CloseElement();

        // The alert appears only when OnInitialized has set ErrorMessage.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-danger");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, ErrorMessage);
            builder.CloseElement();
        }

        builder.AddMarkupContent(23,
            "<div class=\"mb-3\"><label for=\"username\" class=\"form-label\"><i class=\"bi bi-person-fill\"></i> Имя пользователя</label> " +
            "<input id=\"username\" name=\"Username\" class=\"form-control form-control-lg\" placeholder=\"Введите логин\" required></div>");
        builder.AddMarkupContent(24,
            "<div class=\"mb-4\"><label for=\"password\" class=\"form-label\"><i class=\"bi bi-key-fill\"></i> Пароль</label> " +
            "<input id=\"password\" type=\"password\" name=\"Password\" class=\"form-control form-control-lg\" placeholder=\"Введите пароль\" required></div>");
        builder.AddMarkupContent(25, "<button type=\"submit\" class=\"btn btn-primary btn-lg w-100\">Войти</button>");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Вспомогательные методы (приватные методы)

    /// <summary>
    /// Parses the query of the current absolute URI, and ParseQuery decodes values. For example,
    /// "/login?returnUrl=%2Fsettings" yields "/settings". A missing or empty returnUrl yields "/".
    /// Repeated keys are joined by StringValues.ToString, so "?returnUrl=a&amp;returnUrl=b" yields
    /// "a,b".
    /// </summary>
    private string GetReturnUrl()
    {
        var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        var query = QueryHelpers.ParseQuery(uri.Query);

        if (query.TryGetValue("returnUrl", out var returnUrl) &&
            !string.IsNullOrEmpty(returnUrl))
        {
            return returnUrl.ToString()!;
        }

        return "/";
    }


    #endregion

    #region Основные методы (public методы)

    /// <summary>
    /// A plain substring test on the raw query string, so any query containing "error=invalid",
    /// such as "?error=invalid", sets the message before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        if (uri.Query.Contains("error=invalid"))
        {
            ErrorMessage = "Неверное имя пользователя или пароль.";
        }
    }


    #endregion

    #region Внедрение зависимостей (свойства)

    [Inject] private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// Empty by default, so no alert renders unless OnInitialized sets it.
    /// </summary>
    public string ErrorMessage { get; set; } = "";

    #endregion
}
