/*
 * Shape of a calendar entry for time off, filled by one of three mapping constructors. One maps a
 * scheduled time-off row with a person's name. Another gives an employee alone with no dates. The
 * third maps a request through its most recently created action. Each of these three constructors
 * sets AllDay to true.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOff
{
    public class TimeOffSchedulerDTO
    {
        public int Id { get; set; }
        public int? TimeoffActionId { get; set; }
        public bool AllDay { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? CreationDate { get; set; }
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public int BusinessDaysOff { get; set; }
        public TimeOffSchedulerDTO()
        { }

        public TimeOffSchedulerDTO(LeaveManagementScheduleTimeOff timeOff, PersonsView employee)
        {
            Id = timeOff.Id;
            AllDay = true;
            StartDate = timeOff.StartDate;
            EndDate = timeOff.EndDate;
            EmployeeId = timeOff.EmployeeId;
            EmployeeName = employee.FirstName + " " + employee.LastName;
        }

        /// <summary>
        /// An employee's row in the unit's calendar.
        /// </summary>
        public TimeOffSchedulerDTO(LeaveManagementEmployee employee)
        {
            // Id stays 0 and all dates stay null, so the entry carries only the employee.
            AllDay = true;
            EmployeeId = employee.Id;
            EmployeeName = employee.NameEmployee + " " + employee.SurnameEmployee;
        }

        /// <summary>
        /// A request as a calendar entry, with the dates and days of its latest action.
        /// </summary>
        public TimeOffSchedulerDTO(LeaveManagementTimeOff timeOff)
        {
            // Here the latest action is chosen by CreationDate, not by Order. With no actions, the
            // action id and dates stay null and BusinessDaysOff becomes 0. EmployeeName is not set
            // by this constructor.
            var action = timeOff.LeaveManagementTimeOffActions.OrderByDescending(a => a.CreationDate).FirstOrDefault();
            Id = timeOff.Id;
            AllDay = true;
            EmployeeId = timeOff.EmployeeId;
            TimeoffActionId = action?.Id;
            StartDate = action?.StartDate;
            EndDate = action?.EndDate;
            CreationDate = action?.CreationDate;
            BusinessDaysOff = action?.BusinessDaysOff ?? 0;
        }
    }
}
