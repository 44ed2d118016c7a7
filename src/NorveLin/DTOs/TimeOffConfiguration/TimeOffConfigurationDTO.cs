using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.TimeOffConfiguration
{
    public class TimeOffConfigurationDTO
    {
        public int Id {  get; set; }

        public bool AddDocument { get; set; }

        public UtilityDTO_Int Supervision { get; set; }

        public UtilityDTO_Int ArchiveIndex { get; set; }
        
        public TimeOffConfigurationDTO() { }

        /// <summary>
        /// The supervision argument is null when the unit has no supervisor; the name is then a
        /// single space.
        /// </summary>
        public TimeOffConfigurationDTO(LeaveManagementTimeOffConfiguration timeOffConfiguration, PersonsView? supervision)
        {
            Id = timeOffConfiguration?.Id ?? 0;
            AddDocument = timeOffConfiguration?.AddDocument ?? false;

            // The name is first and last joined by one space; a missing part leaves a leading or
            // trailing space.
            Supervision = new UtilityDTO_Int { Id = timeOffConfiguration?.SupervisionId ?? 0, Name = supervision?.FirstName + " " + supervision?.LastName};
            ArchiveIndex = new UtilityDTO_Int { Id = timeOffConfiguration?.ArchiveIndexId ?? 0 };
        }
    }
}
