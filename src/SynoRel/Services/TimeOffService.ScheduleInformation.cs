using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs.TimeOff;
using SynoRel.Interfaces;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Returns every scheduled time-off entry of the unit as an all-day calendar item; an
        /// unknown unit or one with no entries yields an empty list.
        /// </summary>
        public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffScheduleInformationAsync(int unitId)
        {
            // The name is the employee's. Inner joins drop any entry whose employee has no user, or
            // that user no person record, so such entries never appear.
            return await _context.LeaveManagementScheduleTimeOffs
                .Where(x => x.UnitId == unitId)
                .Join(_context.UsersViews, scheduleTimeOff => scheduleTimeOff.EmployeeId
                , user => user.Id, (scheduleTimeOff, user) => new { scheduleTimeOff, user })
                .Join(_context.PersonsViews, x => x.user.PersonId, person => person.Id, (x, person) => new TimeOffSchedulerDTO
                {
                    Id = x.scheduleTimeOff.Id,
                    AllDay = true,
                    StartDate = x.scheduleTimeOff.StartDate,
                    EndDate = x.scheduleTimeOff.EndDate,
                    EmployeeId = x.scheduleTimeOff.EmployeeId,
                    EmployeeName = person.FirstName + " " + person.LastName
                }).ToListAsync();
        }
    }
}
