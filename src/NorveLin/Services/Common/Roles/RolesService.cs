/*
 * Manages leave-management roles, the permissions linked to each role, and the role assigned to
 * each user, all through one injected database context. Read methods project entities straight
 * into DTOs inside EF Core queries. Write methods stage changes through the context's Instance and
 * commit them with SaveChangesAsync. After a write that can change what a user may do, the
 * permissions cache service is invalidated for the affected users so that it is not serving stale
 * permissions. Lookups and upserts for a user read only the first user-role row for that user.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.DTOs.Common.Permissions;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.Interfaces.Common.Roles;


namespace NorveLin.Services.Common.Roles
{
    public class RolesService : IRolesService
    {
        /// <summary>
        /// Exposes the role, permission and user-role sets plus read views; every Remove and
        /// SaveChangesAsync here goes through its Instance, so all methods share one change
        /// tracker.
        /// </summary>
        private IApplicationDbContext _dbContext;
        private readonly IPermissionsCacheService _permissionsCacheService;

        public RolesService(IApplicationDbContext dbContext, IPermissionsCacheService permissionsCacheService)
        {
            _dbContext = dbContext;
            _permissionsCacheService = permissionsCacheService;
        }

        /// <summary>
        /// Returns false when the role is missing or still held by a user; otherwise it removes the
        /// role and its permission links and returns true after the save.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            var role = await _dbContext.LeaveManagementRoles
                .FirstOrDefaultAsync(r => r.Id == id);

            if (role == null)
                return false;

            // Ensure no users are assigned to this role.
            var userRoles = await _dbContext.LeaveManagementUserRoles
                .Where(u => u.RoleId == role.Id)
                .ToListAsync();
           
            // Stopping here means no user-role row is left pointing at a deleted role; for
            // example, a role held by two users returns false and nothing is removed.
            if (userRoles.Count() > 0)
                return false;

            // Retrieve all role permissions.
            var rolePermissions = await _dbContext.LeaveManagementRolePermissions
                .Where(p => p.RoleId == role.Id)
                .ToListAsync();

            // Retrieve affected users.
            var affectedUsers = await _dbContext.LeaveManagementUserRoles
                .Where(ur => ur.RoleId == id)
                .Select(ur => ur.UserId)
                .ToListAsync();


            // Remove all role permissions.
            if (rolePermissions.Count > 0)
            {
                // The links are removed in the same save as the role, so the role row is never
                // deleted while links still reference it.
                foreach (var permission in rolePermissions)
                {
                    _dbContext.Instance.Remove(permission);
                }
            }

            // Remove the role itself.
            _dbContext.Instance.Remove(role);

            // One SaveChangesAsync commits the link removals and the role removal together.
            await _dbContext.Instance.SaveChangesAsync();


            // Invalidate cached permissions for affected users.
            foreach (var userId in affectedUsers)
            {
                // Runs only after the save, so a rebuilt cache entry reads the committed state.
                _permissionsCacheService.InvalidateUserPermissions(userId);
            }

            return true;
        }

        /// <summary>
        /// Removes the first user-role row found for the user and drops that user's cached
        /// permissions; returns false when the user has no role row.
        /// </summary>
        public async Task<bool> DeleteRoleForUserAsync(int userId)
        {
            var userRole = await _dbContext.LeaveManagementUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (userRole != null)
            {
                _dbContext.Instance.Remove(userRole);
                await _dbContext.Instance.SaveChangesAsync();

                _permissionsCacheService.InvalidateUserPermissions(userId);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Active is false here, while the role-based queries below set it true for the permissions
        /// a role holds.
        /// </summary>
        public async Task<List<PermissionDTO>> GetAllPermissionsAsync()
        {
            return await _dbContext.LeaveManagementPermissions
                .Select(p => new PermissionDTO
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    Active = false
                })
                .ToListAsync();
        }

        public async Task<List<RoleDTO>> GetAllUnitRolesAsync(int unitId)
        {
            return await _dbContext.LeaveManagementRoles
                .Where(r => r.UnitId == unitId)
                .Select(r => new RoleDTO
                {
                    Id = r.Id,
                    Name = r.Name,
                    Description = r.Description,
                    UnitId = r.UnitId
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns one entry for each role in the unit; its permissions come through the role's
        /// link navigation and all carry Active true, and a role with no links gets an empty list.
        /// </summary>
        public async Task<IEnumerable<RolePermissionsDTO>> GetPageAsync(UserDTO currentUser, int unitId)
        {
            // We need to filter by the unit..
            return await _dbContext.LeaveManagementRoles
            .Where(role => role.UnitId == unitId)
            .Select(role => new RolePermissionsDTO
            {
                Role = new RoleDTO
                {
                    Id = role.Id,
                    Name = role.Name,
                    Description = role.Description,
                    UnitId = role.UnitId
                },
                Permissions = role.LeaveManagementRolePermissions.Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                }).ToList()
            })
            .ToListAsync();
        }

        /// <summary>
        /// First loads the unit's users joined to their person records, then runs one more query
        /// for each user to attach a role, so N users mean N extra queries.
        /// </summary>
        public async Task<List<UserApplicationRole>> GetPageUserByUnitAsync(int unitId)
        {
            var userApplicationRoles = await (from user in _dbContext.UsersViews
                         join person in _dbContext.PersonsViews on user.PersonId equals person.Id
                         where user.UnitId == unitId
                         select new UserApplicationRole
                         {
                             // The name is built in the query as first name, a space, then last
                             // name; FirstName "A" and LastName "B" give "A B".
                             UserId = user.Id,
                             UserName = person.FirstName + " " + person.LastName,
                             UserEmail = user.EmailAddress != null ? user.EmailAddress : null,
                             UnitId = user.UnitId,
                         }).ToListAsync();

            foreach (var userApplicationRole in userApplicationRoles)
            {
                // Filters only by user, so the role found may belong to any unit listed in
                // UnitsViews; only Role is filled and Permissions stays unset.
                var item = await (from userRole in _dbContext.LeaveManagementUserRoles
                                  join unit in _dbContext.UnitsViews on userRole.Role.UnitId equals unit.Id
                                  where userRole.UserId == userApplicationRole.UserId
                     select new RolePermissionsDTO
                     {
                         Role = new RoleDTO
                         {
                             Id = userRole.Role.Id,
                             Name = userRole.Role.Name,
                             UnitId = userRole.Role.UnitId,
                             Description = userRole.Role.Description,
                         }
                     }).FirstOrDefaultAsync();

                // Stays null when the user has no role row whose unit appears in UnitsViews.
                userApplicationRole.RolePermissions = item;
            }
            return userApplicationRoles;
        }

        /// <summary>
        /// Yields an empty list for a role with no links or an id that matches nothing.
        /// </summary>
        public async Task<List<PermissionDTO>> GetPermissionsForRoleAsync(int roleId)
        {
            return await _dbContext.LeaveManagementRolePermissions
                .Where(p => p.RoleId == roleId)
                .Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                }).ToListAsync();
        }

        /// <summary>
        /// With no user-role row, FirstOrDefaultAsync gives 0 for roleId; the role lookup then
        /// finds nothing unless a role has that id, and the method returns null.
        /// </summary>
        public async Task<UserRoleDTO> GetRoleAssignedToUserAsync(int userId)
        {
            var roleId = await _dbContext.LeaveManagementUserRoles.Where(ur => ur.UserId == userId).Select(ur => ur.Role.Id).FirstOrDefaultAsync();

            if (_dbContext.LeaveManagementRoles.Where(r => r.Id == roleId).FirstOrDefault() is not LeaveManagementRole item)
            {
                return null;
            }

            return new UserRoleDTO
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                UnitId = item.UnitId,
            };
        }

        /// <summary>
        /// The Id filter is applied to the projected RoleDTO, and SingleOrDefaultAsync throws if
        /// more than one row matches; permissions come from a second query through
        /// GetPermissionsForRoleAsync.
        /// </summary>
        public async Task<RolePermissionsDTO> GetRoleWithPermissionAsync(int roleId)
        {
            var role = await _dbContext.LeaveManagementRoles.Select(r => new RoleDTO
            {
                Id = r.Id,
                Name = r.Name,
                Description = r.Description,
                UnitId = r.UnitId,
            }).SingleOrDefaultAsync(r => r.Id == roleId);
            if (role == null) return null;

            var permissions = await GetPermissionsForRoleAsync(roleId);

            return new RolePermissionsDTO
            {
                Permissions = permissions,
                Role = role
            };
        }

        /// <summary>
        /// Uses three queries: the user's first role row, that role's name, and its permission
        /// names. It returns null if the user has no role row or the name comes back null.
        /// </summary>
        public async Task<RolePermissionsSimplifiedDTO?> GetRoleWithPermissionsForUserAsync(int userId)
        {
            // Get the user's role
            var userRole = await _dbContext.LeaveManagementUserRoles
                .Include(ur => ur.Role)
                .FirstOrDefaultAsync(ur => ur.UserId == userId);

            if (userRole == null)
                return null;

            var roleName = await _dbContext.LeaveManagementRoles
                .Where(r => r.Id == userRole.RoleId)
                .Select(r => r.Name)
                .FirstOrDefaultAsync();

            if (roleName == null)
                return null;

            // Get the role's permissions
            var permissions = await _dbContext.LeaveManagementRolePermissions
                .Where(rp => rp.RoleId == userRole.RoleId)
                .Select(rp => rp.Permission.Name )
                .ToListAsync();

            return new RolePermissionsSimplifiedDTO
            {
                RoleName = roleName,
                Permissions = permissions
            };
        }

        /// <summary>
        /// Updates the first existing row for the user or inserts a new one, so through this method
        /// a user keeps a single role row; it returns true whenever no exception is thrown.
        /// </summary>
        public async Task<bool> UpsertRoleForUserAsync(int userId, int roleId)
        {
            var userRole = await _dbContext.LeaveManagementUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (userRole != null)
            {
                userRole.RoleId = roleId;
            }
            else
            {
                await _dbContext.LeaveManagementUserRoles.AddAsync(new PELVAVIOLeaveManagementDB.Models.ContextGeneral.LeaveManagementUserRole
                {
                    UserId = userId,
                    RoleId = roleId,
                });
            }
            await _dbContext.Instance.SaveChangesAsync();

            // Invalidating and then calling SetUserPermissions with the context refills the cache
            // for this user right after the saved assignment.
            _permissionsCacheService.InvalidateUserPermissions(userId);

            _permissionsCacheService.SetUserPermissions(userId, _dbContext);

            return true;
        }

        /// <summary>
        /// Creates or updates the role and replaces its permission links with the input list;
        /// returns the role's id, or 0 when the input or its Role is null.
        /// </summary>
        public async Task<int> UpsertRolePermissionsAsync(RolePermissionsDTO rolePermissions)
        {
            if (rolePermissions?.Role == null)
                return 0;

            // Lookup the role using its Id.
            var existingRole = await _dbContext.LeaveManagementRoles
                .SingleOrDefaultAsync(r => r.Id == rolePermissions.Role.Id);

            // If the role doesn't exist, create it.
            if (existingRole == null)
            {
                // An incoming Id is not copied, so the database assigns one at the save below, and
                // the new links need that Id as their RoleId.
                existingRole = new LeaveManagementRole
                {
                    Name = rolePermissions.Role.Name,
                    UnitId = rolePermissions.Role.UnitId,
                    Description = rolePermissions.Role.Description
                };
                await _dbContext.LeaveManagementRoles.AddAsync(existingRole);
                await _dbContext.Instance.SaveChangesAsync();
            }
            else
            {
                // Update the role details.
                existingRole.Name = rolePermissions.Role.Name;
                existingRole.UnitId = rolePermissions.Role.UnitId;
                existingRole.Description = rolePermissions.Role.Description;

                // Remove existing permissions for this role.
                var oldPermissions = await _dbContext.LeaveManagementRolePermissions
                    .Where(rp => rp.RoleId == existingRole.Id)
                    .ToListAsync();

                // All old links are deleted and saved before the input ones are added, so the
                // stored set ends up equal to the input; for example, old {1,2} and input {2,3}
                // become {2,3}. A null Permissions leaves the role with none.
                if (oldPermissions.Count > 0)
                {
                    foreach (var permission in oldPermissions)
                    {
                        _dbContext.Instance.Remove(permission);
                    }
                }
                await _dbContext.Instance.SaveChangesAsync();
            }

            // Add new permissions.
            if (rolePermissions.Permissions != null)
            {
                // Only each permission's Id is used; its name, description and Active flag from
                // the input are ignored.
                var newPermissions = rolePermissions.Permissions
                    .Select(perm => new LeaveManagementRolePermission
                    {
                        RoleId = existingRole.Id,
                        PermissionId = perm.Id
                    })
                    .ToList();

                await _dbContext.LeaveManagementRolePermissions.AddRangeAsync(newPermissions);
                await _dbContext.Instance.SaveChangesAsync();
            }

            // Finds the users assigned to the role id given in the input and drops their cached
            // permissions, so the next lookup reads the new set.
            var affectedUsers = await _dbContext.LeaveManagementUserRoles
                .Where(ur => ur.RoleId == rolePermissions.Role.Id)
                .Select(ur => ur.UserId)
                .ToListAsync();
            foreach (var userId in affectedUsers)
            {
                _permissionsCacheService.InvalidateUserPermissions(userId);
            }

            return existingRole.Id;
        }
    }
}
