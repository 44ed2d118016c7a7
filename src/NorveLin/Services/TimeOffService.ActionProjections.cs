/*
 * Loads the action history of time-offs and maps it to DTOs. Each action is joined to its user
 * view row and that user's person row, then turned into a DTO by the shared TimeOffActionMapper
 * projection. One query lists every action of a single time-off within a unit. The other keeps,
 * per time-off in a unit, the highest-Order action when it is an approval, then builds summary
 * entries for those time-offs without a substitution.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using NorveLin.DTOs;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOff.TimeOffActions;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Both the time-off id and the unit must match, so an unknown id or a wrong unit gives an
        /// empty list rather than null.
        /// </summary>
        public async Task<List<TimeOffActionDTO>> GetTimeOffActionsForTimeOffAsync(int id, int unitId)
        {
            // Both joins are inner joins: an action whose UserId has no UsersViews row, or whose
            // user has no PersonsViews row, is left out of the result.
            var res = await _dbContext.LeaveManagementTimeOffActions
                .Include(e => e.TimeOff)
                .Include(e => e.Type).ThenInclude(e => e.LeaveManagementLeaveTypeTranslations)
                .Include(e => e.Status).ThenInclude(e => e.LeaveManagementTimeOffStatusTranslations)
                .Where(t => t.TimeOffId == id && t.UnitId == unitId)
                .Join(
                    _dbContext.UsersViews,
                    timeOffAction => timeOffAction.UserId,
                    user => user.Id,
                    (timeOffAction, user) => new { timeOffAction, user }
                )
                .Join(
                    _dbContext.PersonsViews,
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

            // Nothing is sorted here, so the list comes back in whatever order the database
            // returns.
            return res;
        }
        /// <summary>
        /// Builds one entry per approved time-off of the unit (its latest action has status 2) that
        /// has no substitution row.
        /// </summary>
        public async Task<List<SimpleApprovedTimeOffsDTO>> GetSubtitutedApprovedTimeOffsForUserAsync(int unitId)
        {
            // The same projection as the single-time-off query, on each of the unit's latest
            // actions that is an approval.
            var resActions = await _dbContext.LeaveManagementTimeOffActions
                            .Include(e => e.TimeOff)
                            .Include(e => e.Type).ThenInclude(e => e.LeaveManagementLeaveTypeTranslations)
                            .Include(e => e.Status).ThenInclude(e => e.LeaveManagementTimeOffStatusTranslations)
                            .Where(t => t.UnitId == unitId && t.StatusId == (int)TimeOffStatus.Approved && t.Order == t.TimeOff.LeaveManagementTimeOffActions.Max(a => a.Order))
                            .Join(
                                _dbContext.UsersViews,
                                timeOffAction => timeOffAction.UserId,
                                user => user.Id,
                                (timeOffAction, user) => new { timeOffAction, user }
                            )
                            .Join(
                                _dbContext.PersonsViews,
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

            var res = new List<SimpleApprovedTimeOffsDTO>();
            // If two approved actions of one time-off share the highest Order, both pass the
            // filter and the time-off gets two entries.
            foreach (var elem in resActions)
            {
                // This is a separate, synchronous query for each action. A single substitution row
                // with the same TimeOffId is enough to drop the time-off.
                var subsTimeOff = _dbContext.LeaveManagementSubstitutions.FirstOrDefault(x => x.TimeOffId == elem.TimeOffId);
                if (subsTimeOff is not null) continue;

                // The substituted user is the User of the projected action, so it is whoever
                // performed the latest, approving action. The dates come from the same DTO.
                var toAdd = new SimpleApprovedTimeOffsDTO()
                {
                    Id = elem.TimeOffId,
                    UnitId = unitId,
                    SubstitutedUser = new UtilityDTO_Int
                    {
                        Id = elem.User.Id,
                        Name = elem.User.Name
                    },
                    startDate = elem.StartDate,
                    endDate = elem.EndDate,
                };
                res.Add(toAdd);
            }

            // An empty list means the unit has no approved time-offs left without a substitution.
            return res;
        }
    }
}
