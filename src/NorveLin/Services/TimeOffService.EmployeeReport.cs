/*
 * Builds report rows for one employee's time-off requests. It loads the requests, the employee's
 * used-day count for the current UTC year and the person record linked to the employee id. It then
 * maps each request into a TimeOffDTO carrying an anonymous employee object and a LeaveTypeDTO.
 * The mapping is deferred, so field copying and the religion lookup run only when the caller
 * enumerates the result, and run again on every enumeration.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using PELVAVIOAuthService.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.LeaveType;
using NorveLin.DTOs.PaginatedResult;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;
using NorveLin.Reports;
using NorveLin.Utils;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Returns requests for the given employee id; an employee with no matching requests gets
        /// an empty sequence.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetReportTimeOffsByEmployeeId(int employeeId)
        {
            // Keeps a request only if at least one of its actions has StatusId 2 and none has
            // StatusId 3 or 4; for example, actions with statuses {1, 2} pass, while {2, 3} are
            // dropped.
            List<LeaveManagementTimeOff> timeOffs = await _dbContext.LeaveManagementTimeOffs.Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Type).Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Status).Where((LeaveManagementTimeOff x) => x.EmployeeId == employeeId && x.LeaveManagementTimeOffActions.Any((LeaveManagementTimeOffAction y) => y.StatusId == 2) && !x.LeaveManagementTimeOffActions.Any((LeaveManagementTimeOffAction y) => y.StatusId == 3) && !x.LeaveManagementTimeOffActions.Any((LeaveManagementTimeOffAction y) => y.StatusId == 4)).ToListAsync();
            LeaveManagementEmployeeTimeOffDay timeOffDay = await _dbContext.LeaveManagementEmployeeTimeOffDays.FirstOrDefaultAsync((LeaveManagementEmployeeTimeOffDay d) => d.EmployeeId == employeeId && d.Year == DateTime.UtcNow.Year);
            // Computed once for the current UTC year and copied into every row, so all rows share
            // the same Days value.
            int? days = await GetUsedDays(employeeId, DateTime.UtcNow.Year);
            // Every loaded request already matches employeeId, so this list holds at most one id
            // and is empty when nothing matched.
            List<int> userIds = timeOffs.Select((LeaveManagementTimeOff t) => t.EmployeeId).Distinct().ToList();
            // Treats EmployeeId as a user id and joins users to persons, keyed by user id; an
            // employee with no user or person row is absent, so the name, email and gender lookups
            // below yield null.
            Dictionary<int, PersonsView> userData = await (from user in _dbContext.UsersViews
                                                           join person in _dbContext.PersonsViews on user.PersonId equals person.Id
                                                           where userIds.Contains(user.Id)
                                                           select new
                                                           {
                                                               Id = user.Id,
                                                               Person = person
                                                           }).ToDictionaryAsync(x => x.Id, x => x.Person);
            return timeOffs.Select((LeaveManagementTimeOff r) => new TimeOffDTO
            {
                Id = r.Id,
                Days = days,
                Employee = new
                {
                    Name = userData.GetValueOrDefault(r.EmployeeId)?.Name,
                    Email = userData.GetValueOrDefault(r.EmployeeId)?.Email,
                    Gender = userData.GetValueOrDefault(r.EmployeeId)?.Gender,
                    Religion = Task.Run(delegate
                    {
                        // A missing person record also gives a null religion id here.
                        short? religionId = userData.GetValueOrDefault(r.EmployeeId)?.ReligionId;
                        if (!religionId.HasValue)
                        {
                            // Returns a fresh Religion object instead of null, so Name_EN is read
                            // from that object.
                            return new PELVAVIOAuthenticatorDB.Models.ContextGeneral.Religion();
                        }

                        // Runs a synchronous query per row inside Task.Run and blocks on Result;
                        // if no religion matches, FirstOrDefault gives null and the
                        // null-conditional access leaves Religion null.
                        return _dbContext.Religions.FirstOrDefault((PELVAVIOAuthenticatorDB.Models.ContextGeneral.Religion f) => (int)f.Id == religionId);
                    }).Result?.Name_EN
                },
                StartFrom = r.StartFrom,
                Notes = r.Notes,
                Hours = r.Hours,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt,
                DeletedAt = r.DeletedAt,
                LeaveTypeId = r.LeaveTypeId,
                LeaveType = new LeaveTypeDTO
                {
                    Id = r.Type.Id,
                    Vacation = r.Type.Vacation,
                    Timeoff = r.Type.Timeoff,
                    Sick = r.Type.Sick,
                    Other = r.Type.Other,
                    Code = r.Type.Code,
                    NameAr = r.Type.NameAr,
                    NameEn = r.Type.NameEn,
                    Notes = r.Type.Notes,
                    CreatedAt = r.Type.CreatedAt,
                    UpdatedAt = r.Type.UpdatedAt,
                    DeletedAt = r.Type.DeletedAt
                }
            });
        }
    }
}
