/*
 * Groups a time-off request with optional user and person rows for its employee and its user. Only
 * the request itself is required.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOff
{
    public class TimeOffJoin
    {
        public required LeaveManagementTimeOff TimeOff { get; set; }
        public UsersView? Employee { get; set; }
        public PersonsView? EmployeePerson { get; set; }
        public UsersView? UserUser { get; set; }
        public PersonsView? UserPerson { get; set; }
    }
}
