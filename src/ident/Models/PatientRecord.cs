/*
 * Defines two mutable data holders: per-patient contact statistics keyed by PatientId, and the
 * main patient record. The record derives two read-only values from stored fields, a Russian
 * gender label from the Sex code and a parsed birth date from the BirthDay text; no other member
 * carries logic.
 */
namespace PriteNix.ident.Models
{
	/// <summary>
	/// Aggregated dates, visit counts and money totals for one patient; AdChannels starts as an
	/// empty list, so callers can add to it without a null check.
	/// </summary>
	public class PatientContactStats
	{
		public int PatientId { get; set; }
		public DateTime? CreatedAt { get; set; }
		public DateTime? FirstVisit { get; set; }
		public DateTime? LastVisit { get; set; }
		public DateTime? NextVisit { get; set; }
		public int VisitsDone { get; set; }
		public decimal PaymentsTotal { get; set; }
		public decimal DiscountTotal { get; set; }
		public decimal Balance { get; set; }
		public int Status { get; set; }
		public string ArchiveReason { get; set; } = string.Empty;
		public string SanationTherapeutic { get; set; } = string.Empty;
		public string SanationSurgical { get; set; } = string.Empty;
		public string SanationProsthetic { get; set; } = string.Empty;
		public string SanationOrthodontic { get; set; } = string.Empty;
		public string SanationParodontolal { get; set; } = string.Empty;
		public string Snils { get; set; } = string.Empty;
		public string Inn { get; set; } = string.Empty;
		public List<string> AdChannels { get; set; } = new List<string>();
	}
	public class PatientRecord
	{
		public int Id { get; set; }

		public string BranchName { get; set; } = string.Empty;
		public int Visits { get; set; }
		public int FilialID { get; set; }
		public string LastName { get; set; } = "";
		public string FirstName { get; set; } = "";
		public string MiddleName { get; set; } = "";
		public byte Sex { get; set; }
		/// <summary>
		/// Maps Sex 1 to "Мужской" and 2 to "Женский"; 0 and any other byte, such as 3, give an
		/// empty string, so an unknown value cannot be told apart from an unset one.
		/// </summary>
		public string Gender
		{
			get
			{
				string gender;
				switch(Sex)
				{
					case 0:
						gender = "";
						break;
					case 1:
						gender = "Мужской";
						break;
					case 2:
						gender = "Женский";
						break;
					default:
						gender = "";
						break;
				}
				return gender;
			}
		}
		public string Email { get; set; } = "";
		public string Phone { get; set; } = "";
		public string MobilePhone { get; set; } = "";
		public string BirthDay { get; set; } = "";
		public string BirthDayWY { get; set; } = "";
		/// <summary>
		/// Recomputed on every read from BirthDay: null or empty text gives null, and text that
		/// DateTime.TryParse rejects (for example "31.02.1990") also gives null instead of
		/// throwing; parsing follows the current culture.
		/// </summary>
		public DateTime? BirthDate
		{
			get
			{
				if (string.IsNullOrEmpty(BirthDay))
					return null;
				return DateTime.TryParse(BirthDay, out var dt) ? dt : null;
			}
		}
		public string Passport { get; set; } = string.Empty;
		public DateTime? PassportDateOfIssue { get; set; }
		public string PassportWhoGiveOut { get; set; } = string.Empty;
		public string OtherIdentityCard { get; set; } = string.Empty;
		public string CardNumber { get; set; } = string.Empty;
		public string Comment { get; set; } = string.Empty;
		public string AdditionalComment { get; set; } = string.Empty;
		public bool SMSRejection { get; set; }
		public string InfoSource { get; set; } = string.Empty;
		public DateTime? FirstConsultation { get; set; }
		public DateTime? FirstTreat { get; set; }
		public DateTime? DateTimeChanged { get; set; }
		public int? ID_Agent { get; set; }
		public int? ID_StaffSupervisor { get; set; }
		public string SupervisorName { get; set; } = string.Empty;
		public int Status { get; set; }
	}
}
