/*
 * Carries one patient card for a CRM entity: portal ids, an optional reception id, the patient
 * profile with receptions and treatment plans, and entity type, origin id and prefix strings.
 */
namespace PriteNix.bitrix24.Models;

public class PatientCardDto
{
    public int EntityId { get; set; }
    public int ContactId { get; set; }
    public int? ReceptionId { get; set; }
    public PriteNix.ident.Models.PatientCardProfileRecord Patient { get; set; } = new();
    public List<PriteNix.ident.Models.CardReceptionRecord> Receptions { get; set; } = new();
    public List<PriteNix.ident.Models.CardTreatmentPlanRecord> TreatmentPlans { get; set; } = new();
    public string EntityType { get; set; } = "";
    public string OriginId { get; set; } = "";
    public string Prefix { get; set; } = "";
}
