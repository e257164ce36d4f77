/*
 * Creates and links CRM leads for manual tickets. Before a new lead is made, a ticket can adopt an
 * existing active lead found by its contact or phone. The contact is resolved by origin id or
 * phone, and the field dictionary is built from ticket data, with user fields written under
 * configured codes and enumeration values mapped to item ids. A generic wrapper retries calls that
 * fail with network-like errors.
 */
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;
using Logger = PriteNix.Logger;
namespace PriteNix.bitrix24.Services;
public partial class Bitrix24SyncService : BackgroundService
{

    /// <summary>
    /// Returns the adopted lead id, or 0 when none qualifies. Contact-search results come before
    /// phone-search results. A failed search is logged as a warning and contributes nothing, so the
    /// other search still runs. Adopting a lead saves the lead-to-ticket mapping.
    /// </summary>
    private async Task<int> TryAdoptLeadForTicketAsync(
        string accessToken,
        ManualTicketRecord ticket,
        int contactId,
        Logger logger,
        Bitrix24ApiService apiService,
        Bitrix24MappingService mappingService)
    {
        var candidates = new List<Bitrix24ApiService.LeadInfo>();
        var seen = new HashSet<int>();
        // Drops null entries, non-positive ids and ids already seen, so a lead found by both
        // searches is checked once, at its contact-search position.
        void Collect(Bitrix24ApiService.LeadInfo? info)
        {
            if (info == null || info.Id <= 0 || !seen.Add(info.Id)) return;
            candidates.Add(info);
        }
        if (contactId > 0)
        {
            try
            {
                foreach (var info in await apiService.FindActiveLeadsByContactAsync(accessToken, contactId))
                    Collect(info);
            }
            catch (Exception ex)
            {
                logger.DoLog($"Обращение {ticket.ID}: поиск лидов по контакту не удался: {ex.Message}", Logger.Types.WARNING);
            }
        }
        if (!string.IsNullOrWhiteSpace(ticket.Phone))
        {
            try
            {
                foreach (var info in await apiService.FindActiveLeadsByPhoneDetailedAsync(accessToken, ticket.Phone))
                    Collect(info);
            }
            catch (Exception ex)
            {
                logger.DoLog($"Обращение {ticket.ID}: поиск лидов по телефону не удался: {ex.Message}", Logger.Types.WARNING);
            }
        }
        foreach (var info in candidates)
        {
            int? receptionOwner = await mappingService.GetReceptionIdByLeadIdAsync(info.Id);
            // A lead already mapped to a reception is never adopted.
            if (receptionOwner.HasValue) continue;
            int? owner = await mappingService.GetTicketIdByLeadIdAsync(info.Id);
            // A lead mapped to this same ticket passes and its mapping is saved again; only other
            // tickets' leads are skipped.
            if (owner.HasValue && owner.Value != ticket.ID) continue;
            logger.DoLog($"Обращение {ticket.ID}: усыновляем лид {info.Id} ({info.Title}) - дубль не создаётся", Logger.Types.INFO);
            await mappingService.SaveLeadMappingAsync(ticket.ID, info.Id);
            return info.Id;
        }
        return 0;
    }

    /// <summary>
    /// For example, a name of "  Ivan " gives "Ivan", and a blank name for ticket 42 gives
    /// "Обращение #42".
    /// </summary>
    private static string BuildLeadTitle(ManualTicketRecord ticket)
        => !string.IsNullOrWhiteSpace(ticket.CommunicationName)
            ? ticket.CommunicationName.Trim()
            : $"Обращение #{ticket.ID}";

    /// <summary>
    /// Returns 0 when neither lookup finds a contact. An exception from the origin-id lookup
    /// reaches the caller, while a phone-search failure is logged and falls through to 0.
    /// </summary>
    private async Task<int> ResolveLeadContactIdAsync(
        string accessToken,
        Bitrix24Integration integration,
        ManualTicketRecord ticket,
        Logger logger,
        Bitrix24ApiService apiService)
    {
        if (ticket.ID_CommunicationPatients > 0 && !string.IsNullOrEmpty(integration.Prefix))
        {
            // For example, prefix "ab" and patient 15 search ORIGIN_ID "ab-15".
            int found = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID", $"{integration.Prefix}-{ticket.ID_CommunicationPatients}");
            if (found > 0) return found;
        }

        if (!string.IsNullOrWhiteSpace(ticket.Phone))
        {
            try
            {
                var phoneMatches = await apiService.FindContactsByPhoneAsync(accessToken, ticket.Phone);
                // Several contacts may share a phone, and the first returned wins.
                var contact = phoneMatches.FirstOrDefault();
                if (contact != null && contact.Id > 0)
                    return contact.Id;
            }
            catch (Exception ex)
            {
                logger.DoLog($"Лид: поиск контакта по телефону для обращения {ticket.ID} не удался: {ex.Message}", Logger.Types.INFO);
            }
        }

        return 0;
    }

