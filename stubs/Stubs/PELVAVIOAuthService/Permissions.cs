// Stand-in for the maker's PELVAVIOAuthService permission DTOs (not served): the members that
// RolesService and IRolesService read and write.
namespace PELVAVIOAuthService.DTOs.Common.Permissions;

public class PermissionDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool Active { get; set; }
}

public class RoleDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int UnitId { get; set; }
}

public class UserRoleDTO : RoleDTO
{
}

public class RolePermissionsDTO
{
    public RoleDTO? Role { get; set; }
    public List<PermissionDTO>? Permissions { get; set; }
}

public class RolePermissionsSimplifiedDTO
{
    public string? RoleName { get; set; }
    public List<string>? Permissions { get; set; }
}

public class UserApplicationRole
{
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public int UnitId { get; set; }
    public RolePermissionsDTO? RolePermissions { get; set; }
}
