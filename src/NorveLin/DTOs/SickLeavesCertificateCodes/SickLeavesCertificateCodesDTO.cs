/*
 * Mirrors a sick-leave certificate code entity: its code and name, disease group id, leave type
 * id, a minimum and maximum value, a from and to date, and three tax flags. The mapping
 * constructor copies each field one to one with no conversion, so nulls pass through unchanged.
 * The empty constructor serves binding.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.SickLeavesCertificateCodes
{
    public class SickLeavesCertificateCodesDTO
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public int? DiseaseGroupId { get; set; }
        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }
        public int? LeaveTypeId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public bool? HasHealthInsuranceTax { get; set; }
        public bool? HasSocialInsuranceTax { get; set; }
        public bool? HasIncomeTax { get; set; }

        public SickLeavesCertificateCodesDTO()
        {

        }
        public SickLeavesCertificateCodesDTO(LeaveManagementSickLeaveCertificateCode sickLeavesCertificateCodes)
        {
            this.Id = sickLeavesCertificateCodes.Id;
            this.Code = sickLeavesCertificateCodes.Code;
            this.Name = sickLeavesCertificateCodes.Name;
            this.DiseaseGroupId = sickLeavesCertificateCodes.DiseaseGroupId;
            this.MinValue= sickLeavesCertificateCodes.MinValue;
            this.MaxValue = sickLeavesCertificateCodes.MaxValue;
            this.LeaveTypeId = sickLeavesCertificateCodes.LeaveTypeId;
            this.FromDate = sickLeavesCertificateCodes.FromDate;
            this.ToDate = sickLeavesCertificateCodes.ToDate;
            this.HasHealthInsuranceTax = sickLeavesCertificateCodes.HasHealthInsuranceTax;
            this.HasSocialInsuranceTax = sickLeavesCertificateCodes.HasSocialInsuranceTax;
            this.HasIncomeTax = sickLeavesCertificateCodes.HasIncomeTax;
        }
    }
}
