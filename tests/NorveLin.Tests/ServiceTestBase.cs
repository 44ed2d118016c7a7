using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOLeaveManagementDB;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.Configurations;

namespace NorveLin.Tests;

/// <summary>
/// Composes the services as the web host does, on a new SQLite database in memory for each test,
/// prepared by SeedDataService. Each service call gets its own scope, as a request would.
/// </summary>
public abstract class ServiceTestBase : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly SqliteConnection _authConnection = new("DataSource=:memory:");
    private readonly List<IServiceScope> _scopes = new();
    protected readonly ServiceProvider Provider;

    protected ServiceTestBase()
    {
        _connection.Open();
        _authConnection.Open();
        var services = new ServiceCollection();
        Compose(services);
        Provider = services.BuildServiceProvider();
        Get<SeedDataService>().SeedAsync().GetAwaiter().GetResult();
        Get<AuthApplicationDbContext>().Database.EnsureCreated();
    }

    /// <summary>The settings a host would read; the ticketing address is a closed loopback port unless a test starts the stand-in.</summary>
    protected virtual Dictionary<string, string?> Settings => new()
    {
        ["TicketingApi:BaseUrl"] = "http://127.0.0.1:9",
        ["DocumentManagement:StorageFolder"] = Path.Combine(Path.GetTempPath(), "norvelin-documents")
    };

    /// <summary>The web host's part (databases, cache, HttpContextAccessor, the other products' stand-ins), then DI_Root.AddServices.</summary>
    protected virtual void Compose(IServiceCollection services)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(Settings).Build();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(_connection));
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
        services.AddDbContext<AuthApplicationDbContext>(o => o.UseSqlite(_authConnection));
        services.AddScoped<IAuthApplicationDbContext>(sp => sp.GetRequiredService<AuthApplicationDbContext>());
        services.AddScoped<PELVAVIOAuthService.Interfaces.User.IUserService, PELVAVIOAuthService.Services.UserService>();
        services.AddSingleton<PELVAVIODocumentManagementSystem_Backend.Interfaces.IDocumentManagementServices, PELVAVIODocumentManagementSystem_Backend.Services.DocumentManagementServices>();
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        services.AddServices(configuration);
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

    public virtual void Dispose()
    {
        foreach (var scope in _scopes)
        {
            scope.Dispose();
        }
        Provider.Dispose();
        _connection.Dispose();
        _authConnection.Dispose();
    }
}
