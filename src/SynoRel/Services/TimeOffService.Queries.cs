/*
 * Reads time-off records for the leave-management screens and turns them into DTOs. Most methods
 * load a unit's or an employee's time offs together with their action history through the shared
 * `_context`, then filter and project in memory. The current state of a time off is read from its
 * newest action, chosen by highest Id or by latest CreationDate depending on the field.
 * `GetNumberOfBusinessDaysOff` counts weekdays that are not holidays from `_configHolidayService`,
 * and both `GetTimeOff` and `GetUsedDays` call it. Lookups that take a language pick the matching
 * translation row and fall back to the entity's own name.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using PELVAVIODocumentManagementSystem_Backend_Service.Services;
using SynoRel.DTOs;
using SynoRel.DTOs.EmployeeDTO;
using SynoRel.DTOs.EmployeeTimeOffDays;
using SynoRel.DTOs.TimeOff;
using SynoRel.DTOs.TimeOff.TimeOffActions;
using SynoRel.DTOs.TimeOffFromData;
using SynoRel.Interfaces;
using PELVAVIOAuthenticator.Database;

namespace SynoRel.Services
{
	public partial class TimeOffService : ITimeOffService
	{
		/// <summary>
		/// Returns every time off of the unit, with each one's current status, dates, description
		/// and type taken from its action history. Unlike the other list methods, it does not fill
		/// WorkingHours, UsedLeavesDays, FinalWorkedHours or FinalLeaveHours.
		/// </summary>
		public async Task<IEnumerable<TimeOffDTO>> GetAllTimeOffList(int unitId)
		{

			// The unit filter runs in the database. The Include is required because the projection
			// below reads each time off's actions in memory, after the query has finished.
			var timeOffList = await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions).Where(s => s.UnitId == unitId).ToListAsync();
			// This query expression is deferred over the loaded list. New DTOs are built each time
			// the caller enumerates the result, so edits to one enumeration's objects do not carry
			// over to the next.
			var timeOffsDTOList = from timeOff in timeOffList
								  select new TimeOffDTO
								  {
									  // StatusId comes from the action with the highest Id, while
									  // description, dates and type come from the action with the
									  // latest CreationDate. When those orders disagree, the
									  // fields can come from two different actions. Every time off
									  // is expected to have at least one action, because
									  // FirstOrDefault's result is dereferenced directly.
									  Id = timeOff.Id,
									  EmployeeId = timeOff.EmployeeId,
									  UnitId = timeOff.UnitId,
									  RegistratorId = timeOff.RegistratorId,
									  DocFromItemId = timeOff.DocFromItemId,
									  DocFromRepositoryId = timeOff.DocFromRepositoryId,
									  LeaveManagementConfigTimeOffDaysId = timeOff.LeaveManagementConfigTimeOffDaysId,
									  EmployeeTimeOffConfigurationId = timeOff.EmployeeTimeOffConfigurationId,
									  AlternativePersonId = timeOff.AlternativePersonId,
									  LeaveManagementStatusId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId,
									  Description = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().Description,
									  StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StartDate,
									  EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().EndDate,
									  TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().TypeId,
									  OrderNo = timeOff.OrderNo,
									  OrderYear = timeOff.OrderYear,
									  TimeOffStartTime = timeOff.TimeOffStartTime,
									  TimeOffEndTime = timeOff.TimeOffEndTime,
									  working_week_hours = timeOff.working_week_hours,

								  };
			return timeOffsDTOList;
		}
		/// <summary>
		/// Lists the unit's time offs for one leave type, matching a time off if any action in its
		/// history has that type, not just the newest one. It fills the hour and day fields that
		/// GetAllTimeOffList leaves out.
		/// </summary>
		public async Task<IEnumerable<TimeOffDTO>> GetTimeOffDataSource(int typeId, int unitId)
		{
			var timeOffList = await _context.LeaveManagementTimeOffs.
			Include(s => s.LeaveManagementTimeOffActions).
			Where(s => s.UnitId == unitId).ToListAsync();


			// Some requested types also accept a paired type. For 3, a time off with any action of
			// type 3 or 10 matches. For 4 the pair is 8, and for 9 the pair is 27. Any other
			// value, including 12, matches only itself.
			if (typeId == 3)
			{
				timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.Any(t => t.TypeId == 3 || t.TypeId == 10)).ToList();
			}
			else if (typeId == 4)
			{
				// Only this branch sorts, by OrderNo descending. The other branches keep the order
				// in which the rows were loaded.
				timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.Any(t => t.TypeId == 4 || t.TypeId == 8)).OrderByDescending(n => n.OrderNo).ToList();
			}
			else if (typeId == 9)
			{
				timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.Any(t => t.TypeId == 9 || t.TypeId == 27)).ToList();
			}
			else if (typeId == 12)
			{
				timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.Any(t => t.TypeId == 12)).ToList();
			}
			else
			{
				// Fallback for types with no paired value. An unknown typeId gives an empty list,
				// not an error.
				timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.Any(t => t.TypeId == typeId)).ToList();
			}


			// Projection shared with GetTimeOffsAsync and GetTimeOffList. It takes the status from
			// the highest Id action and the other action-derived fields from the latest
			// CreationDate action.
			var timeOffsDTOList = from timeOff in timeOffList
								  select new TimeOffDTO
								  {
									  Id = timeOff.Id,
									  EmployeeId = timeOff.EmployeeId,
									  UnitId = timeOff.UnitId,
									  RegistratorId = timeOff.RegistratorId,
									  DocFromItemId = timeOff.DocFromItemId,
									  DocFromRepositoryId = timeOff.DocFromRepositoryId,
									  LeaveManagementConfigTimeOffDaysId = timeOff.LeaveManagementConfigTimeOffDaysId,
									  EmployeeTimeOffConfigurationId = timeOff.EmployeeTimeOffConfigurationId,
									  AlternativePersonId = timeOff.AlternativePersonId,
									  LeaveManagementStatusId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId,
									  Description = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().Description,
									  StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StartDate,
									  EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().EndDate,
									  WorkingHours = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().WorkingHours,
									  UsedLeavesDays = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().UsedLeavesDays,
									  TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().TypeId,
									  OrderNo = timeOff.OrderNo,
									  OrderYear = timeOff.OrderYear,
									  TimeOffStartTime = timeOff.TimeOffStartTime,
									  TimeOffEndTime = timeOff.TimeOffEndTime,
									  working_week_hours = timeOff.working_week_hours,
									  FinalWorkedHours = timeOff.FinalWorkedHours,
									  FinalLeaveHours = timeOff.FinalLeaveHours
								  };
			return timeOffsDTOList;
		}
		/// <summary>
		/// Filtered list of the unit's time offs. A null typeId or employeeId skips that filter.
		/// Unlike GetTimeOffDataSource, the type test looks only at the newest action by Id, so a
		/// time off whose type changed in a later action matches only its current type.
		/// </summary>
		public async Task<IEnumerable<TimeOffDTO>> GetTimeOffsAsync(int unitId, int? typeId = null, int? employeeId = null)
		{
			// Only the unit filter is sent to the database. The type and employee filters below
			// run on the loaded list.
			var timeOffList = _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions).Where(s => s.UnitId == unitId).ToList();

			if (typeId != null)
			{
				if (typeId == 3)
				{
					// Example: a time off whose actions, ordered by Id, have types 3 and then 10
					// has a newest type of 10, so it is kept when typeId is 3. If the order were
					// reversed, it would still be kept, because both 3 and 10 are accepted.
					timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 3 || s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 10).ToList();
				}
				else if (typeId == 4 )
				{
					// As in GetTimeOffDataSource, only the 4/8 branch orders its result, by
					// OrderNo descending.
					timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 4 || s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 8).OrderByDescending(n => n.OrderNo).ToList();
				}
				else if (typeId == 9)
				{
					timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 9 || s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 27).ToList();
				}
				else if (typeId == 12)
				{
					timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == 12).ToList();
				}
				else
				{
					timeOffList = timeOffList.Where(s => s.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId == typeId).ToList();

				}
			}
			// Applied after the type filter, so both conditions must hold. For example, typeId 12
			// together with employeeId 5 keeps only employee 5's time offs whose newest action has
			// type 12.
			if (employeeId != null)
			{
				timeOffList = timeOffList.Where(s => s.EmployeeId == employeeId).ToList();
			}

			// Rows with RegistratorId 99999 are dropped from every result of this method, whatever
			// filters were passed.
			var timeOffsDTOList = from timeOff in timeOffList
								  where timeOff.RegistratorId != 99999
								  select new TimeOffDTO
								  {
									  Id = timeOff.Id,
									  EmployeeId = timeOff.EmployeeId,
									  UnitId = timeOff.UnitId,
									  RegistratorId = timeOff.RegistratorId,
									  DocFromItemId = timeOff.DocFromItemId,
									  DocFromRepositoryId = timeOff.DocFromRepositoryId,
									  LeaveManagementConfigTimeOffDaysId = timeOff.LeaveManagementConfigTimeOffDaysId,
									  EmployeeTimeOffConfigurationId = timeOff.EmployeeTimeOffConfigurationId,
									  AlternativePersonId = timeOff.AlternativePersonId,
									  LeaveManagementStatusId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId,
									  Description = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().Description,
									  StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StartDate,
									  EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().EndDate,
									  WorkingHours = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().WorkingHours,
									  UsedLeavesDays = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().UsedLeavesDays,
									  TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().TypeId,
									  OrderNo = timeOff.OrderNo,
									  OrderYear = timeOff.OrderYear,
									  TimeOffStartTime = timeOff.TimeOffStartTime,
									  TimeOffEndTime = timeOff.TimeOffEndTime,
									  working_week_hours = timeOff.working_week_hours,
									  FinalWorkedHours = timeOff.FinalWorkedHours,
									  FinalLeaveHours = timeOff.FinalLeaveHours
								  };

			return timeOffsDTOList;
		}
		/// <summary>
		/// Returns one entry per distinct EmployeeId among the unit's time offs, in order of first
		/// appearance. Name is left blank, so callers must resolve employee names themselves.
		/// </summary>
		public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeeList(int unitId)
		{
			// The actions are loaded through Include but never read, because grouping needs only
			// EmployeeId.
			var employeeList = from timeOff in await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions).Where(s => s.UnitId == unitId).ToListAsync()
				group timeOff by timeOff.EmployeeId into employee
								  select new UtilityDTO_Int
								  {
									  Id = employee.Key,
									  Name = ""
								  };
			return employeeList;
		}
		/// <summary>
		/// Returns the unit's yearly allowance rows, with total and remaining days, for one year.
		/// </summary>
		public async Task<IEnumerable<EmployeeTimeOffDaysDTO>> GetEmployeesTimeOff(int year, int unitId)
		{
			// Filters on the unit and the year.
			var employeeDTOs = await _context.LeaveManagementEmployeeTimeOffDays.Where(x => x.UnitId == unitId)
				.Select(x => new EmployeeTimeOffDaysDTO
				{
					Id = x.Id,
					EmployeeId = x.EmployeeId,
					TimeOffConfigId = x.LeaveManagementConfigTimeOffDaysId,
					EmployeeTimeOffConfigId = x.EmployeeTimeOffConfigurationId,
					TotalNoDay = x.NoOfTimeOffDays,
					LeftNoDays = x.NoOfTimeOffDaysLeft,
					Year = (int)x.YearTimeOff,
				}).Where(x => x.Year == year).ToListAsync();
			return employeeDTOs;
		}
		/// <summary>
		/// Reports whether the employee has at least one allowance row at all, with no check on
		/// unit or year.
		/// </summary>
		public async Task<bool> GetEmployeeTimeOffDays(int employeeId)
		{
			var employeeUsedDays = await _context.LeaveManagementEmployeeTimeOffDays.Where(x => x.EmployeeId == employeeId).FirstOrDefaultAsync();

			if (employeeUsedDays != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Counts the days from startDate to endDate, both included, that are neither Saturday nor
		/// Sunday nor a holiday the holiday service returns for the unit.
		/// </summary>
		public async Task<int> GetNumberOfBusinessDaysOff(DateTime startDate, DateTime endDate, int unitId)
		{
			// A reversed range returns 0 before the holiday service is called. Equal dates count
			// as one day when that day is a working day.
			if (startDate > endDate)
			{
				return 0;
			}

			var holidays = await _configHolidayService.GetNationalHolidays(startDate, endDate, unitId);


			// The set gives constant-time lookups. Contains compares full DateTime values, so a
			// holiday matches only if its time of day equals startDate's, because current keeps
			// startDate's time as it advances.
			var holidaySet = new HashSet<DateTime>(holidays);

			int businessDays = 0;
			DateTime current = startDate;
			// Example: from a Friday to the following Monday with no holidays, the loop visits
			// Friday, Saturday, Sunday and Monday, and counts 2. If that Monday is a returned
			// holiday, the count is 1.
			while (current <= endDate)
			{
				if (current.DayOfWeek != DayOfWeek.Saturday &&
					current.DayOfWeek != DayOfWeek.Sunday &&
					!holidaySet.Contains(current))
				{
					businessDays++;
				}
				current = current.AddDays(1);
			}
			return businessDays;
		}
		/// <summary>
		/// Returns up to five approved time offs of the unit that have not started yet. Each comes
		/// with its type's color and a label made from the code and description.
		/// </summary>
		public async Task<List<SimpleApprovedTimeOffsDTO>> GetSimpleApprovedList(int unitId)
		{
			// ThenInclude(Type) is needed because ColorCode and the type label are read from the
			// newest action's Type.
			var timeOffs = await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions)
				.ThenInclude(x => x.Type).Where(s => s.UnitId == unitId).ToListAsync();

			// Approval is checked on the highest Id action, and the future start on the latest
			// CreationDate action. A start equal to DateTime.Now still passes.
			var approvedTimeOffsList = from timeOff in timeOffs
									   where timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId == (int)TimeOffStatus.approved
									   where timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StartDate >= DateTime.Now
									   select new SimpleApprovedTimeOffsDTO
									   {
										   // Unlike the list methods above, every action-derived
										   // field here, including description and dates, comes
										   // from the highest Id action.
										   Id = timeOff.Id,
										   EmployeeId = timeOff.EmployeeId,
										   RegistratorId = timeOff.RegistratorId,
										   Description = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Description,
										   StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StartDate,
										   EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().EndDate,
										   TimeOffStartTime = timeOff.TimeOffStartTime,
										   TimeOffEndTime = timeOff.TimeOffEndTime,
										   WorkingHours = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().WorkingHours,
										   UsedLeavesDays = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().UsedLeavesDays,
										   TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId,
										   ColorCode = timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().Type.ColorCode,
										   TimeOffTypeName = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Type.Code +
										   "-" +
										   timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Type.Description,
									   };
			// Sorting by StartDate descending before Take(5) keeps the five time offs that start
			// furthest in the future, not the five nearest.
			return approvedTimeOffsList.OrderByDescending(d => d.StartDate).Take(5).ToList();
		}
		public async Task<SpecialLeavesDTO> GetSpecialLeave(int workContractId, int specialLeaveId)
		{
			return null;
		}
		public async Task<IEnumerable<SpecialLeavesDTO>?> GetSpecialLeaves(int workContractid, int unitId)
		{
			return null;
		}
		/// <summary>
		/// Lists the special leave types as id and name pairs for selection lists.
		/// </summary>
		public async Task<List<UtilityDTO_Int>> GetSpecialLeaveTypesList()
		{
			var specialLeaveTypes = await _context.LeaveManagementSpecialLeaveTypes.Select(x => new UtilityDTO_Int
			{
				Id = x.Id,
				Name = x.Name
			}).ToListAsync();

			var newList = new List<UtilityDTO_Int>();
			foreach (var type in specialLeaveTypes)
			{
				// The type with Id 13 is always left out of the list. The filter runs after
				// loading, so that row is still read from the database.
				if (type.Id != 13)
				{
					newList.Add(type);
				}
			}
			return newList;
		}
		/// <summary>
		/// Builds the edit-form data for one time off. It adds the business-day count of its period
		/// and the employee's used paid days for the current year.
		/// </summary>
		public async Task<TimeOffFromDataDTO> GetTimeOff(int id, int unitId, int userId)
		{
			// Returns null when the id does not exist or belongs to another unit. The next query
			// reads timeOff.EmployeeId, so the caller must pass an id that exists within unitId.
			var timeOff = await _context.LeaveManagementTimeOffs.Include(x => x.LeaveManagementTimeOffActions).FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);


			// The employee's time-off day rows.
			var employeeTimeOffDays = await _context.LeaveManagementEmployeeTimeOffDays.Where(e => e.EmployeeId == timeOff.EmployeeId).ToListAsync();

			// The DTO constructor receives both the entity and all of the employee's allowance
			// rows, across every unit and year.
			var timeOffFromData = new TimeOffFromDataDTO(timeOff, employeeTimeOffDays);


			// A missing start or end date is replaced by tomorrow in UTC. When both are missing,
			// the count covers only that one day, and holiday matching follows the time rules of
			// GetNumberOfBusinessDaysOff.
			timeOffFromData.BusinessDaysOff = await GetNumberOfBusinessDaysOff(timeOffFromData.StartDate ?? DateTime.UtcNow.AddDays(1), timeOffFromData.EndDate ?? DateTime.UtcNow.AddDays(1), unitId);
			// The year comes from local DateTime.Now, while the date fallback above uses UtcNow.
			// Near midnight on New Year's Eve, these two can point to different years.
			timeOffFromData.UsedPaidDaysOff = await _employeeService.GetUsedPaidDaysOff(unitId, timeOffFromData.EmployeeId, DateTime.Now.Year);

			return timeOffFromData;
		}

		/// <summary>
		/// Returns a time off's full action history, newest Id first, with approval method, status
		/// and type names in the requested language. unitId takes no part in the query.
		/// </summary>
		public async Task<List<TimeOffActionDTO>> GetTimeOffActions(int id, int unitId, int languageId)
		{
			var timeOffActions = await _context.LeaveManagementTimeOffActions.Include(o => o.ApprovalMethod).Include(s => s.LeaveManagementTimeOffStatus).Include(n => n.Type).Where(t => t.TimeOffId == id)
				.OrderByDescending(x => x.Id).ToListAsync();

			// Each name uses the translation for languageId, then the entity's base name, then an
			// empty string. ColorNotice maps status codes to 0 through 4, and any other code,
			// including one that differs only in case, gives -1.
			var timeOffActionsDTOs = from timeOffAction in timeOffActions
									 let translatedApprovalMethod = timeOffAction.ApprovalMethod.LeaveManagementApprovalMethodTranslations
										.FirstOrDefault(t => t.LanguageId == languageId)?.ApprovalMethodName
									 let translatedTimeOffStatus = timeOffAction.LeaveManagementTimeOffStatus.LeaveManagementTimeOffStatusTranslations
											.FirstOrDefault(t => t.LanguageId == languageId)?.Name
									 let translatedTimeOffActionType = timeOffAction.Type.LeaveManagementLeaveTypeTranslations
											.FirstOrDefault(t => t.LanguageId == languageId)?.Name
									 select new TimeOffActionDTO
									 {
										 Id = timeOffAction.Id,
										 EmployeeId = timeOffAction.EmployeeId,
										 TimeOffId = timeOffAction.TimeOffId,
										 UnitId = timeOffAction.UnitId,
										 ApproverId = timeOffAction.ApproverId,
										 ApprovalMethodId = timeOffAction.ApprovalMethodId,
										 ApprovalMethodName = translatedApprovalMethod ?? timeOffAction.ApprovalMethod.ApprovalMethodName ?? string.Empty,
										 CreationDate = timeOffAction.CreationDate,
										 StartApprovalDate = timeOffAction.StartApprovalDate,
										 EndApprovalDate = timeOffAction.EndApprovalDate,
										 RegisterDate = timeOffAction.RegisterDate,
										 StartDate = timeOffAction.StartDate,
										 EndDate = timeOffAction.EndDate,
										 WorkingHours = timeOffAction.WorkingHours,
										 UsedLeavesDays = timeOffAction.UsedLeavesDays,
										 Description = timeOffAction.Description,
										 StatusId = timeOffAction.StatusId,
										 StatusName = translatedTimeOffStatus ?? timeOffAction.LeaveManagementTimeOffStatus.Name ?? string.Empty,
										 TypeId = timeOffAction.TypeId,
										 TypeName = translatedTimeOffActionType ?? timeOffAction.Type.Name ?? string.Empty,
										 ColorNotice = timeOffAction.LeaveManagementTimeOffStatus.Code switch
										 {
											 "NOTCONF" => 0,
											 "APPROVED" => 1,
											 "REJECTED" => 2,
											 "CANCELED" => 3,
											 "IN APPROVAL" => 4,
											 _ => -1
										 }
									 };

			// Materialising here builds the DTOs once, so the returned list is not a deferred
			// query.
			return timeOffActionsDTOs.ToList();
		}

		/// <summary>
		/// Reads one employee time-off configuration by Id, with its calculation method, and
		/// reshapes it as an allowance DTO. unitId takes no part in the lookup.
		/// </summary>
		public async Task<EmployeeTimeOffDaysDTO> GetTimeOffDaysConfig(int timeoffConfigId, int unitId)
		{
			var timeOffConfig = await _context.LeaveManagementEmployeeTimeOffConfigurations.Include(e => e.LeaveManagementTimeOffCalculationMethod).FirstOrDefaultAsync(x => x.Id == timeoffConfigId);

			// A missing configuration gives null, so callers must check for it before use.
			if (timeOffConfig == null)
			{
				return null;
			}
			// Id holds the linked allowance row's id, while the configuration's own Id goes to
			// EmploySimpleTimeOffConfigurationId. CalculationCode depends on the Include above
			// being present.
			EmployeeTimeOffDaysDTO timeOffDays = new EmployeeTimeOffDaysDTO()
			{
				Id = timeOffConfig.EmployeeTimeOffDaysId,
				TotalNoDay = timeOffConfig.NoOfTimeOffDays,
				LeftNoDays = timeOffConfig.NoOfTimeOffDaysLeft,
				YearTimeOff = timeOffConfig.YearTimeOff,
				TimeOffConfigId = timeOffConfig.LeaveManagementConfigTimeOffDaysId,
				EmploySimpleTimeOffConfigurationId = timeOffConfig.Id,
				CalculationCode = timeOffConfig.LeaveManagementTimeOffCalculationMethod.CalculationMethodCode
			};
			return timeOffDays;
		}
		/// <summary>
		/// Returns the employee's time offs that touch the current local year and whose newest
		/// action has type 27 and status 2.
		/// </summary>
		public async Task<IEnumerable<TimeOffDTO>> GetTimeOffFromWorkContract(int employeeId)
		{
			var currentYear = DateTime.Now.Year;

			var timeOffList = await _context.LeaveManagementTimeOffs.Include(t => t.LeaveManagementTimeOffActions).Where(t => t.EmployeeId == employeeId).ToListAsync();
			// A time off is kept if its newest action starts or ends in the current year. One that
			// runs from the previous year into this one passes on its end date, and both dates
			// must be set for the test to run.
			timeOffList = timeOffList.Where(x => x.LeaveManagementTimeOffActions
			.OrderByDescending(s => s.Id).FirstOrDefault().StartDate.Value.Year == currentYear || x.LeaveManagementTimeOffActions
			.OrderByDescending(s => s.Id).FirstOrDefault().EndDate.Value.Year == currentYear)
			.ToList();


			// Type and status are read from the same highest Id action that the year filter used.
			var timeoffsDTO = from timeOff in timeOffList
							  where timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().TypeId == 27 &&
									timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().StatusId == 2
							  select new TimeOffDTO
							  {
								  Id = timeOff.Id,
								  LeaveManagementStatusId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().StatusId,
								  StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().StartDate,
								  EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().EndDate,
								  OrderNo = timeOff.OrderNo,
								  TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(s => s.Id).FirstOrDefault().TypeId,
								  LeaveManagementConfigTimeOffDaysId = timeOff.LeaveManagementConfigTimeOffDaysId
							  };

			// Reverse flips the order in which rows came back from the database. The query sets no
			// explicit order, so the resulting order is the reverse of whatever the database
			// returned.
			return timeoffsDTO.Reverse();
		}
		/// <summary>
		/// Sums the business days that an employee's approved time offs of type CO use inside one
		/// year. A time off that spans a year boundary counts only its days within the requested
		/// year.
		/// </summary>
		private async Task<int?> GetUsedDays(int employeeId, int year)
		{
			// The whole filter is translated by Entity Framework into one database query. Approval
			// is read from the highest Id action, while the CO type is read from the action with
			// the latest StartDate.
			var timeOffs = await _context.LeaveManagementTimeOffs.Include(t => t.LeaveManagementTimeOffActions).Where(t => t.EmployeeId == employeeId && (t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StartDate.Value.Year == year ||
				t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().EndDate.Value.Year == year) &&
				t.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId == (int)TimeOffStatus.approved && t.LeaveManagementTimeOffActions.OrderByDescending(x => x.StartDate).FirstOrDefault().Type.Code == TimeOffType.CO.ToString()).ToListAsync();

			var count = 0;
			foreach (var timeOff in timeOffs)
			{
				// Dates are clipped to the year. Example: a time off from December 29 of the
				// previous year to January 3 of this year is counted from January 1 to January 3.
				// The action used is the last one in the loaded collection, which is not
				// explicitly ordered.
				var start = (timeOff.LeaveManagementTimeOffActions.LastOrDefault().StartDate.Value.Year == year) ? timeOff.LeaveManagementTimeOffActions.LastOrDefault().StartDate.Value : new DateTime(year, 1, 1);
				var end = (timeOff.LeaveManagementTimeOffActions.LastOrDefault().EndDate.Value.Year == year) ? timeOff.LeaveManagementTimeOffActions.LastOrDefault().EndDate.Value : new DateTime(year, 12, 31);
				// Each time off is counted against its own unit's holidays, not a single shared
				// unit, and the results are summed.
				var usedDaysSpecifiedYear = await GetNumberOfBusinessDaysOff(start, end, timeOff.UnitId);
				count = count + usedDaysSpecifiedYear;
			}

			return count;
		}
		/// <summary>
		/// Builds a time off's history, holding the employee's family name and every action with
		/// translated names, newest CreationDate first.
		/// </summary>
		public async Task<TimeOffHistoryDTO> GetTimeOffHistory(int id, int languageId)
		{
			TimeOffHistoryDTO timeOffHistoryDTO = new();
			var timeOff = await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementEmployee).FirstOrDefaultAsync(s => s.Id == id);
			// An unknown id gives an empty DTO rather than null, so callers cannot tell a missing
			// time off from one with no history.
			if (timeOff == null)
			{
				return timeOffHistoryDTO;
			}


			// Only FamilyName is used, and it is the untranslated value from the employee row.
			timeOffHistoryDTO.UserName = timeOff.LeaveManagementEmployee.FamilyName;

			var timeOffActions = await _context.LeaveManagementTimeOffActions.Include(o => o.ApprovalMethod).Include(s => s.LeaveManagementTimeOffStatus).Include(n => n.Type).Where(t => t.TimeOffId == id)
				.OrderByDescending(x => x.Id).ToListAsync();

			// The same mapping as GetTimeOffActions, except that the names have no string.Empty
			// fallback. A missing translation and a null base name leave the field null.
			var actionsDTO = from timeOffAction in timeOffActions
							 let translatedApprovalMethod = timeOffAction.ApprovalMethod.LeaveManagementApprovalMethodTranslations
							   .FirstOrDefault(t => t.LanguageId == languageId)?.ApprovalMethodName
							 let translatedTimeOffStatus = timeOffAction.LeaveManagementTimeOffStatus.LeaveManagementTimeOffStatusTranslations
								   .FirstOrDefault(t => t.LanguageId == languageId)?.Name
							 let translatedTimeOffActionType = timeOffAction.Type.LeaveManagementLeaveTypeTranslations
								   .FirstOrDefault(t => t.LanguageId == languageId)?.Name
							 select new TimeOffActionDTO
							 {
								 Id = timeOffAction.Id,
								 EmployeeId = timeOffAction.EmployeeId,
								 TimeOffId = timeOffAction.TimeOffId,
								 UnitId = timeOffAction.UnitId,
								 ApproverId = timeOffAction.ApproverId,
								 ApprovalMethodId = timeOffAction.ApprovalMethodId,
								 ApprovalMethodName = translatedApprovalMethod ?? timeOffAction.ApprovalMethod.ApprovalMethodName,
								 CreationDate = timeOffAction.CreationDate,
								 StartApprovalDate = timeOffAction.StartApprovalDate,
								 EndApprovalDate = timeOffAction.EndApprovalDate,
								 RegisterDate = timeOffAction.RegisterDate,
								 StartDate = timeOffAction.StartDate,
								 EndDate = timeOffAction.EndDate,
								 WorkingHours = timeOffAction.WorkingHours,
								 UsedLeavesDays = timeOffAction.UsedLeavesDays,
								 Description = timeOffAction.Description,
								 StatusId = timeOffAction.StatusId,
								 StatusName = translatedTimeOffStatus ?? timeOffAction.LeaveManagementTimeOffStatus.Name,
								 TypeId = timeOffAction.TypeId,
								 TypeName = translatedTimeOffActionType ?? timeOffAction.Type.Name,
								 ColorNotice = timeOffAction.LeaveManagementTimeOffStatus.Code switch
								 {
									 "NOTCONF" => 0,
									 "APPROVED" => 1,
									 "REJECTED" => 2,
									 "CANCELED" => 3,
									 "IN APPROVAL" => 4,
									 _ => -1
								 }
							 };

			// The result is re-sorted by CreationDate, replacing the Id order used in the query.
			// Actions created at the same moment keep their Id order, because OrderByDescending is
			// a stable sort.
			timeOffHistoryDTO.TimeOffActionsList = actionsDTO.OrderByDescending(x => x.CreationDate).ToList();


			return timeOffHistoryDTO;
		}
		/// <summary>
		/// Same projection as GetTimeOffsAsync, but it keeps only the unit's time offs whose
		/// RegistratorId is 0, with no type or employee filter.
		/// </summary>
		public async Task<IEnumerable<TimeOffDTO>> GetTimeOffList(int unitId)
		{
			var timeOffList = await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions).Where(s => s.UnitId == unitId).ToListAsync();

			var timeOffsDTOList = from timeOff in timeOffList
								  where timeOff.RegistratorId == 0
								  select new TimeOffDTO
								  {
									  Id = timeOff.Id,
									  EmployeeId = timeOff.EmployeeId,
									  UnitId = timeOff.UnitId,
									  RegistratorId = timeOff.RegistratorId,
									  DocFromItemId = timeOff.DocFromItemId,
									  DocFromRepositoryId = timeOff.DocFromRepositoryId,
									  LeaveManagementConfigTimeOffDaysId = timeOff.LeaveManagementConfigTimeOffDaysId,
									  EmployeeTimeOffConfigurationId = timeOff.EmployeeTimeOffConfigurationId,
									  AlternativePersonId = timeOff.AlternativePersonId,
									  LeaveManagementStatusId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StatusId,
									  Description = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().Description,
									  StartDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().StartDate,
									  EndDate = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().EndDate,
									  WorkingHours = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().WorkingHours,
									  UsedLeavesDays = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().UsedLeavesDays,
									  TimeOffTypeId = timeOff.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault().TypeId,
									  OrderNo = timeOff.OrderNo,
									  OrderYear = timeOff.OrderYear,
									  TimeOffStartTime = timeOff.TimeOffStartTime,
									  TimeOffEndTime = timeOff.TimeOffEndTime,
									  working_week_hours = timeOff.working_week_hours,
									  FinalWorkedHours = timeOff.FinalWorkedHours,
									  FinalLeaveHours = timeOff.FinalLeaveHours
								  };

			return timeOffsDTOList;

		}
		/// <summary>
		/// Returns calendar entries for the unit's time offs that are not approved. Each entry
		/// carries the employee's name, security group, status, type and approval method from the
		/// newest action by Id.
		/// </summary>
		public async Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffSchedulerList(int unitId)
		{
			// Each Include path loads one piece the projection reads: action status, action type,
			// the employee's security group, and the approval method.
			var timeOffList = await _context.LeaveManagementTimeOffs.Where(d => d.UnitId == unitId)
				.Include(s => s.LeaveManagementTimeOffActions).ThenInclude(s => s.LeaveManagementTimeOffStatus)
				.Include(s => s.LeaveManagementTimeOffActions).ThenInclude(s => s.Type)
				.Include(x => x.LeaveManagementEmployee).ThenInclude(x => x.LeaveManagementSecurityUser).ThenInclude(x => x.LeaveManagementSecurityGroup)
				.Include(s => s.LeaveManagementTimeOffActions).ThenInclude(s => s.ApprovalMethod).ToListAsync();

			// Translations are always taken for LanguageId 1, whatever the caller's language, and
			// fall back to the base names when that row is missing.
			var timeOffs = from timeoff in timeOffList
						   let translatedTimeOffsName = timeoff.LeaveManagementEmployee.LeaveManagementEmployeeTranslations.FirstOrDefault(t => t.LanguageId == 1)?.Name
						   let translatedTimeOffsFamilyName = timeoff.LeaveManagementEmployee.LeaveManagementEmployeeTranslations.FirstOrDefault(t => t.LanguageId == 1)?.FamilyName
						   let translatedGroupName = timeoff.LeaveManagementEmployee.LeaveManagementSecurityUser.LeaveManagementSecurityGroup.LeaveManagementSecurityGroupTranslations.FirstOrDefault(t => t.LanguageId == 1)?.Name
						   let translatedApprovalMethod = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().ApprovalMethod
							   .LeaveManagementApprovalMethodTranslations.FirstOrDefault(t => t.LanguageId == 1)?.ApprovalMethodName
						   let translatedStatusName = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().LeaveManagementTimeOffStatus.LeaveManagementTimeOffStatusTranslations
							   .FirstOrDefault(t => t.LanguageId == 1)?.Name
						   let translatedTypeName = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Type.LeaveManagementLeaveTypeTranslations
							   .FirstOrDefault(t => t.LanguageId == 1)?.Name
						   select new TimeOffSchedulerDTO
						   {
							   // EmployeeName joins family name and name with a space. An employee
							   // with no names at all gives a single space.
							   Id = timeoff.Id,
							   Description = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Description ?? "",
							   StartDate = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().StartDate ?? null,
							   EndDate = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().EndDate ?? null,
							   TimeOffTypeId = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().TypeId,
							   TimeOffTypeColor = timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Type.ColorCode ?? "",
							   LeaveManagementStatusName = translatedStatusName ?? timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().LeaveManagementTimeOffStatus.Name ?? "",
							   TimeOffTypeName = translatedTypeName ?? timeoff.LeaveManagementTimeOffActions.OrderByDescending(x => x.Id).FirstOrDefault().Type.Name ?? "",
							   EmployeeName = $"{translatedTimeOffsFamilyName ?? timeoff.LeaveManagementEmployee.FamilyName ?? ""}" +
							   $" {translatedTimeOffsName ?? timeoff.LeaveManagementEmployee.Name ?? ""}",
							   GroupName = translatedGroupName ?? timeoff.LeaveManagementEmployee.LeaveManagementSecurityUser.LeaveManagementSecurityGroup.Name,
							   ApprovalName = translatedApprovalMethod ?? timeoff.LeaveManagementTimeOffActions.OrderByDescending(x =>
								   x.Id).FirstOrDefault().ApprovalMethod.ApprovalMethodName ?? ""
						   };

			// Materialising is required before the loop. Otherwise the deferred query would
			// rebuild new DTOs on the next enumeration, and the status ids set below would be
			// lost.
			var timeOffSchedulerList = timeOffs.ToList();
			foreach (var item in timeOffSchedulerList)
			{
				// The numeric status is derived from the display name, so it depends on the
				// LanguageId 1 translation or the base name matching these strings exactly. A name
				// that matches none leaves the DTO's LeaveManagementStatusId unchanged.
				switch (item.LeaveManagementStatusName)
				{
					case "Neschimbată":
						item.LeaveManagementStatusId = 0;
						break;
					case "Aprobată":
						item.LeaveManagementStatusId = 1;
						break;
					case "Respinsă":
						item.LeaveManagementStatusId = 2;
						break;
					case "Anulată":
						item.LeaveManagementStatusId = 3;
						break;
					case "În aprobare":
						item.LeaveManagementStatusId = 4;
						break;
					default:
						break;
				}
			}
			// Entries mapped to 1 are dropped. The filter is lazy over the materialised list, so
			// it runs each time the caller enumerates.
			return timeOffSchedulerList.Where(s => s.LeaveManagementStatusId != 1);
		}
		/// <summary>
		/// Builds id and label pairs for the employee's time offs whose action with the latest
		/// CreationDate has status 2, and skips the rest.
		/// </summary>
		public async Task<IEnumerable<UtilityDTO_Int>> GetTimeOffSimplyeListByEmployee(int employeeId)
		{
			// ThenInclude(Type) supplies the type code used in the label.
			var timeOff = await _context.LeaveManagementTimeOffs.Include(s => s.LeaveManagementTimeOffActions)
				.ThenInclude(x => x.Type).Where(x => x.EmployeeId == employeeId).ToListAsync();

			var timeOffList = new List<UtilityDTO_Int>();



			foreach (var item in timeOff)
			{
				var action = item.LeaveManagementTimeOffActions.OrderByDescending(x => x.CreationDate).FirstOrDefault();
				// Only the newest action decides. A time off that once had status 2 and later
				// moved to another status is left out.
				if (action.StatusId == 2)
				{
					// The label reads as the code, a colon, then start and end dates.
					// ToShortDateString follows the current culture, so the date format depends on
					// the server's culture settings, and both dates must be set.
					var utility = new UtilityDTO_Int
					{
						Id = item.Id,
						Name = action.Type.Code + ": " + action.StartDate.Value.ToShortDateString() + " - " + action.EndDate.Value.ToShortDateString()
					};
					timeOffList.Add(utility);
				}
				else
				{
					continue;
				}


			}
			return timeOffList;

		}
		/// <summary>
		/// Returns every time-off status with its name in the requested language, marking one
		/// status as the default.
		/// </summary>
		public async Task<List<TimeOffStatusDTO>> GetTimeOffStatuses(int languageId)
		{
			var dbTimeOffStatuses = await _context.LeaveManagementTimeOffStatuses.Include(t => t.LeaveManagementTimeOffStatusTranslations).ToListAsync();


			var statusList = new List<TimeOffStatusDTO>();
			foreach (var item in dbTimeOffStatuses)
			{
				TimeOffStatusDTO translatedStatus = new() { Id = item.Id };
				// Falls back to the status's base Name when no translation exists for languageId.
				var translation = item.LeaveManagementTimeOffStatusTranslations.FirstOrDefault(t => t.LanguageId == languageId);
				if (translation != null) { translatedStatus.Name = translation.Name; }
				else { translatedStatus.Name = item.Name; }
				// Default is set by comparing the untranslated base Name, so the same status is
				// marked in every language. Other statuses keep the DTO's default value.
				if (item.Name == "În așteptare") translatedStatus.Default=true;
				statusList.Add(translatedStatus);
			}
			return statusList;
		}
	}
}
