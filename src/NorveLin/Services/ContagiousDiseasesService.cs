/*
 * Create, read, update and delete operations for contagious disease lookup rows, mapping each
 * entity to a UtilityDTO_Int that carries only Id and Name. Queries and additions go through the
 * LeaveManagementContagiousDiseases set, while entity states are set and changes saved through
 * _dbContext.Instance. One extra query lists only the diseases that some sick leave refers to.
 */
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public class ContagiousDiseasesService
        : IContagiousDiseasesService
    {
        private IApplicationDbContext _dbContext;

        public ContagiousDiseasesService(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<int> AddContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO)
        {
            // The DTO's Id is copied as is; it is read back at the return only after
            // SaveChangesAsync, so a key the database generates on insert is what the caller gets.
            LeaveManagementContagiousDisease contagiousDisease = new LeaveManagementContagiousDisease() { Id = contagiousDiseaseDTO.Id, Name = contagiousDiseaseDTO.Name };

            _dbContext.LeaveManagementContagiousDiseases.Add(contagiousDisease);

            await _dbContext.Instance.SaveChangesAsync();

            return contagiousDisease.Id;
        }

        public async Task<bool> DeleteContagiousDisease(int id)
        {
            // SingleOrDefaultAsync gives null when no row has this Id and throws if more than one
            // does.
            var result = await _dbContext.LeaveManagementContagiousDiseases.Where(x => x.Id == id).SingleOrDefaultAsync();
            if (result != null)
            {
                // Marking the tracked entity Deleted schedules a DELETE that the following save
                // carries out; an unknown Id saves nothing and returns false.
                _dbContext.Instance.Entry(result).State = EntityState.Deleted;
                await _dbContext.Instance.SaveChangesAsync();

                return true;
            }
            return false;
        }

        public async Task<UtilityDTO_Int> GetContagiousDisease(int id)
        {
            var result = await _dbContext.LeaveManagementContagiousDiseases.Where(x => x.Id == id).SingleOrDefaultAsync();

            // When no row matches, null reports it not found.
            if (result == null) return null;
            return new UtilityDTO_Int(result.Id, result.Name);
        }

        public async Task<IEnumerable<UtilityDTO_Int>> GetContagiousDiseases()
        {
            List<LeaveManagementContagiousDisease> allContagiousDiseases = await _dbContext.LeaveManagementContagiousDiseases.ToListAsync();

            // Every row is loaded into memory first, then mapped to DTOs there.
            return allContagiousDiseases.Select(x => { return new UtilityDTO_Int() { Id = x.Id, Name = x.Name }; }).ToList();
        }

        /// <summary>
        /// The contagious diseases that at least one sick leave cites.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetContagiousDiseasesIsolationList()
        {
            // Built as one database query: the nested Any over sick leaves becomes a correlated
            // existence check. Each disease therefore appears once, however many sick leaves cite
            // it.
            return await _dbContext.LeaveManagementContagiousDiseases
                .Where(x => _dbContext.LeaveManagementSickLeaves.Any(s => s.ContagiousDiseaseCodeId == x.Id))
                .Select(x => new UtilityDTO_Int() { Id = x.Id, Name = x.Name })
                .ToListAsync();
        }

        public async Task<UtilityDTO_Int> UpdateContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO)
        {
            var contagiousDisease = await _dbContext.LeaveManagementContagiousDiseases.Where(x => x.Id == contagiousDiseaseDTO.Id).SingleOrDefaultAsync();

            // A missing Id saves nothing and gives null, as not found.
            if (contagiousDisease == null) return null;
            contagiousDisease.Name = contagiousDiseaseDTO.Name;
            // Setting the state to Modified marks every property for update, not only Name.
            _dbContext.Instance.Entry(contagiousDisease).State = EntityState.Modified;

            await _dbContext.Instance.SaveChangesAsync();

            // Returns the caller's own DTO rather than a fresh read of the saved row.
            return contagiousDiseaseDTO;
        }
    }
}
