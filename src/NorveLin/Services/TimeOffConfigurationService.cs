/*
 * Reads and writes each unit's time-off configuration through the injected database context,
 * saving every change at once. Reading a unit that has no record first stores a default one and
 * then returns it. Supervisor and archive index ids that are missing or not positive are stored as
 * null.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthService.Results;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.Interfaces;
using NorveLin.DTOs.TimeOffConfiguration;
using NorveLin.Errors;

namespace NorveLin.Services
{
    public class TimeOffConfigurationService : ITimeOffConfigurationService
    {
        /// <summary>
        /// Every write is committed through Instance.SaveChangesAsync before the method returns.
        /// </summary>
        private IApplicationDbContext _DbContext;
        public TimeOffConfigurationService(IApplicationDbContext dbContext)
        {
            _DbContext = dbContext;
        }

        public async Task<int> CreateAsync(TimeOffConfigurationDTO timeOffConfigurationDTO, int unitId)
        {
            // With Id 0 or -3 the field becomes null; with a null Supervision, ?. yields null and
            // the lifted comparison null <= 0 is false, so the else branch gives null too.
            LeaveManagementTimeOffConfiguration timeOffConfiguration = new()
            {
                UnitId = unitId,
                AddDocument = timeOffConfigurationDTO.AddDocument,
                SupervisionId = timeOffConfigurationDTO.Supervision?.Id <= 0 ? null : timeOffConfigurationDTO.Supervision?.Id,
                ArchiveIndexId = timeOffConfigurationDTO.ArchiveIndex?.Id <= 0 ? null : timeOffConfigurationDTO.ArchiveIndex?.Id,
            };

            _DbContext.LeaveManagementTimeOffConfigurations.Add(timeOffConfiguration);
            await _DbContext.Instance.SaveChangesAsync();

            // The Id is read after the save, so it reflects the key held once the row is stored.
            return timeOffConfiguration?.Id ?? 0;
        }

        public async Task<Result> DeleteAsync(int timeOffConfigurationId)
        {

            // SingleOrDefaultAsync throws if more than one row shares the Id.
            var timeOffConfiguration = await _DbContext.LeaveManagementTimeOffConfigurations.SingleOrDefaultAsync(x => x.Id == timeOffConfigurationId);
            if (timeOffConfiguration == null)
                return TimeOffConfigurationErrors.NotFound(timeOffConfigurationId);

            _DbContext.LeaveManagementTimeOffConfigurations.Remove(timeOffConfiguration);
            await _DbContext.Instance.SaveChangesAsync();

            return Result.Success();
        }

        public async Task<TimeOffConfigurationDTO> GetAsync(int unitId)
        {
            LeaveManagementTimeOffConfiguration? timeOffConfiguration = await _DbContext.LeaveManagementTimeOffConfigurations
                .FirstOrDefaultAsync(tc => tc.UnitId == unitId);
            if (timeOffConfiguration == null)
            {
                // The default has AddDocument false and no supervisor or archive index, and it is
                // read back by unit rather than by the returned Id.
                await CreateAsync(new()
                {
                    AddDocument = false
                }, unitId);
                timeOffConfiguration = await _DbContext.LeaveManagementTimeOffConfigurations
                    .FirstOrDefaultAsync(tc => tc.UnitId == unitId);
            }
            // If no person matches the SupervisionId, supervision stays null and is passed to the
            // DTO constructor as is.
            PersonsView? supervision = await _DbContext.PersonsViews.SingleOrDefaultAsync(e => e.Id == timeOffConfiguration.SupervisionId);

            // An empty DTO comes back only if the re-read after creation still finds nothing.
            return timeOffConfiguration != null ? new TimeOffConfigurationDTO(timeOffConfiguration, supervision) : new TimeOffConfigurationDTO();
        }

        public async Task<Result<int>> UpdateAsync(TimeOffConfigurationDTO timeOffConfigurationDTO, int unitId)
        {
            // Matching on both Id and UnitId stops one unit from updating another unit's record.
            var timeOffConfiguration = await _DbContext.LeaveManagementTimeOffConfigurations
                .FirstOrDefaultAsync(tc => tc.Id == timeOffConfigurationDTO.Id && tc.UnitId == unitId);
            if (timeOffConfiguration != null)
            {
                timeOffConfiguration.AddDocument = timeOffConfigurationDTO.AddDocument;
                // As in creation, a missing supervisor or archive index is stored as null.
                timeOffConfiguration.SupervisionId = timeOffConfigurationDTO?.Supervision?.Id <= 0 ? null : timeOffConfigurationDTO?.Supervision?.Id;
                timeOffConfiguration.ArchiveIndexId = timeOffConfigurationDTO?.ArchiveIndex?.Id <= 0 ? null : timeOffConfigurationDTO?.ArchiveIndex?.Id;
                await _DbContext.Instance.SaveChangesAsync();
            }
            // When no record matches, nothing is saved and 0 is returned.
            return timeOffConfiguration?.Id ?? 0;
        }
    }
}
