/*
 * Reads employee data: the paid days off used in a year, a vacation day count worked out from
 * seniority, and employee records. Employee records come from one base query that joins the users
 * and persons views and projects each pair into an EmployeeDTO. GetAllEmployees filters that query
 * by unit and returns it unexecuted, so callers can add filters, paging or ordering before it
 * runs. GetByIdAsync filters the same query by user Id and runs it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOLeaveManagementDB.Models;
using NorveLin.DTOs.Employee;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public class EmployeeService : IEmployeeService
    {
        private IApplicationDbContext _dbContext;
        public EmployeeService(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
           
        }
     
        public async Task<int> GetUsedPaidDaysOff(int unitId, int employeeId, int year)
        {
            // With no row for this unit, employee and year, the null-conditional and ?? give 0
            // used days.
            return (await _dbContext.LeaveManagementEmployeeTimeOffDays
                .FirstOrDefaultAsync(e => e.UnitId == unitId && e.EmployeeId == employeeId && e.Year == year))?.UsedDays ?? 0;
        }

        /// <summary>
        /// The vacation days of an employee's period: 21, one more for each full five years of
        /// service at the period's start (seniority from StartDate), less consumedDays.
        /// </summary>
        public Task<int> GetVacationDaysByEmployee(int employeeId, int consumedDays, int unitId, bool isNewPeriod, DateOnly periodDay, DateTime periodStart, DateTime periodEnd, DateTime? weddingDate, DateTime startDate, DateTime? dateBirth, List<DateTime> holidays, int year)
        {
            // Counts whole years of service at the period's start. For example, startDate
            // 2015-06-01 and periodStart 2025-01-01 give 10, then 9 because the anniversary has
            // not yet passed. 9 / 5 is 1, so the result is 22 minus consumedDays.
            int yearsOfService = periodStart.Year - startDate.Year;
            if (periodStart < startDate.AddYears(yearsOfService))
            {
                yearsOfService--;
            }
            // A start date after the period gives negative years, which Math.Max clamps to 0. The
            // result can go below zero if consumedDays exceeds the entitlement.
            return Task.FromResult(21 + Math.Max(yearsOfService, 0) / 5 - consumedDays);
        }

        public IQueryable<EmployeeDTO> GetAllEmployees(int unitId , bool onlyActive)
        {
            var _result = GetEmployeeQuery().Where(e => e.UnitId == unitId);  

           // When onlyActive is false, inactive users stay in the result.
           if(onlyActive == true)
            {      
                _result = _result.Where(e => e.IsActive == true ); 
            }      

            return _result;
        }

        public async Task<EmployeeDTO> GetByIdAsync(int employeeId)
        {
            // Gives null when no joined user has this Id.
            return await GetEmployeeQuery().Where(e => e.Id == employeeId).SingleOrDefaultAsync();
        }

        private IQueryable<EmployeeDTO> GetEmployeeQuery()
        {
            // An inner join: a user whose PersonId has no matching persons row is left out of
            // every result.
            var _result = _dbContext.UsersViews.Join(_dbContext.PersonsViews,
            user => user.PersonId,
            person => person.Id,
            (User, Person) => new { User, Person })
            .Select(e => new EmployeeDTO
            {
                Id = e.User.Id,
                UnitId = e.User.UnitId,
                Person = new PersonDTO()
                {
                    Id = e.Person.Id,
                    FirstName = e.Person.FirstName,
                    LastName = e.Person.LastName,
                    PersonalIdentificationNumber = e.Person.PersonalIdentificationNumber,
                    EmailAddress = e.Person.EmailAddress,
                    PhoneNumber = e.Person.PhoneNumber
                },
                EmailAddress = e.User.EmailAddress,
                PhoneNumber = e.User.PhoneNumber,
                IsActive = e.User.IsActive
            });

            return _result;
        }
    }
}
