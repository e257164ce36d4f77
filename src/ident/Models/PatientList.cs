/*
 * Bundles a Total count with a patient sequence; nothing enforces that the two match.
 */
namespace PriteNix.ident.Models
{
	public record PatientList(int Total, IEnumerable<PatientRecord> Patients);
}
