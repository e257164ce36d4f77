using System.Collections.Generic;
using System.Linq;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Выбор стадии по статусу IDENT.
/// Если в отдельной таблице стадий задана хоть одна стадия, используется только она
/// (нет стадии для статуса — пустая строка); иначе берётся общий словарь.
/// </summary>
public static class ReceptionStageRules
{
    public static string Resolve(Dictionary<int, string>? specific, Dictionary<int, string>? common, int statusKey)
    {
        // A specific map with only empty values counts as unset, and then the common map is used.
        bool specificHasAnyStage = specific != null &&
            specific.Values.Any(v => !string.IsNullOrEmpty(v));
        if (specificHasAnyStage)
        {
            if (specific!.TryGetValue(statusKey, out var s) && !string.IsNullOrEmpty(s))
                return s;
            return string.Empty;
        }
        // A common entry stored as null gives an empty string.
        if (common != null && common.TryGetValue(statusKey, out var c))
            return c ?? string.Empty;
        return string.Empty;
    }
}
