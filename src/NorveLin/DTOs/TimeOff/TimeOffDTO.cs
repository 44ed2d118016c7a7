/*
 * Builds a flat view of a time-off request from its actions and person rows. The type, status,
 * dates, hours and observation come from one action. The first full constructor finds the action
 * with the latest CreationDate itself. The dictionary constructor looks up the user and employee
 * by id and passes them to that constructor. The action constructor uses whichever action the
 * caller passes, and also fills the unit and work contract. AnswerCount is the number of actions
 * minus one, so a request with three actions gives 2.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using TimeOnly = System.TimeOnly;

namespace NorveLin.DTOs.TimeOff;

public class TimeOffDTO
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int? EmployeeId { get; set; }
    public int? WorkContractId { get; set; }
    public UtilityDTO_Int? Employee { get; set; }
    public int? RegistryNumber { get; set; }
    public int? RegistryYear { get; set; }
    public string? Description { get; set; }
    public TimeOffTypeDTO Type { get; set; }
    public TimeOffStatusDTO Status { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Observation { get; set; }
    public string? User { get; set; }
    public int? BusinessDaysOff { get; set; }
    public TimeOnly? StartHour { get; set; }
    public TimeOnly? EndHour { get; set; }
    public int? BusinessHoursOff { get; set; }
    public int AnswerCount { get; set; }
    public string? Department { get; set; }
    public int? UsedDays { get; set; }
    public string? Section { get; set; }
    public bool Selected { get; set; }
    public bool Processed { get; set; }
    public string? EmployeeName { get; set; }
    public string? ProfileImage { get; set; }
    public int? TypeId { get; set; }
    public string? TypeName { get; set; }
    public int? StatusId { get; set; }
    public int? TimeOffDays { get; set; }
    public List<TimeOffActionListDTO>? Actions { get; set; }

    public TimeOffDTO()
    {
        
    }

    /// <summary>
    /// Each field below sorts the actions by CreationDate, newest first, and takes the first, so
    /// all of them come from the same latest action. With no actions, the type and status ids fall
    /// back to 0 and the other fields stay null. Both user and employee must be non-null, because
    /// their names are read directly. UnitId and WorkContractId keep their defaults here.
    /// </summary>
    public TimeOffDTO(LeaveManagementTimeOff timeOff, PersonsView user, PersonsView employee)
    {
        Id = timeOff.Id;
        EmployeeId = timeOff.EmployeeId;
        // The employee's name is written last name first, while User below is written first name
        // first.
        Employee = new UtilityDTO_Int() { Id = timeOff.EmployeeId, Name = employee.LastName +" " + employee.FirstName  };
        Description = timeOff.Description;
        Type = new TimeOffTypeDTO() {Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.TypeId ?? 0, Name = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Type?.Name };
        Status = new TimeOffStatusDTO()
            { Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.StatusId ?? 0 ,Name = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Status?.Name};
        StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.StartDate;
        EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.EndDate;
        Observation = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Observation;
        User = user.FirstName + " " + user.LastName;
        BusinessDaysOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.BusinessDaysOff;
        StartHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.StartHour;
        EndHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.EndHour;
        BusinessHoursOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.BusinessHoursOff;
        // Counts the actions after the first one, so a request with no actions gives -1.
        AnswerCount = timeOff.LeaveManagementTimeOffActions.Count()-1;
    }

    /// <summary>
    /// Names come from the person rows of the request's user and employee, looked up by id.
    /// </summary>
    public TimeOffDTO(LeaveManagementTimeOff timeOff, Dictionary<int, PersonsView> userData)
        : this(timeOff, userData.GetValueOrDefault(timeOff.UserId), userData.GetValueOrDefault(timeOff.EmployeeId))
    {
    }

    /// <summary>
    /// The type, status, dates and hours come from the given action, usually the request's latest.
    /// </summary>
    public TimeOffDTO(LeaveManagementTimeOff timeOff, LeaveManagementTimeOffAction? action)
    {
        Id = timeOff.Id;
        UnitId = timeOff.UnitId;
        EmployeeId = timeOff.EmployeeId;
        WorkContractId = timeOff.WorkContractId;
        Description = timeOff.Description;
        // A null action gives type and status id 0 with null names, and leaves the dates, hours
        // and business counts null. Employee and User are not set by this constructor.
        Type = new TimeOffTypeDTO() { Id = action?.TypeId ?? 0, Name = action?.Type?.Name };
        Status = new TimeOffStatusDTO() { Id = action?.StatusId ?? 0, Name = action?.Status?.Name };
        StartDate = action?.StartDate;
        EndDate = action?.EndDate;
        Observation = action?.Observation;
        BusinessDaysOff = action?.BusinessDaysOff;
        StartHour = action?.StartHour;
        EndHour = action?.EndHour;
        BusinessHoursOff = action?.BusinessHoursOff;
        // Counts every action of the request, not only the one passed in, so the result does not
        // depend on which action the caller chose.
        AnswerCount = timeOff.LeaveManagementTimeOffActions.Count - 1;
    }
}
