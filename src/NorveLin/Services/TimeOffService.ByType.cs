/*
 * Loads a unit's time-off records whose latest action has the given type, batch-resolves the
 * people behind their employee and user ids, and maps each record to a DTO, newest start date
 * first.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;

namespace NorveLin.Services;

public partial class TimeOffService : ITimeOffService
{
    public async Task<IEnumerable<TimeOffDTO>> GetTimeOffsAsync(int unitId, int typeId)
    {
        // Only the latest action by CreationDate is tested, so earlier actions of that type don't
        // count.
        var rawSelection = await _dbContext.LeaveManagementTimeOffs
            .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Type)
            .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Status)
            .Where(x => x.UnitId == unitId && 
                        x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault().TypeId == typeId)
            .ToListAsync();

        // Skips the person lookup when nothing matched.
        if(!rawSelection.Any())
        {
            return new List<TimeOffDTO>();
        }

        // Both id kinds are merged so one query fetches every person.
        var userIds = rawSelection.Select(t => t.EmployeeId).Concat(rawSelection.Select(t => t.UserId)).Distinct()
            .ToList();

        var userData = await _dbContext.UsersViews
            .Join(_dbContext.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new {user, person})
            .Where(x => userIds.Contains(x.user.Id))
            .Select(x => new { x.user.Id, Person = x.person })
            .ToDictionaryAsync(x => x.Id, x => x.Person);

        // Sorting is deferred until the caller enumerates.
        return rawSelection.Select(x => new TimeOffDTO(x, userData)).OrderByDescending(x => x.StartDate);
    }
    
}
