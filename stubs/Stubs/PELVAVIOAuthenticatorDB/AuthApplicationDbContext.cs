// Stand-in for the maker's PELVAVIOAuthenticatorDB auth database context (not served): the sets
// that the report storage and the user service read, on whatever provider the caller configures
// (SQLite here); the schema comes from the model (EnsureCreated).
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;

namespace PELVAVIOAuthenticatorDB.Models;

public interface IAuthApplicationDbContext
{
    DbContext Instance { get; }
    DbSet<AuthDynamicReport> AuthDynamicReports { get; }
    DbSet<AuthDynamicReportType> AuthDynamicReportTypes { get; }
    DbSet<User.User> Users { get; }
}

public class AuthApplicationDbContext : DbContext, IAuthApplicationDbContext
{
    public AuthApplicationDbContext(DbContextOptions<AuthApplicationDbContext> options) : base(options)
    {
    }

    public DbContext Instance => this;
    public DbSet<AuthDynamicReport> AuthDynamicReports { get; set; } = null!;
    public DbSet<AuthDynamicReportType> AuthDynamicReportTypes { get; set; } = null!;
    public DbSet<User.User> Users { get; set; } = null!;
}
