/*
 * A plain holder for client, account, title and domain strings; a field that is never assigned
 * reads as empty rather than null.
 */
namespace PriteNix.amocrm.Models
{
    public class AmoCrmWebhookData
    {
        public string client_id { get; set; } = string.Empty;
        public string client_secret { get; set; } = string.Empty;
        public string account_id { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
        public string domain { get; set; } = string.Empty;

    }
}
