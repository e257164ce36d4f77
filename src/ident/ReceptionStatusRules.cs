/*
 * Derives a reception's status from its recorded facts, and adjusts lists of reception records in
 * place once those statuses are set. ResolveStatus only reads its inputs and checks them in a
 * fixed order of precedence. ApplyTransferStatus and MarkFutureRepeats change the records they are
 * given and return how many they changed.
 */
namespace PriteNix.ident;

using PriteNix.ident.Models;

public static class ReceptionStatusRules
{
    /// <summary>
    /// The first matching check wins, so a cancelled reception stays DELETED even if it also has an
    /// end time. Example, not notified and now being the 10th: added on the 10th and planned for
    /// the 11th at 09:00 gives CONFIRMED; planned for the 13th gives NEW.
    /// </summary>
    public static ReceptionRecord.Statuses ResolveStatus(
        int? cancelReasonId,
        DateTime? receptionEnded,
        DateTime? patientAppeared,
        bool isNotified,
        DateTime planStart,
        DateTime dateTimeAdded,
        DateTime? now = null)
    {
        // A caller can pass a fixed moment; when it is null, local time is used.
        var moment = now ?? DateTime.Now;
        if (cancelReasonId.HasValue)
            return ReceptionRecord.Statuses.DELETED;
        if (receptionEnded.HasValue)
            return ReceptionRecord.Statuses.WIN;
        if (patientAppeared.HasValue)
            return ReceptionRecord.Statuses.APPEARED;
        if (planStart <= moment)
            return ReceptionRecord.Statuses.LOSE;
        if (isNotified || planStart.Date <= dateTimeAdded.Date.AddDays(1))
            return ReceptionRecord.Statuses.CONFIRMED;
        return ReceptionRecord.Statuses.NEW;
    }

    public static int ApplyTransferStatus(
        IList<ReceptionRecord> receptions,
        ICollection<int> transferredSourceIds)
    {
        if (receptions is null || receptions.Count == 0 || transferredSourceIds is null || transferredSourceIds.Count == 0)
            return 0;

        var updated = 0;
        foreach (var reception in receptions)
        {
            // Only records already resolved to DELETED can become TRANSFERED; every other status
            // is left as it is.
            if (reception.Status != ReceptionRecord.Statuses.DELETED)
                continue;
            if (!transferredSourceIds.Contains(reception.ID))
                continue;
            reception.Status = ReceptionRecord.Statuses.TRANSFERED;
            updated++;
        }

        return updated;
    }

    public static int MarkFutureRepeats(
        IList<ReceptionRecord> receptions,
        ICollection<int> futureRepeatIds)
    {
        if (receptions is null || receptions.Count == 0 || futureRepeatIds is null || futureRepeatIds.Count == 0)
            return 0;

        // The IDs are copied into a new set only when the caller did not pass a HashSet.
        var ids = futureRepeatIds as HashSet<int> ?? new HashSet<int>(futureRepeatIds);
        var updated = 0;
        foreach (var reception in receptions)
        {
            if (!reception.IsPrimaryReception)
                continue;
            if (!ids.Contains(reception.ID))
                continue;
            reception.IsPrimaryReception = false;
            updated++;
        }

        return updated;
    }
}
