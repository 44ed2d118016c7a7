/*
 * Manages substitutions that cover an employee's time off within a unit. Records are stored
 * through the database context, and tickets can be moved between agents through the ticketing API.
 * Each create or update appends a new substitution action, and earlier actions stay in place, so
 * the latest action by CreationDate is the current one. Creation saves the substitution first so
 * that its generated key can go on the action, and saves the action before its ticket rows so
 * those rows can reference its key. Reads build SubstitutionDTO objects from eagerly loaded
 * graphs, and the dashboard methods count rows whose dates fall inside a given window for a unit.
 */
using Microsoft.EntityFrameworkCore;

using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Interfaces.User;
using PELVAVIOAuthService.Results;
using SynoRel.DTOs;
using SynoRel.DTOs.Substitutions;
using SynoRel.Errors;
using SynoRel.External.Services;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public class SubstitutionsService : ISubstitutionsService
    {
        /// <summary>
        /// The set properties are used to add, remove and query rows, while Instance is the object
        /// whose SaveChangesAsync writes the pending changes.
        /// </summary>
        private readonly IApplicationDbContext _dbContext;
        private readonly IUserService _authUserService;
        private readonly ITicketingApi _ticketingApi;


        public SubstitutionsService(IApplicationDbContext dbContext, IUserService authUserService, ITicketingApi ticketingApi)
        {
            _dbContext = dbContext;
            _authUserService = authUserService;
            _ticketingApi = ticketingApi;
        }


        /// <summary>
        /// The DTO's TimeOff dates become the substitution's own dates, and its StartDate and
        /// EndDate become the substitute's period on the first action; returns the new
        /// substitution's key.
        /// </summary>
        public async Task<int> AddSubstitution(SubstitutionUpsertDTO substitutionDTO, int unitId, int userId)
        {
            var substitution = new LeaveManagementSubstitution
            {
                TimeOffId = substitutionDTO.TimeOffId,
                UnitId = unitId,
                StartDate = substitutionDTO.TimeOffStartDate,
                EndDate = substitutionDTO.TimeOffEndDate,
                SubstitutedEmployeeId = substitutionDTO.SubstitutedEmployeeId
            };
            _dbContext.LeaveManagementSubstitutions.Add(substitution);

            // EF Core fills in the generated Id after this save, and the action built below needs
            // substitution.Id.
            await _dbContext.Instance.SaveChangesAsync();

            // Status Actual marks this action as current; UpdateSubstitution later treats the
            // newest action by CreationDate as the previous state.
            var substitutionAction = new LeaveManagementSubstitutionAction
            {
                UnitId = unitId,
                UserId = userId,
                SubstitutionId = substitution.Id,
                SubstituteStartDate = substitutionDTO.StartDate,
                SubstituteEndDate = substitutionDTO.EndDate,
                CreationDate = DateTime.UtcNow,
                TransferDocuments = substitutionDTO.TransferDocuments,
                TransferTickets = substitutionDTO.TransferTickets,
                StatusId = ((int)Status.Actual),
                SubstituteEmployeeId = substitutionDTO.SubstituteEmployeeId
            };
            _dbContext.LeaveManagementSubstitutionActions.Add(substitutionAction);

            // Saving here gives substitutionAction.Id a value before the ticket link rows below
            // reference it.
            await _dbContext.Instance.SaveChangesAsync();

            if (substitutionDTO.TransferDocuments) { 
            }

            if (substitutionDTO.TransferTickets)
            {
                // Asks for the substituted agent's tickets that are due within the time-off range;
                // Content is used as the sequence of ticket ids.
                var substitutedEmployeeTicketIdsResult = await _ticketingApi.GetDueTicketsForAgentInRange(substitutionDTO.SubstitutedEmployeeId, substitutionDTO.TimeOffStartDate, substitutionDTO.TimeOffEndDate);
                var substitutedEmployeeTicketIds = substitutedEmployeeTicketIdsResult.Content;

                // One link row per ticket id records which tickets this action moved; an empty
                // result adds no rows.
                var substitutionActionTickets = substitutedEmployeeTicketIds
                    .Select(s => new LeaveManagementSubstitutionActionTicket()
                    {
                        TicketId = s,
                        SubstitutionActionId = substitutionAction.Id
                    }).ToList();

                _dbContext.LeaveManagementSubstitutionActionTickets.AddRange(substitutionActionTickets);
                await _dbContext.Instance.SaveChangesAsync();

                // The tickets are reassigned only after their link rows are committed, so the
                // database already lists them when the external reassignment runs.
                await _ticketingApi.ReplaceAgentInTickets(substitutionDTO.SubstitutedEmployeeId, substitutionDTO.SubstituteEmployeeId, substitutedEmployeeTicketIds);
            }
            
            return substitution.Id;
        }

        /// <summary>
        /// Returns false when no substitution with the DTO's Id exists in this unit; otherwise it
        /// overwrites the time-off dates and appends a new action instead of editing the old one.
        /// </summary>
        public async Task<bool> UpdateSubstitution(SubstitutionUpsertDTO substitutionDTO, int unitId, int userId)
        {
            var substitution = await _dbContext.LeaveManagementSubstitutions
                .Include(x => x.TimeOff).ThenInclude(x => x.LeaveManagementTimeOffActions)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .Include(x => x.LeaveManagementSubstitutionActions)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .FirstOrDefaultAsync(x => x.Id == substitutionDTO.Id && x.UnitId == unitId);

            if (substitution == null)
            {
                return false;
            }

            substitution.StartDate = substitutionDTO.TimeOffStartDate;
            substitution.EndDate = substitutionDTO.TimeOffEndDate;

            // Finds the current action before the new one is added; First throws if the
            // substitution has no actions, and AddSubstitution always creates one.
            var pastAction = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate).First();

            var substitutionAction = new LeaveManagementSubstitutionAction
            {
                UnitId = unitId,
                UserId = userId,
                SubstitutionId = substitution.Id,
                SubstituteStartDate = substitutionDTO.StartDate,
                SubstituteEndDate = substitutionDTO.EndDate,
                CreationDate = DateTime.UtcNow,
                TransferDocuments = substitutionDTO.TransferDocuments,
                TransferTickets = substitutionDTO.TransferTickets,
                StatusId = ((int)Status.Actual),
                SubstituteEmployeeId = substitutionDTO.SubstituteEmployeeId
            };
            _dbContext.LeaveManagementSubstitutionActions.Add(substitutionAction);

            if (substitutionDTO.TransferDocuments) {
            }


            if (substitutionDTO.TransferTickets)
            {
                // Collects the ticket ids linked to the loaded actions, so tickets moved by
                // earlier actions follow the new substitute; this method adds no new link rows.
                var ticketIds = substitution.LeaveManagementSubstitutionActions.SelectMany(a => a.LeaveManagementSubstitutionActionTickets)
                    .Select(a => a.TicketId)
                    .ToList();

                // Tickets go from the previous substitute (the past action's SubstituteEmployeeId,
                // unwrapped with Value) to the new one, and this call runs before the save below.
                await _ticketingApi.ReplaceAgentInTickets(pastAction.SubstituteEmployeeId.Value, substitutionDTO.SubstituteEmployeeId, ticketIds);
            }
            // A single save writes both the changed dates and the new action.
            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Looks up by id alone, without a unit filter, and returns a NotFound error or a
        /// CannotDelete error in place of throwing.
        /// </summary>
        public async Task<Result> DeleteSubstitution(int id)
        {
            var substitution = await _dbContext.LeaveManagementSubstitutions
                .Include(x => x.LeaveManagementSubstitutionActions)
                    .ThenInclude(x => x.LeaveManagementSubstitutionActionDocuments)
                .Include(x => x.LeaveManagementSubstitutionActions)
                    .ThenInclude(x => x.LeaveManagementSubstitutionActionTickets)
                .SingleOrDefaultAsync(x => x.Id == id);

            if (substitution == null)
            {
                return SubstitutionErrors.NotFound();
            }
            
            // Only substitutions that have not started yet can be removed; for example, one that
            // started yesterday returns CannotDelete.
            if (substitution.StartDate <= DateTime.UtcNow)
            {
                return SubstitutionErrors.CannotDelete();
            }

            // Document and ticket links are removed only for actions whose substitute period has
            // not yet begun, with one save per such action.
            foreach (var action in  substitution.LeaveManagementSubstitutionActions)
            {
                if (action.SubstituteStartDate >= DateTime.UtcNow)
                {
                    _dbContext.LeaveManagementSubstitutionActionDocuments.RemoveRange(action.LeaveManagementSubstitutionActionDocuments);
                    _dbContext.LeaveManagementSubstitutionActionTickets.RemoveRange(action.LeaveManagementSubstitutionActionTickets);
                    await _dbContext.Instance.SaveChangesAsync();
                }
            }

            // Rows are removed level by level: links first, then every action, then the
            // substitution, with a save after each level.
            _dbContext.LeaveManagementSubstitutionActions.RemoveRange(substitution.LeaveManagementSubstitutionActions);
            await _dbContext.Instance.SaveChangesAsync();
            _dbContext.LeaveManagementSubstitutions.Remove(substitution);
            await _dbContext.Instance.SaveChangesAsync();

            return Result.Success();
        }


        /// <summary>
        /// Returns null when the id does not exist in this unit; the time-off action Type and
        /// Status and the substitution action Status are loaded for the DTO.
        /// </summary>
        public async Task<SubstitutionDTO> GetDetails(int id, int unitId)
        {
            var substitution = await _dbContext.LeaveManagementSubstitutions
                .Include(x => x.TimeOff).ThenInclude(x => x.LeaveManagementTimeOffActions)
                    .ThenInclude(x => x.Type)
                .Include(x => x.TimeOff).ThenInclude(x => x.LeaveManagementTimeOffActions)
                    .ThenInclude(x => x.Status)
                .Include(x => x.LeaveManagementSubstitutionActions).ThenInclude(x => x.Status)
                .FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);

            return substitution != null ? new SubstitutionDTO(substitution) : null;
        }

        /// <summary>
        /// Adds one entry per time off in the unit whose newest action is Actual and ends now or
        /// later, so an employee with two such time offs appears twice.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithActiveContractsByTimeOff(int unitId)
        {
            var timeOffs =  await _dbContext.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .Where(x => x.UnitId == unitId)
                .ToListAsync();

            // Distinct employee ids limit the name lookup to people who have time off in this
            // unit.
            var userIds = timeOffs
                .Select(t => t.EmployeeId)
                .Distinct()
                .ToList();

            // Joins user rows to person rows and keys the result by user id; Contains becomes an
            // IN filter in the query.
            var persons = await _dbContext.UsersViews
                .Join(_dbContext.PersonsViews, user => user.PersonId, person => person.Id, (user, person) => new { user, person })
                .Where(a => userIds.Contains(a.user.Id))
                .Select(x => new
                {
                    x.user.Id,
                    Person = x.person
                })
                .ToDictionaryAsync(x => x.Id, x => x.Person);

            var result = new List<UtilityDTO_Int>();
            foreach (var timeOff in timeOffs)
            {
                // The newest action by CreationDate decides the time off's current status and end
                // date.
                var timeOffAction = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault();
                if (timeOffAction.StatusId == ((int)Status.Actual) && timeOffAction.EndDate >= DateTime.UtcNow)
                {
                    // The display name is built from the person matched to the time off's employee
                    // id.
                    var person = persons[timeOff.EmployeeId];
                    var newEntry = new UtilityDTO_Int() { Id = timeOff.EmployeeId, Name = $"{person.FirstName} {person.LastName}" };
                    result.Add(newEntry);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps every status row to an Id and Name pair, in the order the query returns them.
        /// </summary>
        public async Task<List<UtilityDTO_Int>> GetStatusList()
        {
            var list = await _dbContext.LeaveManagementSubstitutionStatuses.ToListAsync();
            var result = new List<UtilityDTO_Int>();

            foreach (var item in list)
            {
                var newEntry = new UtilityDTO_Int() { Id = item.Id, Name = item.Name };
                result.Add(newEntry);
            }

            return result;
        }

        /// <summary>
        /// Looks up by time-off id. It returns the stored substitution when one exists; otherwise
        /// it returns an unsaved DTO built from the time off, or null when the time off is not in
        /// this unit.
        /// </summary>
        public async Task<SubstitutionDTO> GetSubstitutionByEmployee(int timeoffId, int unitId)
        {
            var substitution = await _dbContext.LeaveManagementSubstitutions
                .Include(x => x.TimeOff).ThenInclude(e => e.LeaveManagementTimeOffActions)
                .Include(x => x.LeaveManagementSubstitutionActions)
                    .ThenInclude(e => e.Status)
                .FirstOrDefaultAsync(x => x.TimeOffId == timeoffId && x.UnitId == unitId);

            if (substitution != null)
            {
                return new SubstitutionDTO(substitution);
            }

            var timeOff = await _dbContext.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(x => x.Id == timeoffId && x.UnitId == unitId);

            if (timeOff == null)
            {
                return null;
            }

            // Id is 0 and the action list is empty, and the dates come from the newest time-off
            // action (null when there are no actions).
            var substitutionDTO = new SubstitutionDTO()
            {
                Id = 0,
                TimeOffId = timeoffId,
                TimeOffStartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.StartDate,
                TimeOffEndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate).FirstOrDefault()?.EndDate,
                SubstitutedEmployeeId = timeOff.EmployeeId,
                UnitId = unitId,
                SubstitutionActions = new List<DTOs.SubstitutionActions.SubstitutionActionDTO>()
            };

            return substitutionDTO;
        }

        public async Task<IEnumerable<SubstitutionDTO>> GetSubstitutions(int unitId)
        {
            var substitutions = await _dbContext.LeaveManagementSubstitutions
                .Include(x => x.LeaveManagementSubstitutionActions)
                    .ThenInclude(e => e.Status)
                .Include(x => x.TimeOff).ThenInclude(x => x.LeaveManagementTimeOffActions)
                    .ThenInclude(x => x.Status)
                .Include(x => x.TimeOff).ThenInclude(e => e.LeaveManagementTimeOffActions)
                    .ThenInclude(e => e.Type)
                .Where(x => x.UnitId == unitId)
                .ToListAsync();

            return substitutions.Select(x => new SubstitutionDTO(x)).ToList();
        }

        public async Task ReturnSubstitutionActions()
        {

        }

        /// <summary>
        /// Returns timeOffId only when the time off exists in the unit, the auth service returns a
        /// user for its employee, and its newest action is Actual; every other case returns 0.
        /// </summary>
        public async Task<int> VerifyUser(int timeOffId, int unitId)
        {
            var timeOff = await _dbContext.LeaveManagementTimeOffs
                .Include(x => x.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(x => x.Id == timeOffId && x.UnitId == unitId);

            if (timeOff == null)
            {
                return 0;
            }

            PELVAVIOAuthenticatorDB.Models.User.UserDTO? employee = await _authUserService.GetUserById(timeOff.EmployeeId, new PELVAVIOAuthenticatorDB.Models.User.UserDTO());
            if (employee != null && timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StatusId == (int)Status.Actual)
            {
                return timeOffId;
            }
            return 0;
        }
        /// <summary>
        /// Counts ticket links whose action belongs to the unit and whose substitute period lies
        /// wholly inside the inclusive window; for example, a period from the 5th to the 10th
        /// counts for a window from the 1st to the 31st, but one from the 28th to the 3rd of the
        /// next month does not.
        /// </summary>
        public async Task<int> DashboardGetNumberOfRedirectedTickets(DateTime startDate, DateTime endDate, int unitId)
        {
            var count = await _dbContext.LeaveManagementSubstitutionActionTickets
                .Include(e => e.SubstitutionAction)
                .Where(e => e.SubstitutionAction != null
                            && e.SubstitutionAction.UnitId == unitId
                            && e.SubstitutionAction.SubstituteStartDate != null && e.SubstitutionAction.SubstituteStartDate >= startDate
                            && e.SubstitutionAction.SubstituteEndDate != null && e.SubstitutionAction.SubstituteEndDate <= endDate)
                .CountAsync();

            return count;
        }

        /// <summary>
        /// Same window rule as the ticket count, applied to document links.
        /// </summary>
        public async Task<int> DashboardGetNumberOfRedirectedDocuments(DateTime startDate, DateTime endDate, int unitId)
        {
            var count = await _dbContext.LeaveManagementSubstitutionActionDocuments
                .Include(e => e.SubstitutionAction)
                .Where(e => e.SubstitutionAction != null
                            && e.SubstitutionAction.UnitId == unitId
                            && e.SubstitutionAction.SubstituteStartDate != null && e.SubstitutionAction.SubstituteStartDate >= startDate
                            && e.SubstitutionAction.SubstituteEndDate != null && e.SubstitutionAction.SubstituteEndDate <= endDate)
                .CountAsync();

            return count;
        }

        /// <summary>
        /// Counts substitution rows whose time-off span lies inside the window, so an employee with
        /// two substitutions there is counted twice.
        /// </summary>
        public async Task<int> DashboardGetNumberOfSubstitutedEmployees(DateTime startDate, DateTime endDate, int unitId)
        {
            var substitutedEmployeeCount = await _dbContext.LeaveManagementSubstitutions
                .Where(e => e.UnitId == unitId
                            && e.StartDate != null && e.StartDate >= startDate
                            && e.EndDate != null && e.EndDate <= endDate)
                .CountAsync();
            
            return substitutedEmployeeCount;
        }
    }
}
