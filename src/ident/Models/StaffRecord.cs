/*
 * Defines a staff member record with name, contact and personal fields, and a list type pairing a
 * total count with staff records.
 */
namespace PriteNix.ident.Models;

public record StaffRecord
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Patronymic { get; set; }
    public string Mobile { get; set; }
    public string InternalPhone { get; set; }
    public byte Sex { get; set; }
    public DateTime? Birthday { get; set; }
    public string Email { get; set; }

    public StaffRecord()
	{
		Name = "";
        Surname = "";
        Patronymic = "";
        Mobile = "";
        InternalPhone = "";
        // Birthday starts at DateTime.MinValue rather than null, so a default record has a
        // birthday value until null is assigned explicitly.
        Birthday = DateTime.MinValue;
        Email = "";
    }
}

public record StaffList(int Total, IEnumerable<StaffRecord> Staff);
