/*
 * Builds time-off action DTOs as a database-side query. GetTimeOffActionDTOs joins each action to
 * its user view row, then to that user's person view row, wraps the pair in a TimeOffActionJoin,
 * and hands it to the ToDtoProjection expression. Translated names come from one fixed language.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models;

namespace NorveLin.DTOs.TimeOff.TimeOffActions
{
    public static class TimeOffActionMapper
    {
        /// <summary>
        /// The language whose translations fill type and status names. As a constant it is embedded
        /// directly in the translated query.
        /// </summary>
        private const int DefaultLanguageId = 1;

        /// <summary>
        /// Returns an expression tree rather than a delegate so that EF Core can turn the mapping
        /// into SQL columns instead of running it in memory.
        /// </summary>
        public static Expression<Func<TimeOffActionJoin, TimeOffActionDTO>> ToDtoProjection()
        {
            // Each type or status name first tries the language-1 translation, then the entity's
            // own Name (or Code for the abbreviation), then an empty string. If the related entity
            // itself is null, the result is empty. The user name always joins both parts with a
            // space after null parts become empty, so a null last name gives "Ana ".
            return x => new TimeOffActionDTO
            {
                Id = x.TimeOffAction.Id,
                UnitId = x.TimeOffAction.UnitId,
                TimeOffId = x.TimeOffAction.TimeOffId,
                Order = x.TimeOffAction.Order,
                CreationDate = x.TimeOffAction.CreationDate,
                StartDate = x.TimeOffAction.StartDate,
                EndDate = x.TimeOffAction.EndDate,
                BusinessDaysOff = x.TimeOffAction.BusinessDaysOff,
                StartHour = x.TimeOffAction.StartHour,
                EndHour = x.TimeOffAction.EndHour,
                BusinessHoursOff = x.TimeOffAction.BusinessHoursOff,

                User = new UtilityDTO_Int
                {
                    Id = x.TimeOffAction.UserId ?? 0,
                    Name = string.Format("{0} {1}", x.Person.FirstName ?? "", x.Person.LastName ?? "")
                },

                Type = new TimeOffTypeDTO
                {
                    Id = x.TimeOffAction.TypeId ?? 0,
                    Name = x.TimeOffAction.Type != null
                        ? x.TimeOffAction.Type.LeaveManagementLeaveTypeTranslations
                            .Where(t => t.LanguageId == DefaultLanguageId)
                            .Select(t => t.Name)
                            .FirstOrDefault()
                          ?? x.TimeOffAction.Type.Name
                          ?? string.Empty
                        : string.Empty,
                    Abbreviation = x.TimeOffAction.Type != null
                        ? x.TimeOffAction.Type.LeaveManagementLeaveTypeTranslations
                            .Where(t => t.LanguageId == DefaultLanguageId)
                            .Select(t => t.Abbreviation)
                            .FirstOrDefault()
                          ?? x.TimeOffAction.Type.Code
                          ?? string.Empty
                        : string.Empty
                },

                Status = new UtilityDTO_Int
                {
                    Id = x.TimeOffAction.StatusId ?? 0,
                    Name = x.TimeOffAction.Status != null
                        ? x.TimeOffAction.Status.LeaveManagementTimeOffStatusTranslations
                            .Where(t => t.LanguageId == DefaultLanguageId)
                            .Select(t => t.Name)
                            .FirstOrDefault()
                          ?? x.TimeOffAction.Status.Name
                          ?? string.Empty
                        : string.Empty
                },

                Observation = x.TimeOffAction.Observation ?? "",
            };
        }

        /// <summary>
        /// The query is deferred and runs only when enumerated. Filters or paging that callers add
        /// are composed into the same SQL.
        /// </summary>
        public static IQueryable<TimeOffActionDTO> GetTimeOffActionDTOs(this IApplicationDbContext dbContext)
        {
            // Both joins are inner joins. An action is returned only when its UserId matches a
            // user view row and that row's PersonId matches a person view row. Any other action is
            // dropped rather than mapped with an empty name.
            return dbContext.LeaveManagementTimeOffActions
                .Include(e => e.TimeOff)
                .Include(e => e.Type).ThenInclude(e => e.LeaveManagementLeaveTypeTranslations)
                .Include(e => e.Status).ThenInclude(e => e.LeaveManagementTimeOffStatusTranslations)
                .Join(
                    dbContext.UsersViews,
                    timeOffAction => timeOffAction.UserId,
                    user => user.Id,
                    (timeOffAction, user) => new { timeOffAction, user }
                )
                .Join(
                    dbContext.PersonsViews,
                    x => x.user.PersonId,
                    person => person.Id,
                    (x, person) => new TimeOffActionJoin
                    {
                        TimeOffAction = x.timeOffAction,
                        Person = person
                    }
                )
                .Select(ToDtoProjection());
        }
    }
}
