namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>Cover for an absent employee's time-off; its actions name the substitutes.</summary>
public class LeaveManagementSubstitution
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int TimeOffId { get; set; }
    public int? SubstitutedEmployeeId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool? Canceled { get; set; }
    public LeaveManagementTimeOff? TimeOff { get; set; }
    /// <summary>
    /// Starts empty rather than null, so actions can be added to a new substitution before it is
    /// saved.
    /// </summary>
    public ICollection<LeaveManagementSubstitutionAction> LeaveManagementSubstitutionActions { get; set; } = new List<LeaveManagementSubstitutionAction>();
}

/// <summary>
/// One substitute's share of a substitution: who covers, for which dates, and whether documents and
/// tickets pass to them. SubstitutionId points back to the parent.
/// </summary>
public class LeaveManagementSubstitutionAction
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
    public int? SubstituteEmployeeId { get; set; }
    public DateTime? CreationDate { get; set; }
    public LeaveManagementSubstitutionStatus? Status { get; set; }
    public ICollection<LeaveManagementSubstitutionActionDocument> LeaveManagementSubstitutionActionDocuments { get; set; } = new List<LeaveManagementSubstitutionActionDocument>();
    public ICollection<LeaveManagementSubstitutionActionTicket> LeaveManagementSubstitutionActionTickets { get; set; } = new List<LeaveManagementSubstitutionActionTicket>();
}

public class LeaveManagementSubstitutionActionDocument
{
    public int Id { get; set; }
    public int SubstitutionActionId { get; set; }
    public LeaveManagementSubstitutionAction? SubstitutionAction { get; set; }
}

public class LeaveManagementSubstitutionActionTicket
{
    public int Id { get; set; }
    /// <summary>
    /// The ticket is referred to by TicketId alone; there is no navigation to a ticket entity here.
    /// </summary>
    public int TicketId { get; set; }
    public int SubstitutionActionId { get; set; }
    public LeaveManagementSubstitutionAction? SubstitutionAction { get; set; }
}

public class LeaveManagementSubstitutionStatus
{
    public int Id { get; set; }
    public string? Name { get; set; }
}
