/*
 * Looks up one employee time-off day record by its id within a unit, then returns it mapped
 * together with the employee's person details.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.Interfaces;
using NorveLin.DTOs.EmployeeTimeOffDays;
using System;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        public async Task<EmployeeTimeOffDaysDTO> GetEmployeeTimeOffDaysAsync(int timeoffConfigId, int unitId)
        {
            // Both joins are inner joins, so a record whose employee lacks a matching user or
            // person row is dropped rather than half-filled.
            var result = await _dbContext.LeaveManagementEmployeeTimeOffDays
                .Where(x => x.Id == timeoffConfigId && x.UnitId == unitId)
                .Join(_dbContext.UsersViews,
                      employeeTimeOffDay => employeeTimeOffDay.EmployeeId,
                      user => user.Id,
                      (employeeTimeOffDay, user) => new { employeeTimeOffDay, user })
                .Join(_dbContext.PersonsViews,
                      x => x.user.PersonId,
                      person => person.Id,
                      (x, person) => EmployeeTimeOffDaysMapper.ToDTO(x.employeeTimeOffDay, person))
                .FirstOrDefaultAsync();

            // Null when no record matches both the id and the unit.
            return result;
        }
    }
}
