/*
 * Reads a unit's users and leave-management time-off records, pairing each user with the person
 * row joined on PersonId to get names. The first method returns id and name pairs; the second
 * loads time-offs with their actions, then fetches the persons for all involved ids in one query
 * and passes that lookup to each TimeOffDTO.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorveLin.DTOs;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<IEnumerable<UtilityDTO_Int>> GetAllUsersByUnitId(int unitId)
        {
            // Name is first and last name joined by a single space.
            var data = await _dbContext.UsersViews
                .Where(user => user.UnitId == unitId)
                .Join(
                  _dbContext.PersonsViews,
                  user => user.PersonId,
                  person => person.Id,
                  (user, person) => new { user, person })
                .Select(x => new UtilityDTO_Int
                {
                    Id = x.user.Id,
                    Name = x.person.FirstName + " " + x.person.LastName
                })
                .ToListAsync();

            // Sorting runs in memory after ToListAsync, and the returned sequence is ordered
            // lazily when enumerated.
            return
                data
                .OrderBy(x => x.Name);
        }

        public async Task<IEnumerable<TimeOffDTO>> GetAllLeaveManagementTimeOffs(int unitId)
        {
            // Include is repeated so ThenInclude can load both Type and Status of every action.
            var list = await _dbContext.LeaveManagementTimeOffs
                .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Status)
                .Where(e => e.UnitId == unitId)
                .ToListAsync();

            // Returning here skips the person query when the unit has no time-offs.
            if (!list.Any())
                return new List<TimeOffDTO>();

            // Collect all user IDs involved
            var userIds = list
                .Select(t => t.EmployeeId)
                .Concat(list.Select(t => t.UserId))
                .Distinct()
                .ToList();

            // Fetch users and their persons only once
            var userData = await _dbContext.UsersViews
                .Join(_dbContext.PersonsViews,
                    user => user.PersonId,
                    person => person.Id,
                    (user, person) => new { user, person })
                .Where(x => userIds.Contains(x.user.Id))
                .Select(x => new { x.user.Id, Person = x.person })
                .ToDictionaryAsync(x => x.Id, x => x.Person);

            // Rows are ordered newest StartDate first.
            return list
                .Select(t => new TimeOffDTO(t, userData))
                .OrderByDescending(x => x.StartDate);
        }
    }
}
