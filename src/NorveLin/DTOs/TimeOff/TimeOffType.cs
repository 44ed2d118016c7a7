/*
 * Defines two time-off kinds, CO and Others, with fixed values 1 and 2; 0 matches neither.
 */
namespace NorveLin.DTOs.TimeOff
{
    public enum TimeOffType
    {
        CO = 1,
        Others = 2
    }
}
