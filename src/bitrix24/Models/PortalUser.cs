namespace PriteNix.bitrix24.Models;

/// <summary>Сводка пользователя Битрикс24: id, ФИО, email, активность.</summary>
public class PortalUser
{
    /// <summary>
    /// The name parts default to empty strings, so FullName is an empty string when all three are
    /// blank.
    /// </summary>
    public int Id { get; set; }
    public string LastName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string SecondName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>True для активного пользователя.</summary>
    public bool Active { get; set; }
    /// <summary>ФИО: фамилия, имя и отчество через пробел (пустые части отбрасываются).</summary>
    public string FullName => string.Join(" ", new[] { LastName, FirstName, SecondName }
        .Where(s => !string.IsNullOrWhiteSpace(s)));
}
