/*
 * Holds an employee's yearly time-off allowance, built from a LeaveManagementEmployeeTimeOffDay
 * row in three ways. The ToDTO extension and the three-argument constructor both add a display
 * name. EmployeeTimeOffDaysFromDataDTO copies the row's figures without a name; its WorkContractId
 * and Observation are left for the caller to set.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.EmployeeTimeOffDays
{
    public static class EmployeeTimeOffDaysMapper
    {
        public static EmployeeTimeOffDaysDTO ToDTO(this LeaveManagementEmployeeTimeOffDay entity,
                                        PersonsView person)
        {
            return new EmployeeTimeOffDaysDTO
            {
                Id = entity.Id,
                UnitId = entity.UnitId,
                Days = entity.Days,
                Year = entity.Year,
                DaysFromPreviousYear = entity.DaysFromPreviousYear,
                UsedDays = entity.UsedDays.GetValueOrDefault(),
                EmployeeId = entity.EmployeeId,
                EmployeeName = person.FirstName + ' ' + person.LastName
            };
        }
    }
    public class EmployeeTimeOffDaysDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int EmployeeId { get; set; }
        public string? EmployeeName { get; set; }
        public int Days { get; set; }
        public int? DaysFromPreviousYear { get; set; }
        public int? UsedDays { get; set; }
        public int Year { get; set; }

        public EmployeeTimeOffDaysDTO()
        {
        }

        /// <summary>
        /// A missing row gives zeros. The name is employeeName, else the person's, else that of
        /// the row's employee.
        /// </summary>
        public EmployeeTimeOffDaysDTO(LeaveManagementEmployeeTimeOffDay? entity, PersonsView? person, string? employeeName)
        {
            Id = entity?.Id ?? 0;
            UnitId = entity?.UnitId ?? 0;
            EmployeeId = entity?.EmployeeId ?? 0;
            Days = entity?.Days ?? 0;
            Year = entity?.Year ?? 0;
            DaysFromPreviousYear = entity?.DaysFromPreviousYear;
            UsedDays = entity?.UsedDays;
            // On the last branch, a null entity, employee or person still yields a string: a lone
            // space rather than null, since the null-conditional parts concatenate as empty.
            EmployeeName = employeeName ?? (person != null ? person.FirstName + ' ' + person.LastName : entity?.Employee?.Person?.Name + " " + entity?.Employee?.Person?.Surname);
        }
    }
    public class EmployeeTimeOffDaysFromDataDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int WorkContractId { get; set; }
        public int EmployeeId { get; set; }
        public int Year { get; set; }
        public int Days { get; set; }
        public int? DaysFromPreviousYear { get; set; }
        public int? UsedDays { get; set; }
        public string? Observation { get; set; }

        public EmployeeTimeOffDaysFromDataDTO()
        {
        }
        /// <summary>
        /// Unlike the other builders, this one reads its argument without a null check, so a null
        /// row throws NullReferenceException. WorkContractId and Observation stay at their
        /// defaults.
        /// </summary>
        public EmployeeTimeOffDaysFromDataDTO(LeaveManagementEmployeeTimeOffDay employeeTimeOffDays)
        {
            this.Id = employeeTimeOffDays.Id;
            this.EmployeeId = employeeTimeOffDays.EmployeeId;
            this.UnitId = employeeTimeOffDays.UnitId;
            this.Year = employeeTimeOffDays.Year;
            this.Days = employeeTimeOffDays.Days;
            this.DaysFromPreviousYear = employeeTimeOffDays.DaysFromPreviousYear;
            this.UsedDays = employeeTimeOffDays.UsedDays;
        }
    }
}
