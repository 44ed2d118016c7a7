/*
 * Reads leave requests from the leave database and shapes them into DTOs for the time-off service.
 * GetEmployeeTimeOffs loads one employee's requests, filtering on the statuses recorded in each
 * request's actions, and adds names from the users and persons views plus the employee's used days
 * for the current UTC year. GetTimeOff loads a single request with its actions, their types and
 * statuses, and the employee's person record. It then builds a history DTO in which the last
 * loaded action supplies the current status and the allowed next statuses.
 */
using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs.TimeOff;
using SynoRel.Interfaces;
using SynoRel.Types;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services;

public partial class TimeOffService : ITimeOffService
{
    public async Task<IEnumerable<TimeOffDTO>> GetEmployeeTimeOffs(int employeeId)
    {
        // A request is kept only if it has at least one action with status 2 and no action with
        // status 3 or 4. For example, a request whose actions carry statuses 1 and 2 is kept, but
        // one with statuses 1, 2 and 4 is dropped.
        var timeOffs = await _leaveContext.LeaveManagementTimeOffs
            .Include(e => e.LeaveManagementTimeOffActions)
            .ThenInclude(e => e.Type)
            .Include(e => e.LeaveManagementTimeOffActions)
            .ThenInclude(e => e.Status)
            .Where(x => x.EmployeeId == employeeId &&
                        x.LeaveManagementTimeOffActions.Any(y => y.StatusId == 2) &&
                        !x.LeaveManagementTimeOffActions.Any(y => y.StatusId == 3) &&
                        !x.LeaveManagementTimeOffActions.Any(y => y.StatusId == 4))
            .ToListAsync();

        var currentEmployeeUsedDays = await _leaveContext.LeaveManagementEmployeeTimeOffDays
            .Where(d => d.EmployeeId == employeeId && d.Year == DateTime.UtcNow.Year)
            .FirstOrDefaultAsync();
        // This value is computed once, so every DTO returned for the employee carries the same
        // Days figure.
        var days = await GetUsedDays(employeeId, DateTime.UtcNow.Year);

        // All rows share the one employeeId, so this list holds at most one id and is empty when
        // no request matched.
        var userIds = timeOffs.Select(t => t.EmployeeId).Distinct().ToList();

        // Employee ids are user ids, so names are reached by joining the users view to the persons
        // view on PersonId.
        var userData = await _leaveContext.UsersViews
            .Join(_leaveContext.PersonsViews,
                user => user.PersonId,
                person => person.Id,
                (user, person) => new { user, person })
            .Where(x => userIds.Contains(x.user.Id))
            .Select(x => new { x.user.Id, Person = x.person })
            .ToDictionaryAsync(x => x.Id, x => x.Person);

        // When no user row matches, GetValueOrDefault yields null, and FirstName and LastName stay
        // null instead of throwing.
        return timeOffs.Select(t => new TimeOffDTO
        {
            Id = t.Id,
            EmployeeId = t.EmployeeId,
            FirstName = userData.GetValueOrDefault(t.EmployeeId)?.Firstname,
            LastName = userData.GetValueOrDefault(t.EmployeeId)?.Lastname,
            Days = days,
            Type = t.Type.Name,
            SucceedingStatus = t.LeaveManagementTimeOffActions.LastOrDefault()?.Status.SucceedingStatus is null
                ? new List<int>()
                : ConvertToList(t.LeaveManagementTimeOffActions.LastOrDefault()?.Status.SucceedingStatus),
            StartDate = t.StartDate,
            EndDate = t.EndDate,
            StatusId = t.LeaveManagementTimeOffActions.LastOrDefault()?.StatusId,
            StatusName = default,
        });
    }

    public async Task<TimeOffHistoryDTO> GetTimeOff(int id, int languageId)
    {
        // This placeholder is replaced by the joined lookup below before any field of it is read.
        var person = new PersonsView();
        PersonsView? reviewer = null;
        var timeOffDto = new TimeOffHistoryDTO();
        // When no request has this id, or the request has no actions, the empty DTO is returned.
        var timeOff = await _leaveContext.LeaveManagementTimeOffs
            .Include(e => e.LeaveManagementTimeOffActions)
            .ThenInclude(y => y.Type)
            .ThenInclude(y => y.LeaveManagementTimeOffActions)
            .ThenInclude(e => e.Status)
            .Where(e => e.Id == id).FirstOrDefaultAsync();
        if (timeOff == null || !timeOff.LeaveManagementTimeOffActions.Any())
        {
            return timeOffDto;
        }

        // The employee id is a user id; its person comes through the users view.
        person = await _leaveContext.UsersViews.Where(x => x.Id == timeOff.EmployeeId).Join(_leaveContext.PersonsViews, user => user.PersonId, p => p.Id, (user, p) => p).FirstOrDefaultAsync();
        // The first loaded action's CreatedByUserId decides whether a reviewer lookup is made at
        // all.
        if (timeOff.LeaveManagementTimeOffActions.FirstOrDefault().CreatedByUserId is not null)
        {
            reviewer = await _leaveContext.PersonsViews
                .Where(x => x.Id == timeOff.LeaveManagementTimeOffActions.FirstOrDefault().CreatedByUserId).FirstOrDefaultAsync();
        }
        timeOffDto = new TimeOffHistoryDTO
        {
            Id = timeOff.Id,
            StatusId = timeOff.LeaveManagementTimeOffActions.LastOrDefault().StatusId,
            SucceedingStatus = timeOff.LeaveManagementTimeOffActions.LastOrDefault().Status.SucceedingStatus is null
                ? new List<int>()
            : ConvertToList(timeOff.LeaveManagementTimeOffActions.LastOrDefault().Status.SucceedingStatus),
            TypeId = timeOff.TypeId,
            EmployeeId = timeOff.EmployeeId,
            FirstName = person.Firstname,
            LastName = person.Lastname,
            PhotoId = person.PhotoId,
            StartDate = timeOff.StartDate,
            EndDate = timeOff.EndDate,
            HalfDay = timeOff.HalfDay,
            Notes = timeOff.Notes,
            ActionDays = timeOff.ActionDays,
            ActionsHistory = timeOff.LeaveManagementTimeOffActions?.Select(e => new TimeOffHistoryActionsDTO
            {
                CreatedByUserId = e.CreatedByUserId,
                Type = e.Type.Name,
                DateTime = e.CreatedOnDate,
                Status = e.Status.Name,
                StatusId = e.StatusId,
                Reason = e.Reason,
            }).ToList()
        };
        return timeOffDto;
    }
}
