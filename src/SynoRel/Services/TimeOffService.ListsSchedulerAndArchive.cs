/*
 * Builds read-only views of one unit's time-off data: the live request list, two scheduler feeds
 * drawn from leave-management actions, and the archived request list. Both request-list methods
 * load requests with their actions eagerly. They collect every employee and manager id, resolve
 * names in one joined users/persons query, and project to TimeOffDTO with nested request and
 * action DTOs. The management scheduler groups actions by the entity they belong to and fills in
 * names only for the unit's subordinates. All methods read through the shared _context, and none
 * depends on another having run first.
 */
using System;
using Microsoft.EntityFrameworkCore;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.TimeOff;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Mvc;
using PELVAVIODocumentManagementSystem_Backend_Service.Utilities;

namespace SynoRel.Services;

public partial class TimeOffService : ITimeOffService
{
    public async Task<IEnumerable<TimeOffDTO>> GetTimeOffList(int unitId)
    {
        // Both Include/ThenInclude chains are required because the projection below reads
        // at.Type.Name and at.Status.Name; without them those navigations would not be loaded.
        var timeOffs = await _context.LeaveManagementTimeOffs
            .Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Type)
            .Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Status)
            .Where(x => x.UnitId == unitId).ToListAsync();

        // Employee and manager ids are merged and deduplicated so one query resolves every name.
        // For example, requests (employee 5, manager 2) and (employee 2, manager 2) give [5, 2].
        List<int> userIds = timeOffs.Select(t => t.EmployeeId).Concat(timeOffs.Select(t => t.UserId)).Distinct().ToList();

        // This is an inner join, so users with no matching person are left out and later show an
        // empty name. The user id is the dictionary key, so a user id repeated in the join result
        // would make ToDictionaryAsync throw.
        var userData = await _context.UsersViews
            .Join(_context.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user, person })
            .Where(x => userIds.Contains(x.user.Id))
            .Select(x => new { x.user.Id, Person = x.person })
            .ToDictionaryAsync(x => x.Id, x => x.Person);

        // The result is a deferred Select over the in-memory list, so the DTOs are built when the
        // caller enumerates it. Steps counts the actions whose TypeId is not 9; actions of types
        // 1, 9 and 4 give Steps = 2.
        return timeOffs.Select(el => new TimeOffDTO
        {
            Id = el.Id,
            IdAttendanceMonth = el.IdAttendanceMonth,
            UnitId = el.UnitId,
            Profile = el.Profile,
            Date = el.Date,
            PersonId = el.EmployeeId,
            EmployeeName = userData.TryGetValue(el.EmployeeId, out var employeeData) ? employeeData.Names + " " + employeeData.Surname : "",
            Manager = userData.TryGetValue(el.UserId, out var managerData) ? managerData.Names + " " + managerData.Surname : "",
            Request = new TimeOffRequestDTO
            {
                TimeOffRequestId = el.Id,
                PersonId = el.EmployeeId,
                UnitId = el.UnitId,
                AccessTypeChange = false,
                Reason = el.Reason,
                StartDate = el.FechaInicio,
                EndDate = el.FechaFin,
                FirstRange = el.PrimerRango,
                SecondRange = el.SegundoRango,
                Days = el.TotalDias,
                ManagementUserId = el.UserId,
                LeaveManagementTimeOffActions = el.LeaveManagementTimeOffActions.Select(at => new TimeOffActionDTO
                {
                    UnitId = at.UnitId,
                    Profile = at.Profile,
                    PersonId = at.PersonId,
                    TypeId = at.TypeId,
                    StatusId = at.StatusId,
                    UserId = at.UserId,
                    AccessTypeChange = false,
                    TypeName = at.Type.Name,
                    StatusName = at.Status.Name
                }).ToList(),
                Steps = el.LeaveManagementTimeOffActions.Where(at => at.TypeId != 9).Count(),
            }
        });
    }

    /// <summary>
    /// Returns only active actions with TypeId 9 and StatusId 3. Each entry is keyed by the
    /// action's own Id, and checkbox is always false.
    /// </summary>
    public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffSchedulerInfo(int unitId)
    {
        var schedulerInfo = await _context.LeaveManagementActions
            .Where(x => x.UnitId == unitId && x.TypeId == 9 && x.StatusId == 3 && x.IsActive == 1)
            .Select(x => new TimeOffSchedulerDTO
            {
                TimeOffId = x.Id,
                UserId = x.PersonId,
                Start = x.StartDate,
                End = x.EndDate,
                Subject = x.Note,
                TypeId = x.TypeId,
                checkbox = false,
            }).ToListAsync();

        return schedulerInfo;
    }

    public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffManagementSchedulerInfo(int unitId)
    {
        // Takes every active action whose StatusId is not 3, of any type. TimeOffId holds the
        // action's EntityId, while ActionId keeps the action's own Id. Ordering descending on the
        // boolean puts types 6, 7, 8 and 10 first, because true sorts above false.
        var actionsInfo = await _context.LeaveManagementActions
            .Where(x => x.UnitId == unitId && x.StatusId != 3 && x.IsActive == 1)
            .Select(x => new TimeOffSchedulerDTO
            {
                TimeOffId = x.EntityId,
                UserId = x.PersonId,
                Start = x.StartDate,
                End = x.EndDate,
                Subject = x.Note,
                TypeId = x.TypeId,
                checkbox = false,
                ActionId = x.Id
            })
            .OrderByDescending(x => x.TypeId == 6 || x.TypeId == 7 || x.TypeId == 8 || x.TypeId == 10)
            .ToListAsync();

        // GroupBy keeps the source order inside each group, so firstAction is a type 6, 7, 8 or 10
        // action whenever the group contains one. Otherwise it is whichever matching action the
        // database returned first.
        var groupedActions = actionsInfo
            .GroupBy(x => x.TimeOffId)
            .Select(g =>
            {
                var firstAction = g.First();
                // checkbox becomes true only when every action in the group has TypeId 0. The
                // grouped DTO does not carry TypeId itself.
                var allTypesZero = g.All(x => x.TypeId == 0);

                return new TimeOffSchedulerDTO
                {
                    UserId = firstAction.UserId,
                    Start = firstAction.Start,
                    End = firstAction.End,
                    Subject = firstAction.Subject,
                    TimeOffId = firstAction.TimeOffId,
                    checkbox = allTypesZero,
                    ActionId = firstAction.ActionId
                };
            })
            .ToList();

        // The subordinate lookup and the name query run only when at least one grouped entry
        // exists.
        if (groupedActions.Any())
        {
            // Names are resolved only for the user ids returned by Security.GetUserIdSubordinates
            // for this unit. Every other entry gets an empty UserName.
            var userIds = Security.GetUserIdSubordinates(unitId);
            // A left join, so users without a person row are kept. Unlike the other queries here,
            // this one executes synchronously through ToDictionary.
            var usersData = (from users in _context.UsersViews
                             join persons in _context.PersonsViews on users.PersonId equals persons.Id into personGroup
                             from person in personGroup.DefaultIfEmpty()
                             where userIds.Contains(users.Id)
                             select new
                             {
                                 users.Id,
                                 person.Names,
                                 person.Surname
                             }).ToDictionary(x => x.Id, x => new { x.Names, x.Surname });

            foreach (var action in groupedActions)
            {
                // Looks up the entry's UserId, which was filled from the action's PersonId, in the
                // dictionary keyed by user id.
                if (usersData.TryGetValue(action.UserId, out var userData))
                {
                    action.UserName = $"{userData.Names} {userData.Surname}";
                }
                else
                {
                    action.UserName = string.Empty;
                }
            }
        }

        return groupedActions;
    }

    /// <summary>
    /// Mirrors GetTimeOffList but reads the archived tables. Date is set to the moment of
    /// projection rather than a stored value, and IdAttendanceMonth is left unset.
    /// </summary>
    public async Task<IEnumerable<TimeOffDTO>> GetArchivedTimeOffList(int unitId)
    {
        try
        {
            var timeOffs = await _context.LeaveManagementTimeOffArchiveds
                .Include(e => e.LeaveManagementTimeOffActionArchiveds).ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActionArchiveds).ThenInclude(e => e.Status)
                .Where(x => x.UnitId == unitId).ToListAsync();

            // Collects and deduplicates ids exactly as in the live list, so names come from a
            // single query.
            List<int> userIds = timeOffs.Select(t => t.EmployeeId).Concat(timeOffs.Select(t => t.UserId)).Distinct().ToList();

            // The same inner join as in the live list, so archived requests whose user has no
            // person row get empty names.
            var userData = await _context.UsersViews
                .Join(_context.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user, person })
                .Where(x => userIds.Contains(x.user.Id))
                .Select(x => new { UserId = x.user.Id, Person = x.person })
                .ToDictionaryAsync(x => x.UserId, x => x.Person);

            // The projection is deferred, so DateTime.Now is read as each item is enumerated.
            // Steps again excludes actions with TypeId 9.
            return timeOffs.Select(el => new TimeOffDTO
            {
                Id = el.Id,
                UnitId = el.UnitId,
                Profile = el.Profile,
                Date = DateTime.Now,
                PersonId = el.EmployeeId,
                EmployeeName = userData.TryGetValue(el.EmployeeId, out var employeeData) ? employeeData.Names + " " + employeeData.Surname : "",
                Manager = userData.TryGetValue(el.UserId, out var managerData) ? managerData.Names + " " + managerData.Surname : "",
                Request = new TimeOffRequestDTO
                {
                    TimeOffRequestId = el.Id,
                    PersonId = el.EmployeeId,
                    UnitId = el.UnitId,
                    AccessTypeChange = false,
                    Reason = el.Reason,
                    StartDate = el.StartDate,
                    EndDate = el.EndDate,
                    FirstRange = el.FirstRange,
                    SecondRange = el.SecondRange,
                    Days = el.TotalDays,
                    ManagementUserId = el.UserId,
                    LeaveManagementTimeOffActions = el.LeaveManagementTimeOffActionArchiveds.Select(at => new TimeOffActionDTO
                    {
                        UnitId = at.UnitId,
                        Profile = at.Profile,
                        PersonId = at.PersonId,
                        TypeId = at.TypeId,
                        StatusId = at.StatusId,
                        UserId = at.UserId,
                        AccessTypeChange = false,
                        TypeName = at.Type.Name,
                        StatusName = at.Status.Name
                    }).ToList(),
                    Steps = el.LeaveManagementTimeOffActionArchiveds.Where(at => at.TypeId != 9).Count(),
                }
            });

        }
        catch (Exception e)
        {
            // A bare throw rethrows the caught exception with its original stack trace.
            throw;
        }
    }
}
