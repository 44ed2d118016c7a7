/*
 * Reads employee data for leave management: each employee's count of used paid days off for a
 * year, and employee records built by joining user and person views. GetAllEmployees and
 * GetByIdAsync both start from the shared GetEmployeeQuery projection and add filters to it, so
 * the work runs in the database. GetAllEmployees returns the query without running it, so it
 * executes only when the caller enumerates it.
 */
using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs.Employee;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public class EmployeeService(IApplicationDbContext dbContext) : IEmployeeService
    {
        private readonly IApplicationDbContext _dbContext = dbContext;

        public async Task<int> GetUsedPaidDaysOff(int unitId, int employeeId, int year)
        {
            // If several rows match the unit, employee and year, whichever the database returns
            // first is used.
            var timeOff = await _dbContext.LeaveManagementEmployeeTimeOffDays.FirstOrDefaultAsync(e =>
                    e.UnitId == unitId && e.EmployeeId == employeeId &&
                    e.Year == year);

            // An employee with no row for that year counts as 0 used days, not null.
            return timeOff?.UsedDays ?? 0;
        }

        public IQueryable<EmployeeDTO> GetAllEmployees(int unitId, bool onlyActive)
        {
            var query = GetEmployeeQuery().Where(e => e.UnitId == unitId) ;

            // With onlyActive false, both active and inactive employees of the unit are returned.
            if (onlyActive)
            {
                query = query.Where(e => e.IsActive == true);
            }

            return query;
        }

        public async Task<EmployeeDTO?> GetByIdAsync(int employeeId)
        {
            var query = GetEmployeeQuery().Where(e => e.Id == employeeId);
            // Returns null when no user has that id, and throws if the join yields more than one
            // row for it.
            var employee = await query.SingleOrDefaultAsync();
            return employee;
        }

        private IQueryable<EmployeeDTO> GetEmployeeQuery()
        {
            // Inner join, so a user whose PersonId has no matching person row is left out of every
            // result. The top-level EmailAddress comes from the user while PhoneNumber comes from
            // the person.
            return _dbContext.UsersViews
                               .Join(_dbContext.PersonsViews,
                                     user => user.PersonId,
                                     person => person.Id,
                                     (User, Person) => new { User, Person })
                               .Select(e => new EmployeeDTO
                               {
                                   Id = e.User.Id,
                                   UnitId = e.User.UnitId,
                                   Person = new PELVAVIOAuthenticatorDB.Models.User.PersonDTO
                                   {
                                       Id = e.Person.Id,
                                       FirstName = e.Person.FirstName,
                                       LastName = e.Person.LastName,
                                       PersonalIdentificationNumber = e.Person.PersonalIdentificationNumber,
                                       EmailAddress = e.Person.EmailAddress,
                                       PhoneNumber = e.Person.PhoneNumber

                                   },
                                   EmailAddress = e.User.EmailAddress,
                                   PhoneNumber = e.Person.PhoneNumber,
                                   IsActive = e.User.IsActive

                               });
        }
    }
}
