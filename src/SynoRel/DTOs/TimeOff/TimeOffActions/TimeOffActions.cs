/*
 * Describes a single step in a time-off's history, carrying its own dates, hours, type, status and
 * observation. TimeOffActionJoin pairs an action entity with the person view used to name the
 * acting user.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.Templates._Utility;
using SynoRel.DTOs.TimeOff;

namespace SynoRel.DTOs.TimeOff.TimeOffActions
{
    public class TimeOffActionDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int TimeOffId { get; set; }
        /// <summary>
        /// TimeOffHistoryDTO treats the action with the largest Order as the current state of the
        /// time-off.
        /// </summary>
        public int? Order {  get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? BusinessDaysOff { get; set; }
        public TimeOnly? StartHour { get; set; }
        public TimeOnly? EndHour { get; set; }
        public int? BusinessHoursOff { get; set; }
        public UtilityDTO_Int? User { get; set; }
        public TimeOffTypeDTO? Type { get; set; }
        public UtilityDTO_Int? Status { get; set; }
        public string? Observation { get; set; }

        public TimeOffActionDTO()
        { 
        }
    }

    public class TimeOffActionJoin
    {
        /// <summary>
        /// Both members are required, so an object initializer must set the action and its person.
        /// </summary>
        public required LeaveManagementTimeOffAction TimeOffAction {  get; set; }
        public required PersonsView Person { get; set; }
    }
}
