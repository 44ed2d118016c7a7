/*
 * Flat record of a special leave tied to an employee and a time-off request, with its type, day
 * count, date range and free-text notes.
 */
namespace NorveLin.DTOs.TimeOff;

public class SpecialLeavesDTO
{
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int EmployeeId { get; set; }
    public int TimeOffId { get; set; }
    public int NoDays { get; set; }
    public string? TypeName { get; set; }
    public string? Name { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string? Description { get; set; }
    public string? Observation { get; set; }
    public int TimeOffTypeId { get; set; }
}
