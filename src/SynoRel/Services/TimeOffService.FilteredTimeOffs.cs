/*
 * Loads a unit's time-off records with their actions. It can narrow them to records whose most
 * recent action has a given type, and to one employee. It then fetches the person record for every
 * employee and user id in one joined query, maps each record through MapToTimeOffDTO, and orders
 * the results by start date, newest first.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using SynoRel.DataGetters;
using SynoRel.DataGetters.Interfaces;
using SynoRel.DTOs.Common;
using SynoRel.DTOs.Common.FilterDTOs;
using SynoRel.DTOs.LeaveOverview;
using SynoRel.DTOs.LeaveTypeOverview;
using SynoRel.DTOs.TimeOff;
using SynoRel.Helper.ExceptionHandling;
using SynoRel.Interfaces;
using SynoRel.Services.Leave_Balances;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffsAsync(int unitId, int? typeId = null, int? employeeId = null)
        {
            var query = _context.LeaveManagementTimeOffs
                .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Status)
                .Where(x => x.UnitId == unitId);

            if (typeId.HasValue)
            {
                // Only the latest action by CreationDate is compared, so a record whose matching
                // type sits on an older action, or that has no actions, is dropped.
                query = query.Select(x => new
                {
                    TimeOff = x,
                    LatestAction = x.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()
                })
                        .Where(x => x.LatestAction != null && x.LatestAction.TypeId == typeId)
                        .Select(x => x.TimeOff);
            }

            if (employeeId.HasValue)
            {
                query = query.Where(e => ((int?)e.EmployeeId) == employeeId);
            }

            var timeOffs = await query.ToListAsync();

            // An empty result returns early, so the person lookup never runs.
            if (!timeOffs.Any()) return [];

            // Employee and user ids are merged and deduplicated, so a record entered by its own
            // employee contributes one id.
            var userIds = timeOffs.SelectMany(t => new[] { t.EmployeeId, t.UserId }).Distinct().ToList();

            // Users without a joined person row are absent from the dictionary.
            var userData = await (from user in _context.UsersViews
                                  join person in _context.PersonsViews on user.PersonId equals person.Id
                                  where userIds.Contains(user.Id)
                                  select new
                                  {
                                      user.Id,
                                      Person = person
                                  }).ToDictionaryAsync(x => x.Id, x => x.Person);

            // Sorting runs in memory on the mapped StartDate.
            return timeOffs.Select(t => MapToTimeOffDTO(t, userData)).OrderByDescending(x => x.StartDate);

        }
    }
}
