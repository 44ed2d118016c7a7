namespace NorveLin.DTOs.TimeOff;

/// <summary>
/// Condensed view of an approved absence. SubstitutedUser stays null when there is no substitute.
/// </summary>
public class SimpleApprovedTimeOffsDTO
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public UtilityDTO_Int? SubstitutedUser { get; set; }
    public int RegistryNumber { get; set; }
    public int RegistryYear { get; set; }
    public DateTime? startDate { get; set; }
    public DateTime? endDate { get; set; }
}
