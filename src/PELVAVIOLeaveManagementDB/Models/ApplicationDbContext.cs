using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace PELVAVIOLeaveManagementDB.Models;

/// <summary>
/// EF Core context of the leave-management database; the caller chooses the provider and
/// connection through the options.
/// </summary>
public class ApplicationDbContext : DbContext, IApplicationDbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbContext Instance => this;

    public DbSet<LeaveManagementTimeOff> LeaveManagementTimeOffs => Set<LeaveManagementTimeOff>();
    public DbSet<LeaveManagementTimeOffAction> LeaveManagementTimeOffActions => Set<LeaveManagementTimeOffAction>();
    public DbSet<LeaveManagementLeaveType> LeaveManagementLeaveTypes => Set<LeaveManagementLeaveType>();
    public DbSet<LeaveManagementTimeOffStatus> LeaveManagementTimeOffStatuses => Set<LeaveManagementTimeOffStatus>();
    public DbSet<LeaveManagementSpecialLeaveType> LeaveManagementSpecialLeaveTypes => Set<LeaveManagementSpecialLeaveType>();
    public DbSet<LeaveManagementScheduleTimeOff> LeaveManagementScheduleTimeOffs => Set<LeaveManagementScheduleTimeOff>();
    public DbSet<LeaveManagementTimeOffConfiguration> LeaveManagementTimeOffConfigurations => Set<LeaveManagementTimeOffConfiguration>();
    public DbSet<LeaveManagementEmployee> LeaveManagementEmployees => Set<LeaveManagementEmployee>();
    public DbSet<LeaveManagementEmployeeTimeOffDay> LeaveManagementEmployeeTimeOffDays => Set<LeaveManagementEmployeeTimeOffDay>();
    public DbSet<LeaveManagementNationalHoliday> LeaveManagementNationalHolidays => Set<LeaveManagementNationalHoliday>();
    public DbSet<LeaveManagementNationalHolidayTranslation> LeaveManagementNationalHolidayTranslations => Set<LeaveManagementNationalHolidayTranslation>();
    public DbSet<LeaveManagementContagiousDisease> LeaveManagementContagiousDiseases => Set<LeaveManagementContagiousDisease>();
    public DbSet<LeaveManagementSickLeave> LeaveManagementSickLeaves => Set<LeaveManagementSickLeave>();
    public DbSet<LeaveManagementSickLeaveMonthlyContribution> LeaveManagementSickLeaveMonthlyContributions => Set<LeaveManagementSickLeaveMonthlyContribution>();
    public DbSet<LeaveManagementSickLeaveCertificateCode> LeaveManagementSickLeaveCertificateCodes => Set<LeaveManagementSickLeaveCertificateCode>();
    public DbSet<LeaveManagementDiseaseGroup> LeaveManagementDiseaseGroups => Set<LeaveManagementDiseaseGroup>();
    public DbSet<LeaveManagementEmergency> LeaveManagementEmergencies => Set<LeaveManagementEmergency>();
    public DbSet<LeaveManagementPrescriptionPlace> LeaveManagementPrescriptionPlaces => Set<LeaveManagementPrescriptionPlace>();
    public DbSet<LeaveManagementHealthInsuranceFund> LeaveManagementHealthInsuranceFunds => Set<LeaveManagementHealthInsuranceFund>();
    public DbSet<LeaveManagementSubstitution> LeaveManagementSubstitutions => Set<LeaveManagementSubstitution>();
    public DbSet<LeaveManagementSubstitutionAction> LeaveManagementSubstitutionActions => Set<LeaveManagementSubstitutionAction>();
    public DbSet<LeaveManagementSubstitutionActionDocument> LeaveManagementSubstitutionActionDocuments => Set<LeaveManagementSubstitutionActionDocument>();
    public DbSet<LeaveManagementSubstitutionActionTicket> LeaveManagementSubstitutionActionTickets => Set<LeaveManagementSubstitutionActionTicket>();
    public DbSet<LeaveManagementSubstitutionStatus> LeaveManagementSubstitutionStatuses => Set<LeaveManagementSubstitutionStatus>();
    public DbSet<LeaveManagementRole> LeaveManagementRoles => Set<LeaveManagementRole>();
    public DbSet<LeaveManagementPermission> LeaveManagementPermissions => Set<LeaveManagementPermission>();
    public DbSet<LeaveManagementRolePermission> LeaveManagementRolePermissions => Set<LeaveManagementRolePermission>();
    public DbSet<LeaveManagementUserRole> LeaveManagementUserRoles => Set<LeaveManagementUserRole>();
    public DbSet<UsersView> UsersViews => Set<UsersView>();
    public DbSet<PersonsView> PersonsViews => Set<PersonsView>();
    public DbSet<UnitsView> UnitsViews => Set<UnitsView>();

    /// <summary>Foreign keys whose names the conventions do not find.</summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LeaveManagementNationalHoliday>().HasMany(e => e.LeaveManagementNationalHolidayTranslations).WithOne().HasForeignKey(e => e.HolidayId);
        modelBuilder.Entity<LeaveManagementLeaveType>().HasMany(e => e.LeaveManagementLeaveTypeTranslations).WithOne().HasForeignKey(e => e.LeaveTypeId);
        modelBuilder.Entity<LeaveManagementTimeOffStatus>().HasMany(e => e.LeaveManagementTimeOffStatusTranslations).WithOne().HasForeignKey(e => e.StatusId);
        modelBuilder.Entity<LeaveManagementSubstitution>().HasMany(e => e.LeaveManagementSubstitutionActions).WithOne().HasForeignKey(e => e.SubstitutionId);
        modelBuilder.Entity<LeaveManagementSickLeave>().HasMany(e => e.LeaveManagementSickLeaveMonthlyContributions).WithOne().HasForeignKey(e => e.SickLeaveId);
        modelBuilder.Entity<LeaveManagementEmployee>().HasMany(e => e.EmployeesUnitAssignations).WithOne().HasForeignKey(e => e.EmployeeId);
        modelBuilder.Entity<LeaveManagementEmployee>().HasMany(e => e.WorkContracts).WithOne().HasForeignKey(e => e.EmployeeId);
        modelBuilder.Entity<LeaveManagementWorkContract>().HasMany(e => e.TimeOffs).WithOne().HasForeignKey(e => e.WorkContractId);
    }
}
