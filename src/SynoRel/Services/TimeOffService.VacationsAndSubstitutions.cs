/*
 * Answers two per-unit time-off queries against the shared `_context`. One query lists employees
 * with a positive day balance in the unit, each with their full name. The other loads the unit's
 * status-2 time-off actions with the actor's name, then keeps only the time offs that have no
 * substitution record yet.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIOAuthService;
using PELVAVIOAuthService.Models.Entities;
using SynoRel.DTOs;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOff.TimeOffActions;
using SynoRel.Extensions;
using SynoRel.Interfaces;
using SynoRel.Utils.Enums;
using PELVAVIOLeaveManagementDB;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public partial class TimeOffService: ITimeOffService
    {

        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithVacations(int unitId)
        {
            // Inner joins drop balances with no matching user or person row. Nothing is grouped,
            // so an employee with two positive rows in the unit appears twice. The name is first
            // name, a space, then last name.
            var employeesWithVacation = await _context.LeaveManagementEmployeeTimeOffDays.Where(e => e.UnitId == unitId && e.Days > 0).Join(_context.UsersViews, timeOffDay => timeOffDay.EmployeeId, user => user.Id,(timeOffDay, user) => new {timeOffDay, user}).Join(_context.PersonsViews, x => x.user.PersonId,person => person.Id, (x, person) => new UtilityDTO_Int
            {
                Id = x.timeOffDay.EmployeeId,
                Name = person.FirstName + " " + person.LastName,


            }).ToListAsync();

            return employeesWithVacation;
        }

        public async Task <List<SimpleApprovedTimeOffsDTO>>GetInSubstitutionsTimeOffSolicitations(int unitId)
        {
            // Only the unit's approved actions. Inner joins drop actions whose user or person row
            // is missing; the query runs only when awaited below.
            var approvedAction = _context.LeaveManagementTimeOffActions.Include(a=>a.TimeOff).Include(a=>a.Type).ThenInclude(a=>a.LeaveManagementLeaveTypeTranslations).Include(a=>a.Status).ThenInclude(a=>a.LeaveManagementTimeOffStatusTranslations).Where(a=>a.TimeOff.UnitId == unitId && a.StatusId == 2).Join(_context.UsersViews,timeOffAction=> timeOffAction.UserId,user=>user.Id, (timeOffAction, user)=>new {timeOffAction, user}).Join(_context.PersonsViews,x=> x.user.PersonId, person => person.Id, (x, person)=>new TimeOffActionJoin
            {
                TimeOffAction = x.timeOffAction,
                Person = person,

            }).Select(TimeOffActionMapper.ToDtoProjection()).ToListAsync();

            // The projection has already put `TimeOffId`, `User` and the dates on each DTO that
            // the loop reads.
            var allDtos = await approvedAction;

            var employeesInSubstitution = new List<SimpleApprovedTimeOffsDTO>();

            foreach (var item in allDtos)
            {
                // This issues one separate lookup for each action. Several actions on the same
                // time off each pass this check, so that time off can be listed more than once.
                var timeOffInSubstitution = _context.LeaveManagementSubstitutions.FirstOrDefault(x => x.TimeOffId == item.TimeOffId);

                if (timeOffInSubstitution == null)
                {
                    // `Id` holds the time-off id, not the action id. `SubstitutedUser` is whoever
                    // made the action.
                    var timeOffInSubstitutionResponse = new SimpleApprovedTimeOffsDTO
                    {
                        Id = item.TimeOffId,
                        UnitId = unitId,
                        SubstitutedUser = new SynoRel.DTOs.UtilityDTO_Int { Id = item.User.Id, Name = item.User.Name },
                        startDate = item.StartDate,
                        endDate = item.EndDate
                    };
                    
                    employeesInSubstitution.Add(timeOffInSubstitutionResponse);
                }
            }

            // The result is empty when the unit has no matching actions or every one is already
            // substituted.
            return employeesInSubstitution;
        }
    }
}
