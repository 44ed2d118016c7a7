/*
 * Turns a substitution action entity into a transfer object. It copies the scalar fields and
 * reduces the linked documents and tickets to lists of entries that carry only an Id. The
 * parameterless constructor leaves every property at its default, and both lists stay null.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.SubstitutionActions
{
    public class SubstitutionActionDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int? UserId { get; set; }
        public int? SubstitutionId { get; set; }
        public int? StatusId { get; set; }
        public bool? TransferDocuments { get; set; }
        public bool? TransferTickets { get; set; }
        public DateTime? SubstituteStartDate { get; set; }
        public DateTime? SubstituteEndDate { get; set; }
        public long? SubstituteEmployeeId { get; set; }
        public DateTime? CreationDate { get; set; }

        public List<UtilityDTO_Int> DocumentsList { get; set; }

        public List<UtilityDTO_Int> TicketingList { get; set; }

        public SubstitutionActionDTO(LeaveManagementSubstitutionAction substitutionAction)
        {
            this.Id = substitutionAction.Id;
            this.UnitId = substitutionAction.UnitId;
            this.UserId = substitutionAction.UserId;
            this.SubstitutionId = substitutionAction.SubstitutionId;
            this.StatusId = substitutionAction.StatusId;
            // The explicit null check keeps a missing substitute as null instead of passing it to
            // Convert.ToInt64, which widens a present value to long.
            this.SubstituteEmployeeId = substitutionAction.SubstituteEmployeeId == null ? null : Convert.ToInt64(substitutionAction.SubstituteEmployeeId);
            // A null flag becomes false, so TransferDocuments and TransferTickets are never null
            // after this constructor, even though their types allow it.
            this.TransferDocuments = substitutionAction.TransferDocuments == null ? false : substitutionAction.TransferDocuments;
            this.TransferTickets = substitutionAction.TransferTickets == null ? false : substitutionAction.TransferTickets;
            this.CreationDate = substitutionAction.CreationDate;
            this.SubstituteStartDate = substitutionAction.SubstituteStartDate;
            this.SubstituteEndDate = substitutionAction.SubstituteEndDate;

            this.DocumentsList = new();
            // An empty collection leaves DocumentsList empty rather than null. The Where keeps
            // only links whose SubstitutionActionId equals this action's Id.
            if (substitutionAction.LeaveManagementSubstitutionActionDocuments.Count > 0)
            {
                foreach (LeaveManagementSubstitutionActionDocument document in substitutionAction.LeaveManagementSubstitutionActionDocuments.Where(x => x.SubstitutionActionId == substitutionAction.Id))
                {
                    // Each entry keeps the link record's own Id and leaves Name unset.
                    this.DocumentsList.Add(new UtilityDTO_Int { Id = document.Id });
                }
            }

            this.TicketingList = new();
            if (substitutionAction.LeaveManagementSubstitutionActionTickets.Count > 0)
            {
                foreach (LeaveManagementSubstitutionActionTicket ticket in substitutionAction.LeaveManagementSubstitutionActionTickets.Where(x => x.SubstitutionActionId == substitutionAction.Id))
                {
                    // Tickets are listed by TicketId, the referenced ticket, not by the link
                    // record's Id as the documents above are.
                    this.TicketingList.Add(new UtilityDTO_Int { Id = ticket.TicketId });
                }
            }
        }

        /// <summary>
        /// Used where properties are set afterwards. DocumentsList and TicketingList start as null
        /// here.
        /// </summary>
        public SubstitutionActionDTO() { }
    }
}
