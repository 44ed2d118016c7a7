/*
 * Adds a Default flag to the shared id and name DTO for time-off statuses.
 */
namespace NorveLin.DTOs.TimeOff
{
    public class TimeOffStatusDTO: UtilityDTO_Int
    {
        public bool Default { get; set; }

        public TimeOffStatusDTO()
        { }
    }
}
