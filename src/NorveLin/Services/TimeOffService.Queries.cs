/*
 * Read-only queries for the leave-management service over the injected `_dbContext`. They cover
 * time-off requests and their actions, employees' yearly day allowances, special leaves and counts
 * of business days. Most methods filter by a unit id, but `GetTimeOffHistory`,
 * `GetTimeOffFromWorkContract`, `GetSpecialLeave` and `GetEmployeeTimeOffDays` do not. Several
 * queries take one action of a request as its current state: the one with the highest `Id`,
 * `Order` or `CreationDate`, depending on the method. `GetNumberOfBusinessDaysOff` counts weekdays
 * that are not national holidays from `_configHolidayService`; `GetTimeOff` and `GetUsedDays`
 * reuse it.
 */
using System;
using System.Collections.Generic;
using NorveLin.DTOs;
using NorveLin.Interfaces;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOff.TimeOffActions;
using NorveLin.DTOs.EmployeeTimeOffDays;
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOffFromData;
using System.Linq;
using System.Threading.Tasks;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Returns one DTO per action, not per time off, so a request with three actions gives
        /// three rows. A null `typeId` or `employeeId` skips that filter.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffsAsync(int unitId, int? typeId = null, int? employeeId = null)
        {
            // The unit is taken from the employee's `UnitId`, whereas most other methods here
            // filter on the time off's own `UnitId`.
            var query = _dbContext.LeaveManagementTimeOffActions
                .Include(a => a.TimeOff)
                .ThenInclude(t => t.Employee)
                .Include(a => a.Type)
                .Include(a => a.Status)
                .Where(a => a.TimeOff.Employee.UnitId == unitId);

            if (typeId.HasValue)
            {
                query = query.Where(a => a.TypeId == typeId);
            }
            if (employeeId.HasValue)
            {
                query = query.Where(a => a.TimeOff.Employee.EmployeeId == employeeId);
            }
            var timeOffs = await query.Select(a => new TimeOffDTO(
                                a.TimeOff,
                                a))
                              .ToListAsync();

            return timeOffs;
        }

        /// <summary>
        /// Lists the unit's employees as id and name pairs, with `Name` built as the person's name
        /// and surname joined by one space.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeeList(int unitId)
        {
            return await _dbContext.LeaveManagementEmployees
                .Include(x => x.WorkContracts)
                .Where(x => x.UnitId == unitId)
                .Select(x => new UtilityDTO_Int
                {
                    Id = x.Id,
                    Name = x.Person.Name + " " + x.Person.Surname,
                }).ToListAsync();
        }

        /// <summary>
        /// Returns the allowance rows of one year for every employee of the unit, passing null for
        /// the DTO's last two constructor arguments.
        /// </summary>
        public async Task<IEnumerable<EmployeeTimeOffDaysDTO>> GetEmployeesTimeOff(int year, int unitId)
        {
            return await _dbContext.LeaveManagementEmployeeTimeOffDays
                .Include(x => x.TimeOffConfig)
                .Include(x => x.Employee)
                .ThenInclude(e => e.Person)
                .Include(x => x.Employee)
                .ThenInclude(e => e.WorkContracts)
                .Where(x => x.Year == year && x.Employee.UnitId == unitId)
                .Select(x => new EmployeeTimeOffDaysDTO(x, null, null))
                .ToListAsync();
        }



        /// <summary>
        /// Returns true when the employee has at least one time-off-days record of any year;
        /// otherwise it returns false.
        /// </summary>
        public async Task<bool> GetEmployeeTimeOffDays(int employeeId)
        {
            if (await _dbContext.LeaveManagementEmployeeTimeOffDays.FirstOrDefaultAsync(x => x.EmployeeId == employeeId) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts the weekdays from `startDate` to `endDate` that are not in the holiday set. For
        /// Monday through the following Monday with no holidays this gives 6, and 5 if that
        /// Wednesday is a holiday. A reversed range returns 0 before any holidays are fetched.
        /// </summary>
        public async Task<int> GetNumberOfBusinessDaysOff(DateTime startDate, DateTime endDate, int unitId)
        {
            if (startDate > endDate)
            {
                return 0;
            }
            // The `HashSet` compares whole `DateTime` values, and the loop keeps `startDate`'s
            // time of day. A holiday therefore matches only when its time part equals
            // `startDate`'s.
            var holidays = new HashSet<DateTime>(await _configHolidayService.GetNationalHolidays(startDate, endDate, unitId));
            int businessDays = 0;
            // Both ends are inclusive, so a range that starts and ends on the same Tuesday gives
            // 1.
            for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
            {
                DayOfWeek day = date.DayOfWeek;
                if (day != DayOfWeek.Saturday && day != DayOfWeek.Sunday)
                {
                    if (!holidays.Contains(date))
                    {
                        businessDays++;
                    }
                }
            }

            return businessDays;
        }

        /// <summary>
        /// A time off counts as approved when its action with the highest `Order` has the
        /// `Approved` status. Earlier approved actions do not count.
        /// </summary>
        public async Task<List<SimpleApprovedTimeOffsDTO>> GetSimpleApprovedList(int unitId)
        {
            return await _dbContext.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .ThenInclude(t => t.Status)
                .ThenInclude(s => s.LeaveManagementTimeOffStatusTranslations)
                .Where(x => x.UnitId == unitId && x.LeaveManagementTimeOffActions.OrderByDescending(a => a.Order).Select(a => a.StatusId).FirstOrDefault() == (int)TimeOffStatus.Approved)
                .Select(x => new SimpleApprovedTimeOffsDTO(x, 1)).ToListAsync();
        }

        /// <summary>
        /// Returns null when no special leave with that id belongs to the employee holding the
        /// contract.
        /// </summary>
        public async Task<SpecialLeavesDTO> GetSpecialLeave(int workContractId, int specialLeaveId)
        {
            return await SpecialLeaveActions(workContractId).Where(a => a.Id == specialLeaveId).Select(SpecialLeaveProjection).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Narrows the contract employee's special leaves to time offs recorded under the given
        /// unit.
        /// </summary>
        public async Task<IEnumerable<SpecialLeavesDTO>> GetSpecialLeaves(int workContractid, int unitId)
        {
            return await SpecialLeaveActions(workContractid).Where(a => a.TimeOff.UnitId == unitId).Select(SpecialLeaveProjection).ToListAsync();
        }

        /// <summary>
        /// The special leaves (actions with a SpecialLeaveTypeId) of the employee who holds the work contract.
        /// </summary>
        private IQueryable<LeaveManagementTimeOffAction> SpecialLeaveActions(int workContractId)
        {
            // The contract only identifies the employee. Special leaves filed under any of that
            // employee's other contracts are included too.
            return _dbContext.LeaveManagementTimeOffActions
                .Where(a => a.SpecialLeaveTypeId != null && a.TimeOff.Employee.WorkContracts.Any(w => w.Id == workContractId));
        }

        /// <summary>
        /// Kept as an expression so EF Core can translate it inside `Select`. Null type ids, day
        /// counts and type ids become 0, and missing dates become `DateTime.MinValue`.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<LeaveManagementTimeOffAction, SpecialLeavesDTO>> SpecialLeaveProjection = a => new SpecialLeavesDTO
        {
            Id = a.Id,
            TypeId = a.SpecialLeaveTypeId ?? 0,
            EmployeeId = a.TimeOff.EmployeeId,
            TimeOffId = a.TimeOffId,
            NoDays = a.BusinessDaysOff ?? 0,
            TypeName = a.SpecialLeaveType.Name,
            Name = a.TimeOff.Employee.NameEmployee + " " + a.TimeOff.Employee.SurnameEmployee,
            FromDate = a.StartDate ?? default,
            ToDate = a.EndDate ?? default,
            Description = a.TimeOff.Description,
            Observation = a.Observation,
            TimeOffTypeId = a.TypeId ?? 0
        };

        /// <summary>
        /// Loads every special-leave type and then drops the one with id 13 in memory, keeping the
        /// database order.
        /// </summary>
        public async Task<List<UtilityDTO_Int>> GetSpecialLeaveTypesList()
        {
            List<UtilityDTO_Int> specialLeaveTypes = await _dbContext.LeaveManagementSpecialLeaveTypes.Select(x => new UtilityDTO_Int()
            {
                Id = x.Id,
                Name = x.Name,
            }).ToListAsync();
            List<UtilityDTO_Int> filteredTypes = new List<UtilityDTO_Int>();
            foreach (UtilityDTO_Int type in specialLeaveTypes)
            {
                if (type.Id != 13)
                {
                    filteredTypes.Add(type);
                }
            }
            return filteredTypes;
        }

        /// <summary>
        /// Builds the editing data for one time off of the unit, adding a fresh business-day count
        /// and the employee's paid days already used.
        /// </summary>
        public async Task<TimeOffFromDataDTO> GetTimeOff(int id, int unitId, int userId)
        {
            var timeOff = await _dbContext.LeaveManagementTimeOffs
            .Include(x => x.LeaveManagementTimeOffActions)
            .FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);
            // An unknown id, or one of another unit, gives null.
            if (timeOff == null)
            {
                return null;
            }
            // The employee's time-off-days records.
            var employeeTimeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(e => e.EmployeeId == timeOff.EmployeeId).ToListAsync();
            var timeOffFromData = new TimeOffFromDataDTO(timeOff, employeeTimeOffDays);
            // A missing start or end date falls back to tomorrow in UTC. With both missing, the
            // count is 1 if tomorrow is a weekday and not a holiday, otherwise 0.
            timeOffFromData.BusinessDaysOff = await GetNumberOfBusinessDaysOff(timeOffFromData.StartDate ?? DateTime.UtcNow.AddDays(1), timeOffFromData.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);
            // Used days are taken for the current local calendar year, whatever year the request
            // falls in.
            timeOffFromData.UsedPaidDaysOff = await _employeeService.GetUsedPaidDaysOff(unitId, timeOffFromData.EmployeeId, DateTime.Now.Year);
            return timeOffFromData;
        }


        /// <summary>
        /// Returns every action of one time off with its type and status. The list is empty when
        /// the id is unknown or belongs to another unit. `languageId` goes to the DTO for choosing
        /// translations.
        /// </summary>
        public async Task<List<TimeOffActionDTO>> GetTimeOffActions(int id, int unitId, int languageId)
        {
            return await _dbContext.LeaveManagementTimeOffActions
                .Include(x => x.TimeOff)
                .Include(x => x.Type)
                    .ThenInclude(t => t.LeaveManagementLeaveTypeTranslations)
                .Include(x => x.Status)
                    .ThenInclude(s => s.LeaveManagementTimeOffStatusTranslations)
                .Where(x => x.TimeOffId == id && x.TimeOff.UnitId == unitId)
                .Select(x => new TimeOffActionDTO(
                    x,
                    languageId)
                ).ToListAsync();
        }

        public async Task<EmployeeTimeOffDaysDTO> GetTimeOffDaysConfig(int timeoffConfigId, int unitId)
        {
            var timeOffDaysConfig = await _dbContext.LeaveManagementEmployeeTimeOffDays
            .Include(x => x.TimeOffConfig)
            .Include(x => x.Employee)
            .ThenInclude(e => e.Person)
            .Include(x => x.Employee)
            .ThenInclude(e => e.WorkContracts)
            .Where(x => x.Id == timeoffConfigId && x.Employee.UnitId == unitId)
            .FirstOrDefaultAsync();
            return new EmployeeTimeOffDaysDTO(timeOffDaysConfig, null, null);
        }

        /// <summary>
        /// Reaches time offs through each of the employee's work contracts and pairs each one with
        /// its most recently created action, or null when it has none.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffFromWorkContract(int employeeId)
        {
            // busco en leave_time_off mediante leave_employees
            return await _dbContext.LeaveManagementEmployees
                .Include(e => e.WorkContracts)
                    .ThenInclude(w => w.TimeOffs)
                        .ThenInclude(t => t.LeaveManagementTimeOffActions)
                .Where(x => x.Id == employeeId).SelectMany(y => y.WorkContracts.SelectMany(z => z.TimeOffs)).Select(
                    i => new TimeOffDTO(i, i.LeaveManagementTimeOffActions.OrderByDescending(t => t.CreationDate).FirstOrDefault()))
                    .ToListAsync();

        }

        /// <summary>
        /// Counts the approved business days of type CO for one employee that fall in `year`. Only
        /// requests that start or end in that year are considered. The dates and status come from
        /// the action with the highest `Id`, but the type comes from the action with the latest
        /// `StartDate`. It returns 0 when nothing matches.
        /// </summary>
        private async Task<int?> GetUsedDays(int employeeId, int year)
        {
            var timeOffs = await _dbContext.LeaveManagementTimeOffs
            .Include(t => t.LeaveManagementTimeOffActions.OrderBy(x => x.Id))
            .Where(t =>
                t.EmployeeId == employeeId &&
                ((t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StartDate.Value.Year == year || t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().EndDate.Value.Year == year)) &&
                t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId == (int)TimeOffStatus.Approved &&
                t.LeaveManagementTimeOffActions.OrderByDescending(x => x.StartDate).FirstOrDefault().Type.Code == TimeOffType.CO.ToString()
            ).ToListAsync();


            int count = 0;

            foreach (var timeOff in timeOffs)
            {
                // A request that began in an earlier year is clipped to 1 January. For example, 28
                // December to 3 January, counted for the new year, becomes 1 to 3 January.
                var startDate = timeOff.LeaveManagementTimeOffActions.LastOrDefault().StartDate.Value.Year == year ? timeOff.LeaveManagementTimeOffActions.LastOrDefault().StartDate.Value : new DateTime(year, 01, 01);
                // An end date in a later year is clipped to 31 December, so a request spanning the
                // year boundary contributes only its days inside `year`.
                var endDate = timeOff.LeaveManagementTimeOffActions.LastOrDefault().EndDate.Value.Year == year ? timeOff.LeaveManagementTimeOffActions.LastOrDefault().EndDate.Value : new DateTime(year, 12, 31);
                var auxCount = await GetNumberOfBusinessDaysOff(startDate, endDate, timeOff.UnitId);
                count += auxCount;
            }
            return count;
        }

        /// <summary>
        /// Looks up a time off by id alone, with no unit check, together with its actions and their
        /// translations. Null is returned when the id is unknown.
        /// </summary>
        public async Task<TimeOffHistoryDTO> GetTimeOffHistory(int id, int languageId)
        {
            var timeOffData = await _dbContext.LeaveManagementTimeOffs
            .Include(t => t.LeaveManagementTimeOffActions)
                .ThenInclude(t => t.Type)
                    .ThenInclude(t => t.LeaveManagementLeaveTypeTranslations)
            .Include(t => t.LeaveManagementTimeOffActions)
                .ThenInclude(ta => ta.Status)
                    .ThenInclude(s => s.LeaveManagementTimeOffStatusTranslations)
            .FirstOrDefaultAsync(e => e.Id == id);
            if (timeOffData == null)
            {
                return null;
            }
            // The employee is found by matching a user view's `Id` to the time off's `EmployeeId`,
            // then joining to the person through `PersonId`. It is null when no user matches.
            var employee = await _dbContext.UsersViews
            .Where(u => u.Id == timeOffData.EmployeeId)
            .Join(
                _dbContext.PersonsViews,
                user => user.PersonId,
                person => person.Id,
                (user, person) => person)
            .FirstOrDefaultAsync();
            // The requester is resolved the same way from the time off's `UserId`, and may also be
            // null.
            var requester = await _dbContext.UsersViews
            .Where(u => u.Id == timeOffData.UserId)
            .Join(
                _dbContext.PersonsViews,
                userView => userView.PersonId,
                person => person.Id,
                (userView, person) => person)
            .FirstOrDefaultAsync();
            return new TimeOffHistoryDTO(timeOffData, requester, employee, languageId);
        }

        /// <summary>
        /// Lists the unit's time offs, each paired with its action with the highest `Id` as the
        /// current state.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffList(int unitId)
        {
            return await _dbContext.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .ThenInclude(t => t.Status)
                .ThenInclude(s => s.LeaveManagementTimeOffStatusTranslations)
                .Include(x => x.LeaveManagementTimeOffActions).ThenInclude(t => t.Type)
                .Where(x => x.UnitId == unitId)
                .Select(y => new TimeOffDTO(y, y.LeaveManagementTimeOffActions.OrderByDescending(z => z.Id).First()))
                .ToListAsync();
        }

        public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffSchedulerList(int unitId)
        {
            // Keeps employees of the unit who have contracts, whose first contract has an
            // `AreaId`, and whose first contract's `CloseDate` is not the current year. No
            // ordering is applied, so "first" is whichever contract the database returns first.
            return await _dbContext.LeaveManagementEmployees
            .Where(x => x.WorkContracts.Any() && x.WorkContracts.Select(w => w.AreaId).FirstOrDefault() != null && x.UnitId == unitId && x.WorkContracts.Select(w => w.CloseDate).FirstOrDefault() != DateTime.Now.Year)
                .Select(y => new TimeOffSchedulerDTO(y))
                .ToListAsync();
        }
    }
}
