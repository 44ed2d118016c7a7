/*
 * Reads one unit's leave records from the general context and adds each employee's display name
 * from the user and person views. Scheduled time off is joined to names inside the database query.
 * Recorded time off is loaded first, filtered in memory, then named through a dictionary keyed by
 * user id and sorted by employee id.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;


namespace NorveLin.Services
{
    /// <summary>
    /// Both methods query through the one context captured by the primary constructor.
    /// </summary>
    public class TimeOffService(ContextGeneral _generalContext) : ITimeOffService
    {
        public async Task<IEnumerable<TimeOffSchedulerDTO>> GetScheduleTimeOffAllAsync(int unitId)
        {
            // Inner joins drop any schedule entry whose UserId has no user row, or whose user has
            // no person row. The name comes from the UserId's person, while EmployeeId is copied
            // unchanged.
            var events = await _generalContext.LeaveManagementScheduleTimeOffs
                .Where(x => x.UnitId == unitId)
                .Join(_generalContext.UsersViews,
                      scheduleTimeOff => scheduleTimeOff.UserId,
                      user => user.Id,
                      (scheduleTimeOff, user) => new { scheduleTimeOff, user })
                .Join(_generalContext.PersonsViews,
                      x => x.user.PersonId,
                      person => person.Id,
                      (x, person) => new TimeOffSchedulerDTO
                      {
                          Id = x.scheduleTimeOff.Id,
                          AllDay = true,
                          StartDate = x.scheduleTimeOff.StartDate,
                          EndDate = x.scheduleTimeOff.EndDate,
                          EmployeeId = x.scheduleTimeOff.EmployeeId,
                          EmployeeName = person.FirstName + " " + person.LastName,
                      })
                .ToListAsync();

            return events;
        }

        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffAllAsync(int unitId, int? typeId, int? employeeId)
        {
            var events = await _generalContext.LeaveManagementTimeOffs
                .Where(x => x.UnitId == unitId)
                .ToListAsync();

            // A null or non-positive filter applies no filter, so typeId 0 keeps every type.
            // Filtering runs after ToListAsync, so all of the unit's rows are fetched first.
            if (typeId != null && typeId > 0)
            {
                events = events.Where(x => x.Type == typeId).ToList();
            }

            if (employeeId != null && employeeId > 0)
            {
                events = events.Where(x => x.EmployeeId == employeeId).ToList();
            }

            // Loads every user's person, not just those in the result, keyed by user id as EmployeeId
            // is. An EmployeeId with no user or person gets an empty name.
            var dictPersonGeneral = await _generalContext.UsersViews.Join(_generalContext.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user.Id, person })
                .ToDictionaryAsync(k => k.Id, v => v.person);
            // When only the first name is found, Trim removes the trailing space. Null EmployeeIds
            // sort first, and the ordering runs only when the result is enumerated.
            return events?.Select(x => new TimeOffDTO
            {
                Id = x.Id,
                EmployeeId = x.EmployeeId,
                EmployeeName = x.EmployeeId == null ? string.Empty : $"{dictPersonGeneral.GetValueOrDefault(x.EmployeeId ?? 0)?.FirstName ?? string.Empty} {dictPersonGeneral.GetValueOrDefault(x.EmployeeId ?? 0)?.LastName ?? string.Empty}".Trim(),
                StartDate = x.StartDate,
                EndDate = x.EndDate,
                Type = x.Type,
            }).OrderBy(x => x.EmployeeId);
        }
    }
}
