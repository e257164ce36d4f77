/*
 * Signs in and out of the running program over HTTP through WebApplicationFactory. LoginAsync
 * fetches the login page, pulls the antiforgery token out of its markup with a regex, and posts
 * the form with that token to the auth endpoint. Clients never follow redirects, so each test
 * checks the redirect status and Location header itself. The login response and the request after
 * it go through the same client, which keeps cookies between calls.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PriteNix.Tests;

public class AuthTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// One application instance, shared by the class's tests through IClassFixture.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public AuthTests(WebApplicationFactory<Program> factory) => _factory = factory;

    /// <summary>
    /// With redirects turned off, the 302 and its Location can be asserted instead of the page they
    /// lead to.
    /// </summary>
    private HttpClient NewClient() =>
        _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>The login form posted as a browser posts it, antiforgery token included.</summary>
    internal static async Task<HttpResponseMessage> LoginAsync(HttpClient client, string user, string password, string returnUrl)
    {
        string page = await client.GetStringAsync("/login");
        // If the token field isn't found, Groups[1].Value is empty, so the assertion below fails
        // here rather than at a rejected post.
        string token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(token);
        // ReturnUrl travels with the form, and a successful login redirects to it.
        return await client.PostAsync("/api/Auth/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token,
            ["Username"] = user,
            ["Password"] = password,
            ["ReturnUrl"] = returnUrl,
        }));
    }

    [Fact]
    public async Task Admin_signs_in_and_opens_a_protected_page_that_anonymous_users_are_sent_away_from()
    {
        HttpClient anonymous = NewClient();
        HttpResponseMessage denied = await anonymous.GetAsync("/logs");
        Assert.Equal(HttpStatusCode.Redirect, denied.StatusCode);
        // AbsolutePath drops host and query, so only the path of the redirect target is compared.
        Assert.StartsWith("/login", denied.Headers.Location!.AbsolutePath);

        HttpClient client = NewClient();
        HttpResponseMessage login = await LoginAsync(client, "admin", "admin", "/logs");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Equal("/logs", login.Headers.Location!.OriginalString);

        // The cookie from the login response is sent again, so the same URL now renders instead of
        // redirecting.
        HttpResponseMessage logs = await client.GetAsync("/logs");
        Assert.Equal(HttpStatusCode.OK, logs.StatusCode);
        Assert.Contains("Файлы логов", await logs.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_wrong_password_goes_back_to_the_login_form_with_an_error()
    {
        HttpClient client = NewClient();
        HttpResponseMessage login = await LoginAsync(client, "admin", "wrong", "/logs");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Equal("/login?error=invalid", login.Headers.Location!.OriginalString);
        // A failed login sets no cookie, so this client is still sent away from the protected
        // page.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/logs")).StatusCode);
    }
}
