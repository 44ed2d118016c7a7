/*
 * Stores and updates employee leave data through an application database context: yearly leave
 * balances, scheduled time off, and time-off requests with their status history. Each request is a
 * LeaveManagementTimeOff parent that holds a list of LeaveManagementTimeOffAction rows. Creating a
 * request writes its first action, and a status change appends a newer one. The employee's balance
 * row for the start date's year has its UsedDays raised by a new request's business days, or
 * shifted by the difference between the latest earlier action and the new one. Every lookup also
 * filters on unitId. Changes are saved through _context.Instance.SaveChangesAsync, often several
 * times in one method, so that a parent has its generated Id before child rows reference it.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Refit;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using SynoRel.DTOs;
using SynoRel.DTOs.EmployeeTimeOffDays;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOffFromData;
using SynoRel.Error;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
        /// <summary>
        /// Entity sets are read and changed through this context, but saving always goes through
        /// its Instance property.
        /// </summary>
        private readonly PELVAVIOLeaveManagementDB.Models.IApplicationDbContext _context;
        private readonly IConfigHolidayService _configHolidayService;
        private readonly IEmployeeService _employeeService;
        public TimeOffService(PELVAVIOLeaveManagementDB.Models.IApplicationDbContext dbContext, IConfigHolidayService configHolidayService,
            IEmployeeService employeeService)
        {
            _context = dbContext;
            _configHolidayService = configHolidayService;
            _employeeService = employeeService;
        }
        /// <summary>
        /// Upserts the balance row keyed by employee, unit and year, and returns that row's Id in
        /// both cases. An existing row has Days, UsedDays and DaysFromPreviousYear overwritten from
        /// the DTO. A new row takes only Days from the DTO and starts with zero used and
        /// carried-over days. If several rows match, only the first one returned is updated.
        /// </summary>
        public async Task<int> AddEmployeesTimeOffDays(EmployeeTimeOffDaysDTO employeeTimeOffDaysDTO, int unitId, int userId)
        {
            var timeOffDays = await _context.LeaveManagementEmployeeTimeOffDays.Where(x=>x.EmployeeId==employeeTimeOffDaysDTO.EmployeeId && x.UnitId==unitId && x.Year==employeeTimeOffDaysDTO.Year).FirstOrDefaultAsync();
            int employeeTimeOffDaysId=0;

            if (timeOffDays!=null)
            {
                timeOffDays.Days = employeeTimeOffDaysDTO.Days;
                timeOffDays.UsedDays = employeeTimeOffDaysDTO.UsedDays;
                timeOffDays.DaysFromPreviousYear = employeeTimeOffDaysDTO.DaysFromPreviousYear;
                await _context.Instance.SaveChangesAsync();
                employeeTimeOffDaysId = timeOffDays.Id;
            }
            else
            {
                var employeeTimeOffDays = new LeaveManagementEmployeeTimeOffDay
                {
                    UnitId = unitId,
                    EmployeeId = employeeTimeOffDaysDTO.EmployeeId,
                    Days = employeeTimeOffDaysDTO.Days,
                    Year = employeeTimeOffDaysDTO.Year,
                    DaysFromPreviousYear = 0,
                    UsedDays = 0
                };
                _context.LeaveManagementEmployeeTimeOffDays.Add(employeeTimeOffDays);
                await _context.Instance.SaveChangesAsync();

                // The generated key is filled in on the entity by the preceding SaveChangesAsync,
                // so it is read only after saving.
                employeeTimeOffDaysId = employeeTimeOffDays.Id;
            }

            return employeeTimeOffDaysId;
        }
        /// <summary>
        /// A missing start or end date falls back to tomorrow in UTC, but only for counting
        /// business days; the stored entity keeps the DTO's dates, including nulls. If both are
        /// null, the count covers a single day, tomorrow. The new Id and CreationDate are also
        /// written back into the DTO for the caller.
        /// </summary>
        public async Task<int> AddScheduler(TimeOffSchedulerDTO schedulerDTO, int unitId, int userId)
        {
            var businessDaysOff = await GetNumberOfBusinessDaysOff(schedulerDTO.StartDate ?? DateTime.UtcNow.AddDays(1), schedulerDTO.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);

            LeaveManagementScheduleTimeOff timeOff = new LeaveManagementScheduleTimeOff
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = schedulerDTO.EmployeeId,
                CreationDate = DateTime.UtcNow,
                DaysOff = businessDaysOff,
                StartDate = schedulerDTO.StartDate,
                EndDate = schedulerDTO.EndDate
            };

            _context.LeaveManagementScheduleTimeOffs.Add(timeOff);
            await _context.Instance.SaveChangesAsync();

            schedulerDTO.Id = timeOff.Id;
            schedulerDTO.CreationDate = timeOff.CreationDate;

            return timeOff.Id;
        }
        /// <summary>
        /// The parent is saved first so its Id can be placed on the first action. That action has
        /// status 1 and takes the DTO's day count as given, without recounting business days.
        /// </summary>
        public async Task<int> AddSpecialLeave(SpecialLeavesDTO specialLeaveDTO, int unitId, int userId)
        {
            var timeOff = new LeaveManagementTimeOff
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = specialLeaveDTO.EmployeeId
            };
            _context.LeaveManagementTimeOffs.Add(timeOff);
            await _context.Instance.SaveChangesAsync();
            var timeOffAction = new LeaveManagementTimeOffAction
            {
                CreationDate = DateTime.Now,
                UnitId = unitId,
                UserId = userId,
                StatusId = 1,
                StartDate = specialLeaveDTO.FromDate,
                EndDate = specialLeaveDTO.ToDate,
                BusinessDaysOff = specialLeaveDTO.NoDays,
                TimeOffId = timeOff.Id,
                Observation = specialLeaveDTO.Observation,
                TypeId = specialLeaveDTO.TimeOffTypeId
            };
            // Only a positive type is copied, so zero or a negative value leaves
            // SpecialLeaveTypeId unset.
            if (specialLeaveDTO.TypeId > 0)
            {
                timeOffAction.SpecialLeaveTypeId = specialLeaveDTO.TypeId;
            }
            _context.LeaveManagementTimeOffActions.Add(timeOffAction);
            await _context.Instance.SaveChangesAsync();
            return timeOffAction.Id;
        }
        /// <summary>
        /// Appends a status-change action to an existing request and returns the request Id. It
        /// returns 0, with nothing written, when no request with that Id exists in the unit.
        /// </summary>
        public async Task<int> AddTimeoffStatus(TimeOffFromDataDTO timeOffDTO, int unitId, int userId)
        {

            var timeOff = await _context.LeaveManagementTimeOffs.Include(t=>t.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(t=>t.Id==timeOffDTO.Id && t.UnitId == unitId);

            // This is read before the new action is added, so it holds the previous state that the
            // used-days adjustment below compares against.
            var lastAction = await _context.LeaveManagementTimeOffActions.Where(t => t.TimeOffId == timeOffDTO.Id && t.UnitId == unitId)
                .OrderByDescending(x=>x.Id)
                .FirstOrDefaultAsync();    

            if (timeOff != null)
            {

                var action = new LeaveManagementTimeOffAction
                {
                    CreationDate = DateTime.UtcNow,
                    UnitId=unitId,
                    UserId=userId,
                    StatusId=timeOffDTO.StatusId,
                    TypeId=timeOffDTO.TypeId,
                    StartDate=timeOffDTO.StartDate,
                    EndDate=timeOffDTO.EndDate,
                    BusinessDaysOff=timeOffDTO.BusinessDaysOff,
                    Order=0,
                    SpecialLeaveTypeId= timeOffDTO.SpecialLeaveTypeId,
                    Observation=timeOffDTO.Observation
                };
                // A null or empty hour leaves the field unset; a non-empty string that
                // TimeOnly.Parse cannot read throws a FormatException.
                if (!string.IsNullOrEmpty(timeOffDTO.StartHour))
                {
                    action.StartHour = TimeOnly.Parse(timeOffDTO.StartHour);
                }
                if (!string.IsNullOrEmpty(timeOffDTO.EndHour))
                {
                    action.EndHour = TimeOnly.Parse(timeOffDTO.EndHour);
                }
                // Adding through the navigation collection lets the save set the new action's
                // TimeOffId.
                timeOff.LeaveManagementTimeOffActions.Add(action);

                await _context.Instance.SaveChangesAsync();

                // For statuses 3 and 4, the substitution linked to this request is deleted
                // together with its actions and their child rows. This happens only if the
                // substitution starts now or later in UTC, so one that has already started is
                // kept.
                if (timeOffDTO.StatusId == 3 || timeOffDTO.StatusId == 4)
                {
                    var substitution = await _context.LeaveManagementSubstitutions.Include(t => t.LeaveManagementSubstitutionActions).ThenInclude(e => e.LeaveManagementSubstitutionActionDocuments).Include(e => e.LeaveManagementSubstitutionActions).ThenInclude(e=>e.LeaveManagementSubstitutionActionTickets)
                        .FirstOrDefaultAsync(x => x.TimeOffId == timeOff.Id && x.UnitId == unitId);

                    if (substitution != null && substitution.StartDate >= DateTime.UtcNow)
                    {
                        // ToList copies the actions so that removing them does not change the
                        // collection being looped over. Each action's child rows are removed and
                        // saved before the action itself, so no saved child is left pointing at a
                        // deleted action.
                        foreach (var substitutionAction in substitution.LeaveManagementSubstitutionActions.ToList())
                        {
                            _context.LeaveManagementSubstitutionActionDocuments.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionDocuments);
                            _context.LeaveManagementSubstitutionActionTickets.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionTickets);
                            await _context.Instance.SaveChangesAsync();

                            _context.LeaveManagementSubstitutionActions.Remove(substitutionAction);
                            await _context.Instance.SaveChangesAsync();

                        }
                        _context.LeaveManagementSubstitutions.Remove(substitution);
                        await _context.Instance.SaveChangesAsync();
                    }
                }
            }
            else
            {
                return 0;
            }

            // The balance year comes from the DTO's StartDate, which must have a value here, or
            // reading Value throws.
            var employeeUsedDays = await _context.LeaveManagementEmployeeTimeOffDays
                .Where(x => x.EmployeeId == timeOffDTO.EmployeeId && x.UnitId == unitId && x.Year == timeOffDTO.StartDate.Value.Year).FirstOrDefaultAsync();
            int days = 0;
            // UsedDays moves by the difference between the previous and new business-day counts.
            // For example, a previous count of 3 and a new count of 5 adds 2, while 5 going to 3
            // subtracts 2. Equal counts, a missing previous action, or a missing balance row leave
            // it unchanged, because a lifted comparison with null is false.
            if(lastAction?.BusinessDaysOff<timeOffDTO.BusinessDaysOff && employeeUsedDays != null)
            {
                days = (int)timeOffDTO.BusinessDaysOff - (int)lastAction.BusinessDaysOff;
                employeeUsedDays.UsedDays = employeeUsedDays.UsedDays + days;
                _context.LeaveManagementEmployeeTimeOffDays.Update(employeeUsedDays);
                await _context.Instance.SaveChangesAsync();
                
            }
            if(lastAction?.BusinessDaysOff>timeOffDTO.BusinessDaysOff && employeeUsedDays != null)
            {
                days = (int)lastAction.BusinessDaysOff- (int)timeOffDTO.BusinessDaysOff;
                employeeUsedDays.UsedDays = employeeUsedDays.UsedDays - days;
                _context.LeaveManagementEmployeeTimeOffDays.Update(employeeUsedDays);
                await _context.Instance.SaveChangesAsync();
            }
            return timeOff.Id;

        }
        /// <summary>
        /// Builds a new request whose first action has status 1. Both rows are saved and the
        /// request Id is returned.
        /// </summary>
        public async Task<int> Create(TimeOffFromDataDTO timeOffFromData, int unitId, int userId)
        {

            var timeOff = new LeaveManagementTimeOff
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = timeOffFromData.EmployeeId,
            };
            var timeOffAction = new LeaveManagementTimeOffAction
            {
                CreationDate = DateTime.UtcNow,
                UnitId=unitId,
                UserId=userId,
                StatusId=1,
                TypeId=timeOffFromData.TypeId,
                StartDate=timeOffFromData.StartDate,
                EndDate=timeOffFromData.EndDate,
                BusinessDaysOff=timeOffFromData.BusinessDaysOff,
                Order=0,
                Observation=timeOffFromData.Observation,
            };
            // Only StartHour is tested, so when it is set, EndHour must also be a parseable
            // string. Each value goes through DateTime.Parse and keeps only its time of day.
            if (timeOffFromData.StartHour != null)
            {
                timeOffAction.StartHour = TimeOnly.FromDateTime(DateTime.Parse(timeOffFromData.StartHour));
                timeOffAction.EndHour = TimeOnly.FromDateTime(DateTime.Parse(timeOffFromData.EndHour));
            }

            if (timeOffFromData.SpecialLeaveTypeId > 0)
            {
                timeOffAction.SpecialLeaveTypeId = timeOffFromData.SpecialLeaveTypeId;
            } 

            // Types 14 and 24 start at status 2 instead of 1.
            if (timeOffFromData.TypeId == 14 || timeOffFromData.TypeId == 24)
            {
                timeOffAction.StatusId = 2;
            }
            // For type 1, the request's business days are added to UsedDays on the balance row for
            // the start date's year. This is saved before the request itself is inserted, so a
            // later failure leaves the balance already raised.
            if (timeOffFromData.TypeId == 1)
            {
                var employeeUsedDays = await _context.LeaveManagementEmployeeTimeOffDays
                    .Where(x => x.EmployeeId == timeOffFromData.EmployeeId && x.UnitId == unitId && x.Year == timeOffFromData.StartDate.Value.Year).FirstOrDefaultAsync();
                if (employeeUsedDays != null) // no balance row for the year: nothing to count
                    employeeUsedDays.UsedDays = employeeUsedDays?.UsedDays == null ?  timeOffFromData.BusinessDaysOff: employeeUsedDays.UsedDays + timeOffFromData.BusinessDaysOff;
                await _context.Instance.SaveChangesAsync();
            }

            // The parent is saved first so its Id exists. The action's TimeOffId is then set
            // explicitly before the action joins the collection and is saved.
            _context.LeaveManagementTimeOffs.Add(timeOff);
            await _context.Instance.SaveChangesAsync();
            timeOffAction.TimeOffId = timeOff.Id;
            timeOff.LeaveManagementTimeOffActions.Add(timeOffAction);

            await _context.Instance.SaveChangesAsync();

            return timeOff.Id;
        }
        /// <summary>
        /// Deletes a balance row by its Id and returns false when no row has that Id.
        /// </summary>
        public async Task<bool> DeleteEmployeesTimeOffDays(int id)
        {
            var employeesTimeOffDays = await _context.LeaveManagementEmployeeTimeOffDays.Where(x=>x.Id==id).FirstOrDefaultAsync();
            if(employeesTimeOffDays == null)
            {
                return false;
            }
            _context.LeaveManagementEmployeeTimeOffDays.Remove(employeesTimeOffDays);
            await _context.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Deletes a scheduled time-off entry by its Id and returns false when none matches.
        /// </summary>
        public async Task<bool> DeleteScheduler(int timeoffId)
        {
            var timeOff = await _context.LeaveManagementScheduleTimeOffs.Where(x=>x.Id==timeoffId).FirstOrDefaultAsync();
            if (timeOff == null)
            {
                return false;
            }
            _context.LeaveManagementScheduleTimeOffs.Remove(timeOff);
            await _context.Instance.SaveChangesAsync();
            return true;
        }
        public async Task<bool> DeleteSpecialLeave(int specialLeaveId)
        {
            return false;
        }
    }
}
