/*
 * Declares a per-user permission cache with a permission check, invalidation, and filling from a
 * database context.
 */
using PELVAVIOLeaveManagementDB.Models;

namespace NorveLin.Interfaces.Common.Roles
{
    public interface IPermissionsCacheService
    {
        bool HasPermission(int userId, string permission);
        void InvalidateUserPermissions(int userId);
        void SetUserPermissions(int userId, IApplicationDbContext dbContext);
    }
}
