using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.DTOs.Common.Permissions;

namespace NorveLin.Interfaces.Common.Roles
{
    /// <summary>
    /// Interface for managing roles and permissions within the system.
    /// </summary>
    public interface IRolesService
    {

        /// <summary>
        /// Retrieves a paginated list of roles and their associated permissions for the current user and unit
        /// </summary>
        /// <param name="currentUser">Current logged in user.</param>
        /// <param name="unitId">Unit identifier.</param>
        /// <returns>List of role permissions for pagination.</returns>
        Task<IEnumerable<RolePermissionsDTO>> GetPageAsync(UserDTO currentUser, int unitId);

        /// <summary>
        /// Retrieves all permissions availables
        /// </summary>
        /// <returns>List of available permissions.</returns>
        Task<List<PermissionDTO>> GetAllPermissionsAsync();

        /// <summary>
        /// Retrieves all roles available for a unit.
        /// </summary>
        /// <param name="unitId">Unit identifier.</param>
        /// <returns>List of roles of the unit.</returns>
        Task<List<RoleDTO>> GetAllUnitRolesAsync(int unitId);

        /// <summary>
        /// Gets a list of permissions for a given role
        /// </summary>
        /// <param name="roleId">role identifier</param>
        /// <returns>List of permissions for a role.</returns>
        Task<List<PermissionDTO>> GetPermissionsForRoleAsync(int roleId);

        /// <summary>
        /// Gets the assigned role from a user
        /// </summary>
        /// <param name="userId">User identifier</param>
        /// <returns>Returns the role of a specific user</returns>

        Task<UserRoleDTO> GetRoleAssignedToUserAsync(int userId);

        /// <summary>
        /// Assigns roles to users.
        /// </summary>
        /// <param name="userId">User identifier.</param>
        /// <param name="roleId">Role identifier.</param>
        /// <returns>True if role assignment is successful.</returns>
        Task<bool> UpsertRoleForUserAsync(int userId, int roleId);

        /// <summary>
        /// Removes an existing role for a user
        /// </summary>
        /// <param name="userId">User identifier</param>
        /// <returns>Returns true if role removal is successful</returns>
        Task<bool> DeleteRoleForUserAsync(int userId);

        /// <summary>
        /// Gets a list of users and their assigned roles, based on the user unit
        /// to join and bring the available roles of the user -> (user -> role)
        /// </summary>
        /// <param name="unitId">Unit identifier</param>
        /// <returns>List of UserApplicationRole</returns>
        Task<List<UserApplicationRole>> GetPageUserByUnitAsync(int unitId);

        /// <summary>
        /// Assigns permissions to a role.
        /// </summary>
        /// <param name="rolePermissions">Dto that contains the role and its associated permissions to be created.</param>
        /// <returns>Result of the permission assignment.</returns>
        Task<int> UpsertRolePermissionsAsync(RolePermissionsDTO rolePermissions);

        /// <summary>
        /// Retrieves a specific role and its associated permissions
        /// </summary>
        /// <param name="roleId">role identifier</param>
        /// <returns>Returns the role and its permissions.</returns>
        Task<RolePermissionsDTO> GetRoleWithPermissionAsync(int roleId);

        /// <summary>
        /// Retrieves the role associated to a specific user along with its available permissions
        /// </summary>
        /// <param name="userId">user identifier</param>
        /// <returns>Role and permissions</returns>
        Task<RolePermissionsSimplifiedDTO> GetRoleWithPermissionsForUserAsync(int userId);

        /// <summary>
        /// Deletes a role and its associated permissions.
        /// </summary>
        /// <param name="id">The ID of the role and its associated permissions to be deleted.</param>
        /// <returns>True if deletion is successful.</returns>
        Task<bool> DeleteAsync(int id);
    }
}
