using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Gets a list of time offs based on the unit ID
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffByUnitIdAsync(int unitId)
        {
            // Query time offs by unit ID
            List<LeaveManagementTimeOff> timeOffs = await _dbContext.LeaveManagementTimeOffs
                                                            .Include(e => e.LeaveManagementTimeOffActions)
                                                            .ThenInclude(e => e.Type)
                                                            .Include(e => e.LeaveManagementTimeOffActions)
                                                            .ThenInclude(e => e.Status)
                                                            .Where(e => e.UnitId == unitId)
                                                            .ToListAsync();

            // Gets a list of distinct "UserIds" from time offs
            List<int> userIds = timeOffs.Select(t => t.EmployeeId).Concat(timeOffs.Select(t => t.UserId)).Distinct().ToList();

            // User names and complete names
            Dictionary<int, PersonsView> userData = await _dbContext.UsersViews
                .Join(_dbContext.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user, person })
                .Where(d => userIds.Contains(d.user.Id))
                .Select(x => new { x.user.Id, Person = x.person })
                .ToDictionaryAsync(x => x.Id, x => x.Person);

            // Map the query to the DTO using LINQ
            return timeOffs.Select(t => new TimeOffDTO(t, userData.GetValueOrDefault(t.EmployeeId), userData.GetValueOrDefault(t.UserId)));
        }

        /// <summary>
        /// Gets a list of time off for the schedule based on the unit ID
        /// </summary>
        public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffSchedulerByUnitIdAsync(int unitId)
        {
            // Query of unit time offs mapped to the schedule DTO
            List<TimeOffSchedulerDTO> timeOffs = await _dbContext.LeaveManagementTimeOffs
                .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Status)
                .Where(e => e.UnitId == unitId)
                .Select(t => new TimeOffSchedulerDTO(t))
                .ToListAsync();

            // The list is already materialized, so callers can enumerate it more than once without
            // running the query again. A unit with no time-off records yields an empty list, not
            // null. Unlike the unit listing above, no employee or requester person details are
            // attached here.
            return timeOffs;
        }
    }
}
