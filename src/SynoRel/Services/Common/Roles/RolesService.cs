/*
 * Manages leave-management roles, their permission links and each user's role assignment through
 * the shared database context, turning entities into DTOs for callers. Reads go through the
 * context's query sets. Writes stage removals and saves on its Instance. Every write that changes
 * which permissions a user holds then clears that user's entry in the permissions cache. The cache
 * is cleared after the database save, so a later cache fill reads the committed rows.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.User;
using SynoRel.Interfaces.Common.Roles;
using PELVAVIOAuthService.DTOs.Common.Permissions;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;


namespace SynoRel.Services.Common.Roles
{
    public class RolesService : IRolesService
    {
        #region Readonly

        /// <summary>
        /// Supplies the query sets read here and, through Instance, the Remove and SaveChangesAsync
        /// calls that every write method uses.
        /// </summary>
        private readonly IApplicationDbContext _dbContext;

        /// <summary>
        /// Per-user permission cache, keyed by user id, cleared whenever a role, its permissions or
        /// a user's assignment changes.
        /// </summary>
        private readonly IPermissionsCacheService _permissionsCacheService;

        #endregion Readonly

        public RolesService(
            IApplicationDbContext dbContext,
            IPermissionsCacheService permissionsCacheService)
        {
            _dbContext = dbContext;
            _permissionsCacheService = permissionsCacheService;
        }

        /// <summary>
        /// Returns false both when no role has this id and when any user is still assigned to it,
        /// so only unassigned roles are deleted.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            LeaveManagementRole role = await _dbContext.LeaveManagementRoles.FirstOrDefaultAsync(r => r.Id == id);

            if (role is not null)
            {
                List<LeaveManagementUserRole> roleUsers = await _dbContext.LeaveManagementUserRoles.Where(u => u.RoleId == role.Id).ToListAsync();

                if (roleUsers.Count > 0)
                {
                    return false;
                }
                // Permission links are staged for removal before the role itself, and both go out
                // in the single save below.
                List<LeaveManagementRolePermission> rolePermissions = await _dbContext.LeaveManagementRolePermissions.Where(p => p.RoleId == role.Id).ToListAsync();
                // Uses the same filter as roleUsers, so it holds the users whose cache entries
                // must be cleared once the save succeeds.
                List<int> affectedUsers = await _dbContext.LeaveManagementUserRoles
                        .Where(ur => ur.RoleId == id)
                        .Select(ur => ur.UserId)
                        .ToListAsync();

                if (rolePermissions.Count > 0)
                {
                    foreach (LeaveManagementRolePermission rolePermission in rolePermissions)
                    {
                        _dbContext.Instance.Remove(rolePermission);
                    }
                }

                _dbContext.Instance.Remove(role);

                // Cache entries are cleared only after this save, so a failed save leaves the
                // cache untouched.
                await _dbContext.Instance.SaveChangesAsync();

                foreach (int userId in affectedUsers)
                {
                    _permissionsCacheService.InvalidateUserPermissions(userId);
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Removes only the first user-role row found for the user, then clears that user's cached
        /// permissions; returns false when the user has no row.
        /// </summary>
        public async Task<bool> DeleteRoleForUserAsync(int userId)
        {
            LeaveManagementUserRole? userRole = await _dbContext.LeaveManagementUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (userRole is not null)
            {
                _dbContext.Instance.Remove(userRole);

                await _dbContext.Instance.SaveChangesAsync();

                _permissionsCacheService.InvalidateUserPermissions(userId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists the full permission catalogue with Active set to false, marking none as granted to
        /// any role.
        /// </summary>
        public async Task<List<PermissionDTO>> GetAllPermissionsAsync()
        {
            return await _dbContext.LeaveManagementPermissions.Select(p => new PermissionDTO()
            {
                Id = p.Id,
                Name = p.Name,
                Description = p.Description,
                Active = false
            })
            .ToListAsync();
        }

        /// <summary>
        /// Projects only the roles whose UnitId matches, so an unknown unit yields an empty list.
        /// </summary>
        public async Task<List<RoleDTO>> GetAllUnitRolesAsync(int unitId)
        {
            return await _dbContext.LeaveManagementRoles.Where(r => r.UnitId == unitId).Select(r => new RoleDTO()
            {
                Id = r.Id,
                Name = r.Name,
                Description = r.Description,
                UnitId = r.UnitId
            })
            .ToListAsync();
        }

        /// <summary>
        /// Builds each role of the unit with its granted permissions read through the role's
        /// permission links, each flagged Active.
        /// </summary>
        public async Task<IEnumerable<RolePermissionsDTO>> GetPageAsync(
            UserDTO currentUser,
            int unitId)
        {
            return await _dbContext.LeaveManagementRoles.Where(role => role.UnitId == unitId).Select(role => new RolePermissionsDTO()
            {
                Role = new RoleDTO()
                {
                    Id = role.Id,
                    Name = role.Name,
                    Description = role.Description,
                    UnitId = role.UnitId
                },
                Permissions = role.LeaveManagementRolePermissions.Select(rp => new PermissionDTO()
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                }).ToList()
            })
            .ToListAsync();
        }

        public async Task<List<UserApplicationRole>> GetPageUserByUnitAsync(int unitId)
        {
            // Inner joins users to persons on PersonId, so a user with no matching person row is
            // left out; the display name is first name, a space, then last name.
            List<UserApplicationRole> users = await _dbContext.UsersViews.Join(_dbContext.PersonsViews, user => user.PersonId, person => person.Id,
               (user, person) => new { user, person })
               .Where(userPerson => userPerson.user.UnitId == unitId).Select(userPerson => new UserApplicationRole()
               {
                   UserId = userPerson.user.Id,
                   UserName = userPerson.person.FirstName + " " + userPerson.person.LastName,
                   UserEmail = userPerson.user.EmailAddress != null ? userPerson.user.EmailAddress : null,
                   UnitId = userPerson.user.UnitId,
               })
            .ToListAsync();

            // Runs one extra query per user to attach their role; RolePermissions stays null when
            // the user has no role row, and only Role is filled, not Permissions.
            foreach (UserApplicationRole elem in users)
            {
                // The inner join on the role's UnitId drops any assignment whose unit has no row
                // in UnitsViews.
                elem.RolePermissions = await _dbContext.LeaveManagementUserRoles
                .Join(_dbContext.UnitsViews, ur => ur.Role.UnitId, u => u.Id,
                (ur, u) => new { ur, u })
                       .Where(roleUnit => roleUnit.ur.UserId == elem.UserId)
                       .Select(roleUnit => new RolePermissionsDTO
                       {
                           Role = new RoleDTO
                           {
                               Id = roleUnit.ur.Role.Id,
                               Name = roleUnit.ur.Role.Name,
                               UnitId = roleUnit.ur.Role.UnitId,
                               Description = roleUnit.ur.Role.Description
                           }
                       }).FirstOrDefaultAsync();
            }

            return users;
        }

        public async Task<List<PermissionDTO>> GetPermissionsForRoleAsync(int roleId)
        {
            List<PermissionDTO> permissions = await _dbContext.LeaveManagementRolePermissions
                .Where(p => p.RoleId == roleId)
                .Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                })
                .ToListAsync();

            return permissions;
        }

        /// <summary>
        /// Returns null when the user has no assignment, despite the non-nullable return type.
        /// </summary>
        public async Task<UserRoleDTO> GetRoleAssignedToUserAsync(int userId)
        {
            // RoleId is nullable on the entity, and .Value reads it directly.
            UserRoleDTO? user = await _dbContext.LeaveManagementUserRoles
                .Where(u => u.UserId == userId)
                .Select(u => new UserRoleDTO
                {
                    Id = u.RoleId!.Value
                })
                .FirstOrDefaultAsync();

            return user!;
        }

        /// <summary>
        /// Uses two queries, the role first and then its permission links, and returns null if the
        /// role id is not found, so no permission query runs.
        /// </summary>
        public async Task<RolePermissionsDTO> GetRoleWithPermissionAsync(int roleId)
        {
            RoleDTO? role = await _dbContext.LeaveManagementRoles.Where(role => role.Id == roleId)
                .Select(role => new RoleDTO
                {
                    Id = role.Id,
                    Name = role.Name,
                    Description = role.Description,
                    UnitId = role.UnitId,
                }).FirstOrDefaultAsync();

            if (role is null) return null!;

            List<PermissionDTO>? permissions = await _dbContext.LeaveManagementRolePermissions.Where(p => p.RoleId == roleId)
                .Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                }).ToListAsync();

            RolePermissionsDTO rolePermissions = new()
            {
                Role = role,
                Permissions = permissions
            };

            return rolePermissions;
        }
        /// <summary>
        /// Returns only names: the user's role name and the names of that role's permissions, or
        /// null when the user has no assignment or the role has no name.
        /// </summary>
        public async Task<RolePermissionsSimplifiedDTO> GetRoleWithPermissionsForUserAsync(int userId)
        {
            var userRole = await _dbContext.LeaveManagementUserRoles
                .Include(ur => ur.Role)
                .FirstOrDefaultAsync(ur => ur.UserId == userId);

            if (userRole is null) return null!;

            var roleName = await _dbContext.LeaveManagementRoles
                .Where(r => r.Id == userRole.RoleId)
                .Select(r => r.Name)
                .FirstOrDefaultAsync();

            if (roleName is null) return null!;

            var permissionNames = await _dbContext.LeaveManagementRolePermissions
                .Where(rp => rp.RoleId == userRole.RoleId)
                .Select(rp => rp.Permission.Name)
                .ToListAsync();

            return new RolePermissionsSimplifiedDTO
            {
                RoleName = roleName,
                Permissions = permissionNames
            };
        }

        /// <summary>
        /// Changes the first existing assignment in place, or adds a new row, so a user ends with a
        /// single role row after the first call.
        /// </summary>
        public async Task<bool> UpsertRoleForUserAsync(int userId, int roleId)
        {
            LeaveManagementUserRole? userRole = await _dbContext.LeaveManagementUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (userRole is not null)
            {
                userRole.RoleId = roleId;
            }
            else
            {
                await _dbContext.LeaveManagementUserRoles.AddAsync(new LeaveManagementUserRole()
                {
                    UserId = userId,
                    RoleId = roleId,
                });
            }

            await _dbContext.Instance.SaveChangesAsync();

            // The cached entry is cleared first and then refilled from the context that now holds
            // the saved assignment; the method always returns true once the save completes.
            _permissionsCacheService.InvalidateUserPermissions(userId);
            _permissionsCacheService.SetUserPermissions(userId, _dbContext);
            return true;
        }

        /// <summary>
        /// Returns the id of the role written, or 0 when the DTO or its Role is null. The
        /// permission set is replaced wholesale, not merged.
        /// </summary>
        public async Task<int> UpsertRolePermissionsAsync(RolePermissionsDTO rolePermissions)
        {
            if (rolePermissions?.Role is null) return 0;

            // SingleOrDefaultAsync matches the DTO's Role.Id; when no role matches, a new role is
            // created and that Id is not copied onto it.
            LeaveManagementRole existingRole = await _dbContext
                .LeaveManagementRoles
                .SingleOrDefaultAsync(r => r.Id == rolePermissions.Role.Id);

            if (existingRole is null)
            {
                existingRole = new LeaveManagementRole
                {
                    Name = rolePermissions.Role.Name,
                    UnitId = rolePermissions.Role.UnitId,
                    Description = rolePermissions.Role.Description,
                };

                // Saved at once, so existingRole.Id holds the value the save leaves on the entity
                // before the permission rows below copy it.
                await _dbContext.LeaveManagementRoles.AddAsync(existingRole);
                await _dbContext.Instance.SaveChangesAsync();
            }
            else
            {
                existingRole.Name = rolePermissions.Role.Name;
                existingRole.UnitId = rolePermissions.Role.UnitId;
                existingRole.Description = rolePermissions.Role.Description;

                // All current links are removed and rebuilt from the DTO. For example, a role
                // holding permissions 1 and 2 sent with [2, 3] loses both rows, then gets rows for
                // 2 and 3.
                List<LeaveManagementRolePermission> oldPerms = await _dbContext.LeaveManagementRolePermissions
                    .Where(rp => rp.RoleId == existingRole.Id)
                    .ToListAsync();
                if (oldPerms.Count > 0)
                {
                    foreach (LeaveManagementRolePermission perm in oldPerms)
                    {
                        _dbContext.Instance.Remove(perm);
                    }
                }

                // This save also writes the role's changed name, unit and description.
                await _dbContext.Instance.SaveChangesAsync();
                // Users are found by the DTO's Role.Id, which equals existingRole.Id on this
                // branch because the role was matched on it.
                List<int> affectedUsers = await _dbContext.LeaveManagementUserRoles
                        .Where(ur => ur.RoleId == rolePermissions.Role.Id)
                        .Select(ur => ur.UserId)
                        .ToListAsync();

                foreach (int userId in affectedUsers)
                {
                    _permissionsCacheService.InvalidateUserPermissions(userId);
                }
            }

            // When Permissions is null, no rows are added, so an updated role is left with no
            // permission links.
            if (rolePermissions.Permissions is not null)
            {
                // Each entry in the DTO list becomes its own link row; only each entry's Id is
                // read.
                List<LeaveManagementRolePermission> newPermissions = [.. rolePermissions.Permissions!
                    .Select(perm => new LeaveManagementRolePermission
                    {
                        RoleId = existingRole.Id,
                        PermissionId = perm.Id,
                    })];

                await _dbContext.LeaveManagementRolePermissions.AddRangeAsync(newPermissions);
                await _dbContext.Instance.SaveChangesAsync();
            }

            return existingRole.Id;
        }
    }
}
