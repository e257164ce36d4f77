/*
 * Holds a flat set of a patient's card fields (name, contact data, visit count, first consultation
 * and treatment dates, payment totals and identifiers) as mutable properties with no behavior.
 * Text properties start as empty strings, so a new instance reads no nulls from them until one is
 * assigned null.
 */
namespace PriteNix.ident.Models
{
	/// <summary>
	/// Запись "анкеты из карточки" пациента.
	/// </summary>
	public class PatientCardProfileRecord
	{
		public int Id { get; set; }
		public string LastName { get; set; } = "";
		public string FirstName { get; set; } = "";
		public string MiddleName { get; set; } = "";
		public byte Sex { get; set; }          // 1=мужской, 2=женский, 0=неизвестно
		public int Age { get; set; }
		public int Visits { get; set; }
		public string CardNumber { get; set; } = "";
		public DateTime? FirstConsultation { get; set; }
		public DateTime? FirstTreat { get; set; }
		public string BranchName { get; set; } = "";
		public string MobilePhone { get; set; } = "";
		public string Phone { get; set; } = "";
		public string Email { get; set; } = "";
		/// <summary>
		/// The birth date is kept as raw text, unlike the nullable DateTime fields above, so
		/// whatever format the source supplies passes through as is.
		/// </summary>
		public string BirthDay { get; set; } = "";
		public string Profession { get; set; } = "";
		public string JobPlace { get; set; } = "";
		public decimal Payments { get; set; }
		public decimal Balance { get; set; }
		public string INN { get; set; } = "";
		public string SNILS { get; set; } = "";
		public string InfoSource { get; set; } = "";
		public string Comment { get; set; } = "";
		public string AdditionalComment { get; set; } = "";
		public string SupervisorName { get; set; } = "";
	}
}
