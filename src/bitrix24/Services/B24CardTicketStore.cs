using System.Collections.Concurrent;
using System.Security.Cryptography;
using PriteNix.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Одноразовые тикеты для страницы карточки пациента внутри iframe Битрикс24.
///
/// Обработчик вкладки получает от Битрикс24 AUTH_ID, сверяет его и выдаёт короткий тикет,
/// который уходит на страницу /b24/patient?ticket=... . Страница живёт в домене программы,
/// собственная куки AJAX-вызовов её не видит, поэтому опираться только на cookie нельзя.
///
/// Тикет привязан к IP, с которого пришёл запрос к обработчику, и к User-Agent. Это не даёт
/// переслать готовую ссылку: с другого адреса тикет не принимается.
/// TTL короткий - достаточно времени, чтобы страница успела стартовать.
/// Хранилище in-memory: после перезапуска программы все тикеты сгорают, страницу нужно
/// открыть заново из Битрикс24.
/// </summary>
public class B24CardTicketStore
{
    /// <summary>
    /// Keyed by the lowercase hex token. An entry leaves the map only when Resolve finds it expired
    /// or when a later Issue sweeps it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Ticket> _tickets = new();
    private readonly Logger _logger;

    /// <summary>Время жизни тикета.</summary>
    private readonly TimeSpan _lifetime = TimeSpan.FromMinutes(5);

    public B24CardTicketStore(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Создаёт тикет на пациента, привязанный к IP и User-Agent.
    /// </summary>
    public string Issue(int patientId, string ip, string userAgent)
    {
        if (patientId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(patientId), "ID пациента должен быть положительным");
        }

        // Expired tickets are swept only when a new ticket is issued. If nothing is issued, stale
        // entries stay until the next Issue.
        CleanupExpired();

        // 16 random bytes make a 32-character lowercase hex token, so valid tokens cannot be found
        // by counting through values.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tickets[token] = new Ticket
        {
            PatientId = patientId,
            Ip = ip,
            UserAgent = userAgent,
            ExpiresAt = DateTime.UtcNow.Add(_lifetime)
        };
        return token;
    }

    /// <summary>
    /// Возвращает ID пациента по тикету. null - тикет неизвестен, протух или отклонён по IP/User-Agent.
    /// Тикет не сгорает при первом чтении: страница может перезагружаться (F5, навигация),
    /// и повторный показ должен работать в пределах TTL.
    /// </summary>
    public int? Resolve(string token, string ip, string userAgent)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        if (!_tickets.TryGetValue(token, out Ticket? ticket))
        {
            return null;
        }

        // A ticket still resolves at exactly ExpiresAt. Only later times reject it and drop it.
        if (DateTime.UtcNow > ticket.ExpiresAt)
        {
            _tickets.TryRemove(token, out _);
            return null;
        }

        // The IP comparison ignores case, which covers the hex letters in IPv6 text. The
        // User-Agent must match exactly.
        if (!string.Equals(ticket.Ip, ip, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(ticket.UserAgent, userAgent, StringComparison.Ordinal))
        {
            // A rejected ticket is not removed, so the client it was issued to can still use it
            // within the TTL.
            _logger.DoLog($"Карточка пациента: тикет отклонён - IP/UA не совпадают (ticketIp={ticket.Ip}, reqIp={ip})", Logger.Types.INFO);
            return null;
        }

        return ticket.PatientId;
    }

    private void CleanupExpired()
    {
        DateTime now = DateTime.UtcNow;
        int removed = 0;
        foreach (KeyValuePair<string, Ticket> pair in _tickets)
        {
            // TryRemove can lose a race with Resolve or another sweep removing the same key. Only
            // removals made here are counted.
            if (now > pair.Value.ExpiresAt && _tickets.TryRemove(pair.Key, out _))
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            _logger.DoLog($"Карточка пациента: удалено протухших тикетов - {removed}", Logger.Types.INFO);
        }
    }

    private sealed class Ticket
    {
        public int PatientId { get; init; }
        public string Ip { get; init; } = string.Empty;
        public string UserAgent { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
    }
}
