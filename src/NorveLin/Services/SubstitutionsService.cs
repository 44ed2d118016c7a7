
/*
 * Keeps a unit's substitution records for employee time off, along with the ticket reassignments
 * that go with them. Each substitution row holds the time-off period and owns a history of
 * substitution actions. The action with the latest CreationDate is the current one, and the ticket
 * ids stored on it are the ones the next reassignment moves. Adding, updating and the periodic
 * return step write new actions and call the ticketing API to move those tickets between agents.
 * The remaining methods read substitutions into DTOs, check time offs and count rows for dashboard
 * figures.
 */
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


using PELVAVIOAuthenticatorDB.Models.User;

using PELVAVIOAuthService.Results;



using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs;
using NorveLin.DTOs.SubstitutionActions;
using NorveLin.DTOs.Substitutions;
using NorveLin.Errors;
using NorveLin.External.Services;
using NorveLin.Interfaces;


namespace NorveLin.Services
{
    /// <summary>
    /// Most methods are limited to one unit by their unitId argument; DeleteSubstitution,
    /// GetStatusList and ReturnSubstitutionActions read across all units.
    /// </summary>
    public class SubstitutionsService : ISubstitutionsService
    {
        #region Init

        #region variables

        /// <summary>
        /// Used both for its entity sets and, through Instance, for SaveChangesAsync; every write
        /// in this class is committed through Instance.
        /// </summary>
        private readonly IApplicationDbContext _context;
        /// <summary>
        /// Only VerifyUser uses it, to check that the employee of a time off exists as a user.
        /// </summary>
        private readonly PELVAVIOAuthService.Interfaces.User.IUserService _authUserService;
        /// <summary>
        /// AddSubstitution reads due tickets through it, and AddSubstitution, UpdateSubstitution
        /// and ReturnSubstitutionActions reassign tickets through it.
        /// </summary>
        private readonly ITicketingApi _ticketingApi;

        #endregion

        #region constructor
        public SubstitutionsService(IApplicationDbContext dbContext,
         PELVAVIOAuthService.Interfaces.User.IUserService authUserService,
         ITicketingApi ticketingApi)
        {
            _context = dbContext;
            _authUserService = authUserService;
            _ticketingApi = ticketingApi;
        }
        #endregion

        #endregion

