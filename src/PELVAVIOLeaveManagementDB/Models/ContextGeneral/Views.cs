namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

/// <summary>A row of the users view; PersonId leads to the user's person row.</summary>
public class UsersView
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    public int UnitId { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNumber { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>A row of the persons view.</summary>
public class PersonsView
{
    public int Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PersonalIdentificationNumber { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNumber { get; set; }
}

/// <summary>A row of the units view.</summary>
public class UnitsView
{
    public int Id { get; set; }
}
