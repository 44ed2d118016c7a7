/*
 * Pairs a time-off action entity with a person row, and both must be set at initialization.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOff.TimeOffActions
{
    public class TimeOffActionJoin
    {
        public required LeaveManagementTimeOffAction TimeOffAction { get; set; }
        public required PersonsView Person { get; set; }
    }
}
