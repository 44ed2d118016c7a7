/*
 * Reads time-off records of a unit through the unit of work's LeaveManagementTimeOff repository,
 * eager-loading their actions and type, and turns them into DTOs enriched with the people behind
 * each record's UserId and EmployeeId. Most query methods follow the same three steps: a filtered
 * query materialised with ToListAsync, one batched lookup through the user service reshaped into
 * an Id-to-Person map, and a Select into TimeOffDTO or CalendarDataDTO. Those Select results are
 * deferred, so DTOs are built only when the caller enumerates them. GetUserCurrentTimeOffDaysAsync
 * instead totals Vacation balances from the calculation history. DeleteTimeOffAsync soft-deletes
 * by clearing IsActive and saving through CompleteAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PELVAVIOLeaveManagementDB.EF.UoW;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;

namespace NorveLin.Services;

public partial class TimeOffService(IConfiguration configuration)
    : NorveLin.Interfaces.ITimeOffService
{
    #region Time off
    /// <summary>
    /// Returns the unit's active time offs of every type, with no date or user restriction.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetByUnitAsync(int unitId)
    {
        // The include string is built with nameof, so the eager-loaded navigation paths follow
        // property renames; actions and type come back in the same query.
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t =>
                t.UnitId == unitId && t.IsActive,
            includeProperties:
                $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // One list carries both roles so a single user-service call resolves everyone; an id can
        // appear more than once when a person fills both roles or has several records.
        List<int> userIds =
            timeOffs.Select(t => t.EmployeeId).Concat(timeOffs.Select(t => t.UserId))
            .ToList();

        // Data is assumed non-null; the map is keyed by user Id, so the service must not return
        // the same Id twice or ToDictionary throws ArgumentException.
        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, userIds)).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        // Each record needs both its UserId and EmployeeId in the map; an id the service did not
        // return throws KeyNotFoundException when the result is enumerated.
        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, userData[timeOff.UserId], userData[timeOff.EmployeeId]));
    }

    /// <summary>
    /// Gets filtered TimeOffs at DTO format
    /// </summary>
    /// <param name="unitId">Current unit id</param>
    /// <param name="typeId">Id of type to filter time offs</param>
    /// <param name="userId">Id of the requesting user, used in conjuntion with <paramref name="onlyActives"/> to show the specified user time offs.</param>
    /// <param name="onlyActives">When true filters by IsActive property and related child property earliest result.</param>
    public async Task<IEnumerable<TimeOffDTO>> GetFilteredDTOAsync(int unitId, int typeId, int userId, bool onlyActives)
    {
        // With onlyActives false only unit and type filter. With it true the record must also be
        // active, have an action spanning now and belong to userId as UserId or EmployeeId. userId
        // must be positive, so onlyActives true with userId 0 returns nothing. The include also
        // loads the type's LeaveManagementAuths.
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId && t.TimeOffTypeId == typeId && (
                (userId > 0 && onlyActives && (t.LeaveManagementTimeOffActions!.Any(x => x.StartDate <= DateTime.Now && x.EndDate >= DateTime.Now)
                    && t.IsActive && (t.UserId == userId || t.EmployeeId == userId))) || !onlyActives),
            includeProperties:
                $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}.{nameof(LeaveManagementTimeOff.TimeOffType.LeaveManagementAuths)}")
            .ToListAsync();

        List<int> userIds =
            timeOffs.Select(t => t.EmployeeId).Concat(timeOffs.Select(t => t.UserId))
            .ToList();

        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, userIds)).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, userData[timeOff.UserId], userData[timeOff.EmployeeId]));
    }

    /// <summary>
    /// Null typeId and an empty prmUserIds each drop their filter. The date window applies only
    /// with onlyActives, as an overlap test on any action: for a 10–20 March window, an action from
    /// 18–25 March matches because it ends after the 10th and starts before the 20th.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetFilteredDTOAsync(int unitId, int? typeId, IEnumerable<int> prmUserIds, DateTime? startDate, DateTime? endDate, bool onlyActives)
    {
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId
                && (!typeId.HasValue || t.TimeOffTypeId == typeId.Value)
                && (!onlyActives || (t.IsActive && (t.LeaveManagementTimeOffActions!.Any(a => (!startDate.HasValue || a.EndDate >= startDate.Value) && (!endDate.HasValue || a.StartDate <= endDate.Value)))))
                && (!prmUserIds.Any() || (prmUserIds.Contains(t.UserId) || prmUserIds.Contains(t.EmployeeId))),
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // The requested user ids are looked up as well, even when no record references them;
        // Distinct keeps each id once in the service call.
        int[] userIds = timeOffs.SelectMany(t => new[] { t.EmployeeId, t.UserId })
                .Concat(prmUserIds ?? new int[0])
                .Distinct()
                .ToArray();

        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, userIds)).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        bool noTypeId = !typeId.HasValue;

        var results = timeOffs.Select(timeOff => new TimeOffDTO(timeOff, userData[timeOff.UserId], userData[timeOff.EmployeeId]));

        // When no type is given, results are also limited to StartDate >= startDate, if one is given.
        return noTypeId ? results.Where(x => !startDate.HasValue || x.StartDate >= startDate) : results;
    }

    /// <summary>
    /// employeeId matches EmployeeId only, never UserId; "active" here means IsActive plus an
    /// action that spans the current moment.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetFilteredDTOAsync(int unitId, int? typeId, int? employeeId, bool onlyActives)
    {
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId
                 && (!onlyActives || (t.IsActive && t.LeaveManagementTimeOffActions!.Any(a => a.StartDate <= System.DateTime.Now && a.EndDate >= System.DateTime.Now)))
                 && (employeeId == null || t.EmployeeId == employeeId)
                 && (typeId == null || t.TimeOffTypeId == typeId),
                 includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        List<int> userIds = timeOffs
            .SelectMany(t => new int[] { t.EmployeeId, t.UserId })
            .Distinct()
            .ToList();

        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, userIds)).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, userData[timeOff.UserId], userData[timeOff.EmployeeId]));
    }

    /// <summary>
    /// Only the latest action by CreationDate decides: it must end now or later and not be
    /// Returned. A null userIds skips the employee filter, while an empty one matches nothing.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetManageableTimeOffDTOAsync(int unitId, IEnumerable<int>? userIds)
    {
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId
                && (userIds == null || userIds.Contains(t.EmployeeId))
                && t.LeaveManagementTimeOffActions!.OrderByDescending(y => y.CreationDate).First().EndDate >= DateTime.Now
                && t.LeaveManagementTimeOffActions!.OrderByDescending(y => y.CreationDate).First().StatusId != (int)TimeOffStatusEnum.Returned
                && t.IsActive,
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // Only employees are resolved here, and the DTO receives the whole map rather than two
        // looked-up persons.
        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, timeOffs.Select(x => x.EmployeeId).Distinct())).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(
            x: timeOff,
            users: userData));
    }

    /// <summary>
    /// Keeps active records whose latest action overlaps the given range; userId, when set, matches
    /// UserId only.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetDelegatedTimeOffDataAsync(int unitId, System.DateTime startDate, System.DateTime endDate, int? userId)
    {
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            (t =>
                t.UnitId == unitId &&
                t.LeaveManagementTimeOffActions!.OrderByDescending(y => y.CreationDate).First().StartDate <= endDate &&
                t.LeaveManagementTimeOffActions!.OrderByDescending(y => y.CreationDate).First().EndDate >= startDate &&
                t.IsActive &&
                (userId == null || t.UserId == userId)
            ),
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}.{nameof(LeaveManagementTimeOff.TimeOffType.LeaveManagementAuths)}")
            .ToListAsync();

        // This overload takes no unit id. The two result sets are merged and DistinctBy keeps the
        // first entry per Id, so a person appearing in both roles does not break ToDictionary.
        var userData = (await this._userService.GetUserDataByIdsAsync(timeOffs.Select(x => x.EmployeeId)))
            .Data!.Concat((await this._userService.GetUserDataByIdsAsync(timeOffs.Select(x => x.UserId))).Data!)
            .DistinctBy(x => x.Id)
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, userData[timeOff.UserId], userData[timeOff.EmployeeId]));
    }
    #region By user
    /// <summary>
    /// userId 0 disables the user filter. The date bounds test any action separately, so one action
    /// may satisfy startDate and another endDate: with bounds 1 and 31 May, actions 3–40 May-style
    /// spans pass if some action starts on or after 1 May and some, possibly other, ends by 31 May.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetFilteredDTOByUserIdAsync(int unitId, int typeId, int userId, DateTime? startDate, DateTime? endDate)
    {
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId && t.TimeOffTypeId == typeId
                && (userId == 0 || t.UserId == userId)
                && (!startDate.HasValue || t.LeaveManagementTimeOffActions!.Any(y => y.StartDate >= startDate))
                && (!endDate.HasValue || t.LeaveManagementTimeOffActions!.Any(y => y.EndDate <= endDate)) && t.IsActive,
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // Both lookups pass startDate, which may be null, to the date-aware overload of the user
        // service.
        var userData = (await this._userService.GetUserDataByIdsAsync(startDate, unitId, timeOffs.Select(x => x.EmployeeId))).Data!
            .Concat((await this._userService.GetUserDataByIdsAsync(startDate, unitId, timeOffs.Select(x => x.UserId))).Data!)
            .DistinctBy(x => x.Id)
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, users: userData));
    }

    /// <summary>
    /// Gets TimeOffs by UserId, soft-deleted ones included
    /// </summary>
    private async Task<IEnumerable<TimeOffDTO>> GetNoFilterDTOByUserIdAsync(int unitId, int userId)
    {
        // No IsActive filter and no includeProperties, so actions and type are not eager-loaded
        // for these records.
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => t.UnitId == unitId && t.UserId == userId)
            .ToListAsync();

        var userData = (await this._userService.GetUserDataByIdsAsync(unitId, timeOffs.Select(x => x.EmployeeId))).Data!
            .Concat((await this._userService.GetUserDataByIdsAsync(unitId, timeOffs.Select(x => x.UserId)) ).Data!)
            .DistinctBy(x => x.Id)
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new TimeOffDTO(timeOff, users: userData));
    }

    #region Calendar
    public async Task<IEnumerable<CalendarDataDTO>> GetCalendarDataByUserIdsAsync(int? unitId, DateTime startDate, DateTime endDate, IEnumerable<int> userIds)
    {
        // With unitId null, 1 == 1 makes the unit test always true. The four clauses together mean
        // the action and the range intersect: range 1–10 June and action 28 May–2 June match
        // through the third clause. The latest action by CreationDate must not be Rejected.
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            t => (unitId == null ? 1 == 1 : t.UnitId == unitId) &&
            (t.LeaveManagementTimeOffActions!.Any(y =>
            (y.StartDate >= startDate && y.StartDate <= endDate) ||
            (y.EndDate >= startDate && y.EndDate <= endDate) ||
            (startDate >= y.StartDate && startDate <= y.EndDate) ||
            (endDate >= y.StartDate && endDate <= y.EndDate)))
            && t.IsActive
            && t.LeaveManagementTimeOffActions!.OrderByDescending(y => y.CreationDate).First().StatusId != (int?)TimeOffStatusEnum.Rejected
            && (userIds.Contains(t.UserId) || userIds.Contains(t.EmployeeId)),
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // Ids are concatenated without Distinct before the call; the map then depends on the
        // service returning each Id once.
        var users = (await this._userService.GetUserDataByIdsAsync(startDate, unitId, timeOffs.Select(x => x.EmployeeId)
            .Concat(timeOffs.Select(x => x.UserId)))).Data!
            .Select(x => new { x.Id, x.Person })
            .ToDictionary(x => x.Id, x => x.Person!);

        return timeOffs.Select(timeOff => new CalendarDataDTO(timeOff, users));
    }
    #endregion
    #endregion

    /// <summary>
    /// Gets current daysOff
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO?>> GetAllUserCurrentTimeOffDaysAsync(int? unitId, int year, int? userId, int? timeOffTypeId)
    {
        // The query has no date, year or IsActive filter; year is used only to build 1 January of
        // that year for the user lookup.
        var timeOffs = await _unitOfWork.LeaveManagementTimeOff.Get(
            x =>
                (userId == null || userId == x.UserId || userId == x.EmployeeId) &&
                (timeOffTypeId == null || x.TimeOffTypeId == timeOffTypeId) &&
                (unitId == null || unitId == x.UnitId),
            includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .ToListAsync();

        // People are passed as a plain array, not an Id-keyed map, to this TimeOffDTO constructor
        // overload.
        var users = (await this._userService.GetUserDataByIdsAsync(new DateTime(year, 1, 1), unitId, timeOffs.Select(x => x.UserId)
            .Concat(timeOffs.Select(x => x.EmployeeId)))).Data!
            .Select(x => x.Person!)
            .ToArray();

        return timeOffs.Select(x => new TimeOffDTO(
            x: x,
            users: users!));
    }

    /// <summary>
    /// Gets current user time off days for the year (default: current year)
    /// </summary>
    public async Task<int?> GetUserCurrentTimeOffDaysAsync(int userId, int year)
    {
        // Today's date with the time part removed; it anchors both the requested-year shift and
        // the history's upper bound.
        DateTime calcDaysDate = DateTime.Now.Date;

        var userData = (await this._userService.GetUserDataByIdAsync(userId)).Data!.Person!;

        // Falls back to the company's hire date; if both are null, the later .Value throws
        // InvalidOperationException.
        var userHireDate = userData.CompanyHireDate ?? userData.Company!.CompanyHireDate;

        //finds last year with calculated time offs (by calcDaysDate)
        DateTime minAndMax(DateTime calcDaysDate)
        {
            // Takes the later of the hire date and the given date, truncated to 1 January: hire
            // 2019-06-10 and 2024-05-01 give 2024-01-01.
            DateTime retVal = userHireDate!.Value >= calcDaysDate ? userHireDate.Value
                :calcDaysDate;

            return new DateTime(retVal.Year, 1, 1);
        }

        // The history starts at 1 January of the hire year.
        DateTime minDate = minAndMax(userHireDate!.Value);
        // Shifts today into the requested year before clamping. With today in 2024 and year 2025,
        // today moves one year ahead, giving 2025-01-01.
        DateTime maxDate = minAndMax(calcDaysDate.AddYears(year - calcDaysDate.Year));

        // Takes the first active record of the user in either role having an action fully inside
        // minDate to maxDate; no ordering is applied, so with several matches the row follows the
        // database's order.
        var lastCalcRow = await _unitOfWork.LeaveManagementTimeOff.Get(
            x =>
                (x.UserId == userId || x.EmployeeId == userId) &&
                x.LeaveManagementTimeOffActions!.Any(y => y.StartDate >= minDate && y.EndDate <= maxDate) &&
                x.IsActive, includeProperties: $"{nameof(LeaveManagementTimeOff.LeaveManagementTimeOffActions)},{nameof(LeaveManagementTimeOff.TimeOffType)}")
            .FirstOrDefaultAsync();

        // Uses the start of that record's first loaded action, or minDate when no row or action
        // exists.
        DateTime lastCalculatedDate = lastCalcRow?.LeaveManagementTimeOffActions?.FirstOrDefault()?.StartDate ?? minDate;

        // History rows strictly after the last calculated year up to the current year, not the
        // requested year: last date in 2022 and today in 2024 select 2023 and 2024.
        var userCalcHistory = await _unitOfWork.LeaveManagementUserTimeOffCalculationHistory.Get(
            x => x.EmployeeId == userId &&
                x.Year > lastCalculatedDate.Year &&
                x.Year <= calcDaysDate.Year,
            includeProperties: $"{nameof(LeaveManagementUserTimeOffCalculationHistory.TimeOffType)}")
            .ToListAsync();

        // Get the time off types and create a lookup for type names
        Dictionary<int, string> timeOffTypeNames = userCalcHistory.DistinctBy(x => x.TimeOffTypeId).ToDictionary(x => x.TimeOffTypeId, x => x.TimeOffType!.Name);

        // group the calc history by typeId
        var userCalcHistoryGroupedByTypes = userCalcHistory
            .GroupBy(x => x.TimeOffTypeId)
            .Select(
                g => g.Select(
                    old => new
                    {
                        TimeOffTypeName = timeOffTypeNames[old.TimeOffTypeId],
                        old.EmployeeId,
                        old.TimeOffTypeId,
                        NewTimeOffPeriod = (double)old.TimeOffPeriodAdded - (old.UsedDays ?? 0),
                    }));

        var daysOfVacation = 0;

        // Every per-year entry of every type is visited, but only Vacation entries are added. Each
        // entry is that year's accrual less its used days. With 22 added in 2023 and 5 used, then
        // 23 added in 2024 and 5 used, the entries are 17 and 18, and the result is 35.
        userCalcHistoryGroupedByTypes.ToList().ForEach(
            x => x.ToList().ForEach(
                y =>
                {
                    // The cast truncates each entry toward zero before adding, so 17.5 contributes
                    // 17; entries of other types are ignored.
                    if (y.TimeOffTypeId == (int)TimeOffTypesEnum.Vacation)
                        daysOfVacation += (int)y.NewTimeOffPeriod;
                }));

        // An int is always returned here, zero when no Vacation history matches, even though the
        // signature allows null.
        return daysOfVacation;
    }
    #endregion

    #region Shared
    /// <summary>
    /// Softly delete TimeOffs by UserId
    /// </summary>
    public async Task<bool> DeleteTimeOffAsync(int timeOffId, int userId, int? unitId = null)
    {
        // unitId is not used; the record is located by its id alone.
        var timeOff = await _unitOfWork.LeaveManagementTimeOff!.GetFirstOrDefaultAsync(t => t.Id == timeOffId);

        if (timeOff == null)
            return false;

        // Only the record's UserId may delete it; matching EmployeeId alone returns false.
        if (timeOff.UserId != userId)
            return false;

        // The row is kept and only hidden from queries that filter on IsActive.
        timeOff.IsActive = false;

        _unitOfWork.LeaveManagementTimeOff.Update(timeOff);

        // True when the save reports at least one affected entry.
        return await _unitOfWork.CompleteAsync() > 0;
    }
    #endregion
}
