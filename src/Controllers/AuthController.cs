/*
 * Handles cookie sign-in and sign-out, plus a JSON endpoint that echoes tokens, under api/Auth.
 * The constructor loads the admin username and password from AdministrationService, and Login
 * compares form fields against them. A match issues a cookie principal with a Name claim and an
 * Administrator role claim. Every POST action requires an antiforgery token. The bitrix24 action
 * parses the raw request body itself instead of using model binding.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using PriteNix.Services;
using System.Text.Json;

namespace PriteNix.Controllers
{
    public class LoginRequest
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string ReturnUrl { get; set; } = "/";
    }

    public class BitrixData
    {
        public int Token { get; set; }
        public int RefreshToken { get; set; }
        public long Expires { get; set; }
    }

    public class TokenRequest
    {
        public string Token { get; set; }
        public BitrixData Bitrix { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    public class AuthController : ControllerBase
    {
        private readonly string username = "admin";   
        private readonly string password = "admin";   

        /// <summary>
        /// Blocks on the async lookup so the returned tuple replaces the field defaults before any
        /// action runs; readonly fields can only be reassigned here.
        /// </summary>
        public AuthController(AdministrationService adminService)
        {
            (username, password) = adminService.GetAdminCredentialsAsync().GetAwaiter().GetResult();
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("login")]
        [ValidateAntiForgeryToken] // Добавим ValidateAntiForgeryToken
        public async Task<IActionResult> Login([FromForm] LoginRequest request) // [FromForm] для HTML форм
        {
            // Both values must match exactly, using case-sensitive ordinal string equality; a null
            // form field fails the comparison.
            bool isValid = false;

            // Проверяем логин/пароль
            if (request.Username == username && request.Password == password)
                isValid = true;

            if (isValid)
            {
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Name, request.Username),
                    new Claim(ClaimTypes.Role, "Administrator")
                };

                var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
                var principal = new ClaimsPrincipal(identity);

                // Writes the authentication cookie for the cookie scheme, so later requests carry
                // this principal.
                await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

                // LocalRedirect не допускает открытый редирект
                return LocalRedirect(request.ReturnUrl ?? "/");
            }

            // При ошибке - просто вернём на форму логина
            return Redirect("/login?error=invalid");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("logout")]
        [Microsoft.AspNetCore.Mvc.ValidateAntiForgeryToken]
        public async Task<IActionResult> Index()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Redirect("/login");
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("bitrix24")]
        [Microsoft.AspNetCore.Mvc.ValidateAntiForgeryToken] // Добавим ValidateAntiForgeryToken
        public async Task<IActionResult> GetBitrixToken()
        {
            // Читаем body вручную
            string json;
            // Reads the whole body once into a string; disposing the reader also disposes the
            // request body stream.
            using (var reader = new StreamReader(Request.Body))
            {
                json = await reader.ReadToEndAsync();
            }

            // Десериализуем
            var token = JsonSerializer.Deserialize<JsonElement>(json);
            // A missing key throws KeyNotFoundException, and a non-integer bitrix.token makes
            // GetInt32 throw, so malformed bodies end in an exception rather than a 400.
            string authToken = token.GetProperty("token").GetString();
            var bitrix = token.GetProperty("bitrix");
            int bitrixToken = bitrix.GetProperty("token").GetInt32();


            return Ok($"Получен токен: {authToken}, Bitrix токен: {bitrixToken}");
        }
    }
}
