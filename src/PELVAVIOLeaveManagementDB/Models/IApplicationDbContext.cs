using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace PELVAVIOLeaveManagementDB.Models;

/// <summary>
/// The leave-management database as the services see it: one set per table or view they read,
/// and the DbContext itself for saving and entry states.
/// </summary>
public interface IApplicationDbContext
{
    /// <summary>
    /// The sets alone give no SaveChanges or Entry, so the DbContext is exposed too. The tests also
    /// query through Instance.Set&lt;T&gt;() and save through it.
    /// </summary>
    DbContext Instance { get; }

    DbSet<LeaveManagementTimeOff> LeaveManagementTimeOffs { get; }
    DbSet<LeaveManagementTimeOffAction> LeaveManagementTimeOffActions { get; }
    DbSet<LeaveManagementLeaveType> LeaveManagementLeaveTypes { get; }
    DbSet<LeaveManagementTimeOffStatus> LeaveManagementTimeOffStatuses { get; }
    DbSet<LeaveManagementSpecialLeaveType> LeaveManagementSpecialLeaveTypes { get; }
    DbSet<LeaveManagementScheduleTimeOff> LeaveManagementScheduleTimeOffs { get; }
    DbSet<LeaveManagementTimeOffConfiguration> LeaveManagementTimeOffConfigurations { get; }
    DbSet<LeaveManagementEmployee> LeaveManagementEmployees { get; }
    DbSet<LeaveManagementEmployeeTimeOffDay> LeaveManagementEmployeeTimeOffDays { get; }
    DbSet<LeaveManagementNationalHoliday> LeaveManagementNationalHolidays { get; }
    DbSet<LeaveManagementNationalHolidayTranslation> LeaveManagementNationalHolidayTranslations { get; }
    DbSet<LeaveManagementContagiousDisease> LeaveManagementContagiousDiseases { get; }
    DbSet<LeaveManagementSickLeave> LeaveManagementSickLeaves { get; }
    DbSet<LeaveManagementSickLeaveMonthlyContribution> LeaveManagementSickLeaveMonthlyContributions { get; }
    DbSet<LeaveManagementSickLeaveCertificateCode> LeaveManagementSickLeaveCertificateCodes { get; }
    DbSet<LeaveManagementDiseaseGroup> LeaveManagementDiseaseGroups { get; }
    DbSet<LeaveManagementEmergency> LeaveManagementEmergencies { get; }
    DbSet<LeaveManagementPrescriptionPlace> LeaveManagementPrescriptionPlaces { get; }
    DbSet<LeaveManagementHealthInsuranceFund> LeaveManagementHealthInsuranceFunds { get; }
    DbSet<LeaveManagementSubstitution> LeaveManagementSubstitutions { get; }
    DbSet<LeaveManagementSubstitutionAction> LeaveManagementSubstitutionActions { get; }
    DbSet<LeaveManagementSubstitutionActionDocument> LeaveManagementSubstitutionActionDocuments { get; }
    DbSet<LeaveManagementSubstitutionActionTicket> LeaveManagementSubstitutionActionTickets { get; }
    DbSet<LeaveManagementSubstitutionStatus> LeaveManagementSubstitutionStatuses { get; }
    /// <summary>
    /// RolePermissions and UserRoles hold the join rows. The roles tests expect a role still named
    /// in UserRoles to be refused deletion.
    /// </summary>
    DbSet<LeaveManagementRole> LeaveManagementRoles { get; }
    DbSet<LeaveManagementPermission> LeaveManagementPermissions { get; }
    DbSet<LeaveManagementRolePermission> LeaveManagementRolePermissions { get; }
    DbSet<LeaveManagementUserRole> LeaveManagementUserRoles { get; }
    /// <summary>
    /// The views are sets like the tables. The tests seed their rows and edit UsersView.IsActive
    /// through this same context.
    /// </summary>
    DbSet<UsersView> UsersViews { get; }
    DbSet<PersonsView> PersonsViews { get; }
    DbSet<UnitsView> UnitsViews { get; }
}
