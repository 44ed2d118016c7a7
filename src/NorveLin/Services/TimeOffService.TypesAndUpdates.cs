#nullable disable
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs;
using NorveLin.DTOs.EmployeeTimeOffDays;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOffFromData;
using NorveLin.Interfaces;

namespace NorveLin.Services;

public partial class TimeOffService : ITimeOffService
{
    /// <summary>
    /// Lists the employee's time-offs whose latest action is approved, as id/label pairs; the
    /// latest action is taken as the current state, so earlier approvals that were later changed
    /// are left out.
    /// </summary>
    public async Task<IEnumerable<UtilityDTO_Int>> GetTimeOffSimplyeListByEmployee(int employeeId) 
    {
        
        // The actions and their Type are loaded eagerly because the loop reads the latest action's
        // Type.Code in memory.
        var timeOffs = await _dbContext.LeaveManagementTimeOffs
                                            .Include(x => x.LeaveManagementTimeOffActions).ThenInclude(x => x.Type)
                                            .Where(x=>x.EmployeeId == employeeId)
                                            .ToListAsync();
        var result = new List<UtilityDTO_Int>();
        foreach (var timeOff in timeOffs) 
        {
            // Ordering by CreationDate descending makes the newest action decide both the status
            // check and the label's type and dates.
            var lastAction = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault();
            if (lastAction.StatusId == (int)TimeOffStatus.Approved)
            {
                // The label is the type code followed by the start and end dates, for example "CO:
                // 03/04 - 03/08"; ToShortDateString uses the current culture, so the date format
                // follows the server culture.
                result.Add(new()
                {
                    Id = timeOff.Id,
                    Name = lastAction.Type.Code + ": " + lastAction.StartDate.Value.ToShortDateString() + " - " + lastAction.EndDate.Value.ToShortDateString()
                }    );
            }

        }
        return result;
    }

    /// <summary>
    /// Builds a status list in the requested language, with one default entry picked by the
    /// untranslated name.
    /// </summary>
    public async Task<List<TimeOffStatusDTO>> GetTimeOffStatuses(int languageId) 
    {
        var timeOffStatuses = await _dbContext.LeaveManagementTimeOffStatuses.Include(t => t.LeaveManagementTimeOffStatusTranslations).ToListAsync();

        List<TimeOffStatusDTO> result = new();
        foreach (var timeOffStatus in timeOffStatuses) 
        {
            TimeOffStatusDTO timeOffStatusDTO = new()
            {
                Id = timeOffStatus.Id,                
            };

            // When no translation exists for the language, the status's own Name is used instead,
            // so every DTO gets a name.
            var translation = timeOffStatus.LeaveManagementTimeOffStatusTranslations.FirstOrDefault(t => t.LanguageId == languageId);
            if (translation != null)
            {
                timeOffStatusDTO.Name = translation.Name;
            }
            else
            {
                timeOffStatusDTO.Name = timeOffStatus.Name;
            }

            // The default flag is chosen by comparing the untranslated Name to a fixed literal, so
            // a translated label does not affect which status is default.
            if (timeOffStatus.Name == "În așteptare")
            {
                timeOffStatusDTO.Default = true;
            }

            result.Add(timeOffStatusDTO);
        }
        //Return a list
        return result;
    }

    /// <summary>
    /// Builds the leave-type list in the requested language, flagging the interval type and the
    /// default type by code.
    /// </summary>
    public async Task<List<TimeOffTypeDTO>> GetTimeOffTypes(int languageId) 
    {
        //Get the type
        var timeOffTypes = await _dbContext.LeaveManagementLeaveTypes.Include(t => t.LeaveManagementLeaveTypeTranslations).ToListAsync();
        
        List<TimeOffTypeDTO> result = new();
        foreach (var timeOffType in timeOffTypes) 
        {
            TimeOffTypeDTO timeOffTypeDTO = new()
            {
                Id = timeOffType.Id,
            };

            // A translation supplies both Name and Abbreviation; without one, the type's Name and
            // Code fill them.
            var translation = timeOffType.LeaveManagementLeaveTypeTranslations.FirstOrDefault(t => t.LanguageId == languageId);
            if (translation != null)
            {
                timeOffTypeDTO.Name = translation.Name;
                timeOffTypeDTO.Abbreviation = translation.Abbreviation;
            }
            else
            {
                timeOffTypeDTO.Name = timeOffType.Name;
                timeOffTypeDTO.Abbreviation = timeOffType.Code;
            }

            // Code "I" marks a type measured in hours; the comparison is exact, while the "CO"
            // check below trims whitespace first.
            if (timeOffType.Code == "I")
            {
                timeOffTypeDTO.TimeInterval = true;
            }

            if (timeOffType.Code.Trim() == "CO")
            {
                timeOffTypeDTO.Default = true;
            }

            result.Add(timeOffTypeDTO);
        }
        //Return a list
        return result;
    }

