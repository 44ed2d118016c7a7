using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.HealthInsurance
{
    /// <summary>
    /// Adds the fund code to the shared Id and Name pair.
    /// </summary>
    public class HealthInsuranceDTO : UtilityDTO_Int
    {
        public string Code { get; set; }

        public HealthInsuranceDTO(LeaveManagementHealthInsuranceFund healthInsurace)
        {
            this.Id = healthInsurace.Id;
            this.Name = healthInsurace.Name;
            this.Code = healthInsurace.Code;
        }
        public HealthInsuranceDTO()
        {
        }
    }
}