        /// <summary>
        /// Creates the substitution, then its first action with status Repartizata, then, if asked,
        /// the ticket rows and the external reassignment. It saves after each step and returns the
        /// new substitution's id.
        /// </summary>
        public async Task<int> AddSubstitution(SubstitutionUpsertDTO substitutionDTO, int unitId, int userId)
        {
            // The substitution row takes the time-off dates, while the action below takes the
            // substitute's own StartDate and EndDate from the DTO.
            LeaveManagementSubstitution substitution = new()
            {
                TimeOffId = substitutionDTO.TimeOffId,
                UnitId = unitId,
                StartDate = substitutionDTO.TimeOffStartDate,
                EndDate = substitutionDTO.TimeOffEndDate,
                SubstitutedEmployeeId = substitutionDTO.SubstitutedEmployeeId
            };
            _context.LeaveManagementSubstitutions.Add(substitution);
            // Saved first so substitution.Id holds the store-assigned key that the action's
            // SubstitutionId needs.
            await _context.Instance.SaveChangesAsync();


            LeaveManagementSubstitutionAction substitutionAction = new()
            {
                UnitId = unitId,
                UserId = userId,
                SubstitutionId = substitution.Id,
                SubstituteStartDate = substitutionDTO.StartDate,
                SubstituteEndDate = substitutionDTO.EndDate,
                CreationDate = DateTime.UtcNow,
                TransferDocuments = substitutionDTO.TransferDocuments,
                TransferTickets = substitutionDTO.TransferTickets,
                StatusId = (int)SubstitutionStatus.Repartizata,
                SubstituteEmployeeId = substitutionDTO.SubstituteEmployeeId
            };
            _context.LeaveManagementSubstitutionActions.Add(substitutionAction);
            // Saved before the tickets are recorded so that substitutionAction.Id is set for each
            // ticket row.
            await _context.Instance.SaveChangesAsync();


            // A null TransferTickets counts as false here, so no tickets are looked up or moved.
            if (substitutionDTO.TransferTickets is true)
            {
                // Asks for the substituted employee's tickets that fall due within the time-off
                // period; Content is the list of ticket ids.
                var ticketIdsResponse = await _ticketingApi.GetDueTicketsForAgentInRange(substitutionDTO.SubstitutedEmployeeId,
                                                                        substitutionDTO.TimeOffStartDate,
                                                                        substitutionDTO.TimeOffEndDate);
                var substitutedEmployeeTicketIds = ticketIdsResponse.Content;


                List<LeaveManagementSubstitutionActionTicket> leaveManagementSubstitutionActionTickets = substitutedEmployeeTicketIds
                    .Select(s => new LeaveManagementSubstitutionActionTicket
                    {
                        TicketId = s,
                        SubstitutionActionId = substitutionAction.Id
                    })
                    .ToList();
                // Storing the ids on this action lets UpdateSubstitution and
                // ReturnSubstitutionActions later move exactly these tickets again.
                _context.LeaveManagementSubstitutionActionTickets.AddRange(leaveManagementSubstitutionActionTickets);
                await _context.Instance.SaveChangesAsync();


                // The ticketing system now assigns each listed ticket to the substitute instead of
                // the substituted employee.
                await _ticketingApi.ReplaceAgentInTickets(substitutionDTO.SubstitutedEmployeeId,
                                                            substitutionDTO.SubstituteEmployeeId,
                                                            substitutedEmployeeTicketIds);

            }

            return substitution.Id;
        }
        /// <summary>
        /// Returns false when no substitution with that id exists in the unit. Otherwise it appends
        /// a new action rather than editing the last one, so the action history is kept.
        /// </summary>
        public async Task<bool> UpdateSubstitution(SubstitutionUpsertDTO substitutionDTO, int unitId, int userId)
        {
            var substitution = await _context.LeaveManagementSubstitutions
                .Include(x => x.TimeOff)
                .ThenInclude(x => x.LeaveManagementTimeOffActions)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .FirstOrDefaultAsync(x => x.Id == substitutionDTO.Id && x.UnitId == unitId);
            if (substitution == null)
            {
                return false;
            }

            // Only the time-off dates change on the substitution row; TimeOffId and
            // SubstitutedEmployeeId from the DTO are not applied.
            substitution.StartDate = substitutionDTO.TimeOffStartDate;
            substitution.EndDate = substitutionDTO.TimeOffEndDate;

            // First() requires at least one action. The latest by CreationDate is the action whose
            // substitute currently holds the tickets.
            var lastSubstitutionAction = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate).First();

            // Because CreationDate is now, this action becomes the latest one for later updates
            // and for ReturnSubstitutionActions.
            LeaveManagementSubstitutionAction substitutionAction = new()
            {
                UnitId = unitId,
                UserId = userId,
                SubstitutionId = substitution.Id,
                SubstituteStartDate = substitutionDTO.StartDate,
                SubstituteEndDate = substitutionDTO.EndDate,
                CreationDate = DateTime.UtcNow,
                TransferDocuments = substitutionDTO.TransferDocuments,
                TransferTickets = substitutionDTO.TransferTickets,
                StatusId = (int)SubstitutionStatus.Repartizata,
                SubstituteEmployeeId = substitutionDTO.SubstituteEmployeeId
            };
            _context.LeaveManagementSubstitutionActions.Add(substitutionAction);

            if (substitutionDTO.TransferTickets is true)
            {
                // For example, if the last action listed tickets 11 and 12 for substitute A and
                // the DTO names substitute B, both tickets move from A to B and are recorded again
                // on the new action.
                List<int> substitutedEmployeeTicketIds = lastSubstitutionAction.LeaveManagementSubstitutionActionTickets
                    .Select(a => a.TicketId)
                    .ToList();
                // The tickets are taken from the previous substitute, so the last action must have
                // a SubstituteEmployeeId; the call runs before anything is saved.
                await _ticketingApi.ReplaceAgentInTickets(lastSubstitutionAction.SubstituteEmployeeId.Value,
                    substitutionDTO.SubstituteEmployeeId, substitutedEmployeeTicketIds);
                // The new action keeps the tickets it hands over, where the next update finds them.
                _context.LeaveManagementSubstitutionActionTickets.AddRange(substitutedEmployeeTicketIds
                    .Select(s => new LeaveManagementSubstitutionActionTicket { TicketId = s, SubstitutionAction = substitutionAction }));

            }

