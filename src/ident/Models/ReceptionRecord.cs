/*
 * Describes one reception with planned and actual times, status, staff, patient and services.
 * Doctor and Manager default to "Не определено" rather than empty. Two members are computed:
 * whether the linked patient counts as primary, and the planned duration.
 */
namespace PriteNix.ident.Models
{
	public record ReceptionRecord
	{
		public int ID { get; set; }
		public int PatientID { get; set; }
		public DateTime? Changed { get; set; }
		public int Order { get; set; }
		public int FilialID { get; set; }
		public Statuses Status { get; set; }
		public DateTime? ReceptionStartPlan { get; set; }
		public DateTime? ReceptionStarted { get; set; }
		public DateTime? ReceptionEnded { get; set; }
		public DateTime? ReceptionEndedPlan { get; set; }
		public string Doctor { get; set; } = "Не определено";
		public string Manager { get; set; } = "Не определено";
		public DateTime DateTimeAdded { get; set; }

		public PatientRecord Patient { get; set; }
		public int? ID_ReceptionsTransferFrom { get; set; }
		public List<OrderServiceRecord> Services { get; set; }
		public DateTime? FirstTreat { get; set; }

		/// <summary>
		/// True only when Patient is set and its Status equals 1; a null Patient yields false
		/// through the null-conditional comparison.
		/// </summary>
		public bool IsPrimaryPatient => Patient?.Status == 1;
		public bool IsPrimaryReception { get; set; }
		public int DoctorID { get; set; }
		public int ManagerID { get; set; }
		public string BranchName { get; set; } = string.Empty;
		public string CancelReason { get; set; } = string.Empty;
		public int? CancelReasonID { get; set; }
		public string Chair { get; set; } = string.Empty;
		public string ServiceCodes { get; set; } = string.Empty;
		public decimal PaidAmount { get; set; }
		public string Recommendations { get; set; } = string.Empty;
		public string ReceptionNote { get; set; } = string.Empty;
		public string Topic { get; set; } = string.Empty;
		public int AppealID { get; set; }
		public string ReceptionComment { get; set; } = string.Empty;
		/// <summary>
		/// Rounds the planned span to whole minutes, e.g. 10:00 to 10:44:40 is 44.67 and gives 45;
		/// a missing planned time gives 0, and an end before the start gives a negative value.
		/// </summary>
		public int DurationMinutes => (ReceptionStartPlan.HasValue && ReceptionEndedPlan.HasValue)
			? (int)Math.Round((ReceptionEndedPlan.Value - ReceptionStartPlan.Value).TotalMinutes)
			: 0;
		public enum Statuses
		{
			NEW = 1,
			CONFIRMED = 2,
			WIN = 3,
			LOSE = 4,
			DELETED = 5,
			TRANSFERED = 6,
			APPEARED = 7
		}
	}
}