    /// <summary>
    /// Returns all leave types as untranslated id/name pairs.
    /// </summary>
    public async Task<List<UtilityDTO_Int>> GetTypesList()
    {
        var types = await _dbContext.LeaveManagementLeaveTypes.ToListAsync();
        var typesDTO = new List<UtilityDTO_Int>();
        foreach (var type in types)
        {
            UtilityDTO_Int typeDTO = new UtilityDTO_Int();
            typeDTO.Id = type.Id;
            typeDTO.Name = type.Name;
            typesDTO.Add(typeDTO);
        }
        return typesDTO;
    }

    /// <summary>
    /// Remaining vacation balance for one employee, unit and year.
    /// </summary>
    public async Task<int> GetVacationDaysLeft(int unitId, int employeeId, int year) 
    {
        // With no balance row for that unit, employee and year, the result is 21.
        int vacationDays = 21;
        
        var timeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays
            .FirstOrDefaultAsync(e => e.UnitId == unitId && e.EmployeeId == employeeId && e.Year == year);

        if (timeOffDays != null)
        {
            // Carried-over days plus the year's days minus used days, with nulls counted as zero;
            // e.g. 3 + 21 - 10 = 14, or 21 when both nullable fields are null.
            vacationDays = (timeOffDays.DaysFromPreviousYear ?? 0) + timeOffDays.Days - (timeOffDays.UsedDays ?? 0);
        }
        return vacationDays;
    }


    /// <summary>
    /// Gives 0 when the row is missing or its UsedDays is null.
    /// </summary>
    public async Task<int> GetVacationDaysUsed(int unitId, int employeeId, int year) 
    {
        int vacationDaysUsed = (await _dbContext.LeaveManagementEmployeeTimeOffDays
            .FirstOrDefaultAsync(e => e.UnitId == unitId && e.EmployeeId == employeeId && e.Year == year))?.UsedDays ?? 0;

        return vacationDaysUsed;
    }

    /// <summary>
    /// Changes a time-off by appending a new action instead of editing earlier ones, so the action
    /// list keeps the full history.
    /// </summary>
    public async Task Update(TimeOffFromDataDTO timeOffFromData, int unitId, int userId)
    {
        var timeOff = await _dbContext.LeaveManagementTimeOffs
            .Include(t => t.LeaveManagementTimeOffActions)
            .FirstOrDefaultAsync(t => t.Id == timeOffFromData.Id && t.UnitId == unitId);

        // A time-off that does not exist or belongs to another unit is ignored without error.
        if (timeOff == null) 
        {
            return;
        }

        // CreationDate is the server's local time here, while UpdateScheduler stores UTC.
        LeaveManagementTimeOffAction action = new LeaveManagementTimeOffAction
        {
            CreationDate = DateTimeOffset.Now.DateTime,
            UnitId = unitId,
            UserId = userId,
            StatusId = timeOffFromData.StatusId,
            TypeId = timeOffFromData.TypeId,
            StartDate = timeOffFromData.StartDate,
            EndDate = timeOffFromData.EndDate,
            BusinessDaysOff = timeOffFromData.BusinessDaysOff,
            BusinessHoursOff = timeOffFromData.BusinessHoursOff,
            Order = (timeOff.LeaveManagementTimeOffActions.Where(ta => ta.Order != null).Max(ta => ta.Order) ?? 0) + 1,
            Observation = timeOffFromData.Observation,
        };
        // TimeOnly.Parse throws a FormatException on text it cannot read; empty or null hours
        // leave the action's hours unset.
        if (!string.IsNullOrEmpty(timeOffFromData.StartHour))
        {
            action.StartHour = TimeOnly.Parse(timeOffFromData.StartHour);
        }
        if (!string.IsNullOrEmpty(timeOffFromData.EndHour))
        {
            action.EndHour = TimeOnly.Parse(timeOffFromData.EndHour);
        }
        // Adding through the loaded navigation collection links the new action to this time-off
        // when changes are saved.
        timeOff.LeaveManagementTimeOffActions.Add(action);
        await _dbContext.Instance.SaveChangesAsync();
        await UpdateDocument(timeOff.Id, unitId);

    }