    /// <summary>
    /// Standard fields are always set. User fields are added only when the integration has a code
    /// map, each under its mapped code rather than under the key name.
    /// </summary>
    private async Task<Dictionary<string, object>> BuildLeadFieldsAsync(
        Bitrix24Integration integration,
        ManualTicketRecord ticket,
        string leadName,
        int contactId,
        string originId,
        Bitrix24ApiService apiService)
    {
        var fields = new Dictionary<string, object>
        {
            ["TITLE"] = leadName,
            ["STATUS_ID"] = integration.LeadStatusId,
            ["ORIGIN_ID"] = originId,
        };
        if (contactId > 0)
            fields["CONTACT_ID"] = contactId;
        string phone = NormalizeLeadPhone(ticket.Phone);
        if (!string.IsNullOrEmpty(phone))
        {
            // The phone is sent as a one-entry multifield array typed WORK. It is omitted when
            // normalization yields an empty string.
            fields["PHONE"] = new[]
            {
                new Dictionary<string, object> { ["VALUE"] = phone, ["VALUE_TYPE"] = "WORK" }
            };
        }
        if (!string.IsNullOrWhiteSpace(ticket.Comment))
            fields["COMMENTS"] = ticket.Comment!;
        // DATE_CREATE carries the UTC offset ("zzz"), unlike TICKET_DATETIME below, which has
        // none.
        if (ticket.DateTimeAdded.HasValue)
            fields["DATE_CREATE"] = ticket.DateTimeAdded.Value.ToString("yyyy-MM-ddTHH:mm:sszzz");

        var codes = integration.LeadUserFieldCodes;
        // With no code map, the enumeration lookups and custom fields are skipped entirely.
        if (codes == null || codes.Count == 0)
            return fields;

        if (!string.IsNullOrWhiteSpace(ticket.AdChannelName))
        {
            // SOURCE and BRANCH are enumeration fields, so the ticket text becomes an item id. If
            // no item matches, the field stays unset.
            var sourceId = await ResolveLeadEnumIdAsync(apiService, codes, "SOURCE", ticket.AdChannelName!);
            if (!string.IsNullOrEmpty(sourceId))
                SetLeadField("SOURCE", sourceId);
        }
        if (!string.IsNullOrWhiteSpace(ticket.BranchName))
        {
            var branchId = await ResolveLeadEnumIdAsync(apiService, codes, "BRANCH", ticket.BranchName!);
            if (!string.IsNullOrEmpty(branchId))
                SetLeadField("BRANCH", branchId);
        }
        if (!string.IsNullOrWhiteSpace(ticket.TopicName))
            SetLeadField("TOPIC", ticket.TopicName!);
        if (!string.IsNullOrWhiteSpace(ticket.ContactGroupName))
            SetLeadField("TYPE", ticket.ContactGroupName!);
        if (!string.IsNullOrWhiteSpace(ticket.StaffName))
            SetLeadField("ADMIN", ticket.StaffName!);
        // NEEDCALL is written as "Y" or "N" whenever its code is configured, even when the ticket
        // flag is false.
        SetLeadField("NEEDCALL", ticket.NeedCall ? "Y" : "N");
        SetLeadField("TICKET_ID", ticket.ID);

        if (ticket.DateTimeTicket.HasValue)
            SetLeadField("TICKET_DATETIME", ticket.DateTimeTicket.Value.ToString("yyyy-MM-ddTHH:mm:ss"));

        return fields;

        // Skips keys missing from the map and codes that LeadFieldCatalog rejects as not writable.
        void SetLeadField(string key, object value)
        {
            if (!codes.TryGetValue(key, out var code) || !LeadFieldCatalog.IsWritableCode(code))
                return;
            fields[code] = value;
        }
    }

    /// <summary>
    /// Fetches the field's items on every call. Items are matched by display value first, then by
    /// XmlId, both through TextNormalize.SameName. Returns empty for an unmapped or unwritable key,
    /// no match, or an item without an id.
    /// </summary>
    private async Task<string> ResolveLeadEnumIdAsync(
        Bitrix24ApiService apiService,
        Dictionary<string, string> codes,
        string key,
        string value)
    {
        if (!codes.TryGetValue(key, out var code) || !LeadFieldCatalog.IsWritableCode(code))
            return string.Empty;

        var items = await apiService.GetEnumerationItemsAsync(code);
        var match = items.FirstOrDefault(i => TextNormalize.SameName(i.Value, value))
            ?? items.FirstOrDefault(i => TextNormalize.SameName(i.XmlId, value));
        return match != null && !string.IsNullOrEmpty(match.Id) ? match.Id : string.Empty;
    }

    private static string NormalizeLeadPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        // For example, "8 (912) 345-67-89" keeps its digits as "89123456789", and the leading 8 of
        // an 11-digit number becomes 7, giving "79123456789".
        string digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '8')
            digits = "7" + digits[1..];

        return digits.Length >= MaxSkippedInLog ? digits : string.Empty;
    }

    /// <summary>
    /// An error counts as transient when it is an HttpRequestException or its message contains one
    /// of these phrases, compared case-insensitively.
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        if (ex is System.Net.Http.HttpRequestException)
            return true;
        var msg = ex.Message ?? string.Empty;
        return msg.Contains("An error occurred while sending the request", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Unexpected character encountered", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("HTTP 502", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("HTTP 504", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes up to 3 attempts. A transient failure waits 2^attempt seconds, so 2 s after the first
    /// try and 4 s after the second. The third failure, or any non-transient one, propagates.
    /// </summary>
    private async Task<T> WithTransientRetryAsync<T>(Func<Task<T>> action, CancellationToken ct, string? label = null)
    {
        int attempt = 0;
        while (true)
        {
            attempt++;
            try
            {
                return await action();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (attempt < 3 && IsTransientError(ex))
            {
                var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                _logger.DoLog($"Транзиентная ошибка{(label != null ? " (" + label + ")" : "")}, попытка {attempt}/{3}: {ex.Message}. Повтор через {delay.TotalSeconds:0}с...", Logger.Types.WARNING);
                // The delay honours ct, so cancelling during a backoff ends the retries with a
                // cancellation exception.
                await Task.Delay(delay, ct);
            }
        }
    }
}
