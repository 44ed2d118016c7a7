using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.Interfaces.Common;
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

    public TimeOffDTO()
    {
        
    }

    /// <summary>
    /// Every value except the names comes from the action with the latest CreationDate. With no
    /// actions, the nullable fields stay null and the ids become 0.
    /// </summary>
    public TimeOffDTO(LeaveManagementTimeOff x, PersonsView user, PersonsView employee)
    {
        Id = x.Id;
        EmployeeId = x.EmployeeId;
        Employee = new UtilityDTO_Int() { Id = x.EmployeeId, Name = employee.LastName +" " + employee.FirstName  };
        Description = x.Description;
        Type = new TimeOffTypeDTO() {Id = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Id ?? 0, Name = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Type?.Name };
        Status = new TimeOffStatusDTO()
            { Id = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.Id ?? 0 ,Name = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Status?.Name};
        StartDate = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.StartDate;
        EndDate = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.EndDate;
        Observation = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Observation;
        // The submitting user is written first name first, while the employee name is written last
        // name first.
        User = user.FirstName + " " + user.LastName;
        BusinessDaysOff = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.BusinessDaysOff;
        StartHour = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.StartHour;
        EndHour = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.EndHour;
        BusinessHoursOff = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.BusinessHoursOff;
        // Counts the actions after the first one. Three actions give 2, and an empty collection
        // gives -1.
        AnswerCount = x.LeaveManagementTimeOffActions.Count()-1;
    }
}
