/*
 * Turns one time-off action entity into a transfer object. The parameterless constructor gives an
 * empty instance. The mapping constructor copies the action's scalar fields and turns the user,
 * type and status into small id and name objects. Type and status names are looked up in the
 * requested language. Missing ids become 0 and missing texts become empty strings.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOff.TimeOffActions
{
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
        public UtilityDTO_Int User { get; set; }
        public TimeOffTypeDTO Type { get; set; }
        public UtilityDTO_Int Status { get; set; }
        public string Observation { get; set; }

        public TimeOffActionDTO()
        { }

        /// <summary>
        /// Type and status names in languageId, falling back to the type's Name and Code and the
        /// status's Name.
        /// </summary>
        public TimeOffActionDTO(LeaveManagementTimeOffAction action, int languageId)
        {
            Id = action.Id;
            UnitId = action.UnitId;
            TimeOffId = action.TimeOffId;
            Order = action.Order;
            CreationDate = action.CreationDate;
            StartDate = action.StartDate;
            EndDate = action.EndDate;
            BusinessDaysOff = action.BusinessDaysOff;
            StartHour = action.StartHour;
            EndHour = action.EndHour;
            BusinessHoursOff = action.BusinessHoursOff;
            // Only the user's id is filled here, and a null UserId becomes 0. Name is not
            // assigned.
            User = new UtilityDTO_Int { Id = action.UserId ?? 0 };
            // Takes the first translation whose LanguageId matches. If Type is null, the whole
            // lookup is null, and Name and Abbreviation fall through to the empty string. When the
            // type exists but has no translation for the language, its own Name and Code are used
            // instead.
            var typeTranslation = action.Type?.LeaveManagementLeaveTypeTranslations.FirstOrDefault(t => t.LanguageId == languageId);
            Type = new TimeOffTypeDTO
            {
                Id = action.TypeId ?? 0,
                Name = typeTranslation?.Name ?? action.Type?.Name ?? "",
                Abbreviation = typeTranslation?.Abbreviation ?? action.Type?.Code ?? ""
            };
            Status = new UtilityDTO_Int
            {
                Id = action.StatusId ?? 0,
                Name = action.Status?.LeaveManagementTimeOffStatusTranslations.FirstOrDefault(t => t.LanguageId == languageId)?.Name ?? action.Status?.Name ?? ""
            };
            // A null observation is stored as an empty string.
            Observation = action.Observation ?? "";
        }
    }
}
