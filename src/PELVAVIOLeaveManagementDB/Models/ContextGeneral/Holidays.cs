namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>A unit's holiday; unit 1 holds the base holidays that other units copy.</summary>
public class LeaveManagementNationalHoliday
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int? Year { get; set; }
    public DateTime Date { get; set; }
    public string? Name { get; set; }
    public string? Comments { get; set; }
    public ICollection<LeaveManagementNationalHolidayTranslation> LeaveManagementNationalHolidayTranslations { get; set; } = new List<LeaveManagementNationalHolidayTranslation>();
}

public class LeaveManagementNationalHolidayTranslation
{
    public int Id { get; set; }
    public int HolidayId { get; set; }
    public int LanguageId { get; set; }
    public string? Translation { get; set; }
}

public class LeaveManagementContagiousDisease
{
    public int Id { get; set; }
    public string? Name { get; set; }
}
