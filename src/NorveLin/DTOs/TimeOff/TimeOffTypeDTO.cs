/*
 * Extends the shared id and name DTO with an abbreviation plus TimeInterval and Default flags. The
 * mappings shown set only Id, Name and Abbreviation.
 */
namespace NorveLin.DTOs.TimeOff
{
    public class TimeOffTypeDTO: UtilityDTO_Int
    {
        public string Abbreviation { get; set; }
        public bool TimeInterval { get; set; }
        public bool Default { get; set; }
    
        public TimeOffTypeDTO()
        { }
    }
}
