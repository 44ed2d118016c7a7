/*
 * Contract for employee lookups and leave figures. GetAllEmployees returns an IQueryable, so
 * callers can compose further filters before enumerating it.
 */
using System.Linq;
using System.Threading.Tasks;
using NorveLin.DTOs.Employee;

namespace NorveLin.Interfaces
{
    public interface IEmployeeService
    {
        IQueryable<EmployeeDTO> GetAllEmployees(int unitId, bool onlyActive = false);
        Task<EmployeeDTO> GetByIdAsync(int employeeId);
        Task<int> GetUsedPaidDaysOff(int unitId, int employeeId, int year);
        Task<int> GetVacationDaysByEmployee(int employeeId, int consumedDays, int unitId, bool isNewPeriod, DateOnly periodDay, DateTime periodStart, DateTime periodEnd, DateTime? weddingDate, DateTime startDate, DateTime? dateBirth, List<DateTime> holidays, int year);
    }
}
