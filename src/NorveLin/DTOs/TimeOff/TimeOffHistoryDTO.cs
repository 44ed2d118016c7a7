/*
 * Builds a summary of one time-off request for history listings. The request's id, unit,
 * description, employee and user come from the request itself. Dates, hours, day and hour counts,
 * type and status come from its action with the highest Order. Type and status names use the given
 * language and fall back to the untranslated name or code. Employee and user names are joined from
 * the supplied person rows.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOff.TimeOffActions;

namespace NorveLin.DTOs.TimeOff
{
    public class TimeOffHistoryDTO
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? RegistryNumber { get; set; }
        public int? RegistryYear { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public int? BusinessDaysOff { get; set; }
        public TimeOnly? StartHour { get; set; }
        public TimeOnly? EndHour { get; set; }
        public int? BusinessHoursOff { get; set; }

        public UtilityDTO_Int? Employee { get; set; }
        public UtilityDTO_Int? User { get; set; }
        public TimeOffTypeDTO? Type { get; set; }
        public UtilityDTO_Int? Status { get; set; }
        /// <summary>
        /// Starts as an empty list, and neither constructor adds to it.
        /// </summary>
        public List<TimeOffActionDTO>? Actions { get; set; } = [];

        public TimeOffHistoryDTO()
        {}

        /// <summary>
        /// When omitted, languageId defaults to 1 and is used for the type and status translation
        /// lookups.
        /// </summary>
        public TimeOffHistoryDTO(LeaveManagementTimeOff timeOff, PersonsView user, PersonsView employee, int languageId = 1) {
            Id = timeOff?.Id ?? 0;
            UnitId = timeOff?.UnitId;
            Description = timeOff?.Description ?? "";
            // The latest action is the one with the largest Order. OrderByDescending places
            // actions with a null Order after all numbered ones, and actions with equal Orders
            // keep their collection order. For example, with Orders 1, 3 and 2, the action with 3
            // supplies every value below. With no actions, FirstOrDefault returns null and these
            // fields stay null. Each line sorts the collection again on its own.
            StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.StartDate;
            EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.EndDate;
            LastUpdate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.CreationDate;
            BusinessDaysOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.BusinessDaysOff;
            StartHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.StartHour;
            EndHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.EndHour;
            BusinessHoursOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.BusinessHoursOff;
            // The first and last names are joined with a space even when the person is null. A
            // missing person therefore gives the name " " rather than null.
            Employee = new UtilityDTO_Int {
                Id = timeOff?.EmployeeId ?? 0,
                Name = employee?.FirstName + " " + employee?.LastName
            };
            User = new UtilityDTO_Int {
                Id = timeOff?.UserId ?? 0,
                Name = user?.FirstName + " " + user?.LastName
            };
            // The type name is the translation in languageId if there is one, else the type's
            // Name, else empty. The abbreviation falls back the same way to the type's Code. A
            // missing action or TypeId gives Id 0.
            Type = new TimeOffTypeDTO {
                Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.TypeId ?? 0,
                Name = timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Type
                ?.LeaveManagementLeaveTypeTranslations
                ?.FirstOrDefault(t => t.LanguageId == languageId)?.Name ?? timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Type
                ?.Name ?? "",
                Abbreviation = timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Type
                ?.LeaveManagementLeaveTypeTranslations
                ?.FirstOrDefault(t => t.LanguageId == languageId)?.Abbreviation ?? timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Type
                ?.Code ?? "",
            };
            // Status follows the same order: the translated name, then the status's own Name, then
            // the empty string. A null StatusId or no action gives Id 0.
            Status = new UtilityDTO_Int {
                Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)?.FirstOrDefault()?.StatusId ?? 0,
                Name = timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Status
                ?.LeaveManagementTimeOffStatusTranslations
                ?.FirstOrDefault(t => t.LanguageId == languageId)?.Name ?? timeOff
                .LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order)
                ?.FirstOrDefault()
                ?.Status
                ?.Name ?? ""
            };
        }
    }
}
