/*
 * Builds an editable view of a time-off request from its entity and the employee's yearly
 * allowance rows. Most fields come from the action with the highest Id, with fallback values when
 * there is none. The paid-day counters come from the allowance row for the current UTC year.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOff;

namespace NorveLin.DTOs.TimeOffFromData
{
    public class TimeOffFromDataDTO
    {
        public int Id { get; set; }

        public int EmployeeId { get; set; }

        public int UserId { get; set; }

        public int? TypeId { get; set; }

        public int? StatusId { get; set; }

        public int? PaidDaysOff { get; set; }

        public int? UsedPaidDaysOff { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? BusinessDaysOff { get; set; }

        public string? StartHour { get; set; }

        public string? EndHour { get; set; }

        public int? BusinessHoursOff {  get; set; }

        public int? SpecialLeaveTypeId { get; set; }

        public string? Description { get; set; }

        public string? Observation { get; set; }

        public TimeOffFromDataDTO() { }

        /// <summary>
        /// Values come from the latest action; with no action StartHour, EndHour and
        /// SpecialLeaveTypeId stay null.
        /// </summary>
        public TimeOffFromDataDTO(LeaveManagementTimeOff timeOff, List<LeaveManagementEmployeeTimeOffDay> employeeTimeOffDays)
        {
            this.Id = timeOff.Id;
            this.EmployeeId = timeOff.EmployeeId;
            this.UserId = timeOff.UserId;
            // The latest action is chosen by highest Id here, not by CreationDate.
            this.TypeId = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id).FirstOrDefault()?.TypeId;
            // The ?? covers both a missing action and a null StatusId on the latest action. In
            // either case the status becomes TimeOffStatus.Pending.
            this.StatusId = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id).FirstOrDefault()?.StatusId ?? (int)TimeOffStatus.Pending;
            // With no action or a null date, both dates fall back to tomorrow at 00:00 UTC. A call
            // made at any time during a UTC day gives the following day.
            this.StartDate = timeOff?.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault()?.StartDate ?? DateTime.UtcNow.Date.AddDays(1).Date;
            this.EndDate = timeOff?.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault()?.EndDate ?? DateTime.UtcNow.Date.AddDays(1).Date;
            // BusinessDaysOff has no fallback and stays null when there is no action.
            this.BusinessDaysOff = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault()?.BusinessDaysOff;
            LeaveManagementTimeOffAction timeOffAction = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault();
            // The hour values are exposed as text through ToString.
            this.StartHour = timeOffAction?.StartHour.ToString();
            this.EndHour = timeOffAction?.EndHour.ToString();
            // Falls back to 1, not null, when there is no action or its BusinessHoursOff is null.
            this.BusinessHoursOff = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault()?.BusinessHoursOff ?? 1;
            this.SpecialLeaveTypeId = timeOffAction?.SpecialLeaveTypeId;
            this.Description = timeOff.Description;
            this.Observation = timeOff.LeaveManagementTimeOffActions?.OrderByDescending(a => a.Id)?.FirstOrDefault()?.Observation;
            // A null list or no row for the current UTC year leaves PaidDaysOff and
            // UsedPaidDaysOff null.
            this.PaidDaysOff = employeeTimeOffDays?.FirstOrDefault(et => et.Year == DateTime.UtcNow.Year)?.Days;
            this.UsedPaidDaysOff = employeeTimeOffDays?.FirstOrDefault(et => et.Year == DateTime.UtcNow.Year)?.UsedDays;
        }
    }
}
