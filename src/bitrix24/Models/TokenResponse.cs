/*
 * Carries an access token with its expiry time and portal name.
 */
namespace PriteNix.bitrix24.Models;

public class TokenResponse
{
    public string? access_token { get; set; }

    public DateTime expires_at { get; set; }

    public string? portal { get; set; }
}
