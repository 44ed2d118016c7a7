namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>A sick-leave certificate with its allowance split; ParentId names the initial leave it continues.</summary>
public class LeaveManagementSickLeave
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int UserId { get; set; }
    public int EmployeeId { get; set; }
    public string? LeaveSeries { get; set; }
    public int? LeaveNumber { get; set; }
    public DateTime LeaveDate { get; set; }
    public int LeaveTypeId { get; set; }
    public int? ParentId { get; set; }
    public int CertificateCodeId { get; set; }
    public int? EmergencyCodeId { get; set; }
    public int? ContagiousDiseaseCodeId { get; set; }
    public int? PrescriptionPlaceId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string? SpecializedDoctorOpinionNumber { get; set; }
    public string? MaternalRiskOpinionNumber { get; set; }
    public string? ChildPersonalCode { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorUnitConvention { get; set; }
    public int? HealthInsuranceFundId { get; set; }
    public int? Percentage { get; set; }
    public int? SickLeaveCalendarDays { get; set; }
    public int? SickLeaveBusinessDays { get; set; }
    public int? TotalGrossIncome { get; set; }
    public int? TotalContributionDays { get; set; }
    public decimal? DailyAllowance { get; set; }
    public int? UnitDays { get; set; }
    public int? HealthFundDays { get; set; }
    public int? AccidentFundDays { get; set; }
    public int? UnitAllowance { get; set; }
    public int? HealthFundAllowance { get; set; }
    public int? AccidentFundAllowance { get; set; }
    public int? SickLeaveAllowance { get; set; }
    public int? TimeOffId { get; set; }
    public LeaveManagementLeaveType? LeaveType { get; set; }
    public LeaveManagementSickLeaveCertificateCode? CertificateCode { get; set; }
    public LeaveManagementEmergency? EmergencyCode { get; set; }
    public LeaveManagementContagiousDisease? ContagiousDiseaseCode { get; set; }
    public LeaveManagementPrescriptionPlace? PrescriptionPlace { get; set; }
    public LeaveManagementHealthInsuranceFund? HealthInsuranceFund { get; set; }
    public LeaveManagementTimeOff? TimeOff { get; set; }
    public ICollection<LeaveManagementSickLeaveMonthlyContribution> LeaveManagementSickLeaveMonthlyContributions { get; set; } = new List<LeaveManagementSickLeaveMonthlyContribution>();
}

public class LeaveManagementSickLeaveMonthlyContribution
{
    public int Id { get; set; }
    public int SickLeaveId { get; set; }
    public int? Year { get; set; }
    public int? Month { get; set; }
    public int? BusinessDays { get; set; }
    public int? ContributionDays { get; set; }
    public int? MonthlyGrossIncome { get; set; }
}

public class LeaveManagementSickLeaveCertificateCode
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public int? DiseaseGroupId { get; set; }
    public int? MinValue { get; set; }
    public int? MaxValue { get; set; }
    public int LeaveTypeId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool? HasHealthInsuranceTax { get; set; }
    public bool? HasSocialInsuranceTax { get; set; }
    public bool? HasIncomeTax { get; set; }
    public LeaveManagementDiseaseGroup? DiseaseGroup { get; set; }
}

public class LeaveManagementDiseaseGroup
{
    public int Id { get; set; }
    public string? Explanation { get; set; }
}

public class LeaveManagementEmergency
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class LeaveManagementPrescriptionPlace
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class LeaveManagementHealthInsuranceFund
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
}
