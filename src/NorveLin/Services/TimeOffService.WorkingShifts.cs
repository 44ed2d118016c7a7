/*
 * Reads leave data for one unit from the database context, joining records to the user and person
 * views to attach employee names. Two methods query per-employee time-off day records for a unit,
 * one by year and one limited to positive balances. The third takes the recent time-off actions
 * and groups them in memory, one result per employee, with the per-action details packed into
 * delimited strings.
 */
using Common.Utility.Constants;
using Common.Utility.Enums;
using Common.Utility.Models;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PELVAVIOAuthenticator.Interfaces;
using PELVAVIOAuthService.Interfaces;
using PELVAVIODocumentManagement.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs;
using NorveLin.DTOs.EmployeeTimeOffDays;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOff.TimeOffActions;
using NorveLin.Enums;
using NorveLin.Extensions;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {



        public async Task<IEnumerable<EmployeeTimeOffDaysDTO>> GetEmployeesTimeOffsAsync(int unitId, int year)
        {
            // Both joins are inner joins, so a day record with no matching user row, or a user
            // with no matching person row, is left out of the result.
            return await _dbContext.LeaveManagementEmployeeTimeOffDays
                .Where(employeeTimeOffDay => employeeTimeOffDay.UnitId == unitId && employeeTimeOffDay.Year == year)
            .Join(_dbContext.UsersViews,
                employeeTimeOffDay => employeeTimeOffDay.EmployeeId,
                user => user.Id,
                (employeeTimeOffDay, user) => new { employeeTimeOffDay, user })
                    .Join(_dbContext.PersonsViews,
                        x => x.user.PersonId,
                        person => person.Id,
                        (x, person) => EmployeeTimeOffDaysMapper.ToDTO(
                            x.employeeTimeOffDay,
                            person
                        )
                    )
                .ToListAsync();
        }

        public async Task<IEnumerable<UtilityDTO_Int>> GetAllEmployeesWithBalanceTimeOffAsync(int unitId)
        {
            // Only rows with a positive Days value are kept, and there is no distinct step, so an
            // employee with positive rows for two years appears twice.
            return await _dbContext.LeaveManagementEmployeeTimeOffDays
               .Where(e => e.UnitId == unitId && e.Days > 0) // lọc trước

               .Join(_dbContext.UsersViews,
                   timeOffDay => timeOffDay.EmployeeId,
                   user => user.Id,
                   (timeOffDay, user) => new { timeOffDay, user })

               .Join(_dbContext.PersonsViews,
                   x => x.user.PersonId,
                   person => person.Id,
                   (x, person) => new UtilityDTO_Int
                   {
                       Id = x.timeOffDay.EmployeeId,
                       Name = person.FirstName + " " + person.LastName
                   })

               .ToListAsync();
        }


        public async Task<List<SimpleApprovedTimeOffsDTO>> GetApprovedEmployeeTimeOffsAsync(int unitId = 0)
        {
            // A unitId of 0 is passed through unchanged to the recent-actions query.
            var timeOffActions = await GetRecentTimeOffActionsAsync(unitId);
            // Every semicolon-joined field has one entry per action in the same group order, so
            // the Nth entries across fields describe the same action. Name is taken from the
            // group's first action. For a shift id of 0 with at least one date, the shift time is
            // the first date's time as HH:mm. Otherwise it is the shift's WorkingHoursFrom, or a
            // not-found message when the shift is null. Dates within one action are comma-joined
            // as dd-MM-yyyy, so two actions give "d1,d2;d3".
            var result = timeOffActions
                .GroupBy(ta => ta.TimeOff.EmployeeId)
                .Select(g => new SimpleApprovedTimeOffsDTO
                {
                    EmployeeId = g.Key,
                    Name = g.First().TimeOff.Employee.Person.FirstName + " " + g.First().TimeOff.Employee.Person.LastName,
                    WorkingShiftIds = string.Join(";", g.Select(ta => ta.TimeOff.WorkingShiftsId)),
                    TimeOffTypeIds = string.Join(";", g.Select(ta => ta.TimeOff.TimeOffType.Id)),
                    WorkingShiftTimes = string.Join(";", g.Select(ta =>
                        ta.TimeOff.WorkingShiftsId == 0 && ta.TimeOff.TimeOffDates.FirstOrDefault() != null
                            ? ta.TimeOff.TimeOffDates.FirstOrDefault().OnDate.ToString("HH:mm")
                            : ta.TimeOff.WorkingShift != null ? ta.TimeOff.WorkingShift.WorkingHoursFrom.ToString() : $"Working Shift Id ( {ta.TimeOff.WorkingShiftsId} ) not found"
                    )),
                    ApplyForDates = string.Join(";", g.Select(ta =>
                        string.Join(",", ta.TimeOff.TimeOffDates.Select(td => td.OnDate.ToString("dd-MM-yyyy")))
                    )),
                    EmployeeIDs = string.Join(";", g.Select(ta => $"{ta.TimeOff.EmployeeId}")),
                    TimeOffApproveStatusIds = string.Join(";", g.Select(ta => (int)ta.TimeOff.ApproveStatus)),
                    TimeOffApproveStatuses = string.Join(";", g.Select(ta => ta.TimeOff.ApproveStatusString))
                })
                .ToList();

            return result;
        }
    }
}
