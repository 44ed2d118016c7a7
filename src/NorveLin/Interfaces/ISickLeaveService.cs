/*
 * Contract for sick-leave management. It adds, updates, reads and deletes sick leaves, with add
 * and update taking the unit and the acting user. It also maintains certificate codes and serves
 * lookup lists: emergencies, disease groups, prescription places, health insurance funds and an
 * employee's earlier leaves.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorveLin.DTOs;
using NorveLin.DTOs.HealthInsurance;
using NorveLin.DTOs.LeaveType;
using NorveLin.DTOs.SickLeave;
using NorveLin.DTOs.SickLeavesCertificateCodes;

namespace NorveLin.Interfaces
{
    public interface ISickLeaveService
    {
        /// <summary>
        /// Add returns the new record's id, whereas update returns the resulting SickLeaveDTO.
        /// </summary>
        Task<int> AddSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId);
        Task<int> AddSickLeavesCertificateCodes(int unitId, SickLeavesCertificateCodesDTO sickLeavesCertificateCodesDTO);
        Task<bool> DeleteSickLeave(int id, int unitId);
        Task<bool> DeleteSickLeavesCertificateCodes(int sickLeavesCertificateCodesId);
        Task<SickLeavesCertificateCodesDTO> EditSickLeavesCertificateCodes(int unitId, SickLeavesCertificateCodesDTO sickLeavesCertificateCodesDTO);
        Task<SickLeavesCertificateCodesDTO> GetCertificateCode(int id);
        Task<IEnumerable<UtilityDTO_Ext<int>>> GetCertificateCodes();
        Task<IEnumerable<SickLeavesCertificateCodesDTO>> GetCertificateCodesDataSource(int unitId);
        Task<IEnumerable<UtilityDTO_Int>> GetDiseaseGroups();
        Task<IEnumerable<UtilityDTO_Int>> GetEmergencys();
        Task<IEnumerable<UtilityDTO_Int>> GetEmployeeSickLeaves(int id, int unitId);
        Task<IEnumerable<HealthInsuranceDTO>> GetHealthInsuranceFunds();
        Task<IEnumerable<UtilityDTO_Int>> GetInitialSickLeaves(int employeeId, int sickLeaveId, int unitId);
        Task<IEnumerable<UtilityDTO_Int>> GetPrescriptionPlaces();
        /// <summary>
        /// Each calculation method takes a whole SickLeaveDTO plus the unit id and returns a
        /// SickLeaveDTO, so inputs and computed figures share one shape.
        /// </summary>
        Task<SickLeaveDTO> GetReCalculationMonthlyContributions(SickLeaveDTO sickLeave, int unitId);
        Task<SickLeaveDTO> GetSickLeave(int id);
        Task<SickLeaveDTO> GetSickLeaveCalculationBase(SickLeaveDTO sickLeave, int unitId);
        Task<SickLeaveDTO> GetSickLeaveReCalculationBase(SickLeaveDTO sickLeave, int unitId);
        Task<IEnumerable<SickLeaveDTO>> GetSickLeaves(int unitId);
        Task<IEnumerable<SickLeaveDTO>> GetSickLeavesDataSource(int employeeId);
        Task<SickLeaveDTO> UpdateSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId);
    }
}
