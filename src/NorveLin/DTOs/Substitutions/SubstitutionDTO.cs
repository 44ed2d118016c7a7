/*
 * SubstitutionDTO maps a substitution entity and derives its time-off dates, current substitute,
 * creation date and status from the most recent actions. It also nests each matching action as a
 * SubstitutionActionDTO, ordered by status id. SubstitutionUpsertDTO is a flat input shape with no
 * mapping logic of its own.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs.SubstitutionActions;

namespace NorveLin.DTOs.Substitutions
{
    public class SubstitutionDTO
    {
        public int Id { get; set; }
        public int TimeOffId { get; set; }
        public DateTime? TimeOffStartDate { get; set; }
        public DateTime? TimeOffEndDate { get; set; }
        public int? SubstitutedEmployeeId { get; set; }
        public int? SubstituteEmployeeId { get; set; }
        public int? SectionId { get; set; }
        public string Status { get; set; }
        public bool? Canceled { get; set; }
        public int UnitId { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public List<SubstitutionActionDTO> SubstitutionActions { get; set; }

        public SubstitutionDTO() {}

        public SubstitutionDTO(LeaveManagementSubstitution substitution)
        {
            this.Id = substitution.Id;
            this.TimeOffId = substitution.TimeOffId;
            // The time-off dates come from the time-off action with the latest CreationDate. With
            // no actions, FirstOrDefault yields null and both dates stay null. TimeOff itself must
            // be non-null or this line throws.
            this.TimeOffStartDate = substitution.TimeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate)?.FirstOrDefault()?.StartDate;
            this.TimeOffEndDate = substitution.TimeOff.LeaveManagementTimeOffActions.OrderByDescending(y => y.CreationDate)?.FirstOrDefault()?.EndDate;
            this.SubstitutedEmployeeId = substitution.TimeOff.EmployeeId;
            // The substitute and CreationDate come from the substitution action with the latest
            // CreationDate, so a later action overrides an earlier choice of substitute. Because
            // the sort is stable, a tie goes to the action that comes first in the collection.
            this.SubstituteEmployeeId = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate)?.FirstOrDefault()?.SubstituteEmployeeId;
            this.CreationDate = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate)?.FirstOrDefault()?.CreationDate;
            this.Canceled = substitution.Canceled == null ? false : substitution.Canceled;
            // The latest action's Status is read without a null check, so it must be loaded. With
            // no actions, Status is null.
            this.Status = substitution.LeaveManagementSubstitutionActions.OrderByDescending(x => x.CreationDate).FirstOrDefault()?.Status.Name;
            this.UnitId = substitution.UnitId;
            this.StartDate = substitution.StartDate;
            this.EndDate = substitution.EndDate;

            this.SubstitutionActions = new List<SubstitutionActionDTO>();
            // Actions are listed by ascending StatusId, not by date. For example, actions with
            // StatusId 2 and then a later one with StatusId 1 appear as [1, 2].
            if (substitution.LeaveManagementSubstitutionActions.Count > 0)
            {
                foreach (LeaveManagementSubstitutionAction substitutionAction in substitution.LeaveManagementSubstitutionActions.Where(x => x.SubstitutionId == substitution.Id).OrderBy(x => x.StatusId))
                {
                    this.SubstitutionActions.Add(new SubstitutionActionDTO(substitutionAction));
                }
            }
        }
    }
    
    
    /// <summary>
    /// Every field except SectionId is non-nullable. A value left unset stays at 0,
    /// DateTime.MinValue or false rather than null.
    /// </summary>
    public class SubstitutionUpsertDTO
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        public int TimeOffId { get; set; }

        public int SubstitutedEmployeeId { get; set; }

        public DateTime TimeOffStartDate { get; set; }

        public DateTime TimeOffEndDate { get; set; }

        public int SubstituteEmployeeId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public bool TransferTickets { get; set; }

        public bool TransferDocuments { get; set; }

        public int? SectionId { get; set; }
    }
}
