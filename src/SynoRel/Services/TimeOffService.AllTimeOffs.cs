/*
 * Builds the list of one unit's time-off requests whose most recent action, by CreationDate, has
 * the given action type, and shapes them into DTOs. The requests are loaded with their actions,
 * and each action's type and status. One extra query then maps the referenced user ids to person
 * records. Each DTO carries its newest action separately and also the full action history, newest
 * first.
 */
using SynoRel.DTOs.EmployeeTimeOffDays;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs.Paginations;
using SynoRel.Interfaces;
using SynoRel.DTOs.TimeOff;
using Microsoft.EntityFrameworkCore;
using SynoRel.Utils;
using SynoRel.DTOs.TimeOff_Balance;
using SynoRel.DTOs.TimeOffTransaction;
using System.Web;
using System;
using PELVAVIODocumentManagementSystem_Backend_Service.Utils;
using Microsoft.AspNetCore.Mvc;
using SynoRel.DTOs.TimeOff_Type_Config;

namespace SynoRel.Services
{
    public partial class TimeOffService: ITimeOffService
    {

        /// <summary>
        /// The result is sorted by StartDate, newest first, and the DTOs are built only when the
        /// caller enumerates it.
        /// </summary>
        public async Task<IEnumerable<TimeOffDTO>> GetAllTimeOffs(int typeId,int unitId)
        {
            // The filter picks each request's newest action inside the database query. The paired
            // Include/ThenInclude calls load both Type and Status for every action, so the
            // projection below needs no further queries.
            var timeoffs = await _context.LeaveManagementTimeOffs.Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Type).Include(e => e.LeaveManagementTimeOffActions).ThenInclude(e => e.Status).Where(x => x.UnitId == unitId && x.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().TypeId == typeId).ToListAsync();
            
            // Returning early skips the person lookup when no request matches.
            if(!timeoffs.Any()) return new List<TimeOffDTO>();
            // Only request-level EmployeeId and UserId values are collected. An action's
            // EmployeeId resolves to a person only if that id also appears on some loaded request.
            var userIds = timeoffs.Select(t => t.EmployeeId).Concat(timeoffs.Select(t => t.UserId)).Distinct().ToList();

            // The inner join drops users without a matching person row. Their ids are then absent
            // from the dictionary.
            var userData = await _context.UsersViews
                .Join(_context.PersonsViews,
                    user => user.PersonId,
                    person => person.Id,
                    (user, person) => new { user, person })
                .Where(x => userIds.Contains(x.user.Id))
                .Select(x => new { x.user.Id, Person = x.person })
                .ToDictionaryAsync(x => x.Id, x => x.Person);

            // GetValueOrDefault gives a null Employee for any id that has no entry in userData.
            var timeoffResults = timeoffs.Select(t => new TimeOffDTO
            {
                Id = t.Id,
                EmployeeId = t.EmployeeId,
                Employee = userData.GetValueOrDefault(t.EmployeeId),
                UserId = t.UserId,
                StartDate = t.StartDate,
                FinishDate = t.FinishDate,
                Reason = t.Reason,
                Attachment = t.Attachment,
                TypeOffDays = t.TypeOffDays,
                lastAction = new TimeOffTransactionDTO
                {
                    Id = t.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().Id,
                    CreationDate = t.LeaveManagementTimeOffActions.OrderByDescending(y=>y.CreationDate).FirstOrDefault().CreationDate,
                    Comments = t.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().Comments,
                    Employee = userData.GetValueOrDefault(t.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().EmployeeId),
                    TimeoffTransactionType = t.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().Type,
                    TimeoffTransactionStatus = t.LeaveManagementTimeOffActions.OrderByDescending(y=> y.CreationDate).FirstOrDefault().Status,
                },
                TimeOffTransactions = t.LeaveManagementTimeOffActions.Select(e => new TimeOffTransactionDTO
                {
                    Id = e.Id,
                    CreationDate = e.CreationDate,
                    Comments = e.Comments,
                    Employee = userData.GetValueOrDefault(e.EmployeeId),
                    TimeoffTransactionType = e.Type,
                    TimeoffTransactionStatus = e.Status,
                })
                .OrderByDescending(x => x.CreationDate)
                .ToList()
            });

            // Requests that share a StartDate keep their order from the database query.
            return timeoffResults.OrderByDescending(x => x.StartDate);
        }
    }
}
