/*
 * Pairs a staff entry with a suggested user and a selected user, plus a flag marking whether the
 * choice is saved.
 */
namespace PriteNix.bitrix24.Models;

public class StaffMappingRow
{
    public int StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public int SuggestedUserId { get; set; }
    public string SuggestedUserName { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public bool IsSaved { get; set; }
}
