/*
 * Pairs a total count with an enumerable of reception records.
 */
namespace PriteNix.ident.Models;

public record ReceptionList(int Total, IEnumerable<ReceptionRecord> Receptions);
