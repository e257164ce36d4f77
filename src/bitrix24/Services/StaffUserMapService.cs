/*
 * Turns the stored mapping from IDENT staff IDs to Bitrix24 user IDs into sorted rows, and ranks
 * portal users whose names could match a staff member. BuildRowsAsync reads the integration
 * settings. FindCandidates is static and works only on its arguments, comparing names through
 * NormalizeName.
 */
using PriteNix.Models;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

public class StaffUserMapService
{
    private readonly Bitrix24ApiService _api;
    private readonly Bitrix24SettingsService _settings;
    private readonly Logger _logger;

    public StaffUserMapService(Bitrix24ApiService api, Bitrix24SettingsService settings, Logger logger)
    {
        _api = api;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Map keys are staff IDs stored as strings; keys that do not parse as int are skipped. Missing
    /// settings give an empty list. Rows are ordered by StaffId ascending.
    /// </summary>
    public async Task<List<StaffMappingRow>> BuildRowsAsync()
    {
        Bitrix24Integration? settings = await _settings.GetIntegrationAsync();
        Dictionary<string, int> map = settings?.StaffUserMap ?? new Dictionary<string, int>();
        List<StaffMappingRow> rows = new();
        foreach (string key in map.Keys)
        {
            if (int.TryParse(key, out int staffId))
            {
                rows.Add(new StaffMappingRow { StaffId = staffId, UserId = map[key] });
            }
        }
        rows.Sort((a, b) => a.StaffId.CompareTo(b.StaffId));
        return rows;
    }

    /// <summary>
    /// The limit applies after normalization. For example, "Ли" (length 2) passes, while a
    /// one-letter surname or first name returns no candidates.
    /// </summary>
    private const int MinPartLength = 2;

    /// <summary>
    /// Кандидаты по правилу ФИО: строгое совпадение фамилии И имени.
    /// Совпавшее отчество поднимает кандидата наверх, дальше - по алфавиту.
    /// </summary>
    public static List<PortalUser> FindCandidates(string staffSurname, string staffName, string staffPatronymic,
                                                  IEnumerable<PortalUser> portalUsers)
    {
        List<PortalUser> candidates = new();

        string lastName = NormalizeName(staffSurname);
        string firstName = NormalizeName(staffName);

        // Слишком короткие фамилия или имя дали бы ложные совпадения.
        if (lastName.Length < MinPartLength || firstName.Length < MinPartLength)
        {
            return candidates;
        }

        foreach (PortalUser user in portalUsers)
        {
            // Surname and first name must both match exactly after normalization; the patronymic
            // only affects ordering.
            if (NormalizeName(user.LastName) != lastName)
            {
                continue;
            }

            if (NormalizeName(user.FirstName) != firstName)
            {
                continue;
            }

            candidates.Add(user);
        }

        string patronymic = NormalizeName(staffPatronymic);
        // Ordering descending on a bool puts matches first. An empty staff patronymic counts as
        // matching users whose SecondName is empty.
        return candidates
            .OrderByDescending(u => NormalizeName(u.SecondName) == patronymic)
            .ThenBy(u => u.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static string NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Splits on spaces only, dropping empty parts, lowercases, maps ё to е, and joins with
        // single spaces. For example, "  Семёнов  " becomes "семенов"; an uppercase Ё is
        // lowercased before the replace.
        return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                     .Select(w => w.ToLowerInvariant().Replace('ё', 'е')));
    }
}
