using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOff.TimeOffActions
{
    /// <summary>
    /// One action on a request. Order ranks it among the request's actions, and the highest Order
    /// counts as the current state.
    /// </summary>
    public class TimeOffActionDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int TimeOffId { get; set; }
        public int? Order { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? BusinessDaysOff { get; set; }
        public TimeOnly? StartHour { get; set; }
        public TimeOnly? EndHour { get; set; }
        public int? BusinessHoursOff { get; set; }
        /// <summary>
        /// User, Type and Status are non-nullable, yet the parameterless constructor leaves them
        /// unset.
        /// </summary>
        public UtilityDTO_Int User { get; set; }
        public TimeOffTypeDTO Type { get; set; }
        public UtilityDTO_Int Status { get; set; }
        public string Observation { get; set; }

        public TimeOffActionDTO()
        { }
    }
}
