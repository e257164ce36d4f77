namespace PriteNix.amocrm.Models
{
    /// <summary>Ответ OAuth2 AmoCRM на обмен кода или refresh-токена. expires_in - в секундах.</summary>
    public class AmoCrmTokenResponse
    {
        public int expires_in { get; set; }
        public string access_token { get; set; } = "";
        public string refresh_token { get; set; } = "";
    }
}
