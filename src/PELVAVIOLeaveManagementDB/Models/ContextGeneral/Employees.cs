namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>An employee of a unit; its Id is the employee's user id.</summary>
public class LeaveManagementEmployee
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int? EmployeeId { get; set; }
    public string? NameEmployee { get; set; }
    public string? SurnameEmployee { get; set; }
    public string? ProfileImage { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? WeddingDate { get; set; }
    public DateTime? DateBirth { get; set; }
    public bool? Inactive { get; set; }
    public int? EmployeeStatusId { get; set; }
    public int? PersonId { get; set; }
    public LeaveManagementEmployeeStatus? EmployeeStatus { get; set; }
    public LeaveManagementPerson? Person { get; set; }
    public ICollection<LeaveManagementEmployeeUnitAssignation> EmployeesUnitAssignations { get; set; } = new List<LeaveManagementEmployeeUnitAssignation>();
    public ICollection<LeaveManagementWorkContract> WorkContracts { get; set; } = new List<LeaveManagementWorkContract>();
}

/// <summary>Whether an employee's status allows leave (IsAl and IsNal false).</summary>
public class LeaveManagementEmployeeStatus
{
    public int Id { get; set; }
    public bool IsAl { get; set; }
    public bool IsNal { get; set; }
}

public class LeaveManagementPerson
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Surname { get; set; }
}

public class LeaveManagementEmployeeUnitAssignation
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public int UnitId { get; set; }
}

/// <summary>An employee's work contract; CloseDate is the year it closes.</summary>
public class LeaveManagementWorkContract
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public int? AreaId { get; set; }
    public int? CloseDate { get; set; }
    public LeaveManagementArea? Area { get; set; }
    public ICollection<LeaveManagementTimeOff> TimeOffs { get; set; } = new List<LeaveManagementTimeOff>();
}

public class LeaveManagementArea
{
    public int Id { get; set; }
}

/// <summary>An employee's leave balance for one year.</summary>
public class LeaveManagementEmployeeTimeOffDay
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int EmployeeId { get; set; }
    public int Year { get; set; }
    public int Days { get; set; }
    public int? DaysFromPreviousYear { get; set; }
    public int? UsedDays { get; set; }
    public int? UsedDaysFromPreviousYear { get; set; }
    public int? Seniority { get; set; }
    public int? DaysConsumed { get; set; }
    public string? Observation { get; set; }
    public int? EmployeeTimeOffTypeId { get; set; }
    public int? TimeOffConfigId { get; set; }
    public LeaveManagementEmployee? Employee { get; set; }
    public LeaveManagementTimeOffConfiguration? TimeOffConfig { get; set; }
}
