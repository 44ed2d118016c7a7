/*
 * CRUD contract for contagious diseases held as id-and-name DTOs, plus a separate isolation list.
 * Add returns the new id, update returns the saved DTO, and delete returns a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorveLin.DTOs;

namespace NorveLin.Interfaces
{
    public interface IContagiousDiseasesService
    {
        Task<IEnumerable<UtilityDTO_Int>> GetContagiousDiseases();
        Task<int> AddContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO);
        Task<UtilityDTO_Int> GetContagiousDisease(int id);
        Task<UtilityDTO_Int> UpdateContagiousDisease(UtilityDTO_Int contagiousDiseaseDTO);
        Task<bool> DeleteContagiousDisease(int id);
        Task<IEnumerable<UtilityDTO_Int>> GetContagiousDiseasesIsolationList();

    }
}
