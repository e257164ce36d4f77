/*
 * Immutable record tying a reception and patient to a trigger reception, with that trigger's plan
 * start and ended flag.
 */
using System;

namespace PriteNix.ident;

public record FutureRepeatReception
{
    public int ReceptionId        { get; init; }
    public int PatientId          { get; init; }
    public int TriggerReceptionId { get; init; }
    /// <summary>
    /// Nullable, so the trigger's plan start may be absent.
    /// </summary>
    public DateTime? TriggerPlanStart { get; init; }
    public bool TriggerEnded      { get; init; }
}
