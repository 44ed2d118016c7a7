/*
 * Loads a unit's time-off records with their actions, optionally narrowed by the type of each
 * record's latest action and by employee. It then fetches person details for every employee and
 * requesting user in one second query. Finally it maps each record to a DTO, newest start date
 * first. When the first query finds nothing, the person lookup is skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.Persons;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.User;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {

        public async Task<IEnumerable<TimeOffDTO>> GetActiveTimeOffs(int unitId, int? typeId = null, int? employeeId = null)
        {
            // Each record's actions come with their type and status navigations, and only records
            // of the given unit are kept.
            var query = _dbContext.LeaveManagementTimeOffs
                .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Status)
                .Where(x => x.UnitId == unitId);

            if (typeId.HasValue)
            {
                // Only the latest action by CreationDate counts. A record whose older action
                // matches typeId but whose newest does not is dropped. A record with no actions is
                // always dropped here.
                query = query
                    .Select(x => new
                    {
                        TimeOff = x,
                        LatestAction = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()
                    })
                    .Where(x => x.LatestAction != null && x.LatestAction.TypeId == typeId)
                    .Select(x => x.TimeOff);
            }

            if (employeeId.HasValue)
            {
                query = query.Where(e => e.EmployeeId == employeeId);
            }

            var timeOffs = await query.ToListAsync();

            // Returning early skips the person query when nothing matched.
            if (!timeOffs.Any())
            {
                return Enumerable.Empty<TimeOffDTO>();
            }

            // Both ids of every record go into one list, and Distinct removes repeats: employee 5
            // entered by user 5 yields just [5].
            var userIds = timeOffs
                .SelectMany(t => new[] { t.EmployeeId, t.UserId })
                .Distinct()
                .ToList();

            // Users are joined to persons by PersonId and keyed by user id. An id with no user or
            // person row is missing from the dictionary, so its DTO gets null.
            var userData = await _dbContext.UsersViews
                .Join(
                    _dbContext.PersonsViews,
                    user => user.PersonId,
                    person => person.Id,
                    (user, person) => new { user, person }
                )
                .Where(x => userIds.Contains(x.user.Id))
                .Select(x => new
                {
                    x.user.Id,
                    Person = x.person
                })
                .ToDictionaryAsync(x => x.Id, x => x.Person);

            // Sorting happens in memory on the mapped DTOs. The outer Select is deferred, so
            // mapping runs when the caller enumerates the result.
            return timeOffs.Select(t => new TimeOffDTO
            {
                Id = t.Id,
                UnitId = t.UnitId,
                YearId = t.YearId,
                LeaveId = t.LeaveId,
                EmployeeId = t.EmployeeId,
                UserId = t.UserId,
                StartDate = t.StartDate,
                EndDate = t.EndDate,
                NumberOfDays = t.NumberOfDays,
                HijriStartDate = t.HijriStartDate,
                HijriEndDate = t.HijriEndDate,
                CreationDate = t.CreationDate,
                Employee = userData.TryGetValue(t.EmployeeId, out var employee) ? employee : null,
                User = userData.TryGetValue(t.UserId, out var user) ? user : null,
                LeaveManagementTimeOffActions = t.LeaveManagementTimeOffActions.Select(action => new TimeOffActionDTO()
                {
                    Id = action.Id,
                    TimeOffId = action.TimeOffId,
                    ApproveActionId = action.ApproveActionId,
                    StatusId = action.StatusId,
                    TypeId = action.TypeId,
                    ReasonId = action.ReasonId,
                    Reason = action.Reason,
                    Description = action.Description,
                    CreationDate = action.CreationDate,
                    CreatedById = action.CreatedById,
                    StartDate = action.StartDate,
                    EndDate = action.EndDate,
                    NumberOfDays = action.NumberOfDays,
                    HijriStartDate = action.HijriStartDate
                })
            })
                .OrderByDescending(x => x.StartDate);
        }
    }
}
