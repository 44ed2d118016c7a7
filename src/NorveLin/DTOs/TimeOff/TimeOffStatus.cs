/*
 * Defines six time-off request states with fixed values 1 to 6; 0 matches none of them.
 */
namespace NorveLin.DTOs.TimeOff
{
    public enum TimeOffStatus
    {
        Pending = 1,
        Approved = 2,
        Rejected = 3,
        Cancelled = 4,
        ApprovedByDepartment = 5,
        Planned = 6
    }
}
