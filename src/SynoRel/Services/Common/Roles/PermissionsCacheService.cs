/*
 * Caches each user's permission names in memory for twenty minutes, keyed by a fixed prefix plus
 * the user id. SetUserPermissions loads the names from the user's roles and must run first.
 * HasPermission only reads the cache and never reloads it. InvalidateUserPermissions drops the
 * entry until the next Set.
 */
using Microsoft.Extensions.Caching.Memory;
using SynoRel.Interfaces.Common.Roles;
using PELVAVIOLeaveManagementDB.Models;

namespace SynoRel.Services.Common.Roles
{
    public class PermissionsCacheService : IPermissionsCacheService
    {
        private readonly IMemoryCache _cache;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(20);
        private const string CacheKeyPrefix = "user_permissions_";

        public PermissionsCacheService(IMemoryCache cache)
        {
            _cache = cache;
        }

        public bool HasPermission(int userId, string permission)
        {
            var permissions = GetUserPermissions(userId);
            // A missing or expired entry comes back null, and the null-conditional turns that into
            // false instead of throwing.
            return permissions?.Contains(permission) == true;
        }

        private HashSet<string> GetUserPermissions(int userId)
        {
            // User 42 maps to "user_permissions_42", the same key that Set and Invalidate build.
            var cacheKey = $"{CacheKeyPrefix}{userId}";
            return _cache.Get<HashSet<string>>(cacheKey);
        }

        public void SetUserPermissions(int userId, IApplicationDbContext dbContext)
        {
            // Get permissions from database
            var permissions = dbContext.LeaveManagementUserRoles
                .Include(ur => ur.Role)
                .ThenInclude(r => r.LeaveManagementRolePermissions)
                .ThenInclude(rp => rp.Permission)
                .Where(ur => ur.UserId == userId)
                .SelectMany(ur => ur.Role.LeaveManagementRolePermissions.Select(rp => rp.Permission.Name))
                .ToList();

            // Store in cache
            var cacheKey = $"{CacheKeyPrefix}{userId}";
            // The HashSet merges a name granted by several roles. The entry expires twenty minutes
            // after this call, whether or not it is read.
            _cache.Set(cacheKey, new HashSet<string>(permissions), CacheDuration);
        }

        public void InvalidateUserPermissions(int userId)
        {
            var cacheKey = $"{CacheKeyPrefix}{userId}";
            _cache.Remove(cacheKey);
        }
    }
}
