using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs;
using SynoRel.DTOs.EmployeeTimeOffDays;
using SynoRel.Interfaces;

namespace SynoRel.Services;

/// <summary>
/// Service class for managing employee time off days and gathering leave management data from the database
/// </summary>
/// <remarks>
/// The EmployeeList method retrieves the employees of a specific unit ID, ordered by name.
///
/// The EmployeeTimeOffDaysList method retrieves a list of employee time off days for a specific unit ID and year.
///
/// This service class uses a private field to access the database context which allows it to interact with the database.
/// </remarks>
public partial class TimeOffService : ITimeOffService
{
    /// <summary>
    /// Retrieves a list of employees based on the specified unit ID.
    /// </summary>
    /// <param name="unitId">The ID of the unit to retrieve employees from.</param>
    /// <param name="signal">An optional cancellation token; the query does not observe it.</param>
    /// <returns>An enumerable collection of UtilityDTO_Int representing the employees.</returns>
    public async Task<IEnumerable<UtilityDTO_Int>> EmployeeList(int unitId, CancellationToken signal = default)
    {
        // The inner join keeps only users that have a matching person row, so users without
        // personal details are left out. A null FirstName or LastName follows the database's
        // concatenation rules.
        var list = await _context.UsersViews
            .Where(user => user.UnitId == unitId)
            .Join(
                _context.PersonsViews,
                user => user.PersonId,
                person => person.Id,
                (user, person) => new
                {
                    user,
                    person
                })
            .Select(x => new UtilityDTO_Int
            {
                Id = x.user.Id,
                Name = x.person.FirstName + " " + x.person.LastName
            }).ToListAsync()
            .ConfigureAwait(false);

        // Sorting happens in memory after the query has run, using the default string comparer.
        // Because Name starts with the first name, employees sort by first name. For example, "Ann
        // Zed" comes before "Bob Abel". An empty unit returns an empty sequence.
        return list.OrderBy(x => x.Name);
    }

    /// <summary>
    /// Retrieves the list of employee time off days for a specific unit ID and year.
    /// </summary>
    /// <param name="unitId">The ID of the unit to filter the employee time off days by.</param>
    /// <param name="year">The year to filter the employee time off days by.</param>
    /// <param name="signal">An optional cancellation token; the query does not observe it.</param>
    /// <returns>An enumerable collection of EmployeeTimeOffDaysDTO objects representing the employee time off days.</returns>
    public async Task<IEnumerable<EmployeeTimeOffDaysDTO>> EmployeeTimeOffDaysList(int unitId, int year, CancellationToken signal = default)
    {
        // Both joins are inner joins, so an allowance row appears only when its employee exists in
        // UsersViews and that user's person exists in PersonsViews. The mapper call sits in the
        // final projection, where EF Core may run it on the client after fetching both entities.
        var employeeTimeOffList = await _context.LeaveManagementEmployeeTimeOffDays
            .Where(employeeTimeOffDay => employeeTimeOffDay.UnitId == unitId && employeeTimeOffDay.Year == year)
            .Join(
                _context.UsersViews,
                employeeTimeOffDay => employeeTimeOffDay.EmployeeId,
                user => user.Id,
                (employeeTimeOffDay, user) => new
                {
                    employeeTimeOffDay,
                    user
                })
            .Join(
                _context.PersonsViews,
                x => x.user.PersonId,
                person => person.Id,
                (x, person) => EmployeeTimeOffDaysMapper.ToDTO(x.employeeTimeOffDay, person))
            .ToListAsync()
            .ConfigureAwait(false);

        return employeeTimeOffList;
    }
}
