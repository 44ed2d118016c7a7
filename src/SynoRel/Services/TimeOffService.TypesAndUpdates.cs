/*
 * Reads and writes leave types, yearly leave balances per employee, time-off requests with their
 * action history, and scheduled time-off, all through the shared _context. The lookups return
 * leave types in a requested language, or untranslated, and the days left or used from a balance
 * row keyed by unit, employee and year. Updates append a new action to a request with the next
 * order number, overwrite the counts on a balance row, or rewrite a scheduled entry. The
 * previous-year method goes through a unit's requests with status 2 that touch that year. It works
 * out each request's day count from its dates and hours, the unit configuration and the unit's
 * holidays, and passes a running total per employee to UpdateOrCreateEmployeeTimeOffDays after
 * every request.
 */
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOffFromData;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.AsyncTasks;
using SynoRel.DTOs.EmployeeTimeOffDays;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Every leave type is loaded with its translations. Each one is mapped to a DTO with the
        /// same Id and, where a translation exists, that translation's name and abbreviation. The
        /// check for code "I" compares the raw code, while the check for code "CO" trims spaces
        /// first, so "CO " still sets Default.
        /// </summary>
        public async Task<List<TimeOffTypeDTO>> GetTimeOffTypes(int languageId)
        {
#nullable disable
            List<LeaveManagementLeaveType> dbTimeOffTypes = await _context.LeaveManagementLeaveTypes
                .Include(t => t.LeaveManagementLeaveTypeTranslations)
                .ToListAsync();

            List<TimeOffTypeDTO> typeList = new List<TimeOffTypeDTO>();
            foreach (var item in dbTimeOffTypes)
            {
                TimeOffTypeDTO translatedType = new TimeOffTypeDTO
                {
                    Id = item.Id
                };

                // If a type has more than one translation for the language, the first one returned
                // is used.
                var translation = item.LeaveManagementLeaveTypeTranslations.FirstOrDefault(t => t.LanguageId == languageId);
                if (translation != null)
                {
                    translatedType.Name = translation.Name;
                    translatedType.Abbreviation = translation.Abbreviation;
                } else
                {
                    // With no translation in the requested language, the type's own Name and its
                    // Code take the place of name and abbreviation.
                    translatedType.Name = item.Name;
                    translatedType.Abbreviation = item.Code;
                }

                if(item.Code == "I")
                    translatedType.TimeInterval = true;

                if (item.Code.Trim() == "CO")
                    translatedType.Default = true;

                typeList.Add(translatedType);
            }
            
            return typeList;

        }

        /// <summary>
        /// Returns untranslated Id and Name pairs for all leave types, in the order the query
        /// returns them, with no flags set.
        /// </summary>
        public async Task<List<UtilityDTO_Int>> GetTypesList()
        {
            var leaveType = await _context.LeaveManagementLeaveTypes.ToListAsync();

            List<UtilityDTO_Int> list = new List<UtilityDTO_Int>();

            foreach (LeaveManagementLeaveType x in leaveType)
            {
                UtilityDTO_Int type = new UtilityDTO_Int();
                type.Id = x.Id;
                type.Name = x.Name;
                list.Add(type);
            }
#nullable restore

            return list;
        }

        /// <summary>
        /// The balance is days carried over plus days granted, minus days used, with null
        /// carried-over or used counts read as 0. For example, 22 days, 3 carried over and 5 used
        /// give 20. The result can go below zero.
        /// </summary>
        public async Task<int> GetVacationDaysLeft(int unitId, int employeeId, int year)
        {
#nullable disable
            var employeeTimeOffDay = await _context.LeaveManagementEmployeeTimeOffDays
                .FirstOrDefaultAsync(e => e.UnitId == unitId && e.EmployeeId == employeeId && e.Year == year);
#nullable restore
            // 21 is returned unchanged when the employee has no balance row for that unit and
            // year.
            int days = 21;

            if (employeeTimeOffDay != null)
                days = ((employeeTimeOffDay.DaysFromPreviousYear ?? 0) + employeeTimeOffDay.Days) - (employeeTimeOffDay.UsedDays ?? 0);

            return days;
        }

        public async Task<int> GetVacationDaysUsed(int unitId, int employeeId, int year)
        {
            var employeeTimeOffDay = await _context.LeaveManagementEmployeeTimeOffDays
                .FirstOrDefaultAsync(e => e.UnitId == unitId && e.EmployeeId == employeeId && e.Year == year);

            // Returns 0 both when there is no row and when the row's UsedDays is null.
            return employeeTimeOffDay?.UsedDays ?? 0;
        }

        /// <summary>
        /// The request must match both the Id and the unit; otherwise the method returns without
        /// changing anything.
        /// </summary>
        public async Task Update(TimeOffFromDataDTO timeOffFromData, int unitId, int userId)
        {
            var timeOff = await _context.LeaveManagementTimeOffs
                .Include(t=> t.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(t => t.Id == timeOffFromData.Id && t.UnitId == unitId);

            if (timeOff == null)
            {
                return;
            }

            // The new action snapshots the submitted status, type, dates and hours. A non-empty
            // hour string that TimeOnly.Parse rejects throws here, before anything is saved.
            LeaveManagementTimeOffAction timeOffAction = new()
            {
                CreationDate = DateTime.Now,
                UnitId = unitId,
                UserId = userId,
                StatusId = timeOffFromData.StatusId,
                TypeId = timeOffFromData.TypeId,
                StartDate = timeOffFromData.StartDate,
                EndDate = timeOffFromData.EndDate,
                BusinessDaysOff = timeOffFromData.BusinessDaysOff,
                StartHour = string.IsNullOrEmpty(timeOffFromData.StartHour) ? null : TimeOnly.Parse(timeOffFromData.StartHour),
                EndHour = string.IsNullOrEmpty(timeOffFromData.EndHour) ? null : TimeOnly.Parse(timeOffFromData.EndHour),
                BusinessHoursOff = timeOffFromData.BusinessHoursOff
            };

            // The new order is the highest non-null order plus one. Max over no values returns
            // null, so the first action gets 1, and orders 1, 2 and null give 3.
            timeOffAction.Order = (timeOff.LeaveManagementTimeOffActions.Where(ta => ta.Order != null).Max(ta => ta.Order) ?? 0) + 1;
            timeOffAction.Observation = timeOffFromData.Observation;

            // The action is added through the collection that was included in the query, so saving
            // inserts it linked to this request.
            timeOff.LeaveManagementTimeOffActions.Add(timeOffAction);

            await _context.Instance.SaveChangesAsync();

            // UpdateDocument runs after the save, so when it reloads the request with its actions
            // it sees the new one.
            await UpdateDocument(timeOff.Id, unitId);
        }

        public async Task<int> UpdateEmployeesTimeOffDays(EmployeeTimeOffDaysDTO timeOffDaysConfigDTO)
        {
            // The row is matched by Id alone, not by unit. The three counts are overwritten with
            // the submitted values, not added to them.
            var timeOffDays = await _context.LeaveManagementEmployeeTimeOffDays.Where(x => x.Id == timeOffDaysConfigDTO.Id).FirstOrDefaultAsync();

            timeOffDays.Days = timeOffDaysConfigDTO.Days;
            timeOffDays.DaysFromPreviousYear = timeOffDaysConfigDTO.DaysFromPreviousYear;
            timeOffDays.UsedDays = timeOffDaysConfigDTO.UsedDays;

            await _context.Instance.SaveChangesAsync();

            return timeOffDaysConfigDTO.Id;
        }

        public async Task<int> UpdateEmployeesTimeOffDaysFromPreviousYear(int unitId, int previousYear)
        {

            // A request is selected when both of its dates are set and its span touches
            // previousYear. For example, 28 December 2023 to 3 January 2024 is picked for both
            // 2023 and 2024. Its full day count is then used, not just the part inside the year.
            var anualTimeOffs = await _context.LeaveManagementTimeOffs.Where(x => x.UnitId == unitId && x.StatusId == 2)
                .Where(x => x.StartDate.HasValue && x.EndDate.HasValue && x.StartDate.Value.Year <= previousYear && x.EndDate.Value.Year >= previousYear)
                .ToListAsync();

                // Holidays are made distinct on date and code together, so one date with two codes
                // gives two entries. The loop below takes only the first match per date, so each
                // date is subtracted at most once.
                var holidaysList = await _context.LeaveManagementCalendarHolidays.Where(h => h.UnitId == unitId)
                .Where(h => h.HolidayDatetime.Year == previousYear)
                .Select(h => new { h.HolidayDatetime, h.Code })
                .Distinct()
                .ToListAsync();

            var unitConfigAllEmployees = await _context.LeaveManagementUnitConfigs.Where(u => u.UnitId == unitId).ToListAsync();

            // Only persons of this unit whose account state Id is 1 are kept. The name joins Name,
            // a space, FirstName and LastName, with no space between the last two, and is used
            // only in the log text.
            var users = PELVAVIOCommunicationServices.GetPersonsView().Where(u => u.UnitId == unitId && u.AccountState.Id == 1).Select(x => new { Id = x.Person.Id, Name = (x.Person.Name ?? "") + " " + (x.Person.FirstName ?? "") + (x.Person.LastName ?? "") }).ToList();

            // Each employee's used days in previousYear, added up over that employee's requests.
            var usedDaysByEmployee = new Dictionary<int, double>();

            foreach (LeaveManagementTimeOff timeOff in anualTimeOffs)
            {
                // Missing hours become midnight so the checks below replace them with the
                // configured start of the morning and end of the afternoon.
                if (timeOff.StartHour == null)
                    timeOff.StartHour = TimeOnly.Parse("00:00:00.000");
                if (timeOff.EndHour == null)
                    timeOff.EndHour = TimeOnly.Parse("00:00:00.000");

#nullable disable
                // The employee's own config is used if there is one, else the unit-wide one. One
                // of them has to exist, because its FieldsSchema is read below.
                var unitConfig = unitConfigAllEmployees.Where(u => u.EmployeeId == timeOff.EmployeeId).FirstOrDefault();

                if (unitConfig == null)
                    unitConfig = unitConfigAllEmployees.Where(u => u.EmployeeId == null).FirstOrDefault();

#nullable restore
                // Both dates are non-null because of the query filter. The whole-day difference is
                // truncated, so 3 January 09:00 to 5 January 18:00 gives 2.
                TimeSpan timeIntervalDays = (TimeSpan)(timeOff.EndDate - timeOff.StartDate);
                double daysBetween = (int)timeIntervalDays.TotalDays;

                if(timeOff.StartHour != null && timeOff.StartHour == TimeOnly.Parse("00:00:00.000"))
                    timeOff.StartHour = TimeOnly.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_StartMorningDayHour));

                if (timeOff.EndHour != null && timeOff.EndHour == TimeOnly.Parse("00:00:00.000"))
                    timeOff.EndHour = TimeOnly.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_EndAfternoonDayHour));

                bool hoursAreSet = timeOff.StartHour != null && timeOff.EndHour != null;

                // A request that starts and ends on the same day is counted by its hours. From 1
                // to 3 hours it counts 0.5 (09:00 to 12:00 gives 0.5), over 3 hours it counts 1
                // (09:00 to 18:00 gives 1), and under 1 hour it counts 0.
                if (hoursAreSet && daysBetween == 0)
                {
                    TimeSpan timeIntervalHours = ((TimeOnly)timeOff.EndHour) - ((TimeOnly)timeOff.StartHour);

                    if (timeIntervalHours.TotalHours >= 1 && timeIntervalHours.TotalHours <= 3) { daysBetween = 0.5; }
                    else if (timeIntervalHours.TotalHours > 3) { daysBetween = 1; }
                    else { daysBetween = 0; }
                }
                else if(hoursAreSet && ((TimeOnly)timeOff.StartHour).Hour == TimeOnly.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_StartMorningDayHour)).Hour)
                    daysBetween -= 1;
                else if (hoursAreSet && ((timeOff.TypeId != 15 && timeOff.TypeId != 16 && timeOff.TypeId != 17) && timeOff.EndHour != null && ((TimeOnly)timeOff.EndHour).Hour < TimeOnly.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_EndAfternoonDayHour)).Hour))
                    daysBetween -= 1;



                DateTime start = timeOff.StartDate.Value;
                DateTime end = timeOff.EndDate.Value;
                // The meals count starts from the config value and loses 1 for each holiday in the
                // request's range; it is written back only if it changed.
                int refeicoesNaoConsumidas = int.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_MealsNotConsumed));

                var currentDate = start.Date;
                // Every calendar date from start to end is checked, both ends included. A holiday
                // matches only if its stored DateTime is exactly that midnight date. Holidays were
                // limited to previousYear, so dates in other years never reduce the count: a 3-day
                // range with one holiday in that year loses 1.
                while (currentDate <= end.Date)
                {
                    var holiday = holidaysList.Where(h => h.HolidayDatetime == currentDate).FirstOrDefault();

                    if (holiday != null)
                    {
                        daysBetween = daysBetween - 1;
                        refeicoesNaoConsumidas = refeicoesNaoConsumidas - 1;
                    }

                    currentDate = currentDate.AddDays(1);
                }

                if (refeicoesNaoConsumidas != int.Parse(PelvavioUtils.GetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_MealsNotConsumed)))
                {
                    PelvavioUtils.SetConfigFieldValue(unitConfig.FieldsSchema, Constants.LM_ConfigQueryField_MealsNotConsumed, refeicoesNaoConsumidas.ToString());
                }

                DateTime StartToSeconds = timeOff.StartDate.Value;
                DateTime EndToSeconds = timeOff.EndDate.Value;

                // The name is null when the employee is not among the selected persons, and the
                // log text then shows nothing for it.
                var name = users.Where(u => u.Id == timeOff.EmployeeId).FirstOrDefault()?.Name;

                // The latest action by CreationDate supplies the user recorded in the log entry.
                var timeOffAction = await _context.LeaveManagementTimeOffActions.Where(ta => ta.TimeOffId == timeOff.Id)
                .OrderByDescending(ta => ta.CreationDate)
                .FirstOrDefaultAsync();

                if(timeOffAction.Observation == null)
                    timeOffAction.Observation = "";


                // Days and DaysFromPreviousYear keep the stored values for previousYear (0 for a new
                // row). UsedDays is the employee's running total; the int cast truncates a half day
                // left in that total.
                var storedDays = await _context.LeaveManagementEmployeeTimeOffDays
                    .FirstOrDefaultAsync(d => d.EmployeeId == timeOff.EmployeeId && d.UnitId == timeOff.UnitId && d.Year == previousYear);
                // Example: an employee whose requests count 2 and then 0.5 gets running totals of
                // 2 and 2.5, and both are written as 2.
                usedDaysByEmployee[timeOff.EmployeeId] = usedDaysByEmployee.GetValueOrDefault(timeOff.EmployeeId) + daysBetween;
                EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData = new()
                {
                    EmployeeId = timeOff.EmployeeId,
                    Days = storedDays?.Days ?? 0,
                    DaysFromPreviousYear = storedDays?.DaysFromPreviousYear ?? 0,
                    UsedDays = (int)usedDaysByEmployee[timeOff.EmployeeId],
                    Year = previousYear
                };

                // This is called once per request with the running total, so after the employee's
                // last request UsedDays holds the sum of all of them.
                await UpdateOrCreateEmployeeTimeOffDays(employeeTimeOffDaysFromData, timeOff.UnitId);

                // The two log calls differ only in the " from Previous year" suffix.
                if(timeOff.StartHour == null)
                {
                    LogBook.Save(LogType.INFO,
                        "Time off hours changed",
                        $"Time off from {name} - ID: {timeOff.Id} changed from {StartToSeconds} to {EndToSeconds} to {timeOff.StartHour.ToString().TrimEnd('0')} to {timeOff.EndHour.ToString().TrimEnd('0')}",
                        timeOff.UnitId,
                        timeOffAction.UserId);
                }
                else
                {
                    LogBook.Save(LogType.INFO,
                        "Time off hours changed",
                        $"Time off from {name} - ID: {timeOff.Id} changed from {StartToSeconds} to {EndToSeconds} to {timeOff.StartHour.ToString().TrimEnd('0')} to {timeOff.EndHour.ToString().TrimEnd('0')} from Previous year",
                        timeOff.UnitId,
                        timeOffAction.UserId);
                }
                
            }

            // Returns 1 whatever the number of requests handled, including none.
            return 1;
        }

        /// <summary>
        /// Returns the row's Id, read after the save. For an existing row, all three counts are
        /// replaced by the submitted values.
        /// </summary>
        public async Task<int?> UpdateOrCreateEmployeeTimeOffDays(EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData, int unitId)
        {
            // The balance row is keyed by employee, unit and year. A new row is built and added to
            // the set, so the save below inserts it.
            LeaveManagementEmployeeTimeOffDay employeeTimeOffDays = await _context.LeaveManagementEmployeeTimeOffDays
                .FirstOrDefaultAsync(d => (d.EmployeeId == employeeTimeOffDaysFromData.EmployeeId) && d.UnitId == unitId && d.Year == employeeTimeOffDaysFromData.Year);

            if (employeeTimeOffDays == null)
            {
                employeeTimeOffDays = new()
                {
                    UnitId = unitId,
                    Days = employeeTimeOffDaysFromData.Days,
                    DaysFromPreviousYear = employeeTimeOffDaysFromData.DaysFromPreviousYear,
                    UsedDays = employeeTimeOffDaysFromData.UsedDays,
                    Year = employeeTimeOffDaysFromData.Year,
                    EmployeeId = employeeTimeOffDaysFromData.EmployeeId
                };
                _context.LeaveManagementEmployeeTimeOffDays.Add(employeeTimeOffDays);
            }
            else
            {
                employeeTimeOffDays.Days = employeeTimeOffDaysFromData.Days;
                employeeTimeOffDays.DaysFromPreviousYear = employeeTimeOffDaysFromData.DaysFromPreviousYear;
                employeeTimeOffDays.UsedDays = employeeTimeOffDaysFromData.UsedDays;
            }

            await _context.Instance.SaveChangesAsync();

            return employeeTimeOffDays?.Id;
        }

        public async Task<TimeOffSchedulerDTO> UpdateScheduler(TimeOffSchedulerDTO schedulerDTO, int unitId, int userId)
        {
#nullable disable
            LeaveManagementScheduleTimeOff timeOff = await _context.LeaveManagementScheduleTimeOffs.FirstOrDefaultAsync(t => t.Id == schedulerDTO.Id && t.UnitId == unitId);
            // Business days are worked out from the submitted dates, and a missing date becomes
            // tomorrow in UTC. This runs whether or not a matching entry exists.
            int businessDaysOff = await GetNumberOfBusinessDaysOff(schedulerDTO.StartDate ?? DateTime.UtcNow.AddDays(1), schedulerDTO.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);

            // When no entry matches the Id and unit, nothing is saved.
            if (timeOff != null)
            {
                timeOff.EmployeeId = schedulerDTO.EmployeeId;
                // CreationDate is reset to the current UTC time on every update, so it records the
                // last change, not when the entry was first made.
                timeOff.CreationDate = DateTime.UtcNow;
                timeOff.DaysOff = businessDaysOff;
                timeOff.StartDate = schedulerDTO.StartDate;
                timeOff.EndDate = schedulerDTO.EndDate;
                timeOff.UserId = userId;

                // The entity was loaded through this context and is already tracked; Update saves
                // the changes to its existing row.
                _context.LeaveManagementScheduleTimeOffs.Update(timeOff);

                await _context.Instance.SaveChangesAsync();
            }

            schedulerDTO.CreationDate = timeOff.CreationDate;

            // The returned DTO carries only the employee and the dates; Id, the business-day count
            // and CreationDate keep their defaults.
            TimeOffSchedulerDTO scheduler = new TimeOffSchedulerDTO
            {
                EmployeeId = schedulerDTO.EmployeeId,
                StartDate = schedulerDTO.StartDate,
                EndDate = schedulerDTO.EndDate
            };

            return scheduler;
#nullable restore
        }

        public async Task<SpecialLeavesDTO> UpdateSpecialLeave(int workContractId, SpecialLeavesDTO specialLeavesDTO)
        {
            return null;
        }
        #region AUX

        private async Task UpdateDocument(int timeOffId, int unitId)
        {
            var timeOff = await _context.LeaveManagementTimeOffs.Include(t=>t.LeaveManagementTimeOffActions).FirstOrDefaultAsync((t) => t.Id == timeOffId && t.UnitId == unitId);

            if (timeOff == null)
            {
                return;
            }
        }

        #endregion

        /// <summary>
        /// Both bounds are inclusive. An action that starts before startDate or ends after endDate
        /// is not counted, even if it overlaps the range, and actions with a null date are skipped.
        /// </summary>
        public async Task<int> DashboardGetCurrentNumberOfEmployeesWithTimeOff(DateTime startDate, DateTime endDate, int unitId)
        {
            
                #nullable disable
                // This counts distinct employees with an action that lies fully inside the range,
                // each once whatever the number of their actions or requests.
                int count = await _context.LeaveManagementTimeOffActions.Where(e => (e.UnitId == unitId) && e.StartDate != null && e.StartDate >= startDate && e.EndDate != null && e.EndDate <= endDate).Select(e => e.TimeOff.EmployeeId).Distinct().CountAsync();
                
                #nullable restore
 
            return count;
        }

    }
}
