using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PELVAVIOLeaveManagementDB;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.Interfaces;
using NorveLin.Interfaces.Common.Roles;
using NorveLin.Services;
using NorveLin.Services.Common.Roles;

namespace NorveLin.Tests;

/// <summary>
/// Composes the services as the web host does, on a new SQLite database in memory for each test,
/// prepared by SeedDataService. Each service call gets its own scope, as a request would.
/// </summary>
public abstract class ServiceTestBase : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly List<IServiceScope> _scopes = new();
    protected readonly ServiceProvider Provider;

    protected ServiceTestBase()
    {
        _connection.Open();
        var services = new ServiceCollection();
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(_connection));
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        Compose(services);
        Provider = services.BuildServiceProvider();
        Get<SeedDataService>().SeedAsync().GetAwaiter().GetResult();
    }

    /// <summary>The registrations of DI_Root.AddServices.</summary>
    protected virtual void Compose(IServiceCollection services)
    {
        services.AddTransient<SeedDataService>();
        services.AddScoped<ITimeOffConfigurationService, TimeOffConfigurationService>();
        services.AddScoped<ITimeOffService, TimeOffService>();
        services.AddScoped<IConfigHolidayService, ConfigHolidayService>();
        services.AddScoped<IEmployeeService, EmployeeService>();
        services.AddScoped<ISickLeaveService, SickLeaveService>();
        services.AddScoped<IContagiousDiseasesService, ContagiousDiseasesService>();
        services.AddSingleton<IPermissionsCacheService, PermissionsCacheService>();
        services.AddScoped<IRolesService, RolesService>();
    }

    /// <summary>A service from a new scope.</summary>
    protected T Get<T>() where T : notnull
    {
        var scope = Provider.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>The database as a new scope sees it.</summary>
    protected IApplicationDbContext Db => Get<IApplicationDbContext>();

    /// <summary>Saves the test's own rows in one scope.</summary>
    protected void Seed(params object[] rows)
    {
        var db = Db;
        db.Instance.AddRange(rows);
        db.Instance.SaveChanges();
    }

    /// <summary>An employee of the unit: user, person and employee rows under one id.</summary>
    protected void AddEmployee(int id, int unitId, string firstName, string lastName, DateTime? startDate = null)
    {
        Seed(new PersonsView { Id = id, FirstName = firstName, LastName = lastName },
            new UsersView { Id = id, PersonId = id, UnitId = unitId, IsActive = true, EmailAddress = $"{firstName}@unit{unitId}" },
            new LeaveManagementPerson { Id = id, Name = firstName, Surname = lastName },
            new LeaveManagementEmployee
            {
                Id = id, UnitId = unitId, EmployeeId = id, PersonId = id, NameEmployee = firstName, SurnameEmployee = lastName,
                StartDate = startDate ?? new DateTime(2020, 1, 1),
                EmployeesUnitAssignations = { new LeaveManagementEmployeeUnitAssignation { UnitId = unitId } }
            });
    }

    public void Dispose()
    {
        foreach (var scope in _scopes)
        {
            scope.Dispose();
        }
        Provider.Dispose();
        _connection.Dispose();
    }
}
