using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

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

    public SimpleApprovedTimeOffsDTO()
    {
    }

    /// <summary>
    /// The dates of the request's latest action; languageId is the caller's language, and no
    /// member here is translated.
    /// </summary>
    public SimpleApprovedTimeOffsDTO(LeaveManagementTimeOff timeOff, int languageId)
    {
        var action = timeOff.LeaveManagementTimeOffActions.OrderByDescending(a => a.CreationDate).FirstOrDefault();
        Id = timeOff.Id;
        UnitId = timeOff.UnitId;
        startDate = action?.StartDate;
        endDate = action?.EndDate;
    }
}
