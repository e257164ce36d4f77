namespace PriteNix.bitrix24.Models;

/// <summary>
/// Lower-case names match the proxy's JSON keys directly, so none of these response classes need
/// attributes.
/// </summary>
public class LockAcquireResponse
{
    public string? status { get; set; }

    public bool extended { get; set; }

    public string? instance_id { get; set; }

    public DateTime? timestamp { get; set; }
}

public class LockStatusResponse
{
    public bool locked { get; set; }

    public string? instance_id { get; set; }

    /// <summary>
    /// Not nullable, unlike the other timestamps: when the key is absent this holds
    /// DateTime.MinValue, not null.
    /// </summary>
    public DateTime timestamp { get; set; }
}

public class LockReleaseResponse
{
    public string? status { get; set; }

    public bool locked { get; set; }

    public string? instance_id { get; set; }

    public DateTime? timestamp { get; set; }
}

/// <summary>
/// Результат операции с блокировкой: статус, владелец и время lock,
/// признак продления и текст ошибки.
/// </summary>
public class LockOperationResult
{
    public LockFlowStatus Status { get; set; }

    /// <summary>
    /// Идентификатор экземпляра-владельца lock.
    /// </summary>
    public string? InstanceId { get; set; }

    /// <summary>
    /// Время lock.
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// true — существующий lock продлён, false — lock захвачен заново.
    /// </summary>
    public bool Extended { get; set; }

    /// <summary>
    /// Текст причины при неудаче, иначе null.
    /// </summary>
    public string? Error { get; set; }
}

/// <summary>
/// Результат проверки состояния lock.
/// </summary>
public class LockStatusResult
{
    public bool Success { get; set; }

    public bool Locked { get; set; }

    public string? InstanceId { get; set; }

    public DateTime? Timestamp { get; set; }

    public string? Error { get; set; }
}

/// <summary>
/// Конфигурация прокси.
/// </summary>
public class Bitrix24ProxyConfig
{
    /// <summary>
    /// null! only silences the nullable warning; these stay null until something assigns them.
    /// </summary>
    public string ProxyUrl { get; set; } = null!;

    public string ConnectionToken { get; set; } = null!;

    public string PortalDomain { get; set; } = null!;

    /// <summary>
    /// Актуальный access_token портала.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Момент истечения access_token.
    /// </summary>
    public DateTime AccessTokenExpiresAt { get; set; }
}