    /// <summary>
    /// Finds the balance row by Id alone and overwrites Days, DaysFromPreviousYear and UsedDays
    /// from the DTO; the DTO's Id is returned.
    /// </summary>
    public async Task<int> UpdateEmployeesTimeOffDays(EmployeeTimeOffDaysDTO timeOffDaysConfigDTO)
    {
        var timeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays
                                         .Where(x => x.Id == timeOffDaysConfigDTO.Id)
                                         .FirstOrDefaultAsync();

        timeOffDays.Days = timeOffDaysConfigDTO.Days;
        timeOffDays.DaysFromPreviousYear = timeOffDaysConfigDTO.DaysFromPreviousYear;
        timeOffDays.UsedDays = timeOffDaysConfigDTO.UsedDays;

        await _dbContext.Instance.SaveChangesAsync();

        return timeOffDaysConfigDTO.Id;
    }

    /// <summary>
    /// Each employee's next-year row gets what was left of previousYear as DaysFromPreviousYear;
    /// returns how many rows changed.
    /// </summary>
    public async Task<int> UpdateEmployeesTimeOffDaysFromPreviousYear(int unitId, int previousYear)
    {
        // All of the unit's rows for the previous year are loaded first; each one is then matched
        // with its next-year row.
        var previousRows = await _dbContext.LeaveManagementEmployeeTimeOffDays.Where(x => x.UnitId == unitId && x.Year == previousYear).ToListAsync();
        var changed = 0;
        foreach (var previous in previousRows)
        {
            // One query runs per previous-year row to find the same employee's row for
            // previousYear + 1.
            var next = await _dbContext.LeaveManagementEmployeeTimeOffDays.FirstOrDefaultAsync(x => x.UnitId == unitId && x.EmployeeId == previous.EmployeeId && x.Year == previousYear + 1);
            // Same balance formula as GetVacationDaysLeft; e.g. carried 2, days 21, used 5 gives
            // 18.
            var daysLeft = (previous.DaysFromPreviousYear ?? 0) + previous.Days - (previous.UsedDays ?? 0);
            // Employees with no next-year row are skipped, and a row already holding the same
            // value is not counted, so running this twice returns 0 the second time.
            if (next != null && next.DaysFromPreviousYear != daysLeft)
            {
                next.DaysFromPreviousYear = daysLeft;
                changed++;
            }
        }
        // A single save writes every changed row together.
        await _dbContext.Instance.SaveChangesAsync();
        return changed;
    }

    /// <summary>
    /// Upsert keyed by row Id within the unit; an Id that matches nothing in this unit creates a
    /// new row with the DTO's year and employee.
    /// </summary>
    public async Task<int> UpdateOrCreateEmployeesTimeOffDays(EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData, int unitId)
    {
        var employeesTimeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays
                                            .Where(d => d.Id == employeeTimeOffDaysFromData.Id && d.UnitId == unitId)
                                            .FirstOrDefaultAsync();

        if (employeesTimeOffDays == null) 
        {
            employeesTimeOffDays = new() 
            { 
                UnitId = unitId,
                DaysFromPreviousYear = employeeTimeOffDaysFromData.DaysFromPreviousYear,
                Days = employeeTimeOffDaysFromData.Days,
                UsedDays = employeeTimeOffDaysFromData.UsedDays,
                Year = employeeTimeOffDaysFromData.Year,
                Observation = employeeTimeOffDaysFromData.Observation,
                EmployeeId = employeeTimeOffDaysFromData.EmployeeId,
                EmployeeTimeOffTypeId = SetEmployeeTimeOffType(unitId)
            };
            _dbContext.LeaveManagementEmployeeTimeOffDays.Add(employeesTimeOffDays);
        }
        else 
        {
            employeesTimeOffDays.Days = employeeTimeOffDaysFromData.Days;
            employeesTimeOffDays.DaysFromPreviousYear = employeeTimeOffDaysFromData.DaysFromPreviousYear;
            employeesTimeOffDays.UsedDays = employeeTimeOffDaysFromData.UsedDays;
            employeesTimeOffDays.Observation = employeeTimeOffDaysFromData.Observation;
            // Updating also resets the balance type, so existing rows end up with the vacation
            // type.
            employeesTimeOffDays.EmployeeTimeOffTypeId = SetEmployeeTimeOffType(unitId);
        }
        await _dbContext.Instance.SaveChangesAsync();

        // Id is read after the save, so a newly added row returns the key generated on insert.
        return (employeesTimeOffDays?.Id) ?? 0 ;
    }

