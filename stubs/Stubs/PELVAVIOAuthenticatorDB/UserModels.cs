// Stand-in for the maker's PELVAVIOAuthenticatorDB user types (not served): the members that
// the services and DTOs read.
namespace PELVAVIOAuthenticatorDB.Models.User;

/// <summary>The signed-in user as the web host puts it into HttpContext.Items["User"].</summary>
public class UserDTO
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
}

public class PersonDTO
{
    public int Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PersonalIdentificationNumber { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNumber { get; set; }
}

public class AddressDTO
{
}

public class LanguageDTO
{
}

public class UnitDTO
{
}

/// <summary>A row of the auth database's Users set.</summary>
public class User
{
    public int Id { get; set; }
    public int LanguageId { get; set; }
}
