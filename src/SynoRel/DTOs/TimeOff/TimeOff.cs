/*
 * Shapes time-off data for display. TimeOffHistoryDTO flattens one time-off record into a single
 * row: dates, hours, type and status come from the action with the highest Order. Type and status
 * names are looked up in the requested language. TimeOffJoin bundles a time-off entity with the
 * user and person views of both the employee and the user. TimeOffSchedulerDTO turns a scheduled
 * time-off into an all-day calendar entry. The type and status DTOs add flags to the shared
 * Id/Name shape.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.Templates._Utility;
using SynoRel.DTOs.TimeOff.TimeOffActions;

namespace SynoRel.DTOs.TimeOff
{
    public class TimeOffHistoryDTO
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? RegistryNumber { get; set; }
        public int? RegistryYear { get; set; }
        public string? Description { get; set; }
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
        public List<TimeOffActionDTO> Actions { get; set; } = [];

        public TimeOffHistoryDTO()
        {
        }

        /// <summary>
        /// Only the action with the highest Order is read; earlier actions are ignored. The Actions
        /// list is left empty here.
        /// </summary>
        public TimeOffHistoryDTO(LeaveManagementTimeOff timeOff, PersonsView user, PersonsView employee, int languageId = 1)
        {
            Id = timeOff?.Id ?? 0;
            UnitId = timeOff?.UnitId;
            Description = timeOff?.Description ?? "";
            // Actions with Order 1, 2 and 3 give the values of action 3. With no actions,
            // FirstOrDefault yields null, so each derived field stays null.
            StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.StartDate;
            EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.EndDate;
            LastUpdate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.CreationDate;
            BusinessDaysOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.BusinessDaysOff;
            StartHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.StartHour;
            EndHour = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.EndHour;
            BusinessHoursOff = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.BusinessHoursOff;

            // C# treats null strings as empty when concatenating, so a missing employee gives the
            // Name " " (a single space) instead of throwing.
            Employee = new UtilityDTO_Int()
            {
                Id = timeOff?.EmployeeId ?? 0,
                Name = employee?.FirstName + " " + employee?.LastName
            };

            User = new UtilityDTO_Int()
            {
                Id = timeOff?.UserId ?? 0,
                Name = user?.FirstName + " " + user?.LastName
            };

            // The name falls back in this order: the translation for languageId, then the type's
            // own Name, then "". The abbreviation falls back to the type's Code instead. With no
            // actions, Id is 0.
            Type = new TimeOffTypeDTO()
            {
                Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.TypeId ?? 0,
                Name = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Type?.LeaveManagementLeaveTypeTranslations?.FirstOrDefault(t => t.LanguageId == languageId)?.Name
                    ?? timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Type?.Name ?? "",
                Abbreviation = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Type?.LeaveManagementLeaveTypeTranslations?.FirstOrDefault(t => t.LanguageId == languageId)?.Abbreviation
                    ?? timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Type?.Code ?? ""
            };

            // The status follows the same fallback: the translated name, then Status.Name, then
            // "". Id is 0 when there is no action.
            Status = new UtilityDTO_Int()
            {
                Id = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.StatusId ?? 0,
                Name = timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Status?.LeaveManagementTimeOffStatusTranslations?.FirstOrDefault(t => t.LanguageId == languageId)?.Name
                    ?? timeOff.LeaveManagementTimeOffActions.OrderByDescending(ta => ta.Order).FirstOrDefault()?.Status?.Name ?? ""
            };
        }
    }

    /// <summary>
    /// The employee and the user each carry both a user view and a person view, so callers can
    /// build names without further lookups.
    /// </summary>
    public class TimeOffJoin
    {
        public required LeaveManagementTimeOff TimeOff { get; set; }
        public UsersView Employee { get; set; }
        public PersonsView EmployeePerson { get; set; }
        public UsersView UserUser { get; set; }
        public PersonsView UserPerson { get; set; }
    }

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
        public int BusinessDaysOff {  get; set; }

        public TimeOffSchedulerDTO()
        {
        }
        /// <summary>
        /// The employee is dereferenced without a null check, so it must be supplied.
        /// TimeoffActionId, CreationDate and BusinessDaysOff keep their defaults here.
        /// </summary>
        public TimeOffSchedulerDTO(LeaveManagementScheduleTimeOff timeOff, PersonsView employee)
        {
            Id = timeOff.Id;
            // Entries built from a schedule are always treated as whole-day events.
            AllDay = true;
            StartDate = timeOff.StartDate;
            EndDate = timeOff.EndDate;
            EmployeeId = timeOff.EmployeeId;
            EmployeeName = employee.FirstName + " " + employee.LastName;
        }
    }

    /// <summary>
    /// Extends the Id/Name pair with an abbreviation and two flags, which are left false unless set
    /// by the caller.
    /// </summary>
    public class TimeOffTypeDTO: UtilityDTO_Int
    {
        public string? Abbreviation { get; set; }
        public bool TimeInterval {  get; set; }
        public bool Default {  get; set; }

        public TimeOffTypeDTO()
        {
        }

    }
    
    public class TimeOffStatusDTO: UtilityDTO_Int
    {
        public bool Default {  get; set; }

        public TimeOffStatusDTO() 
        { 
        }
    }
}