            // A single save commits the new dates, the new action and its ticket rows. The ticket
            // rows reference the action through the navigation property, so EF fills in the
            // action's key.
            await _context.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Returns a NotFound error for an unknown id and a CannotDelete error once the
        /// substitution has started; otherwise it removes the rows in stages and returns success.
        /// </summary>
        public async Task<Result> DeleteSubstitution(int id)
        {
            var substitution = await _context.LeaveManagementSubstitutions
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .SingleOrDefaultAsync(x => x.Id == id);

            if (substitution == null)
            {
                return SubstitutionErrors.NotFound();
            }

            // A substitution whose StartDate is now or earlier is refused; a null StartDate makes
            // the comparison false, so it can still be deleted.
            if (substitution.StartDate <= DateTime.UtcNow)
            {
                return SubstitutionErrors.CannotDelete();
            }

            foreach (var substitutionAction in substitution.LeaveManagementSubstitutionActions)
            {
                // Document and ticket rows are removed only for actions whose substitute period
                // starts now or later.
                if (substitutionAction.SubstituteStartDate >= DateTime.UtcNow)
                {
                    _context.LeaveManagementSubstitutionActionDocuments.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionDocuments);
                    _context.LeaveManagementSubstitutionActionTickets.RemoveRange(substitutionAction.LeaveManagementSubstitutionActionTickets);

                    await _context.Instance.SaveChangesAsync();
                }
            }

            // Each save removes dependent rows before the rows they reference: child rows first,
            // then actions, then the substitution itself.
            _context.LeaveManagementSubstitutionActions.RemoveRange(substitution.LeaveManagementSubstitutionActions);

            await _context.Instance.SaveChangesAsync();

            _context.LeaveManagementSubstitutions.Remove(substitution);

            await _context.Instance.SaveChangesAsync();

            return Result.Success();
        }

