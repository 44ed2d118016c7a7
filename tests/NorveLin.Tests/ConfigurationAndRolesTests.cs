/*
 * Exercises the time-off configuration service and the roles service for unit 5 and user 10,
 * against the test database. The configuration tests cover create, read, update and delete. They
 * check that a unit's update only applies to that unit, that a second delete reports NotFound, and
 * that reading a unit with no row creates exactly one row. The role tests seed two permissions and
 * an employee, then create roles, assign them and list them. They follow the permission cache
 * through assignment, a change to the role, a reload, a switch to another role and removal, and
 * show that a role still held cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs;
using NorveLin.DTOs.TimeOffConfiguration;
using NorveLin.Interfaces;
using NorveLin.Interfaces.Common.Roles;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.DTOs.Common.Permissions;
using PELVAVIOAuthService.Results;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>
/// Jobs 19–20: a unit's time-off settings, roles and the permission cache.
/// </summary>
public class ConfigurationAndRolesTests : ServiceTestBase
{
    /// <summary>
    /// 6 serves below as a wrong unit and 99 as an unknown role or user id.
    /// </summary>
    private const int Unit = 5, User = 10;

    [Fact]
    public async Task TimeOffConfiguration_CreateGetUpdateDelete()
    {
        // The read gives back the supervisor's name from this employee, "Ana" and "Pop" joined as
        // "Ana Pop", not the empty name sent in the DTO.
        AddEmployee(User, Unit, "Ana", "Pop");
        var id = await Get<ITimeOffConfigurationService>().CreateAsync(
            new TimeOffConfigurationDTO { AddDocument = true, Supervision = new(User, ""), ArchiveIndex = new(0, "") }, Unit);

        var read = await Get<ITimeOffConfigurationService>().GetAsync(Unit);
        // One tuple checks five fields at once. ArchiveIndex comes back with the id 0 that was
        // sent.
        Assert.Equal((id, true, User, "Ana Pop", 0), (read.Id, read.AddDocument, read.Supervision.Id, read.Supervision.Name, read.ArchiveIndex.Id));

        read.AddDocument = false;
        read.ArchiveIndex = new(4, "");
        Assert.Equal(id, (await Get<ITimeOffConfigurationService>().UpdateAsync(read, Unit)).Value);
        // The same DTO sent for unit 6 gives Value 0 instead of the configuration id.
        Assert.Equal(0, (await Get<ITimeOffConfigurationService>().UpdateAsync(read, 6)).Value);
        var updated = await Get<ITimeOffConfigurationService>().GetAsync(Unit);
        Assert.Equal((false, 4), (updated.AddDocument, updated.ArchiveIndex.Id));

        Assert.True((await Get<ITimeOffConfigurationService>().DeleteAsync(id)).IsSuccess);
        // Deleting the same id a second time fails with code TimeOffConfiguration.NotFound and
        // type NotFound.
        var missing = await Get<ITimeOffConfigurationService>().DeleteAsync(id);
        Assert.Equal((false, "TimeOffConfiguration.NotFound", ErrorType.NotFound), (missing.IsSuccess, missing.Error.Code, missing.Error.Type));
    }

    [Fact]
    public async Task TimeOffConfiguration_UnitWithoutRow_GetsOneRowOnce()
    {
        // Unit 5 has no row yet. The first read creates one and the second returns the same id, so
        // no second row is added.
        var first = await Get<ITimeOffConfigurationService>().GetAsync(Unit);
        var second = await Get<ITimeOffConfigurationService>().GetAsync(Unit);

        Assert.True(first.Id > 0);
        // The created row's defaults are AddDocument false and id 0 for both supervision and
        // archive index.
        Assert.Equal((first.Id, false, 0, 0), (second.Id, second.AddDocument, second.Supervision.Id, second.ArchiveIndex.Id));
        // Writing back the 0 ids stores null in both columns, so 0 stands for none rather than a
        // reference to id 0.
        await Get<ITimeOffConfigurationService>().UpdateAsync(second, Unit); // still without supervision or archive index
        // SingleAsync also proves that two reads and an update left exactly one row.
        var row = await Db.LeaveManagementTimeOffConfigurations.SingleAsync();
        Assert.Equal((Unit, (int?)null, (int?)null), (row.UnitId, row.SupervisionId, row.ArchiveIndexId));
    }

    /// <summary>
    /// Only Approve gets a description. The ids are read after Seed, so they are the ones the
    /// database assigned.
    /// </summary>
    private (int view, int approve) SeedPermissions()
    {
        var view = new LeaveManagementPermission { Name = "TimeOff.View" };
        var approve = new LeaveManagementPermission { Name = "TimeOff.Approve", Description = "Approves requests" };
        Seed(view, approve, new UnitsView { Id = Unit });
        AddEmployee(User, Unit, "Ana", "Pop");
        return (view.Id, approve.Id);
    }

    /// <summary>
    /// Id 0 creates a new role. An existing id replaces that role's permissions, as the Manager
    /// update below does. Only the permission ids are filled in.
    /// </summary>
    private static RolePermissionsDTO Role(int id, string name, params int[] permissionIds) => new()
    {
        Role = new RoleDTO { Id = id, Name = name, UnitId = Unit },
        Permissions = permissionIds.Select(p => new PermissionDTO { Id = p }).ToList()
    };

    [Fact]
    public async Task Roles_CreateReadAssignAndList()
    {
        var (view, approve) = SeedPermissions();
        var roleId = await Get<IRolesService>().UpsertRolePermissionsAsync(Role(0, "Manager", view, approve));
        Assert.True(await Get<IRolesService>().UpsertRoleForUserAsync(User, roleId));

        // Both permissions are listed with Active false, even though the assigned role holds both.
        Assert.Equal(new[] { false, false }, (await Get<IRolesService>().GetAllPermissionsAsync()).Select(p => p.Active));
        Assert.Equal(new[] { "Manager" }, (await Get<IRolesService>().GetAllUnitRolesAsync(Unit)).Select(r => r.Name));
        var page = (await Get<IRolesService>().GetPageAsync(new UserDTO { Id = User, UnitId = Unit }, Unit)).Single();
        // The names are sorted before comparing, because their order is not part of the contract
        // checked here.
        Assert.Equal(new[] { "TimeOff.Approve", "TimeOff.View" }, page.Permissions!.Select(p => p.Name).OrderBy(n => n));
        var withPermissions = await Get<IRolesService>().GetRoleWithPermissionAsync(roleId);
        Assert.Equal(("Manager", 2), (withPermissions.Role!.Name, withPermissions.Permissions!.Count));
        // An unknown role id gives null rather than a failure; the same holds for user 99 below.
        Assert.Null(await Get<IRolesService>().GetRoleWithPermissionAsync(99));
        Assert.Equal(roleId, (await Get<IRolesService>().GetRoleAssignedToUserAsync(User)).Id);
        Assert.Null(await Get<IRolesService>().GetRoleAssignedToUserAsync(99));
        // This is the simplified shape: the role name plus the permission names as plain strings.
        var simplified = await Get<IRolesService>().GetRoleWithPermissionsForUserAsync(User);
        Assert.Equal(("Manager", 2), (simplified.RoleName, simplified.Permissions!.Count));

        var user = (await Get<IRolesService>().GetPageUserByUnitAsync(Unit)).Single();
        // The email is whatever AddEmployee stored for the employee.
        Assert.Equal(("Ana Pop", "Ana@unit5", "Manager"), (user.UserName, user.UserEmail, user.RolePermissions!.Role!.Name));
    }

    [Fact]
    public async Task Roles_HeldRoleIsNotDeleted_AndCacheFollowsAssignChangeAndRemoval()
    {
        var (view, approve) = SeedPermissions();
        var manager = await Get<IRolesService>().UpsertRolePermissionsAsync(Role(0, "Manager", view, approve));
        var reader = await Get<IRolesService>().UpsertRolePermissionsAsync(Role(0, "Reader", view));
        var cache = Get<IPermissionsCacheService>();
        // Nothing has been assigned yet, so the cache holds no entry for the user.
        Assert.False(cache.HasPermission(User, "TimeOff.View"));

        // Assigned: the cache is filled from the role at once.
        await Get<IRolesService>().UpsertRoleForUserAsync(User, manager);
        // The cache answers true straight after the assignment, without SetUserPermissions being
        // called.
        Assert.True(cache.HasPermission(User, "TimeOff.Approve"));
        // DeleteAsync returns false while a user holds the role.
        Assert.False(await Get<IRolesService>().DeleteAsync(manager));

        // The role's permissions changed: the holder's entry is dropped until it is loaded again.
        await Get<IRolesService>().UpsertRolePermissionsAsync(Role(manager, "Manager", view));
        // Even View, which the role keeps, is false, so the holder's entry was dropped rather than
        // edited.
        Assert.False(cache.HasPermission(User, "TimeOff.View"));
        // Reloading from the database gives the reduced role: View true, Approve false.
        cache.SetUserPermissions(User, Db);
        Assert.Equal((true, false), (cache.HasPermission(User, "TimeOff.View"), cache.HasPermission(User, "TimeOff.Approve")));

        // Changed to another role, then removed.
        await Get<IRolesService>().UpsertRoleForUserAsync(User, reader);
        Assert.Equal("Reader", (await Get<IRolesService>().GetRoleAssignedToUserAsync(User)).Name);
        // Switching to Reader fills the cache with Reader's single permission at once.
        Assert.True(cache.HasPermission(User, "TimeOff.View"));
        Assert.True(await Get<IRolesService>().DeleteRoleForUserAsync(User));
        Assert.False(cache.HasPermission(User, "TimeOff.View"));
        // Removing the role a second time returns false, because the user no longer holds one.
        Assert.False(await Get<IRolesService>().DeleteRoleForUserAsync(User));

        // No longer held: the role and its permission rows go.
        Assert.True(await Get<IRolesService>().DeleteAsync(manager));
        // Deleting an already deleted role returns false.
        Assert.False(await Get<IRolesService>().DeleteAsync(manager));
        // Only Reader's one permission row remains; Manager's rows went with the role.
        Assert.Equal(new[] { reader }, await Db.LeaveManagementRolePermissions.Select(rp => rp.RoleId).ToListAsync());
    }
}
