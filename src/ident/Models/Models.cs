/*
 * Data shapes for manual tickets, contact groups, order services and a patient card's receptions,
 * sanation status and treatment plans. The card types nest: a reception holds its services and a
 * sanation record, and a plan holds stages that in turn hold services. Titles, flags and totals
 * computed from stored values are not kept separately, and the ones marked JsonIgnore are left out
 * of System.Text.Json output.
 */
using System.Text.Json.Serialization;
using static PriteNix.ident.Models.ReceptionRecord;

namespace PriteNix.ident.Models;

public record ManualTicketRecord
{
    public int ID { get; set; }
    public int ID_AdChannels { get; set; }
    public string AdChannelName { get; set; }
    public DateTime? DateTimeTicket { get; set; }
    public int ID_Staffs { get; set; }
    public string StaffName { get; set; }
    public int ID_OwnCompanies { get; set; }
    public string BranchName { get; set; }
    public int ID_CommunicationPatients { get; set; }
    public string CommunicationName { get; set; }
    public string Phone { get; set; }
    public int ID_CommunicationTopics { get; set; }
    public string TopicName { get; set; }
    public int ID_CommunicationContactGroups { get; set; }
    public string ContactGroupName { get; set; }
    public string Comment { get; set; }
    public bool NeedCall { get; set; }
    public DateTime? DateTimeAdded { get; set; }

    /// <summary>
    /// Sets every string to empty so a new ticket never carries null text, while numbers and bools
    /// keep their defaults and both dates stay null.
    /// </summary>
    public ManualTicketRecord()
    {

        AdChannelName = "";
        StaffName = "";
        BranchName = "";
        CommunicationName = "";
        Phone = "";
        TopicName = "";
        ContactGroupName = "";
        Comment = "";
    }
}

/// <summary>
/// Total is stored apart from Tickets and is not derived from its count.
/// </summary>
public record ManualTicketList(int Total, IEnumerable<ManualTicketRecord> Tickets)
{

}

public record ContactGroupRecord(int ID, string Name)
{
}


public record OrderServiceRecord
{
    public int ID { get; set; } = 0;
    /// <summary>
    /// Count defaults to 1 rather than 0, so a new service line stands for one item.
    /// </summary>
    public int Count { get; set; } = 1;
    public decimal Discount { get; set; } = 0;
    public decimal Price { get; set; } = 0;
    public string Name { get; set; } = "";
    public decimal TotalPrice { get; set; } = 0;
    public string Code { get; set; } = "";

    public long TeethLong { get; set; } = 0;
}


public class SanationRecord
{
    public string Therapeutic { get; set; } = "";
    public string Surgical { get; set; } = "";
    public string Prosthetic { get; set; } = "";
    public string Orthodontic { get; set; } = "";
    public string Parodontolal { get; set; } = "";

    /// <summary>
    /// Builds a new sequence on each read, pairing the five statuses with their section labels in a
    /// fixed order, and is not serialized.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<(string Type, string Status)> All =>
    [
        ("Терапия", Therapeutic),
        ("Хирургия", Surgical),
        ("Ортопедия", Prosthetic),
        ("Ортодонтия", Orthodontic),
        ("Пародонтология", Parodontolal),
    ];
}

public class CardServiceRecord
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int Count { get; set; }
    public decimal TotalPrice { get; set; }
    public long TeethLong { get; set; }
}

public class CardReceptionRecord
{
    public int ID { get; set; }
    public int Order { get; set; }
    public string BranchName { get; set; } = "";
    public int FilialID { get; set; }
    public Statuses Status { get; set; }
    /// <summary>
    /// Gives the enum member name, for example "CONFIRMED" for Statuses.CONFIRMED.
    /// </summary>
    public string StatusCode => Status.ToString(); 

    /// <summary>
    /// Any status not listed, including a numeric value outside the enum, gets an empty title.
    /// </summary>
    public string StatusTitle => Status switch
    {
        Statuses.NEW => "Будущий приём",
        Statuses.CONFIRMED => "Подтверждён",
        Statuses.WIN => "Завершен",
        Statuses.LOSE => "Не явился",
        Statuses.DELETED => "Отменён",
        Statuses.TRANSFERED => "Перенесён",
        _ => "",
    };

    /// <summary>
    /// A transferred reception also counts as cancelled, so IsTransferred is what tells a transfer
    /// apart from a deletion.
    /// </summary>
    public bool IsCancelled => Status == Statuses.DELETED || Status == Statuses.TRANSFERED;
    public bool IsTransferred => Status == Statuses.TRANSFERED;
    public string CancelReason { get; set; } = "";
    /// <summary>
    /// Doctor and Manager start with this placeholder text rather than empty, so an unset name
    /// still displays.
    /// </summary>
    public string Doctor { get; set; } = "Не определено";
    public string Manager { get; set; } = "Не определено";

    public DateTime? ReceptionStartPlan { get; set; }
    public DateTime? ReceptionStarted { get; set; }
    public DateTime? ReceptionEnded { get; set; }
    public DateTime? ReceptionEndedPlan { get; set; }

    public DateTime DateTimeAdded  { get; set; }

    public List<CardServiceRecord> Services { get; set; } = [];
    public SanationRecord Sanation { get; set; } = new();

    /// <summary>
    /// Adds the stored line totals without recomputing Price times Count, so services of 1500 and
    /// 2500 give 4000, and a null list gives 0.
    /// </summary>
    [JsonIgnore]
    public decimal TotalSum => Services?.Sum(s => s.TotalPrice) ?? 0;
}

public class CardPlanServiceRecord
{
    public int ServiceID { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int Qty { get; set; }
    public long Teeth { get; set; }
}

public class CardPlanStageRecord
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public List<CardPlanServiceRecord> Services { get; set; } = [];
    /// <summary>
    /// Stored as given and not recomputed from the stage's services.
    /// </summary>
    public decimal StageTotal { get; set; }
}

public class CardTreatmentPlanRecord
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public DateTime? DateTimeCreated { get; set; }
    public DateTime? ActualFrom { get; set; }
    public int DoctorID { get; set; }
    public string DoctorName { get; set; } = "";
    /// <summary>
    /// Like StageTotal, this is a stored value rather than a sum over stages or services.
    /// </summary>
    public decimal TotalPrice { get; set; }
    public List<CardPlanStageRecord> Stages { get; set; } = [];
    /// <summary>
    /// Services sit both inside each stage and directly on the plan, as two separate lists.
    /// </summary>
    public List<CardPlanServiceRecord> Services { get; set; } = [];
}