        /// <summary>
        /// Loads the substitution with its time-off actions (type and status), its actions'
        /// statuses, tickets and documents for the DTO constructor; returns null when it is not
        /// found in the unit.
        /// </summary>
        public async Task<SubstitutionDTO> GetDetails(int id, int unitId)
        {
            var substitution = await _context.LeaveManagementSubstitutions
                .Include(x => x.TimeOff)
                .ThenInclude(x => x.LeaveManagementTimeOffActions)
                .ThenInclude(x => x.Type)
                .Include(x => x.TimeOff)
                .ThenInclude(x => x.LeaveManagementTimeOffActions)
                .ThenInclude(x => x.Status)
                .Include(x => x.TimeOff)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.Status)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);

            return substitution is not null ? new SubstitutionDTO(substitution) : null;
        }

        /// <summary>
        /// Lists the employees whose latest time-off action has status 2 and has not yet ended,
        /// named from the persons view.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithActiveContractsByTimeOff(int unitId)
        {
            var timeOffs = await _context.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .Where(x => x.UnitId == unitId)
                .ToListAsync();


            // Distinct only shortens the lookup; an employee with several qualifying time offs
            // still appears once per time off in the result.
            var userIds = timeOffs.Select(t => t.EmployeeId).Distinct().ToList();

            // Builds a map from user id to the joined person row, so names are read without
            // querying again for each time off.
            var employees = await _context.UsersViews
               .Join(_context.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user, person })
               .Where(x => userIds.Contains(x.user.Id))
               .Select(x => new { x.user.Id, Person = x.person })
               .ToDictionaryAsync(x => x.Id, x => x.Person);

            var result = new List<UtilityDTO_Int>();
            foreach (var timeOff in timeOffs)
            {
                // The latest action by CreationDate decides. For example, an earlier status-1
                // action followed by a status-2 action ending tomorrow lists the employee.
                var action = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault();
                if (action.StatusId == 2 &&
                    action.EndDate >= DateTime.UtcNow)
                {
                    // Every listed employee id is expected to have a user row joined to a person
                    // row in the map.
                    var person = employees[timeOff.EmployeeId];
                    var item = new UtilityDTO_Int
                    {
                        Id = timeOff.EmployeeId,
                        Name = $"{person.FirstName} {person.LastName}"
                    };
                    result.Add(item);
                }
            }

            return result;
        }
        /// <summary>
        /// Maps every substitution status row to an id and name pair, in the order the query
        /// returns them.
        /// </summary>
        public async Task<List<UtilityDTO_Int>> GetStatusList()
        {
            var statuses = await _context.LeaveManagementSubstitutionStatuses.ToListAsync();

            List<UtilityDTO_Int> result = new List<UtilityDTO_Int>();
            foreach (var item in statuses)
            {
                UtilityDTO_Int toAdd = new UtilityDTO_Int
                {
                    Id = item.Id,
                    Name = item.Name,
                };
                result.Add(toAdd);
            }

            return result;
        }

        /// <summary>
        /// Looks the substitution up by time-off id. If none exists but the time off does, it
        /// returns a DTO with Id 0 and no actions, prefilled from the time off; it returns null
        /// when the time off is not in the unit.
        /// </summary>
        public async Task<SubstitutionDTO> GetSubstitutionByEmployee(int timeoffId, int unitId)
        {
            var substitution = await _context.LeaveManagementSubstitutions
                .Include(x => x.TimeOff)
                .ThenInclude(x => x.LeaveManagementTimeOffActions)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.Status)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .FirstOrDefaultAsync(x => x.TimeOffId == timeoffId && x.UnitId == unitId);

            if (substitution != null)
            {
                return new SubstitutionDTO(substitution);
            }

            var timeOff = await _context.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(x => x.Id == timeoffId && x.UnitId == unitId);
            if (timeOff == null)
            {
                return null;
            }

            // The dates come from the time off's latest action by CreationDate and stay null when
            // it has no actions.
            return new SubstitutionDTO
            {
                Id = 0,
                TimeOffId = timeoffId,
                TimeOffStartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.StartDate,
                TimeOffEndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.EndDate,
                SubstitutedEmployeeId = timeOff.EmployeeId,
                UnitId = unitId,
                SubstitutionActions = new List<SubstitutionActionDTO>()
            };
        }

        /// <summary>
        /// Loads every substitution in the unit with the same related data as GetDetails and maps
        /// each one to a DTO.
        /// </summary>
        public async Task<IEnumerable<SubstitutionDTO>> GetSubstitutions(int unitId)
        {
            var substitutions = await _context.LeaveManagementSubstitutions
                                               .Include(x => x.TimeOff)
                                               .ThenInclude(x => x.LeaveManagementTimeOffActions)
                                               .ThenInclude(x => x.Type)
                                               .Include(x => x.TimeOff)
                                               .ThenInclude(x => x.LeaveManagementTimeOffActions)
                                               .ThenInclude(x => x.Status)
                                               .Include(x => x.TimeOff)
                                               .Include(x => x.LeaveManagementSubstitutionActions)
                                               .ThenInclude(x => x.Status)
                                               .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                                               .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                                               .Where(x => x.UnitId == unitId)
                                               .ToListAsync();
            var result = substitutions.Select(x => new SubstitutionDTO(x)).ToList();
            return result;
        }

        public async Task ReturnSubstitutionActions()
        {
            // Ended substitutions whose latest action still has the tickets assigned give them back
            // to the substituted employee under a new unassigned action (status 1), so they are not
            // returned twice.
            var substitutions = await _context.LeaveManagementSubstitutions
                .Include(x => x.LeaveManagementSubstitutionActions)
                .ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .Where(x => x.EndDate < DateTime.UtcNow)
                .ToListAsync();

            // Substitutions are taken across all units, by substitution EndDate alone.
            foreach (var substitution in substitutions)
            {
                // When there are no actions this is null, so the status test below is true and the
                // substitution is skipped.
                var lastSubstitutionAction = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate).FirstOrDefault();
                if (lastSubstitutionAction?.StatusId != (int)SubstitutionStatus.Repartizata || lastSubstitutionAction.TransferTickets is not true)
                {
                    continue;
                }

                List<int> ticketIds = lastSubstitutionAction.LeaveManagementSubstitutionActionTickets
                    .Select(a => a.TicketId)
                    .ToList();
                // Tickets move from the last substitute back to the substituted employee, using
                // the ids recorded on that action; both employee ids must be non-null.
                await _ticketingApi.ReplaceAgentInTickets(lastSubstitutionAction.SubstituteEmployeeId.Value,
                    substitution.SubstitutedEmployeeId.Value, ticketIds);

                // The new action has no substitute, dates or tickets. Being the latest, it fails
                // the status check on the next run, so the same tickets are not sent back again.
                _context.LeaveManagementSubstitutionActions.Add(new LeaveManagementSubstitutionAction
                {
                    UnitId = substitution.UnitId,
                    SubstitutionId = substitution.Id,
                    CreationDate = DateTime.UtcNow,
                    StatusId = (int)SubstitutionStatus.Nerepartizata
                });
            }

            // One save after the loop commits every new action; the ticketing calls above have
            // already run by then.
            await _context.Instance.SaveChangesAsync();
        }


        /// <summary>
        /// Returns timeOffId when the time off is in the unit, the auth service returns a user for
        /// its employee and the latest time-off action has status 2; otherwise it returns 0.
        /// </summary>
        public async Task<int> VerifyUser(int timeOffId, int unitId)
        {
            var timeOff = await _context.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(x => x.Id == timeOffId && x.UnitId == unitId);

            if (timeOff == null)
            {
                return 0;
            }

            User substitutedUser = await _authUserService.GetUserById(timeOff.EmployeeId, new UserDTO());

            if (substitutedUser != null)
            {
                // The latest time-off action by CreationDate must have status 2; the time off is
                // expected to have at least one action.
                if (timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StatusId == 2)
                {
                    return timeOffId;
                }
            }

            return 0;
        }

        /// <summary>
        /// Counts ticket rows whose action is in the unit and whose substitute period lies wholly
        /// inside the range, bounds included. For a range from day 1 to day 31, an action from day
        /// 5 to day 10 counts, but one from day 25 to day 35 does not.
        /// </summary>
        public async Task<int> DashboardGetNumberOfRedirectedTickets(DateTime startDate, DateTime endDate, int unitId)
        {
            var allRedirectedTickets = await _context.LeaveManagementSubstitutionActionTickets
                .Include(e => e.SubstitutionAction)
                .Where(e => e.SubstitutionAction != null &&
                    e.SubstitutionAction.UnitId == unitId &&
                    e.SubstitutionAction.SubstituteStartDate != null &&
                    e.SubstitutionAction.SubstituteStartDate >= startDate &&
                    e.SubstitutionAction.SubstituteEndDate != null &&
                    e.SubstitutionAction.SubstituteEndDate <= endDate)
                .CountAsync();

            return allRedirectedTickets;
        }

        /// <summary>
        /// Uses the same rule as the ticket count, applied to document rows.
        /// </summary>
        public async Task<int> DashboardGetNumberOfRedirectedDocuments(DateTime startDate, DateTime endDate, int unitId)
        {
            var allRedirectedDocuments = await _context.LeaveManagementSubstitutionActionDocuments
                .Include(e => e.SubstitutionAction)
                .Where(e => e.SubstitutionAction != null &&
                    e.SubstitutionAction.UnitId == unitId &&
                    e.SubstitutionAction.SubstituteStartDate != null &&
                    e.SubstitutionAction.SubstituteStartDate >= startDate &&
                    e.SubstitutionAction.SubstituteEndDate != null &&
                    e.SubstitutionAction.SubstituteEndDate <= endDate)
                .CountAsync();

            return allRedirectedDocuments;
        }

        /// <summary>
        /// Counts substitution rows whose time-off period lies inside the range, so an employee
        /// substituted twice within it counts twice; rows with a null date are left out.
        /// </summary>
        public async Task<int> DashboardGetNumberOfSubstitutedEmployees(DateTime startDate, DateTime endDate, int unitId)
        {
            var numberOfSubstitutes = await _context.LeaveManagementSubstitutions
                .Where(e => e.UnitId == unitId &&
                    e.StartDate != null &&
                    e.StartDate >= startDate &&
                    e.EndDate != null &&
                    e.EndDate <= endDate)
                .CountAsync();

            return numberOfSubstitutes;
        }
    }
}
