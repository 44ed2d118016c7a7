/*
 * Entity classes for leave management. A time-off request owns a list of actions, and each action
 * holds dates, hours and links to leave type, status and special leave type lookups. Leave types
 * and statuses carry translation rows, matched by their own id and a LanguageId. Schedule and
 * configuration rows stand alone and are tied to a unit by UnitId.
 */
namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>A leave request; its state is the list of its actions.</summary>
public class LeaveManagementTimeOff
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int EmployeeId { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// Nullable, so a request can exist without a work contract.
    /// </summary>
    public int? WorkContractId { get; set; }
    public string? Description { get; set; }
    public LeaveManagementEmployee? Employee { get; set; }
    /// <summary>
    /// Starts as an empty list, so adding the first action needs no null check.
    /// </summary>
    public ICollection<LeaveManagementTimeOffAction> LeaveManagementTimeOffActions { get; set; } = new List<LeaveManagementTimeOffAction>();
}

/// <summary>One step of a leave request: its dates, type and status at that time.</summary>
public class LeaveManagementTimeOffAction
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int TimeOffId { get; set; }
    public int? UserId { get; set; }
    /// <summary>
    /// Nullable, so any code that sorts actions by this value must handle actions without one.
    /// </summary>
    public int? Order { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Days off is stored beside the date range rather than computed from it here, so both must be
    /// set together to stay consistent; the same holds for hours off below.
    /// </summary>
    public int? BusinessDaysOff { get; set; }
    public TimeOnly? StartHour { get; set; }
    public TimeOnly? EndHour { get; set; }
    public int? BusinessHoursOff { get; set; }
    public int? TypeId { get; set; }
    public int? StatusId { get; set; }
    public int? SpecialLeaveTypeId { get; set; }
    public string? Observation { get; set; }
    /// <summary>
    /// Back-reference to the owning request, matched through TimeOffId.
    /// </summary>
    public LeaveManagementTimeOff? TimeOff { get; set; }
    public LeaveManagementLeaveType? Type { get; set; }
    public LeaveManagementTimeOffStatus? Status { get; set; }
    public LeaveManagementSpecialLeaveType? SpecialLeaveType { get; set; }
}

public class LeaveManagementLeaveType
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// Starts empty; each entry gives the type's name and abbreviation in one language.
    /// </summary>
    public ICollection<LeaveManagementLeaveTypeTranslation> LeaveManagementLeaveTypeTranslations { get; set; } = new List<LeaveManagementLeaveTypeTranslation>();
}

public class LeaveManagementLeaveTypeTranslation
{
    public int Id { get; set; }
    public int LeaveTypeId { get; set; }
    /// <summary>
    /// Paired with LeaveTypeId to pick the text shown in a given language.
    /// </summary>
    public int LanguageId { get; set; }
    public string? Name { get; set; }
    public string? Abbreviation { get; set; }
}

public class LeaveManagementTimeOffStatus
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public ICollection<LeaveManagementTimeOffStatusTranslation> LeaveManagementTimeOffStatusTranslations { get; set; } = new List<LeaveManagementTimeOffStatusTranslation>();
}

public class LeaveManagementTimeOffStatusTranslation
{
    public int Id { get; set; }
    public int StatusId { get; set; }
    public int LanguageId { get; set; }
    public string? Name { get; set; }
}

public class LeaveManagementSpecialLeaveType
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>A planned leave in the unit's calendar.</summary>
public class LeaveManagementScheduleTimeOff
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int UserId { get; set; }
    public int EmployeeId { get; set; }
    public DateTime? CreationDate { get; set; }
    /// <summary>
    /// Not nullable, so a new row defaults to 0 days while its dates stay null.
    /// </summary>
    public int DaysOff { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>A unit's time-off settings.</summary>
public class LeaveManagementTimeOffConfiguration
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public bool AddDocument { get; set; }
    /// <summary>
    /// Both ids are optional, so a unit's settings may leave them unset.
    /// </summary>
    public int? SupervisionId { get; set; }
    public int? ArchiveIndexId { get; set; }
}
