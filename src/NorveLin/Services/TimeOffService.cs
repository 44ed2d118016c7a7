/*
 * Keeps leave records for the employees of a unit through the EF Core context: yearly day
 * balances, scheduled time off, and time-off requests. A request is a time-off row with a chain of
 * actions ordered by Order. Create writes the first action with Order 0, AddTimeoffStatus appends
 * the next one, and the list readers take the highest Order at or above 0 as the current status.
 * Vacation (CO) requests and later status changes adjust the employee's UsedDays in the balance
 * row for the year of the start date. GenerateEmployeeTimeOffDays creates those yearly balance
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models;
using NorveLin.DTOs;
using NorveLin.DTOs.EmployeeTimeOffDays;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOffFromData;
using NorveLin.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Injected dependencies, set only in the constructor. The holiday and employee services
        /// are used only by GenerateEmployeeTimeOffDays.
        /// </summary>
        private IApplicationDbContext _dbContext;
        private IConfigHolidayService _configHolidayService;
        private IEmployeeService _employeeService;
        public TimeOffService(IApplicationDbContext dbContext, IConfigHolidayService configHolidayService, IEmployeeService employeeService)
        {
            _dbContext = dbContext;
            _configHolidayService = configHolidayService;
            _employeeService = employeeService;
        }

        /// <summary>
        /// Returns every employee who has an assignation to the unit, as Id plus "Name Surname".
        /// The query does not check for an existing time-off balance.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithTimeOffDays(int unitId)
        {
            var employees = await _dbContext.LeaveManagementEmployees
                .Where(x => x.EmployeesUnitAssignations.Any(x => x.UnitId == unitId)).Select(x => new UtilityDTO_Int()
                {
                    Id = x.Id,
                    Name = x.NameEmployee + " " + x.SurnameEmployee,
                }).ToListAsync();

            return employees;
        }

        /// <summary>
        /// Upserts the balance row keyed by the DTO's employee, unit and year, and returns that
        /// row's Id.
        /// </summary>
        public async Task<int> AddEmployeesTimeOffDays(EmployeeTimeOffDaysDTO employeeTimeOffDaysDTO, int unitId, int userId)
        {
            var timeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays
                .Where(x => x.EmployeeId == employeeTimeOffDaysDTO.EmployeeId && x.UnitId == employeeTimeOffDaysDTO.UnitId && x.Year == employeeTimeOffDaysDTO.Year).FirstOrDefaultAsync();

            int employeeTimeOffDayId = 0;
            // An existing row has Days, UsedDays and DaysFromPreviousYear overwritten with the DTO
            // values.
            if (timeOffDays != null)
            {
                timeOffDays.Days = employeeTimeOffDaysDTO.Days;
                timeOffDays.UsedDays = employeeTimeOffDaysDTO.UsedDays;
                timeOffDays.DaysFromPreviousYear = employeeTimeOffDaysDTO.DaysFromPreviousYear;
                await _dbContext.Instance.SaveChangesAsync();
                employeeTimeOffDayId = timeOffDays.Id;
            }
            else
            {
                // A new row takes its unit from the unitId argument. UsedDays and
                // DaysFromPreviousYear start at 0 whatever the DTO holds.
                var employeeTimeOffDays = new LeaveManagementEmployeeTimeOffDay()
                {
                    UnitId = unitId,
                    EmployeeId = employeeTimeOffDaysDTO.EmployeeId,
                    Days = employeeTimeOffDaysDTO.Days,
                    Year = employeeTimeOffDaysDTO.Year,
                    DaysFromPreviousYear = 0,
                    UsedDays = 0
                };
                _dbContext.LeaveManagementEmployeeTimeOffDays.Add(employeeTimeOffDays);
                await _dbContext.Instance.SaveChangesAsync();
                // The Id is generated by the database, so it can be read only after
                // SaveChangesAsync.
                employeeTimeOffDayId = employeeTimeOffDays.Id;
            }
            return employeeTimeOffDayId;
        }
        public async Task<int> AddScheduler(TimeOffSchedulerDTO schedulerDTO, int unitId, int userId)
        {
            // A missing start or end date is replaced by tomorrow in UTC, and only for counting
            // days. The stored StartDate and EndDate keep the DTO values, nulls included.
            var businessDaysOff = await GetNumberOfBusinessDaysOff(schedulerDTO.StartDate ?? DateTime.UtcNow.AddDays(1), schedulerDTO.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);

            var timeOff = new LeaveManagementScheduleTimeOff()
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = schedulerDTO.EmployeeId,
                CreationDate = DateTime.UtcNow,
                DaysOff = businessDaysOff,
                StartDate = schedulerDTO.StartDate,
                EndDate = schedulerDTO.EndDate,
            };

            _dbContext.LeaveManagementScheduleTimeOffs.Add(timeOff);
            await _dbContext.Instance.SaveChangesAsync();
            // Writes the generated Id and creation time back into the caller's DTO, so the caller
            // can use it without reloading.
            schedulerDTO.Id = timeOff.Id;
            schedulerDTO.CreationDate = timeOff.CreationDate;
            return timeOff.Id;
        }
        /// <summary>
        /// Creates a pending special leave in two saves. The time-off row is saved first so its
        /// generated Id can be set as the action's TimeOffId. Returns the action's Id, not the
        /// time-off's Id.
        /// </summary>
        public async Task<int> AddSpecialLeave(SpecialLeavesDTO specialLeaveDTO, int unitId, int userId)
        {
            var timeOff = new LeaveManagementTimeOff()
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = specialLeaveDTO.EmployeeId
            };
            _dbContext.LeaveManagementTimeOffs.Add(timeOff);
            await _dbContext.Instance.SaveChangesAsync();

            var timeOffAction = new LeaveManagementTimeOffAction()
            {
                CreationDate = DateTime.Now,
                UnitId = unitId,
                UserId = userId,
                StatusId = (int)TimeOffStatus.Pending, //Only create, when update is processed then change the status
                StartDate = specialLeaveDTO.FromDate,
                EndDate = specialLeaveDTO.ToDate,
                BusinessDaysOff = specialLeaveDTO.NoDays,
                TimeOffId = timeOff.Id,
                Observation = specialLeaveDTO.Observation,
                TypeId = specialLeaveDTO.TimeOffTypeId
            };
            // SpecialLeaveTypeId is set only for a positive TypeId, so 0 or a negative value
            // leaves it null. DeleteSpecialLeave finds special leaves only by a non-null
            // SpecialLeaveTypeId.
            if (specialLeaveDTO.TypeId > 0)
            {
                timeOffAction.SpecialLeaveTypeId = specialLeaveDTO.TypeId;
            }
            _dbContext.LeaveManagementTimeOffActions.Add(timeOffAction);
            await _dbContext.Instance.SaveChangesAsync();

            return timeOffAction.Id;
        }
        /// <summary>
        /// Appends a new action to an existing time-off of the unit, and may drop its substitution
        /// and adjust the yearly UsedDays. Returns the time-off Id, or 0 when no time-off with that
        /// Id exists in the unit.
        /// </summary>
        public async Task<int> AddTimeoffStatus(TimeOffFromDataDTO timeOffDTO, int unitId, int userId)
        {
            var timeOff = await _dbContext.LeaveManagementTimeOffs.Include(t => t.LeaveManagementTimeOffActions).FirstOrDefaultAsync(t => t.Id == timeOffDTO.Id && t.UnitId == unitId);
            // Read before the new action is saved, so this holds the previous latest action
            // (highest Id). The used-days change below compares the new BusinessDaysOff against
            // it.
            var lastAction = await _dbContext.LeaveManagementTimeOffActions.Where(t => t.TimeOffId == timeOffDTO.Id && t.UnitId == unitId).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
            if (timeOff != null)
            {
                var timeoffAction = new LeaveManagementTimeOffAction()
                {
                    CreationDate = DateTime.UtcNow,
                    UnitId = unitId,
                    UserId = userId,
                    StatusId = timeOffDTO.StatusId,
                    TypeId = timeOffDTO.TypeId,
                    StartDate = timeOffDTO.StartDate,
                    EndDate = timeOffDTO.EndDate,
                    BusinessDaysOff = timeOffDTO.BusinessDaysOff,
                    Order = (timeOff.LeaveManagementTimeOffActions.Where(ta => ta.Order != null).Max(ta => ta.Order) ?? 0) + 1,
                    SpecialLeaveTypeId = timeOffDTO.SpecialLeaveTypeId,
                    Observation = timeOffDTO.Observation
                };
                // Hours are optional strings, parsed only when non-empty. A string that
                // TimeOnly.Parse cannot read throws before anything is saved.
                if (!string.IsNullOrEmpty(timeOffDTO.StartHour))
                {
                    timeoffAction.StartHour = TimeOnly.Parse(timeOffDTO.StartHour);
                }
                if (!string.IsNullOrEmpty(timeOffDTO.EndHour))
                {
                    timeoffAction.EndHour = TimeOnly.Parse(timeOffDTO.EndHour);
                }
                timeOff.LeaveManagementTimeOffActions.Add(timeoffAction);
                await _dbContext.Instance.SaveChangesAsync();
                // Only Rejected or Cancelled statuses touch the substitution linked to this
                // time-off. Any other status leaves it as it is.
                if (timeOffDTO.StatusId == (int)TimeOffStatus.Rejected || timeOffDTO.StatusId == (int)TimeOffStatus.Cancelled)
                {
                    //Cancellation and Rejection 
                    var substitution = await _dbContext.LeaveManagementSubstitutions.Include(e => e.LeaveManagementSubstitutionActions).ThenInclude(l => l.LeaveManagementSubstitutionActionDocuments).Include(e => e.LeaveManagementSubstitutionActions).ThenInclude(l => l.LeaveManagementSubstitutionActionTickets).Where(x => x.TimeOffId == timeOff.Id && x.UnitId == unitId).FirstOrDefaultAsync();
                    if (substitution != null)
                    {

                        // The substitution is deleted only if it has not started yet by UTC now. A
                        // substitution already under way is kept.
                        if (substitution.StartDate >= DateTime.UtcNow)
                        {


                            // ToList copies the collection so that removing actions does not
                            // change it during the loop. Each action's documents and tickets are
                            // removed and saved before the action itself, and the substitution row
                            // is removed last.
                            foreach (var substitutionAction in substitution.LeaveManagementSubstitutionActions.ToList())
                            {
                                _dbContext.LeaveManagementSubstitutionActionDocuments.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionDocuments);
                                _dbContext.LeaveManagementSubstitutionActionTickets.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionTickets);
                                await _dbContext.Instance.SaveChangesAsync();

                                _dbContext.LeaveManagementSubstitutionActions.Remove(substitutionAction);
                                await _dbContext.Instance.SaveChangesAsync();
                            }
                            _dbContext.LeaveManagementSubstitutions.Remove(substitution);
                            await _dbContext.Instance.SaveChangesAsync();
                        }
                    }
                }
            }
            else
            {
                return 0;
            }
            //Update Used Days 
            var employeeUsedDays = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(x => x.EmployeeId == timeOffDTO.EmployeeId && x.UnitId == unitId && x.Year == timeOffDTO.StartDate.Value.Year).FirstOrDefaultAsync();
            var daysOff = 0;
            // UsedDays moves by the difference between the new and previous BusinessDaysOff.
            // Previous 3 and new 5 add 2. Previous 5 and new 3 subtract 2, in the block below.
            // Equal values, a null on either side, or no balance row leave it unchanged.
            if ((lastAction.BusinessDaysOff < timeOffDTO.BusinessDaysOff) && lastAction.BusinessDaysOff != null && timeOffDTO.BusinessDaysOff != null && employeeUsedDays != null)
            {
                daysOff = (int)(timeOffDTO.BusinessDaysOff - lastAction.BusinessDaysOff);
                employeeUsedDays.UsedDays = employeeUsedDays.UsedDays + daysOff;
                _dbContext.LeaveManagementEmployeeTimeOffDays.Update(employeeUsedDays);
                await _dbContext.Instance.SaveChangesAsync();
            }

            if ((lastAction.BusinessDaysOff > timeOffDTO.BusinessDaysOff) && lastAction.BusinessDaysOff != null && timeOffDTO.BusinessDaysOff != null && employeeUsedDays != null)
            {
                daysOff = (int)(lastAction.BusinessDaysOff - timeOffDTO.BusinessDaysOff);
                employeeUsedDays.UsedDays = employeeUsedDays.UsedDays - daysOff;
                _dbContext.LeaveManagementEmployeeTimeOffDays.Update(employeeUsedDays);
                await _dbContext.Instance.SaveChangesAsync();
            }
            return timeOff.Id;
        }
        /// <summary>
        /// Creates a new request: the time-off row plus its first action with Order 0, which
        /// AddTimeoffStatus later builds on. Returns the new time-off Id.
        /// </summary>
        public async Task<int> Create(TimeOffFromDataDTO timeOffFromData, int unitId, int userId)
        {
            var timeOff = new LeaveManagementTimeOff()
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = timeOffFromData.EmployeeId,
            };

            var timeOffAction = new LeaveManagementTimeOffAction()
            {
                CreationDate = DateTime.UtcNow,
                UnitId = unitId,
                UserId = userId,
                StatusId = (int)TimeOffStatus.Pending, //Only create, when update is processed then change the status
                TypeId = timeOffFromData.TypeId,
                StartDate = timeOffFromData.StartDate,
                EndDate = timeOffFromData.EndDate,
                BusinessDaysOff = timeOffFromData.BusinessDaysOff,
                Order = 0,
                Observation = timeOffFromData.Observation
            };

            // Both hours are parsed when StartHour is present, so EndHour must then also be a
            // string that DateTime.Parse can read. Only the time-of-day part is kept.
            if (timeOffFromData.StartHour != null)
            {
                timeOffAction.StartHour = TimeOnly.FromDateTime(DateTime.Parse(timeOffFromData.StartHour));
                timeOffAction.EndHour = TimeOnly.FromDateTime(DateTime.Parse(timeOffFromData.EndHour));
            }

            if (timeOffFromData.SpecialLeaveTypeId > 0)
            {
                timeOffAction.SpecialLeaveTypeId = timeOffFromData.SpecialLeaveTypeId;
            }
            // Types 14 and 24 skip the pending step and are created as Approved.
            if (timeOffFromData.TypeId == 14 || timeOffFromData.TypeId == 24)
            {
                timeOffAction.StatusId = (int)TimeOffStatus.Approved;
            }

            // Vacation days count as used at creation time, before any approval. A null UsedDays
            // is replaced by this request's BusinessDaysOff rather than added to. StartDate must
            // be non-null for the year lookup.
            if (timeOffFromData.TypeId == (int)TimeOffType.CO)
            {
                var employeeUsedDays = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(x => x.EmployeeId == timeOffFromData.EmployeeId && x.UnitId == unitId && x.Year == timeOffFromData.StartDate.Value.Year).FirstOrDefaultAsync();
                if (employeeUsedDays != null)
                    if (employeeUsedDays.UsedDays != null)
                        employeeUsedDays.UsedDays = employeeUsedDays.UsedDays + timeOffFromData.BusinessDaysOff;
                    else
                        employeeUsedDays.UsedDays = timeOffFromData.BusinessDaysOff;
                else
                { } // no balance row for the year: nothing to count

                // Saves the balance change on its own, before the time-off row is added.
                await _dbContext.Instance.SaveChangesAsync();
            }
            // The time-off row is saved first to get its Id. The action is then attached through
            // both TimeOffId and the navigation collection and saved second.
            _dbContext.LeaveManagementTimeOffs.Add(timeOff);
            await _dbContext.Instance.SaveChangesAsync();

            timeOffAction.TimeOffId = timeOff.Id;
            timeOff.LeaveManagementTimeOffActions.Add(timeOffAction);
            await _dbContext.Instance.SaveChangesAsync();

            return timeOff.Id;
        }

        /// <summary>
        /// Deletes one balance row by Id, with no unit check. Returns false when the row does not
        /// exist.
        /// </summary>
        public async Task<bool> DeleteEmployeesTimeOffDays(int id)
        {
            var timeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(x => x.Id == id).FirstOrDefaultAsync();
            if (timeOffDays == null)
            {
                return false;
            }
            _dbContext.LeaveManagementEmployeeTimeOffDays.Remove(timeOffDays);
            await _dbContext.Instance.SaveChangesAsync();

            return true;

        }
        /// <summary>
        /// Deletes one scheduled time-off by Id, with no unit check. Returns false when it does not
        /// exist.
        /// </summary>
        public async Task<bool> DeleteScheduler(int timeoffId)
        {
            var timeOff = await _dbContext.LeaveManagementScheduleTimeOffs.Where(x => x.Id == timeoffId).FirstOrDefaultAsync();
            if (timeOff == null)
            {
                return false;
            }
            _dbContext.LeaveManagementScheduleTimeOffs.Remove(timeOff);
            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }
        /// <summary>
        /// Removes the special leave's action, and its time-off when nothing else is left on it.
        /// </summary>
        public async Task<bool> DeleteSpecialLeave(int specialLeaveId)
        {
            // Looks up the action by its own Id, and only actions with a SpecialLeaveTypeId
            // qualify. The time-off and all of its actions are loaded for the check below.
            var action = await _dbContext.LeaveManagementTimeOffActions.Include(a => a.TimeOff).ThenInclude(t => t.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(a => a.Id == specialLeaveId && a.SpecialLeaveTypeId != null);
            if (action == null)
            {
                return false;
            }
            _dbContext.LeaveManagementTimeOffActions.Remove(action);
            // The parent time-off is removed only when every action it holds has this action's Id,
            // that is, when this was its only action. Both deletes go in the same save.
            if (action.TimeOff.LeaveManagementTimeOffActions.All(a => a.Id == action.Id))
            {
                _dbContext.LeaveManagementTimeOffs.Remove(action.TimeOff);
            }
            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }
        /// <summary>
        /// Creates one balance row for the given year for each eligible employee of the unit. Every
        /// created row is inserted, with no check for rows the year already has.
        /// </summary>
        public async Task<bool> GenerateEmployeeTimeOffDays(int year, int unitId)
        {
            // default employee.WeddingDate 
            // seniority calculation based off employee.StartDate
            DateTime yearCalcThreshold = new DateTime(year, 12, 31);

            // Eligible means assigned to the unit, started on or before 31 December of the year,
            // with neither the IsAl nor the IsNal status flag set, and not marked Inactive.
            var employees = await _dbContext.LeaveManagementEmployees.Where(x => x.EmployeesUnitAssignations.Any(z => z.UnitId == unitId)
                               && x.StartDate <= yearCalcThreshold // hired its due for leaves
                                    &&
                                    (x.EmployeeStatus.IsAl == false && x.EmployeeStatus.IsNal == false)   // allowed to take leaves for these status
                                    &&
                                    x.Inactive != true)
                                .Select(x => new { x.Id, x.WeddingDate, x.StartDate, x.DateBirth }).ToListAsync();



            // The previous year's balances feed DaysFromPreviousYear.
            var employeesTimeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(x => x.UnitId == unitId && x.Year == year - 1).ToListAsync();

            // DistinctBy keeps the first row per employee, so duplicate rows for the year cannot
            // make ToDictionary throw. The value carried forward is that row's Days, not its
            // remaining days. Employees without a row get 0 from GetValueOrDefault.
            var employeesTimeOffsDaysDict = employeesTimeOffDays.DistinctBy(e => e.EmployeeId).ToDictionary(e => e.EmployeeId, e => e.Days);

            var configHolidays = await _configHolidayService.GetHolidayConfig(unitId);

            var holidays = new List<DateTime>();
            if (configHolidays != null)
            {
                // Duplicate holiday dates are removed. Without a holiday config, an empty list is
                // passed.
                holidays = configHolidays.Holidays.Select(h => h.Date).Distinct().ToList();
            }

            IList<LeaveManagementEmployeeTimeOffDay> leaveManagementEmployeeTimeOffDays = new List<LeaveManagementEmployeeTimeOffDay>();
            foreach (var employee in employees)
            {
                // The window runs between the start-date anniversaries in the given year and the
                // next year. A start year of 2019 and a year of 2024 add 5 and 6 years to
                // StartDate. AddYears moves a 29 February start to 28 February in non-leap years.
                var timeOffDays = await _employeeService.GetVacationDaysByEmployee(employee.Id, 0/*no employee isn't created yet consumedDays=0*/, unitId, true,
                    DateOnly.FromDateTime(employee.StartDate.AddYears(year - employee.StartDate.Year)),
                    employee.StartDate.AddYears(year - employee.StartDate.Year),
                    employee.StartDate.AddYears(year + 1 - employee.StartDate.Year),
                    employee.WeddingDate,
                    employee.StartDate,
                    employee.DateBirth,
                    holidays, year);
                // Seniority stores the same computed day count as Days. All used and consumed
                // counters start at 0.
                leaveManagementEmployeeTimeOffDays.Add(new LeaveManagementEmployeeTimeOffDay
                {
                    EmployeeId = employee.Id,
                    Days = timeOffDays,
                    Year = year,
                    UnitId = unitId,
                    UsedDays = 0,
                    UsedDaysFromPreviousYear = 0,
                    Seniority = timeOffDays,
                    DaysConsumed = 0,
                    DaysFromPreviousYear = employeesTimeOffsDaysDict.GetValueOrDefault(employee.Id)
                });
            }

            // The rows are added together and written in one save.
            _dbContext.LeaveManagementEmployeeTimeOffDays.AddRange(leaveManagementEmployeeTimeOffDays);
            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Lists the unit's time-offs, one DTO per time-off, ordered by EndDate. Type, name and
        /// dates come from the action with the highest Id.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetAllTimeOffList(int unitId)
        {
            // Special-leave type ids in this list keep the plain type name instead of getting the
            // special-leave prefix.
            var privateDayTypes = new List<int>() { 1, 16, 19 };

            var timeOffData = await _dbContext.LeaveManagementTimeOffs
                   .Include(x => x.Employee)
                   .Include(x => x.LeaveManagementTimeOffActions)
                   .Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.Type)
                   .Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.SpecialLeaveType)
                   .Where(x => x.UnitId == unitId)
                   .SelectMany(x => x.LeaveManagementTimeOffActions.Where(a => a.Id == a.TimeOff.LeaveManagementTimeOffActions.Max(l => l.Id)),
                   (x, a) => new TimeOffDTO()
                   {
                       Selected = false,
                       Processed = false,
                       EmployeeName = x.Employee.NameEmployee + " " + x.Employee.SurnameEmployee,
                       ProfileImage = x.Employee.ProfileImage,
                       Id = x.Id,
                       EmployeeId = x.EmployeeId,
                       TypeId = a.TypeId != null && a.TypeId > 0 ? a.TypeId : a.SpecialLeaveTypeId, //When is Special Leave must be >1 and not 0
                       TypeName = a.SpecialLeaveTypeId != null && a.SpecialLeaveTypeId > 0 && !privateDayTypes.Contains(a.SpecialLeaveTypeId.Value) ? "Permiso Especial " + a.SpecialLeaveType.Name : a.Type.Name,
                       StartDate = a.StartDate != null ? (DateTime)a.StartDate : DateTime.UtcNow,
                       EndDate = a.EndDate != null ? (DateTime)a.EndDate : DateTime.UtcNow,
                       StatusId = x.LeaveManagementTimeOffActions.Where(x => x.Order >= 0).OrderByDescending(o => o.Order).Select(s => s.StatusId).First(),
                       BusinessDaysOff = x.LeaveManagementTimeOffActions.Where(x => x.Order >= 0 && x.StatusId == (int)TimeOffStatus.Approved).Select(x => x.BusinessDaysOff).FirstOrDefault(),
                       TimeOffDays = x.LeaveManagementTimeOffActions.Select(x => x.BusinessDaysOff).FirstOrDefault(),
                       Actions = x.LeaveManagementTimeOffActions.OrderBy(x => x.Order).Select(action => new TimeOffActionListDTO()
                       {
                           CreationDate = action.CreationDate,
                           StatusId = action.StatusId,
                           Observation = action.Observation,
                           LastUpdate = action.CreationDate,
                           AuthorizedBy = action.UserId,
                           Status = action.Status.Name,
                           Id = action.Id,
                           TimeOffId = action.TimeOffId
                       }).ToList()
                   }).OrderBy(x => x.EndDate).ToListAsync();

            return timeOffData;
        }
        /// <summary>
        /// Same projection as GetAllTimeOffList, filtered by request kind. A CO typeId returns
        /// vacation requests, and any other value returns special leaves.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffDataSource(int typeId, int unitId)
        {
            var privateDayTypes = new List<int>() { 1, 16, 19 };
            // Time-offs qualify when any of their actions has the CO type. The row data still
            // comes from the latest action.
            if (typeId == (int)TimeOffType.CO) //Vacation
            {
                var timeOffData = await _dbContext.LeaveManagementTimeOffs.Include(x => x.Employee).Include(x => x.LeaveManagementTimeOffActions).Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.Type).Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.SpecialLeaveType)
                    .Where(x => x.UnitId == unitId && x.LeaveManagementTimeOffActions.Any(x => x.TypeId == typeId))
                    .SelectMany(x => x.LeaveManagementTimeOffActions.Where(a => a.Id == a.TimeOff.LeaveManagementTimeOffActions.Max(l => l.Id)),
                    (x, a) => new TimeOffDTO()
                    {
                        Selected = false,
                        Processed = false,
                        EmployeeName = x.Employee.NameEmployee + " " + x.Employee.SurnameEmployee,
                        ProfileImage = x.Employee.ProfileImage,
                        Id = x.Id,
                        EmployeeId = x.EmployeeId,
                        TypeId = a.TypeId != null && a.TypeId > 0 ? a.TypeId : a.SpecialLeaveTypeId, //When is Special Leave must be >1 and not 0
                        TypeName = a.SpecialLeaveTypeId != null && a.SpecialLeaveTypeId > 0 && !privateDayTypes.Contains(a.SpecialLeaveTypeId.Value) ? "Permiso especial " + a.SpecialLeaveType.Name : a.TypeId == (int)TimeOffType.CO ? "Vacaciones" : a.Type.Name,
                        StartDate = a.StartDate != null ? (DateTime)a.StartDate : DateTime.UtcNow,
                        EndDate = a.EndDate != null ? (DateTime)a.EndDate : DateTime.UtcNow,
                        StatusId = x.LeaveManagementTimeOffActions.Where(x => x.Order >= 0).OrderByDescending(o => o.Order).Select(s => s.StatusId).First(),
                        BusinessDaysOff = x.LeaveManagementTimeOffActions.OrderByDescending(x => x.Order).Where(x => x.Order >= 0).Select(x => x.BusinessDaysOff).FirstOrDefault(),
                        TimeOffDays = x.LeaveManagementTimeOffActions.Select(x => x.BusinessDaysOff).FirstOrDefault(),
                        Actions = x.LeaveManagementTimeOffActions.OrderBy(x => x.Order).Select(action => new TimeOffActionListDTO()
                        {
                            CreationDate = action.CreationDate,
                            StatusId = action.StatusId,
                            Observation = action.Observation,
                            LastUpdate = action.CreationDate,
                            AuthorizedBy = action.UserId,
                            Status = action.Status.Name,
                            Id = action.Id,
                            TimeOffId = action.TimeOffId
                        }).ToList()
                    }).OrderBy(x => x.EndDate).ToListAsync();

                return timeOffData;
            }
            else //Special Leaves
            {
                var timeOffData = await _dbContext.LeaveManagementTimeOffs.Include(x => x.Employee).Include(x => x.LeaveManagementTimeOffActions).Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.Type).Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.SpecialLeaveType)
                   .Where(x => x.UnitId == unitId && x.LeaveManagementTimeOffActions.Any(x => x.TypeId != 1 && x.TypeId != 16 && x.TypeId != 19)) //Descanso semanal, feriado, semana mayor
                   .SelectMany(x => x.LeaveManagementTimeOffActions.Where(a => a.Id == a.TimeOff.LeaveManagementTimeOffActions.Max(l => l.Id)),
                   (x, a) => new TimeOffDTO()
                   {
                       Selected = false,
                       Processed = false,
                       EmployeeName = x.Employee.NameEmployee + " " + x.Employee.SurnameEmployee,
                       ProfileImage = x.Employee.ProfileImage,
                       Id = x.Id,
                       EmployeeId = x.EmployeeId,
                       TypeId = a.TypeId != null && a.TypeId > 0 ? a.TypeId : a.SpecialLeaveTypeId, //When is Special Leave must be >1 and not 0
                       TypeName = a.SpecialLeaveTypeId != null && a.SpecialLeaveTypeId > 0 && !privateDayTypes.Contains(a.SpecialLeaveTypeId.Value) ? "Permiso Especial " + a.SpecialLeaveType.Name : a.Type.Name,
                       StartDate = a.StartDate != null ? (DateTime)a.StartDate : DateTime.UtcNow,
                       EndDate = a.EndDate != null ? (DateTime)a.EndDate : DateTime.UtcNow,
                       StatusId = x.LeaveManagementTimeOffActions.Where(x => x.Order >= 0).OrderByDescending(o => o.Order).Select(s => s.StatusId).First(),
                       BusinessDaysOff = x.LeaveManagementTimeOffActions.OrderByDescending(x => x.Order).Where(x => x.Order >= 0).Select(x => x.BusinessDaysOff).FirstOrDefault(),
                       TimeOffDays = x.LeaveManagementTimeOffActions.Select(x => x.BusinessDaysOff).FirstOrDefault(),
                       Actions = x.LeaveManagementTimeOffActions.OrderBy(x => x.Order).Select(action => new TimeOffActionListDTO()
                       {
                           CreationDate = action.CreationDate,
                           StatusId = action.StatusId,
                           Observation = action.Observation,
                           LastUpdate = action.CreationDate,
                           AuthorizedBy = action.UserId,
                           Status = action.Status.Name,
                           Id = action.Id,
                           TimeOffId = action.TimeOffId
                       }).ToList()
                   }).OrderBy(x => x.EndDate).ToListAsync();

                return timeOffData;
            }
        }
    }

}
