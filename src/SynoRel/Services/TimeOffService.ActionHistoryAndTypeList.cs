/*
 * Reads time-off data for one unit: the action history of a single time-off request, and every
 * time-off record of a given type. The history query filters actions in the general context, joins
 * each one to its user and then to that user's person, and projects to DTOs inside the database
 * query. The list query loads records with status, type, note and proxies from the custom context,
 * then fetches the matching persons in a second query against the general context and pairs them
 * in memory.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SynoRel.Interfaces;
using SynoRel.DTOs.TimeOff;
using SynoRel.Responses;
using PELVAVIOLeaveManagementDB.Models.ContextCustom;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.TimeOff.TimeOffActions;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<List<TimeOffActionDTO>> GetTimeOffActionHistory(int id, int unitId, int languageId)
        {
            // Both joins are inner joins, so an action whose user or person row is missing is left
            // out of the history.
            var query = await dbContextGeneral.LeaveManagementTimeOffActions
                .Include(e => e.TimeOff)
                .Include(e => e.Type).ThenInclude(e => e.LeaveManagementLeaveTypeTranslations)
                .Include(e => e.Status).ThenInclude(e => e.LeaveManagementTimeOffStatusTranslations)
                .Where(t => t.TimeOffId == id && t.UnitId == unitId)
                .Join(
                    dbContextGeneral.UsersViews,
                    timeOffAction => timeOffAction.UserId,
                    user => user.Id,
                    (timeOffAction, user) => new { timeOffAction, user }
                )
                .Join(
                    dbContextGeneral.PersonsViews,
                    x => x.user.PersonId,
                    person => person.Id,
                    (x, person) => new TimeOffActionJoin
                    {
                        TimeOffAction = x.timeOffAction,
                        Person = person
                    }
                )
                .Select(TimeOffActionMapper.ToDtoProjection())
                .ToListAsync();
            return query;
        }

        public async Task<IEnumerable<TimeOffDTO>> GetAllTimeOffList(int typeId, int unitId, int languageId)
        {
            var timeOffList = await dbContextCustom.LeaveManagementTimeOffs
                .Include(e=>e.Status).ThenInclude(e => e.LeaveManagementTimeOffStatusTranslations)
                .Include(e => e.Type).ThenInclude(e => e.LeaveManagementTimeOffTypeTranslations)
                .Include(e => e.Note)
                .Include(e => e.LeaveManagementTimeOffByProxies)
                .Where(t => t.TypeId == typeId
                    && t.UnitId == unitId)
                .ToListAsync();
            // PersonId is nullable, so this list can hold nulls; the Contains call below becomes
            // an SQL IN filter.
            var personIds = timeOffList.Select(t => t.PersonId).ToList();
            var persons = await dbContextGeneral.PersonsViews
                .Where(p => personIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
            // Select is deferred, so ToDTO runs each time the caller enumerates the result, not
            // here.
            var timeOffDTOs = timeOffList.Select(t =>
            {
                // A null PersonId is looked up as -1, which finds no person unless one has Id -1,
                // so ToDTO then gets a null person.
                var person = persons.ContainsKey(t.PersonId ?? -1) ? persons[t.PersonId ?? -1] : null;
                return t.ToDTO(person);
            });
            return timeOffDTOs;
        }
    }
}
