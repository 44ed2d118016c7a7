/*
 * Provides create, read, update and delete operations for contagious disease records, mapping each
 * entity to and from a UtilityDTO_Int that carries only an Id and a Name. Each write saves
 * immediately through the context's Instance. Lookups by id use SingleOrDefaultAsync, so a missing
 * id yields null or false instead of an exception.
 */
using SynoRel.DTOs;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace SynoRel.Services
{
    public class ContagiousDiseasesService : IContagiousDiseasesService
    {
        private readonly IApplicationDbContext _context;
        public ContagiousDiseasesService(IApplicationDbContext dbContext)
        {
            _context = dbContext;
        }
        /// <summary>
        /// The DTO's Id is copied onto the entity before Add, and the Id returned is the one the
        /// entity holds after the save.
        /// </summary>
        public async Task<int> AddContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO)
        {
            LeaveManagementContagiousDisease contagiousDisease = new LeaveManagementContagiousDisease()
            {
                Id = contagiousDiseaseDTO.Id,
                Name = contagiousDiseaseDTO.Name
            };
            _context.LeaveManagementContagiousDiseases.Add(contagiousDisease);
            await _context.Instance.SaveChangesAsync();
            return contagiousDisease.Id;
        }

        public async Task<bool> DeleteContagiousDisease(int id)
        {
            LeaveManagementContagiousDisease contagiousDisease = await _context.LeaveManagementContagiousDiseases.Where(x => x.Id == id).SingleOrDefaultAsync();

            if (contagiousDisease != null)
            {
                // Marking the tracked entity as Deleted removes its row on save; false is returned
                // when no row has this id, so callers can tell a missing record from a deletion.
                _context.Instance.Entry(contagiousDisease).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

                await _context.Instance.SaveChangesAsync();
                return true;
            }

            else
                return false;
        }

        public async Task<UtilityDTO_Int> GetContagiousDisease(int id)
        {
            LeaveManagementContagiousDisease contagiousDisease = await _context.LeaveManagementContagiousDiseases.Where(x => x.Id == id).SingleOrDefaultAsync();
            // Returns null when no record has this id.
            return contagiousDisease != null ? new UtilityDTO_Int(contagiousDisease.Id, contagiousDisease.Name) : null;
        }

        public async Task<IEnumerable<UtilityDTO_Int>> GetContagiousDiseases()
        {
            // Loads the whole table and maps it in memory; an empty table gives an empty list.
            List<LeaveManagementContagiousDisease> contagiousDiseases = await _context.LeaveManagementContagiousDiseases.ToListAsync();
            return contagiousDiseases.Select(x => new UtilityDTO_Int
            {
                Id = x.Id,
                Name = x.Name
            })
            .ToList();
        }

        public async Task<UtilityDTO_Int> UpdateContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO)
        {
            LeaveManagementContagiousDisease contagiousDisease = await _context.LeaveManagementContagiousDiseases.Where(x => x.Id == contagiousDiseaseDTO.Id).SingleOrDefaultAsync();
            if (contagiousDisease == null)
                return null;
            contagiousDisease.Name = contagiousDiseaseDTO.Name;
            // Setting the state to Modified makes the save write every column, not only Name. The
            // object returned is the caller's own DTO, not one rebuilt from the saved entity.
            _context.Instance.Entry(contagiousDisease).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            await _context.Instance.SaveChangesAsync();
            return contagiousDiseaseDTO;
        }
    }
}
