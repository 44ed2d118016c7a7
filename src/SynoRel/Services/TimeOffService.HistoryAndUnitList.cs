/*
 * Reads time-off records for two views: one request's history and the list for a unit. The history
 * path loads one record with its actions' type and status translations. It then resolves the
 * requesting and approving persons through user-to-person joins and passes them, with the language
 * id, to the history DTO. The unit path loads matching and unit-less records and pairs each with a
 * person from an in-memory dictionary.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SynoRel.Context;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOffAction;
using SynoRel.DTOs.TimeOffStatusHistory;
using SynoRel.DTOs.SharedDTO;
using SynoRel.Interfaces;
using SynoRel.Utilities;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;
using PELVAVIOAuthenticatorDB.Models;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<TimeOffHistoryDTO?> GetTimeOffHistory(int id,int languageId)
        {
            // Both includes start from the actions, so each action arrives with its type and
            // status, each with its translations loaded.
            var timeOffData = await _LeaveManagementContext.LeaveManagementTimeOffs
                .Where(e => e.Id == id)
                .Include(t => t.LeaveManagementTimeOffActions)
                    .ThenInclude(ta => ta.Type)
                        .ThenInclude(t => t.LeaveManagementLeaveTypeTranslations)
                .Include(t => t.LeaveManagementTimeOffActions)
                    .ThenInclude(ta => ta.Status)
                        .ThenInclude(s => s.LeaveManagementTimeOffStatusTranslations)
                .FirstOrDefaultAsync();

            if (timeOffData == null)
                return null;

            // EmployeeId is matched as a user id, and the join maps it to that user's person; the
            // result is null when no user or person matches.
            var personRequest = await _LeaveManagementContext.UsersViews
                .Where(u => u.Id == timeOffData.EmployeeId)
                .Join(_LeaveManagementContext.PersonsViews,
                    user => user.PersonId,
                    person => person.Id,
                    (user, person) => person)
                .FirstOrDefaultAsync();

            // The same join runs on UserId for the approver, which is also null when unmatched.
            var personApprover = await _LeaveManagementContext.UsersViews
                .Where(u => u.Id == timeOffData.UserId)
                .Join(_LeaveManagementContext.PersonsViews,
                    userView => userView.PersonId,
                    person => person.Id,
                    (userView, person) => person)
                .FirstOrDefaultAsync();

            var timeOffHistory = new TimeOffHistoryDTO(timeOffData,personApprover,personRequest,languageId);

            return timeOffHistory;
        }

        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffsByUnitId(int unitId)
        {
            // Rows with no unit are returned for every unitId, so unitId 5 yields rows whose
            // UnitId is 5 or null.
            var timeOffsData = await _LeaveManagementContext.LeaveManagementTimeOffs
                .Where(t => t.UnitId == null || t.UnitId == unitId)
                .ToListAsync();

            // Every person is loaded into memory, and ToDictionaryAsync throws if two persons
            // share an Id.
            var profilesDictionary = await _LeaveManagementContext.PersonsViews
                 .ToDictionaryAsync(p => p.Id!, p => p);

            // Select is deferred, so DTOs are rebuilt from the loaded lists each time the result
            // is enumerated.
            var timeOffDTOs = timeOffsData.Select(to =>
            {
                // EmployeeId is looked up directly among person ids; on a miss, Person stays null
                // and the DTO receives null.
                profilesDictionary.TryGetValue(to.EmployeeId, out var Person);

                return new TimeOffDTO(to, Person);
            });

            return timeOffDTOs;
        }
    }
}
