/*
 * Declares the asynchronous contract for time-off handling: balances per employee and year,
 * requests and their statuses, history and actions, special leaves tied to work contracts, yearly
 * day allocations, schedulers and dashboard figures. Most methods take a unitId that scopes the
 * call. Several create and update methods also take a userId. Lookups of types, statuses, history
 * and actions take a languageId.
 */
using NorveLin.DTOs;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.EmployeeTimeOffDays;
using NorveLin.DTOs.TimeOffFromData;
using TimeOffActions = NorveLin.DTOs.TimeOff.TimeOffActions;
namespace NorveLin.Interfaces
{
    public interface ITimeOffService
    {
        Task<int> GetVacationDaysLeft(int unitId, Int32 employeeId, int year);
        Task<int> GetVacationDaysUsed(int unitId, Int32 employeeId, int year);
        Task<IEnumerable<UtilityDTO_Int>> GetTimeOffSimplyeListByEmployee(int employeeId);
        Task<IEnumerable<TimeOffDTO>> GetAllTimeOffList(int unitId);
        Task<IEnumerable<TimeOffDTO>> GetTimeOffDataSource(int type, int unitId);
        Task<IEnumerable<TimeOffDTO>> GetTimeOffList(int unitId);
        Task<TimeOffFromDataDTO> GetTimeOff(int id, int unitId, int userId);
        Task<List<TimeOffTypeDTO>> GetTimeOffTypes(int languageId);
        Task<List<TimeOffStatusDTO>> GetTimeOffStatuses(int languageId);
        /// <summary>
        /// Create returns an int while Update returns nothing; both take the same form DTO plus the
        /// unit and user ids.
        /// </summary>
        Task<int> Create(TimeOffFromDataDTO timeOffFromData, int unitId, int userId);
        Task Update(TimeOffFromDataDTO timeOffFromData, int unitId, int userId);
        Task<int> GetNumberOfBusinessDaysOff(DateTime startDate, DateTime endDate, int unitId);
        /// <summary>
        /// Returns int?, so callers must handle a null result; the plural variant below returns a
        /// plain int for the same input DTO.
        /// </summary>
        Task<int?> UpdateOrCreateEmployeeTimeOffDays(EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData, int unitId);
        Task<int> UpdateOrCreateEmployeesTimeOffDays(EmployeeTimeOffDaysFromDataDTO employeeTimeOffDaysFromData, int unitId);
        Task<TimeOffHistoryDTO> GetTimeOffHistory(int id, int languageId);
        Task<List<TimeOffActions.TimeOffActionDTO>> GetTimeOffActions(int id, int unitId, int languageId);
        /// <summary>
        /// Takes the earlier year as its input rather than the year being filled, and is scoped to
        /// one unit.
        /// </summary>
        Task<int> UpdateEmployeesTimeOffDaysFromPreviousYear(int unitId, int previousYear);
        Task<List<SimpleApprovedTimeOffsDTO>> GetSimpleApprovedList(int unitId);
        Task<List<UtilityDTO_Int>> GetTypesList();
        Task<IEnumerable<TimeOffDTO>> GetTimeOffFromWorkContract(int employeeId);
        Task<IEnumerable<SpecialLeavesDTO>> GetSpecialLeaves(int workContractid, int unitId);
        Task<SpecialLeavesDTO> GetSpecialLeave(int workContractId, int specialLeaveId);
        Task<int> AddTimeoffStatus(TimeOffFromDataDTO timeOffDTO, int unitId, int userId);
        Task<SpecialLeavesDTO> UpdateSpecialLeave(int workContractId, SpecialLeavesDTO specialLeavesDTO);
        Task<int> AddSpecialLeave(SpecialLeavesDTO specialLeaveDTO, int unitId, int userId);
        Task<bool> DeleteSpecialLeave(int specialLeaveId);
        Task<List<UtilityDTO_Int>> GetSpecialLeaveTypesList();

        //Time offs
        Task<EmployeeTimeOffDaysDTO> GetTimeOffDaysConfig(int timeoffConfigId, int unitId);
        /// <summary>
        /// Add, update and delete for per-employee day allocations: only Add takes unitId and
        /// userId, Update takes just the DTO, and Delete takes just its id.
        /// </summary>
        Task<int> AddEmployeesTimeOffDays(EmployeeTimeOffDaysDTO employeeTimeOffDaysDTO, int unitId, int userId);
        Task<int> UpdateEmployeesTimeOffDays(EmployeeTimeOffDaysDTO timeOffDaysConfigDTO);
        Task<bool> DeleteEmployeesTimeOffDays(int id);
        Task<IEnumerable<UtilityDTO_Int>> GetEmployeeList(int unitId);
        /// <summary>
        /// Works on a whole unit for one year and reports the outcome only as a bool.
        /// </summary>
        Task<bool> GenerateEmployeeTimeOffDays(int year, int unitId);
        Task<bool> GetEmployeeTimeOffDays(int employeeId);
        Task<IEnumerable<EmployeeTimeOffDaysDTO>> GetEmployeesTimeOff(int year, int unitId);

        /// <summary>
        /// Scheduler operations: Add returns an int, Update returns the DTO, and Delete takes only
        /// the id and returns a bool.
        /// </summary>
        Task<IEnumerable<TimeOffSchedulerDTO>> GetTimeOffSchedulerList(int unitId);
        Task<int> AddScheduler(TimeOffSchedulerDTO schedulerDTO, int unitId, int userId);
        Task<TimeOffSchedulerDTO> UpdateScheduler(TimeOffSchedulerDTO scheduleDTO, int unitId, int userId);
        Task<bool> DeleteScheduler(int timeoffId);

        /// <summary>
        /// Both filters are optional and default to null, so callers may pass only unitId.
        /// </summary>
        Task<IEnumerable<TimeOffDTO>> GetTimeOffsAsync(int unitId, int? typeId = null, int? employeeId = null);

        //Dashboard
        Task<int> DashboardGetCurrentNumberOfEmployeesWithTimeOff(DateTime startDate, DateTime endDate, int unitId);
        /// <summary>
        /// Takes only a unitId, unlike the dashboard count above, which also takes a date range.
        /// </summary>
        Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithTimeOffDays(int unitId);
    }
}
