namespace PELVAVIOLeaveManagementDB.Models.ContextGeneral;

public class LeaveManagementRole
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public ICollection<LeaveManagementRolePermission> LeaveManagementRolePermissions { get; set; } = new List<LeaveManagementRolePermission>();
}

public class LeaveManagementPermission
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class LeaveManagementRolePermission
{
    public int Id { get; set; }
    public int RoleId { get; set; }
    public int PermissionId { get; set; }
    public LeaveManagementRole? Role { get; set; }
    public LeaveManagementPermission? Permission { get; set; }
}

/// <summary>The role a user holds.</summary>
public class LeaveManagementUserRole
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int RoleId { get; set; }
    public LeaveManagementRole? Role { get; set; }
}
