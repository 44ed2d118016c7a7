/*
 * Shapes one sick-leave record for callers. SickLeaveDTO flattens a LeaveManagementSickLeave
 * entity and the employee's PersonsView into scalar fields, small lookup DTOs and a list of
 * MonthlyContributionDTO rows, one per stored contribution. The mapping constructor reads related
 * objects such as the certificate code and its disease group, the emergency code, the contagious
 * disease code and the health insurance fund. Their names therefore appear only when those objects
 * are present on the entity. The parameterless constructor leaves everything unset for incoming
 * data.
 */
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.LeaveType;

namespace NorveLin.DTOs.SickLeave
{
    /// <summary>
    /// Represents one month of contribution history: the year and month, business days,
    /// contribution days and gross income.
    /// </summary>
    public class MonthlyContributionDTO
    {
        public int Id { get; set; }
        public int? Year { get; set; }
        public int? Month { get; set; }
        public int? BusinessDays { get; set; }
        public int? ContributionDays { get; set; }
        public int? MonthlyGrossIncome { get; set; }
    }
    public class SickLeaveDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int EmployeeId { get; set; }
        public string? LeaveSeries { get; set; }
        public int? LeaveNumber { get; set; }
        public DateTime? LeaveDate { get; set; }
        public int? LeaveTypeId { get; set; }
        public int? InitialLeaveId { get; set; }
        public int? TimeOffTypeId { get; set; }
        public int? TimeOffId { get; set; }
        public bool HasInitialLeave { get; set; }
        public int? EmergencyCodeId { get; set; }
        public string? EmergencyCodeName { get; set; }
        public int? ContagiousDiseaseCodeId { get; set; }
        public string? ContagiousDiseaseCodeName { get; set; }
        public int? PrescriptionPlaceId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string? SpecializedDoctorOpinionNumber { get; set; }
        public string? MaternalRiskOpinionNumber { get; set; }
        public string? ChildPersonalCode { get; set; }
        public string? DoctorName { get; set; }
        public string? DoctorUnitConvention { get; set; }
        public string? EmployeeName { get; set; }
        public string? InitialLeave { get; set; }
        public string? DiseaseGroupName { get; set; }

        public int? Percentage { get; set; }

        public int? SickLeaveCalendarDays { get; set; }
        public int? SickLeaveBusinessDays { get; set; }
        public int? SickLeaveAllowance { get; set; }

        public int? TotalGrossIncome { get; set; }
        public int? TotalContributionDays { get; set; }
        public decimal? DailyAllowance { get; set; }


        public int? UnitDays { get; set; }
        public int? HealthFundDays { get; set; }
        public int? AccidentFundDays { get; set; }

        public int? UnitAllowance { get; set; }
        public int? HealthFundAllowance { get; set; }
        public int? AccidentFundAllowance { get; set; }
        public int? HealthInsuranceFundId { get; set; }

        public bool? ReadOnly { get; set; }

        public DateTime? GridStartDate { get; set; }
        public DateTime? GridEndDate { get; set; }

        public UnitDTO? Unit { get; set; }
        public UtilityDTO_Int? Emergency { get; set; }
        public UtilityDTO_Int? ContagiousDisease { get; set; }
        public UtilityDTO_Int? PrescriptionPlace { get; set; }
        public LeaveTypeDTO? LeaveType { get; set; }
        public UtilityDTO_Ext<int>? CertificateCode { get; set; }
        public UtilityDTO_Ext<int>? HealthInsuranceFund { get; set; }

        public List<MonthlyContributionDTO> MonthlyContributions { get; set; }

