/*
 * Holds treatment plan headers with nullable timestamps, a doctor ID and name, and a total price.
 * A nested list type pairs a total count with plans. TPService rows carry a name, a service ID, a
 * price, a qty and a long Teeth value.
 */
namespace PriteNix.ident.Models;

public class TreatementPlanRecord
{ 
    public int ID { get; set; }
    public int PatientID { get; set; }
    public string Name { get; set; } = "";
    public DateTime? DateTimeChanged { get; set; }
    public DateTime? DateTimeCreated { get; set; }
    public DateTime? ActualFrom { get; set; }
    public int Doctor { get; set; }
    public string DoctorName { get; set; } = "";
    public decimal TotalPrice { get; set; }

    /// <summary>
    /// Because it is nested, outside code refers to it as TreatementPlanRecord.TreatementsList.
    /// </summary>
    public record TreatementsList(int Total, IEnumerable<TreatementPlanRecord> TreatementPlans);
}

public class TPService
{
    public string Name { get; set; } = "";
    public long Teeth { get; set; }
    public int ServiceID { get; set; }
    public decimal Price { get; set; }
    public int qty { get; set; }
}
