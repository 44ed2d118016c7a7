/*
 * Contract for a unit's time-off configuration: get by unit, create returning the new id, update
 * returning a Result carrying an int, and delete by configuration id returning a Result.
 */
using System.Threading.Tasks;
using PELVAVIOAuthService.Results;
using NorveLin.DTOs.TimeOffConfiguration;

namespace NorveLin.Interfaces
{
    public interface ITimeOffConfigurationService
    {
        Task<TimeOffConfigurationDTO> GetAsync(int unitId);
        Task<int> CreateAsync(TimeOffConfigurationDTO timeOffConfigurationDTO, int unitId);
        Task<Result<int>> UpdateAsync(TimeOffConfigurationDTO timeOffConfigurationDTO, int unitId);
        Task<Result> DeleteAsync(int timeOffConfigurationId);
    }
}
