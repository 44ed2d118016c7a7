/*
 * Reads leave data through the shared _context for two lookups. One fetches a unit's employee
 * time-off-days record by id and maps it with the person reached through the users view. The other
 * lists requests with status 2 that await a given authorizer. It gives each request the
 * authorizer's used time-off, then fills requester and authorizer names from one dictionary query
 * keyed by user id.
 */
using Microsoft.EntityFrameworkCore;
using SynoRel.Context;
using SynoRel.DTOs.EmployeeTimeOffDays;
using SynoRel.DTOs.TimeOff;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;



namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {

        public async Task<EmployeeTimeOffDaysDTO> GetEmployeeTimeOffDayAsync(int timeoffConfigId, int unitId)
        {
            // Both joins are inner, so a record whose user or person row is missing gives null,
            // the same as no record at all.
            var employeeTimeOffDay = await _context.LeaveManagementEmployeeTimeOffDays
            .Where(x => x.Id == timeoffConfigId && x.UnitId == unitId)
            .Join(
                _context.UsersViews,
                employeeTimeOffDay => employeeTimeOffDay.EmployeeId,
                user => user.Id,
                (employeeTimeOffDay, user) => new { employeeTimeOffDay, user })
            .Join(
                _context.PersonsViews,
                x => x.user.PersonId,
                person => person.Id,
                (x, person) => EmployeeTimeOffDaysMapper.ToDTO(x.employeeTimeOffDay, person)
            ).FirstOrDefaultAsync();

            return employeeTimeOffDay;
        }

        public async Task<IEnumerable<TimeOffDTO>> GetPendingTimeOffUnitAsync(int employeeId)
        {

            var unitsTimeOff = await _context.LeaveManagementTimeOffs
            .Where(x => x.AuthorizedEmployeeId == employeeId && x.EmployeeAuthorizationStatus == 2)
            .ToListAsync();

            var employeeOwnTimeOff = await _context.LeaveManagementEmployeeTimeOffDays
                .FirstOrDefaultAsync(x => x.EmployeeId == employeeId);

            // Used time-off falls back to 0 when the authorizer has no time-off-days record.
            var timeOffs = unitsTimeOff.Select(x => TimeOffMapper.ToDTO(x, employeeOwnTimeOff?.UsedTimeOff ?? 0)).ToList();
            if (employeeOwnTimeOff != null)
            {
                timeOffs = unitsTimeOff.Select(x => TimeOffMapper.ToDTO(x, employeeOwnTimeOff.UsedTimeOff)).ToList();
            }

            int? personId = null;

            if (employeeOwnTimeOff != null)
            {
                // The person id is only checked for null, to decide whether the authorizer's own
                // id joins the name lookup.
                personId = await _context.UsersViews
                    .Where(x => x.Id == employeeOwnTimeOff.EmployeeId)
                    .Select(x => x.PersonId)
                    .FirstOrDefaultAsync();

            }

            // For example, requests from users 7, 7 and 9 and authorizer 3 give ids [7, 9, 3].
            var employeeIds = timeOffs.Select(t => t.employeeId)
                .Concat(personId == null ? new int[0] : new[] { employeeOwnTimeOff.EmployeeId })
                .Distinct()
                .ToList();

            // People are keyed by user id, the id the requests carry, through the users view.
            var people = await _context.UsersViews
                .Where(u => employeeIds.Contains(u.Id))
                .Join(_context.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user.Id, person })
                .ToDictionaryAsync(x => x.Id, x => x.person);

            // Ids with no matching person leave that name unset. Found names are the four name
            // parts joined by single spaces.
            foreach (var timeOff in timeOffs)
            {
                if (people.TryGetValue(timeOff.employeeId, out var person))
                {
                    timeOff.employeeName = $"{person.FirstName} {person.SecondName} {person.FirstLastName} {person.SecondLastName}";
                }

                if (people.TryGetValue(timeOff.authorizedEmployeeId, out var authorizedPerson))
                {
                    timeOff.authorizedEmployeeName = $"{authorizedPerson.FirstName} {authorizedPerson.SecondName} {authorizedPerson.FirstLastName} {authorizedPerson.SecondLastName}";
                }
            }

            return timeOffs;
        }
    }
}
