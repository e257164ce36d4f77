namespace PriteNix.bitrix24.Services;

/// <summary>
/// Классификатор ошибок прокси-lock.
///
/// - TRANSIENT: сеть / 4xx / 5xx / 429 / неизвестно → повторить позже;
/// - FATAL: 401 / unauthorized / отозванный токен → стоп.
///
/// При сомнении — трактуем как TRANSIENT.
/// </summary>
public static class LockErrorClassifier
{
    /// <summary>
    /// Only the auth check can return false, since every later branch and the final fallback return
    /// true. It must therefore stay first: a message such as "timeout after 401" counts as FATAL.
    /// </summary>
    public static bool IsTransient(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            // Пусто = «причина не определена» — transient.
            return true;
        }

        // Lower-cased once so every match below is case-insensitive; any new marker must be
        // written in lower case.
        string e = error.ToLowerInvariant();

        // ── Ошибки авторизации → FATAL ───
        if (e.Contains("unauthorized") || e.Contains("401") ||
            e.Contains("invalid or revoked"))
        {
            // Matches "401" anywhere in the text, not only as a status code.
            return false; // FATAL
        }

        // ── TRANSIENT-индикаторы (сеть/5xx/429, неизвестно) ───────────────
        if (e.Contains("timed out") || e.Contains("timeout") ||
            e.Contains("resolving") || e.Contains("taskcanceled") ||
            e.Contains("operationcanceled") || e.Contains("httprequest") ||
            e.Contains("socket") || e.Contains("connection") ||
            e.Contains("network") || e.Contains("dns") ||
            e.Contains("temporar") || e.Contains("try again") ||
            e.Contains("econn") || e.Contains("eai_again"))
        {
            return true;
        }

        // These markers expect the "http NNN" wording, and a bare "429" counts only when "too
        // many" also appears.
        if (e.Contains("http 408") || e.Contains("http 429") ||
            e.Contains("http 500") || e.Contains("http 502") ||
            e.Contains("http 503") || e.Contains("http 504") ||
            (e.Contains("429") && e.Contains("too many")) ||
            e.Contains("bad gateway") || e.Contains("service unavailable") ||
            e.Contains("gateway timeout"))
        {
            return true;
        }

        // HTTP 400 с признаками сбоя запроса — TRANSIENT.
        if (e.Contains("http 400") &&
            (e.Contains("resolv") || e.Contains("timed out") ||
             e.Contains("failed") || e.Contains("request failed")))
        {
            return true;
        }

        // Прочие HTTP 4xx — TRANSIENT.
        if (e.Contains("http 4"))
        {
            return true;
        }

        // HTTP 5xx — TRANSIENT.
        if (e.Contains("http 5"))
        {
            return true;
        }

        // Неизвестный сценарий → TRANSIENT.
        return true;
    }

    /// <summary>
    /// Короткая диагностика ошибки для лога (без переносов и длинных хвостов).
    /// </summary>
    public static string Short(string? error, int max = 500)
    {
        if (string.IsNullOrEmpty(error))
        {
            return "<пусто>";
        }

        string oneLine = error.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // With max 500, a 600-character message becomes its first 500 characters plus "...". max
        // must not be negative, or the range throws.
        return oneLine.Length > max ? oneLine[..max] + "..." : oneLine;
    }
}
