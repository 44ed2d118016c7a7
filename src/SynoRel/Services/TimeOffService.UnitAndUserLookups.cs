/*
 * Reads leave requests and leave types for a unit and pairs each request's employee and user ids
 * with person records. Each request query eagerly loads the request's actions with their type and
 * status. It then gathers the distinct employee and user ids and resolves them in one join of the
 * users view to the persons view, keyed by user id. GetAllTimeOffByUnit and GetAllLeaveTypeByUnit
 * use the shared _context field, while the per-employee and by-id lookups open a tenant context
 * for the unit. Except in GetAllTimeOffByUnit, caught exceptions come back as an empty list or
 * null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using SynoRel.DTOs;
using SynoRel.DTOs.TimeOff.Requests;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOff.TimeOffStatus;
using SynoRel.DTOs.TimeOffBalance;
using SynoRel.Interfaces;
using SynoRel.QueryParameters;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.TimeOff.Requests.Update;
using DevExpress.XtraReports.Web.ClientControls;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIOAuthenticatorDB.Enums;
using SynoRel.DTOs.TimeOff.TimeOffActions;
using PELVAVIOLeaveManagementDB.Models.DocumentManagement;
using PELVAVIODocumentManagementSystem_Backend_Service.DTOs.Documents;
using SynoRel.DTOs.TimeOff.Requests.Create;
using PELVAVIODocumentManagementSystem_Backend_Service.Services;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<IEnumerable<TimeOffDTO>> GetAllTimeOffByUnit(int unitId)
        {
            // Both Include/ThenInclude pairs are needed so each loaded action has its Type and its
            // Status populated.
            List<LeaveManagementTimeOff> timeOffByUnit = await _context.LeaveManagementTimeOffs
                .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Type)
                .Include(e => e.LeaveManagementTimeOffActions)
                .ThenInclude(e => e.Status)
                .Where(e => e.UnitId == unitId)
                .ToListAsync();

            // Returning early skips the person lookup when the unit has no requests.
            if (!timeOffByUnit.Any())
                return new List<TimeOffDTO>();

            // One id list covers both roles, so an id that appears as both employee and user is
            // fetched once; requests with (EmployeeId 5, UserId 9) and (5, 5) give [5, 9].
            List<int> userIds = timeOffByUnit
                .Select(t => t.EmployeeId)
                .Concat(timeOffByUnit.Select(t => t.UserId))
                .Distinct()
                .ToList();

            // The id list becomes an IN filter in one query; a user id with no joined person row
            // is simply absent from the dictionary.
            Dictionary<int, PersonsView> userData = await _context.UsersViews
                .Join(
                    _context.PersonsViews,
                    user => user.PersonId,
                    person => person.Id,
                    (user, person) => new { user, person }
                )
                .Where(ep => userIds.Contains(ep.user.Id))
                .Select(x => new { x.user.Id, Person = x.person })
                .ToDictionaryAsync(x => x.Id, x => x.Person);


            // Every request's UserId and EmployeeId must be in userData, or the indexer throws
            // KeyNotFoundException; the projection and ordering are deferred and run when the
            // caller enumerates the result.
            var timeOff = timeOffByUnit.Select(t => new TimeOffDTO(t, userData[t.UserId], userData[t.EmployeeId])).OrderByDescending(x => x.StartDate);
            return timeOff;
        }

        public async Task<IEnumerable<UtilityDTO_Int>> GetAllLeaveTypeByUnit(int unitId)
        {
            try
            {
                // Distinct leave types found on any action of the unit's requests; actions without
                // a type are filtered out first, which is why a.Type! holds.
                List<UtilityDTO_Int> leaveTypeByUnit = await _context.LeaveManagementTimeOffs
                    .Where(t => t.UnitId == unitId)
                    .SelectMany(t => t.LeaveManagementTimeOffActions)
                    .Where(a => a.Type != null)
                    .Select(a => new UtilityDTO_Int { Id = a.Type!.Id, Name = a.Type.Name })
                    .Distinct()
                    .ToListAsync();

                var leaveTypes = await _context.LeaveManagementLeaveTypes.Select(e => new UtilityDTO_Int() { Id = e.Id, Name = e.Name }).ToListAsync();
                // Every configured leave type not yet listed is appended, so the result holds all
                // leave types with the unit's used ones first; used [3] and all [1, 2, 3] give [3,
                // 1, 2].
                foreach (var item in leaveTypes)
                {
                    if (!leaveTypeByUnit.Any(e => e.Id == item.Id))
                        leaveTypeByUnit.Add(item);
                }

                return leaveTypeByUnit;
            }
            catch
            {
                // Any exception while querying yields an empty list instead of propagating.
                return [];
            }
        }

        public async Task<IEnumerable<TimeOffDTO>> GetTimeOffByUserId(int unitId, int employeeId)
        {
            // This local context for the unit's tenant database hides the _context field, so every
            // query below and GetByEmployeeAsync run against it.
            await using LeaveManagementContext _context = new(_connectionOptions.TenantDBContext(unitId));

            try
            {
                // The balance is read through the same tenant context before the requests are
                // loaded.
                var timeOffBalance = await GetByEmployeeAsync(employeeId, unitId, _context);

                List<LeaveManagementTimeOff> timeOffByUser = await _context.LeaveManagementTimeOffs
                    .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Type)
                    .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Status)
                    .Where(e => e.UnitId == unitId && e.EmployeeId == employeeId)
                    .ToListAsync();

                // Same id gathering as in GetAllTimeOffByUnit, limited to this employee's
                // requests.
                List<int> userIds = timeOffByUser
                    .Select(t => t.EmployeeId)
                    .Concat(timeOffByUser.Select(t => t.UserId))
                    .Distinct()
                    .ToList();

                Dictionary<int, PersonsView> userData = await _context.UsersViews
                    .Join(
                        _context.PersonsViews,
                        user => user.PersonId,
                        person => person.Id,
                        (user, person) => new { user, person }
                    )
                    .Where(ep => userIds.Contains(ep.user.Id))
                    .Select(x => new { x.user.Id, Person = x.person })
                    .ToDictionaryAsync(x => x.Id, x => x.Person);

                // Used days, for example 7 of a 20-day total. If no balance is found, or the value
                // is null, the result is null. The same value is set on every request of the
                // employee.
                var days = timeOffBalance?.TotalDaysUsed;

                // Dates, business days and observation come from each request's most recent action
                // by CreationDate, or null when it has no actions. AnswerCount counts the actions
                // after the first: 3 actions give 2, none gives -1.
                IEnumerable<TimeOffDTO> timeOff = timeOffByUser.Select(x => new TimeOffDTO
                {
                    Id = x.Id,
                    UnitId = x.UnitId,
                    Description = x.Description,
                    StartDate = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.StartDate,
                    EndDate = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.EndDate,
                    BusinessDaysOff = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.BusinessDaysOff,
                    AnswerCount = x.LeaveManagementTimeOffActions.Count() - 1,
                    Observation = x.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault()?.Observation,
                    Employee = new UtilityDTO_Int { Id = x.EmployeeId, Name = $"{userData[x.EmployeeId].FirstName} {userData[x.EmployeeId].LastName}" },
                    UsedDays = days
                });

                return timeOff;
            }
            catch
            {
                return [];
            }
            finally { await _context.DisposeAsync(); }
        }

        public async Task<TimeOffDTO?> GetTimeOffById(int unitId, int id)
        {
            await using LeaveManagementContext _context = new(_connectionOptions.TenantDBContext(unitId));

            try
            {
                // Matching on both unit and id means an id stored under another unit returns null.
                LeaveManagementTimeOff? timeOffData = await _context.LeaveManagementTimeOffs
                    .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Type)
                    .Include(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Status)
                    .FirstOrDefaultAsync(e => e.UnitId == unitId && e.Id == id);

                if (timeOffData == null)
                    return null;

                // When the employee is also the user, the array collapses to a single id.
                IEnumerable<int> userIds = new[] { timeOffData.EmployeeId, timeOffData.UserId }.Distinct();

                Dictionary<int, PersonsView> userData = await _context.UsersViews
                    .Join(_context.PersonsViews,
                        user => user.PersonId,
                        person => person.Id,
                        (user, person) => new { user, person })
                    .Where(ep => userIds.Contains(ep.user.Id))
                    .Select(x => new { x.user.Id, x.person })
                    .ToDictionaryAsync(x => x.Id, x => x.person);

                // The user's person is passed before the employee's; both ids must be in userData,
                // otherwise the indexer throws and the catch turns it into null.
                TimeOffDTO timeOff = new(timeOffData, userData[timeOffData.UserId], userData[timeOffData.EmployeeId]);

                return timeOff;
            }
            catch
            {
                return null;
            }
            finally { await _context.DisposeAsync(); }
        }
    }
}
