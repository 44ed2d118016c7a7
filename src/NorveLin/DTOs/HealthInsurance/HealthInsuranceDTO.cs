/*
 * Exposes a health insurance fund as the shared id-and-name DTO plus its code, copied from the
 * fund entity. The empty constructor leaves all of them unset for binding.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.HealthInsurance
{
    public class HealthInsuranceDTO : UtilityDTO_Int
    {
        public string Code { get; set; }

        public HealthInsuranceDTO(LeaveManagementHealthInsuranceFund healthInsurance)
        {
            this.Id = healthInsurance.Id;
            this.Name = healthInsurance.Name;
            this.Code = healthInsurance.Code;
        }
        public HealthInsuranceDTO()
        {
        }
    }
}
