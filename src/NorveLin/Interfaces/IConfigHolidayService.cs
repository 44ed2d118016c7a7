/*
 * Contract for per-unit holiday settings. It reads and saves a unit's HolidayConfig, checks
 * whether a holiday may be deleted, and lists holiday dates within a range. It also copies
 * holidays from earlier years or from a base unit.
 */
using System;
using System.Threading.Tasks;
using NorveLin.DTOs.HolidayConfig;

namespace NorveLin.Interfaces
{
    public interface IConfigHolidayService
    {
        Task<bool> UpdateHolidayConfig(HolidayConfig config);
        Task<HolidayConfig> GetHolidayConfig(int unitId);
        Task<bool> ValidateHolidayDelete(int id);
        Task<System.Collections.Generic.List<DateTime>> GetNationalHolidays(DateTime from, DateTime until, int unitId);
        Task<bool> UpdateLastYearsHolidays(int unitId);
        Task<bool> AddHolidaysFromBaseUnit(int unitId);
    }
}
