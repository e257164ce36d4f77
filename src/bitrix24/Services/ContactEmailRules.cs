using System.Text.RegularExpressions;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Правила очистки и проверки email для выгрузки контактов в Bitrix24.
///
/// Очистка: для строки вида "Имя &lt;email&gt;" берётся содержимое между последней &lt;
/// и первой &gt;, затем срезаются кавычки (", ', ‘, ’) и пробелы по краям.
/// Проверка: структурная ASCII-форма адреса.
/// </summary>
public static class ContactEmailRules
{
    /// <summary>
    /// Caps each match; a timeout is reported as invalid rather than thrown.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    // local-part: элементы dot-atom разделены точкой (нет ведущей/концевой/двойной
    // точки); домен: метки через точку с альфа-TLD ≥2 букв. Всё ASCII.
    private const string EmailPattern =
        @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~\-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~\-]+)*@" +
        @"[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$";

    /// <summary>
    /// Очищает email: для отображаемого имени "&lt;email&gt;" — substring между последней &lt;
    /// и первой &gt; — трим кавычек по набору (", ', ‘, ’) — повторный трим пробелов.
    /// </summary>
    public static string Sanitize(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return string.Empty;

        string s = email.Trim();

        // Адрес может быть в формате отображаемого имени —
        // берём substring между последней < и первой > (если > стоит после <).
        int lt = s.LastIndexOf('<');
        int gt = s.IndexOf('>');
        if (lt >= 0 && gt > lt)
            s = s[(lt + 1)..gt].Trim();

        // Трим кавычек, затем повторный трим пробелов.
        s = s.Trim('"', '\'', '‘', '’').Trim();

        // May be empty: "<>" or "''" both give "", which IsValid rejects.
        return s;
    }

    /// <summary>
    /// Проверяет результат Sanitize на RFC-подобную ASCII-форму.
    /// Строка с пробелами сразу отклоняется; регулярное выражение ограничено по времени.
    /// </summary>
    public static bool IsValid(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        // Пробелы внутри адреса недопустимы.
        if (email.Any(char.IsWhiteSpace))
            return false;

        try
        {
            return Regex.IsMatch(email, EmailPattern, RegexOptions.None, RegexTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}
