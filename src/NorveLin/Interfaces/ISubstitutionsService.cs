/*
 * Contract for substitutions within a unit. It reads, adds, updates and deletes them, and lists
 * statuses and employees with active contracts. It also counts dashboard figures over a date range
 * and offers a parameterless ReturnSubstitutionActions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PELVAVIOAuthService.Results;
using NorveLin.DTOs;
using NorveLin.DTOs.Substitutions;

namespace NorveLin.Interfaces
{
    public interface ISubstitutionsService
    {
        Task<SubstitutionDTO> GetDetails(int id, int unitId);
        Task<SubstitutionDTO> GetSubstitutionByEmployee(int timeoffId, int unitId);
        Task<bool> UpdateSubstitution(SubstitutionUpsertDTO substitutionDTO, int unitId, int userId);
        Task<int> AddSubstitution(SubstitutionUpsertDTO substitution, int unitId, int userId);
        Task<IEnumerable<SubstitutionDTO>> GetSubstitutions(int unitId);
        Task<List<UtilityDTO_Int>> GetStatusList();
        Task<int> VerifyUser(int timeOffId, int unitId);
        /// <summary>
        /// Delete alone reports through a Result rather than a bool or id, and it takes no unit id.
        /// </summary>
        Task<Result> DeleteSubstitution(int id);
        Task<IEnumerable<UtilityDTO_Int>> GetEmployeesWithActiveContractsByTimeOff(int unitId);
        /// <summary>
        /// The three dashboard counts each take the same start date, end date and unit id.
        /// </summary>
        Task<int> DashboardGetNumberOfRedirectedTickets(System.DateTime startDate, System.DateTime endDate, int unitId);
        Task<int> DashboardGetNumberOfRedirectedDocuments(System.DateTime startDate, System.DateTime endDate, int unitId);
        Task<int> DashboardGetNumberOfSubstitutedEmployees(System.DateTime startDate, System.DateTime endDate, int unitId);
        Task ReturnSubstitutionActions();
    }
}
