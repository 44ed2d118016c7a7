using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace PELVAVIOLeaveManagementDB;

/// <summary>
/// Creates the schema and adds, where missing, the catalogue rows that the services read by
/// fixed id or code.
/// </summary>
public class SeedDataService
{
    private readonly IApplicationDbContext _dbContext;

    public SeedDataService(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task SeedAsync()
    {
        await _dbContext.Instance.Database.EnsureCreatedAsync();

        // The time-off statuses by their persisted numbers; the pending one carries the name
        // that GetTimeOffStatuses marks as default.
        var statuses = new Dictionary<int, string>
        {
            [1] = "În așteptare",
            [2] = "Aprobat",
            [3] = "Respins",
            [4] = "Anulat",
            [5] = "Aprobat de departament",
            [6] = "Planificat"
        };
        foreach (var status in statuses)
        {
            if (!await _dbContext.LeaveManagementTimeOffStatuses.AnyAsync(s => s.Id == status.Key))
            {
                _dbContext.LeaveManagementTimeOffStatuses.Add(new LeaveManagementTimeOffStatus { Id = status.Key, Name = status.Value });
            }
        }

        if (!await _dbContext.LeaveManagementLeaveTypes.AnyAsync(t => t.Id == 1))
        {
            _dbContext.LeaveManagementLeaveTypes.Add(new LeaveManagementLeaveType { Id = 1, Name = "Concediu de odihnă", Code = "CO" });
        }

        var substitutionStatuses = new Dictionary<int, string> { [1] = "Nerepartizata", [2] = "Repartizata" };
        foreach (var status in substitutionStatuses)
        {
            if (!await _dbContext.LeaveManagementSubstitutionStatuses.AnyAsync(s => s.Id == status.Key))
            {
                _dbContext.LeaveManagementSubstitutionStatuses.Add(new LeaveManagementSubstitutionStatus { Id = status.Key, Name = status.Value });
            }
        }

        await _dbContext.Instance.SaveChangesAsync();
    }
}
