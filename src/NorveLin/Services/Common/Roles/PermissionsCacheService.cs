/*
 * Caches each user's permission names in memory, loaded from their roles by SetUserPermissions and
 * checked by HasPermission. Checks never touch the database, so they return false until the set is
 * loaded, and again after it expires or is invalidated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using PELVAVIOLeaveManagementDB.Models;
using NorveLin.Interfaces.Common.Roles;
using System.Collections.Generic;

namespace NorveLin.Services.Common.Roles
{
    public class PermissionsCacheService : IPermissionsCacheService
    {
        private readonly IMemoryCache _cache;
        private const string CacheKeyPrefix = "user_permissions_";
        /// <summary>
        /// The expiry counts from when each entry is written; reads do not extend it.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(20);

        public PermissionsCacheService(IMemoryCache cache)
        {
            _cache = cache;
        }

        public bool HasPermission(int userId, string permission)
        {
            var permissions = this.GetUserPermissions(userId);
            // A missing cache entry counts as no permission, and names are matched
            // case-sensitively.
            return permissions?.Contains(permission) ?? false;
        }

        private HashSet<string>? GetUserPermissions(int userId)
        {
            var cacheKey = $"{CacheKeyPrefix}{userId}";
            return _cache.Get<HashSet<string>>(cacheKey);
        }

        public void SetUserPermissions(int userId, IApplicationDbContext dbContext)
        {
            // A permission granted through several roles repeats in this list; the HashSet below
            // keeps one copy.
            var permissions = dbContext.LeaveManagementUserRoles
                .Include(ur => ur.Role)
                .ThenInclude(r => r.LeaveManagementRolePermissions)
                .ThenInclude(rp => rp.Permission)
                .Where(ur => ur.UserId == userId)
                .SelectMany(ur => ur.Role.LeaveManagementRolePermissions.Select(rp => rp.Permission.Name))
                .ToList();

            var cacheKey = $"{CacheKeyPrefix}{userId}";
            // This replaces any existing entry and restarts its expiry.
            _cache.Set(cacheKey, new HashSet<string>(permissions), CacheDuration);
        }

        public void InvalidateUserPermissions(int userId)
        {
            var cacheKey = $"{CacheKeyPrefix}{userId}";
            _cache.Remove(cacheKey);
        }
    }
}
