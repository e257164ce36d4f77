namespace PriteNix.bitrix24.Models;

/// <summary>
/// Контакт портала с его телефонами для сопоставления с пациентом IDENT.
/// </summary>
public class ContactPhoneCandidate
{
    /// <summary>ID контакта портала.</summary>
    public int Id { get; set; }

    /// <summary>Текущее значение ORIGIN_ID контакта.</summary>
    public string OriginId { get; set; } = string.Empty;

    /// <summary>
    /// The name parts default to empty strings and are kept separate. There is no combined FullName
    /// as in PortalUser.
    /// </summary>
    public string LastName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string SecondName { get; set; } = string.Empty;

    /// <summary>Телефоны контакта как их вернул портал.</summary>
    public List<string> Phones { get; set; } = new();
}