        public SickLeaveDTO(LeaveManagementSickLeave sickLeave, PersonsView employee)
        {
            this.Id = sickLeave.Id;
            this.UnitId = sickLeave.UnitId;
            this.EmployeeId = sickLeave.EmployeeId;
            // The name is built last name first, unlike the time-off DTOs, which put the first
            // name first. If both parts are null the result is a single space.
            EmployeeName = employee.LastName + ' ' + employee.FirstName;
            this.LeaveSeries = sickLeave.LeaveSeries;
            this.LeaveNumber = sickLeave.LeaveNumber;
            this.LeaveDate = sickLeave.LeaveDate;
            this.LeaveTypeId = sickLeave.LeaveTypeId;
            this.InitialLeaveId = sickLeave.ParentId;
            // This is true when ParentId is null and false when a parent id is set. InitialLeaveId
            // carries that same ParentId.
            this.HasInitialLeave = sickLeave.ParentId == null ? true : false;

            // With no certificate-code object, an empty UtilityDTO_Ext is used rather than null,
            // so readers can access its members directly. When the object is present, the id comes
            // from CertificateCodeId, not from the object itself.
            this.CertificateCode = sickLeave.CertificateCode == null ? new UtilityDTO_Ext<int>() : new UtilityDTO_Ext<int>()
                {
                Id = sickLeave.CertificateCodeId,
                Name = sickLeave.CertificateCode.Name,
                Code = sickLeave.CertificateCode.Code
                };
            this.EmergencyCodeId = sickLeave.EmergencyCode?.Id;
            this.EmergencyCodeName = sickLeave.EmergencyCode?.Name;
            this.ContagiousDiseaseCodeId = sickLeave.ContagiousDiseaseCodeId;
            // A missing contagious disease code gives an empty name, whereas a missing emergency
            // code just above gives a null name.
            this.ContagiousDiseaseCodeName = sickLeave.ContagiousDiseaseCode != null ? sickLeave.ContagiousDiseaseCode.Name : "";
            this.PrescriptionPlaceId = sickLeave.PrescriptionPlaceId;
            this.FromDate = sickLeave.FromDate;
            this.ToDate = sickLeave.ToDate;
            this.SpecializedDoctorOpinionNumber = sickLeave.SpecializedDoctorOpinionNumber;

            // The same empty-object fallback applies here. When the fund object is present,
            // HealthInsuranceFundId must have a value, because .Value on a null id throws
            // InvalidOperationException.
            this.HealthInsuranceFund = sickLeave.HealthInsuranceFund == null ? new UtilityDTO_Ext<int>() : new UtilityDTO_Ext<int>()
            {
                Id = sickLeave.HealthInsuranceFundId.Value,
                Name = sickLeave.HealthInsuranceFund?.Name,
                Code = sickLeave.HealthInsuranceFund?.Code,
            };

            this.HealthInsuranceFundId = sickLeave.HealthInsuranceFundId;

            this.ChildPersonalCode = sickLeave.ChildPersonalCode;
            this.DoctorName = sickLeave.DoctorName;
            this.DoctorUnitConvention = sickLeave.DoctorUnitConvention;
            this.MaternalRiskOpinionNumber = sickLeave.MaternalRiskOpinionNumber;
            this.Percentage = sickLeave.Percentage;


            this.SickLeaveCalendarDays = sickLeave.SickLeaveCalendarDays;
            this.SickLeaveBusinessDays = sickLeave.SickLeaveBusinessDays;
            // Lifted int? addition makes the total null if any part is null. For example, 100 + 50
            // + null gives null, not 150.
            this.SickLeaveAllowance = sickLeave.UnitAllowance + sickLeave.HealthFundAllowance +  sickLeave.AccidentFundAllowance;
            this.TotalGrossIncome = sickLeave.TotalGrossIncome;
            this.TotalContributionDays = sickLeave.TotalContributionDays;
            this.DailyAllowance = sickLeave.DailyAllowance;

            this.UnitDays = sickLeave.UnitDays;
            this.HealthFundDays = sickLeave.HealthFundDays;
            this.AccidentFundDays = sickLeave.AccidentFundDays;
            this.UnitAllowance = sickLeave.UnitAllowance;
            this.HealthFundAllowance = sickLeave.HealthFundAllowance;
            this.AccidentFundAllowance = sickLeave.AccidentFundAllowance;

            // The grid range starts out equal to the leave's own period.
            this.GridStartDate = sickLeave.FromDate;
            this.GridEndDate = sickLeave.ToDate;

            this.DiseaseGroupName = sickLeave.CertificateCode?.DiseaseGroup?.Explanation;

            // Convert.ToInt32 maps a null TimeOffId to 0, so this field is never null after
            // mapping even though its type allows it.
            this.TimeOffId = Convert.ToInt32(sickLeave.TimeOffId);
            
            // A null collection leaves MonthlyContributions null, while an empty collection gives
            // an empty list, so readers must handle both.
            if(sickLeave.LeaveManagementSickLeaveMonthlyContributions != null)
            {
                var monthlyContributions = new List<MonthlyContributionDTO>();
                foreach(var contribution in sickLeave.LeaveManagementSickLeaveMonthlyContributions)
                {
                    MonthlyContributionDTO monthlyContribution = new MonthlyContributionDTO();
                    monthlyContribution.Id = contribution.Id;
                    // A null year, month or day count becomes 0 here, while MonthlyGrossIncome is
                    // copied unchanged and may stay null.
                    monthlyContribution.Year = Convert.ToInt32(contribution.Year);
                    monthlyContribution.Month = Convert.ToInt32(contribution.Month);
                    monthlyContribution.ContributionDays = Convert.ToInt32(contribution.ContributionDays);
                    monthlyContribution.BusinessDays = Convert.ToInt32(contribution.BusinessDays);
                    monthlyContribution.MonthlyGrossIncome = contribution.MonthlyGrossIncome;
                    monthlyContributions.Add(monthlyContribution);
                }
                this.MonthlyContributions = monthlyContributions;
            }
        }
        public SickLeaveDTO()
        {

        }
    }
}
