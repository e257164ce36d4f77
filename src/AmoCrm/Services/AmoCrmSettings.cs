/*
 * Holds string settings with no logic of its own: the CRM subdomain, client ID and secret,
 * redirect URI and eight status values. Each property is non-nullable but starts as null!, so it
 * stays null until something assigns it.
 */
namespace PriteNix.AmoCrm.Services;

public class AmoCrmSettings
{
    public string AmoCrmSubdomain { get; set; } = null!;
    public string AmoCrmClientId { get; set; } = null!;
    public string AmoCrmClientSecret { get; set; } = null!;
    public string AmoCrmRedirectUri { get; set; } = null!;
    public string StatusNew { get; set; } = null!;
    public string StatusEngaged { get; set; } = null!;
    public string StatusExpectsResponse { get; set; } = null!;
    public string StatusRecorded { get; set; } = null!;
    public string StatusVisitWas { get; set; } = null!;
    public string StatusDidntCome { get; set; } = null!;
    public string StatusWontCome { get; set; } = null!;
    public string StatusThinking { get; set; } = null!;
}