    /// <summary>
    /// Upsert keyed by employee, unit and year instead of row Id; unlike the method above it leaves
    /// Observation and the balance type untouched.
    /// </summary>
    public async Task<int?> UpdateOrCreateEmployeeTimeOffDays(EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData, int unitId)
    {
        var employeeTimeOffDays = await _dbContext.LeaveManagementEmployeeTimeOffDays
                                            .FirstOrDefaultAsync(d => d.EmployeeId == employeeTimeOffDaysFromData.EmployeeId && d.UnitId == unitId && d.Year == employeeTimeOffDaysFromData.Year);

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
            _dbContext.LeaveManagementEmployeeTimeOffDays.Add(employeeTimeOffDays);
        }
        else
        {
            employeeTimeOffDays.Days = employeeTimeOffDaysFromData.Days;
            employeeTimeOffDays.DaysFromPreviousYear = employeeTimeOffDaysFromData.DaysFromPreviousYear;
            employeeTimeOffDays.UsedDays = employeeTimeOffDaysFromData.UsedDays;
        }
        await _dbContext.Instance.SaveChangesAsync();

        return employeeTimeOffDays?.Id;
    }


    /// <summary>
    /// Updates a scheduled time-off in the unit, recalculating its business days from the new
    /// dates.
    /// </summary>
    public async Task<TimeOffSchedulerDTO> UpdateScheduler(TimeOffSchedulerDTO schedulerDTO, int unitId, int userId)
    {
        var timeOff = await _dbContext.LeaveManagementScheduleTimeOffs.FirstOrDefaultAsync(t => t.Id == schedulerDTO.Id && t.UnitId == unitId);
        // Business days are computed before the lookup, even when no row is found; a missing start
        // or end date falls back to tomorrow in UTC, so with both missing the range is a single
        // day.
        int numberOfDaysOff = await GetNumberOfBusinessDaysOff(schedulerDTO.StartDate ?? DateTime.UtcNow.AddDays(1), schedulerDTO.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);

        if (timeOff != null)
        {
            timeOff.EmployeeId = schedulerDTO.EmployeeId;
            timeOff.CreationDate = DateTime.UtcNow;
            timeOff.DaysOff = numberOfDaysOff; 
            timeOff.StartDate = schedulerDTO.StartDate;
            timeOff.EndDate = schedulerDTO.EndDate;
            timeOff.UserId = userId;
            _dbContext.LeaveManagementScheduleTimeOffs.Update(timeOff);
            await _dbContext.Instance.SaveChangesAsync();
        }
        // The creation time is written onto the incoming DTO; the returned object carries only
        // employee and dates.
        schedulerDTO.CreationDate = timeOff?.CreationDate;
        return new()
        {
            EmployeeId = schedulerDTO.EmployeeId,
            StartDate = schedulerDTO.StartDate,
            EndDate = schedulerDTO.EndDate
        };
    }

    /// <summary>
    /// Edits a special leave only if it belongs to the given work contract, then returns it re-read
    /// in its DTO form.
    /// </summary>
    public async Task<SpecialLeavesDTO> UpdateSpecialLeave(int workContractId, SpecialLeavesDTO specialLeavesDTO)
    {
        // Searching within SpecialLeaveActions(workContractId) makes an Id from another contract
        // yield null.
        var action = await SpecialLeaveActions(workContractId).FirstOrDefaultAsync(a => a.Id == specialLeavesDTO.Id);
        if (action == null)
        {
            return null;
        }
        action.StartDate = specialLeavesDTO.FromDate;
        action.EndDate = specialLeavesDTO.ToDate;
        action.BusinessDaysOff = specialLeavesDTO.NoDays;
        action.SpecialLeaveTypeId = specialLeavesDTO.TypeId;
        action.Observation = specialLeavesDTO.Observation;
        await _dbContext.Instance.SaveChangesAsync();
        // Re-reading after the save makes the result reflect the stored values.
        return await GetSpecialLeave(workContractId, action.Id);
    }

    /// <summary>
    /// The balance type of a unit's yearly leave rows: the vacation type.
    /// </summary>
    private int SetEmployeeTimeOffType(int unitId)
    {
        return (int)TimeOffType.CO;
    }

    private async Task UpdateDocument(int timeOffId, int unitId)
    {
    }


    /// <summary>
    /// Counts distinct employees with a time-off action lying entirely within the range; e.g. for
    /// Jan 1–31 an action from Jan 20 to Feb 3 is not counted.
    /// </summary>
    public async Task<int> DashboardGetCurrentNumberOfEmployeesWithTimeOff(DateTime startDate, DateTime endDate, int unitId)
    {
        var numberOfEmployeesWithTimeOffs = 0;

        // Actions of every status are counted, and Distinct on EmployeeId makes an employee with
        // several matching actions count once.
        numberOfEmployeesWithTimeOffs = await _dbContext.LeaveManagementTimeOffActions
                                                .Where(e => e.UnitId == unitId && e.StartDate != null && e.StartDate >= startDate && e.EndDate != null && e.EndDate <= endDate)
                                                .Select(e => e.TimeOff.EmployeeId).Distinct().CountAsync();

        return numberOfEmployeesWithTimeOffs;
    }


}
