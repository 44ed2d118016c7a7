/*
 * Exercises the holiday configuration, employee and contagious-disease services on a fresh
 * in-memory database for each test. Rows are seeded with Seed and AddEmployee, and each service is
 * reached through Get, which opens a new scope every time. Because each call sees only what
 * earlier calls saved, calling twice checks that copying and year rollover neither duplicate rows
 * nor move them a second time. The holiday tests also check unit boundaries: rows of other units
 * are not read, deleted or moved. The disease test ties the isolation list to a seeded sick leave
 * that cites one disease.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs;
using NorveLin.DTOs.HolidayConfig;
using NorveLin.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>
/// Jobs 16–18: holidays, employees, contagious diseases.
/// </summary>
public class HolidayEmployeeDiseaseTests : ServiceTestBase
{
    /// <summary>
    /// Holidays are copied from BaseUnit into Unit. Unit is also where AddEmployee places employees
    /// 10 and 11, so their e-mail becomes "Ana@unit5".
    /// </summary>
    private const int BaseUnit = 1, Unit = 5;

    /// <summary>
    /// Year is taken from the date, so callers only choose unit, date and name.
    /// </summary>
    private static LeaveManagementNationalHoliday Holiday(int unitId, DateTime date, string name) =>
        new() { UnitId = unitId, Year = date.Year, Date = date, Name = name };

    [Fact]
    public async Task Holidays_CopiedFromBaseUnitOnce_ThenReadByRange()
    {
        // The target unit already holds "Anul Nou" on 1 January, so the copy has to skip it and
        // add only "Ziua Națională".
        Seed(Holiday(BaseUnit, new DateTime(2026, 1, 1), "Anul Nou"), Holiday(BaseUnit, new DateTime(2026, 12, 1), "Ziua Națională"),
            Holiday(Unit, new DateTime(2026, 1, 1), "Anul Nou"));
        var service = Get<IConfigHolidayService>();

        // The second call runs in its own scope and must also report success without adding a
        // second copy; the name check below confirms that exactly two names remain.
        Assert.True(await service.AddHolidaysFromBaseUnit(Unit));
        Assert.True(await Get<IConfigHolidayService>().AddHolidaysFromBaseUnit(Unit));

        var config = await Get<IConfigHolidayService>().GetHolidayConfig(Unit);
        Assert.Equal(new[] { "Anul Nou", "Ziua Națională" }, config.Holidays.Select(h => h.Name).OrderBy(n => n));
        Assert.Empty(config.DeletedHolidays);
        // The range end is inclusive: 1 December is returned, while 1 January falls before the 1
        // June start.
        Assert.Equal(new[] { new DateTime(2026, 12, 1) },
            await Get<IConfigHolidayService>().GetNationalHolidays(new DateTime(2026, 6, 1), new DateTime(2026, 12, 1), Unit));
        // Unit 9 has no holidays, so even a whole-year range yields nothing.
        Assert.Empty(await Get<IConfigHolidayService>().GetNationalHolidays(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), 9));
        Assert.True(await Get<IConfigHolidayService>().ValidateHolidayDelete(config.Holidays[0].Id));
        // An id with no row is reported as not deletable.
        Assert.False(await Get<IConfigHolidayService>().ValidateHolidayDelete(999));
    }

    [Fact]
    public async Task UpdateHolidayConfig_DeletesFirst_ThenAddsAndUpdatesWithTranslations()
    {
        // kept is updated in place: it gets a new date and name, loses its German translation, has
        // its English one rewritten and gains a French one.
        var kept = Holiday(Unit, new DateTime(2026, 5, 1), "Ziua Muncii");
        kept.LeaveManagementNationalHolidayTranslations.Add(new() { LanguageId = 1, Translation = "Labour Day" });
        kept.LeaveManagementNationalHolidayTranslations.Add(new() { LanguageId = 2, Translation = "Tag der Arbeit" });
        var removed = Holiday(Unit, new DateTime(2026, 6, 1), "Copiii");
        removed.LeaveManagementNationalHolidayTranslations.Add(new() { LanguageId = 1, Translation = "Children" });
        var foreign = Holiday(6, new DateTime(2026, 6, 1), "Other unit");
        Seed(kept, removed, foreign);
        // Translation ids exist only after Seed has saved, so they are read here and not before.
        var english = kept.LeaveManagementNationalHolidayTranslations.First(t => t.LanguageId == 1);
        var german = kept.LeaveManagementNationalHolidayTranslations.First(t => t.LanguageId == 2);

        // removed and foreign are both listed for deletion, but foreign belongs to unit 6 and
        // survives, so deletion is limited to the config's unit.
        var config = new HolidayConfig
        {
            UnitId = Unit,
            DeletedHolidays = new() { removed.Id, foreign.Id },
            Holidays = new()
            {
                new HolidayDTO
                {
                    // The English translation is sent with LanguageId 7, yet the stored row keeps
                    // language 1 and only its text becomes "May Day", so an existing translation
                    // is matched by its Id.
                    Id = kept.Id, Date = new DateTime(2026, 5, 2), Name = "1 Mai", DeletedTranslations = new() { german.Id },
                    Translations = new() { new() { Id = english.Id, LanguageId = 7, Translation = "May Day" }, new() { LanguageId = 3, Translation = "Fête" } }
                },
                // The deleted holiday sent again with Id 0 comes back as a new row.
                new HolidayDTO { Date = new DateTime(2027, 6, 1), Name = "Copiii", Translations = new() { new() { LanguageId = 1, Translation = "Children" } } }
            }
        };
        Assert.True(await Get<IConfigHolidayService>().UpdateHolidayConfig(config));

        var db = Db.Instance;
        var holidays = await db.Set<LeaveManagementNationalHoliday>().Include(h => h.LeaveManagementNationalHolidayTranslations).OrderBy(h => h.Id).ToListAsync();
        // Ordering by id puts kept and foreign first, and the next check shows that the re-sent
        // "Copiii" did not reuse removed's id.
        Assert.Equal(new[] { kept.Id, foreign.Id }, holidays.Take(2).Select(h => h.Id));
        Assert.DoesNotContain(holidays, h => h.Id == removed.Id);
        Assert.Equal(("1 Mai", new DateTime(2026, 5, 2)), (holidays[0].Name, holidays[0].Date));
        Assert.Equal(new[] { "1:May Day", "3:Fête" }, holidays[0].LeaveManagementNationalHolidayTranslations.OrderBy(t => t.LanguageId).Select(t => $"{t.LanguageId}:{t.Translation}"));
        var added = holidays.Single(h => h.Id != kept.Id && h.Id != foreign.Id);
        // The new row gets the config's unit and Year 2027 from its date; its one translation is
        // the newly sent "Children".
        Assert.Equal((Unit, (int?)2027, "Children"), (added.UnitId, added.Year, added.LeaveManagementNationalHolidayTranslations.Single().Translation));
        // Three translations remain: "May Day" and "Fête" on kept and "Children" on the new row.
        // The German one and removed's translation are gone.
        Assert.Equal(3, await db.Set<LeaveManagementNationalHolidayTranslation>().CountAsync());
    }

    [Fact]
    public async Task UpdateLastYearsHolidays_MovesOnlyLastYearsRowsOfTheUnit_Once()
    {
        // The dates are relative to the current year, because the service moves the rows dated the
        // year before today's.
        int year = DateTime.Now.Year;
        var lastYear = Holiday(Unit, new DateTime(year - 1, 12, 25), "Crăciun");
        var older = Holiday(Unit, new DateTime(year - 2, 12, 25), "Crăciun");
        var otherUnit = Holiday(6, new DateTime(year - 1, 12, 25), "Crăciun");
        // Last year's 29 February row (the date of the latest leap year, whose month and day are what moves).
        var leapDay = new LeaveManagementNationalHoliday { UnitId = Unit, Year = year - 1, Date = new DateTime(year - 1 - (year - 1) % 4, 2, 29), Name = "Bisect" };
        // The leap-day row is dated in the latest year divisible by four up to last year, for
        // example 2024-02-29 when the current year is 2026, while its Year field says last year.
        Seed(lastYear, older, otherUnit, leapDay);

        Assert.True(await Get<IConfigHolidayService>().UpdateLastYearsHolidays(Unit));
        // A second run must change nothing, since the rows it moved now carry this year.
        Assert.True(await Get<IConfigHolidayService>().UpdateLastYearsHolidays(Unit));

        var rows = await Db.Instance.Set<LeaveManagementNationalHoliday>().OrderBy(h => h.Id).Select(h => new { h.Year, h.Date }).ToListAsync();
        // In id order: last year's row moved to this year, the older row and unit 6's row kept
        // their years, and the leap-day row moved as well.
        Assert.Equal(new[] { year, year - 2, year - 1, year }, rows.Select(r => r.Year!.Value));
        Assert.Equal(new DateTime(year, 12, 25), rows[0].Date);
        // 29 February becomes the last day of this year's February, for example 28 February 2026.
        Assert.Equal(new DateTime(year, 2, DateTime.DaysInMonth(year, 2)), rows[3].Date);
    }

    [Fact]
    public async Task Employees_ListedByUnitAndActivity_ReadById_AndUsedDays()
    {
        AddEmployee(10, Unit, "Ana", "Pop");
        AddEmployee(11, Unit, "Ion", "Rus");
        AddEmployee(12, 6, "Dan", "Lup");
        // The user is read and saved through the same scope, so SaveChanges writes the tracked
        // IsActive change.
        var db = Db;
        (await db.UsersViews.SingleAsync(u => u.Id == 11)).IsActive = false;
        db.Instance.SaveChanges();
        Seed(new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = 10, Year = 2026, Days = 21, UsedDays = 7 });

        var service = Get<IEmployeeService>();
        // Both of the unit's employees are listed, including inactive 11, while 12 of unit 6 is
        // left out.
        Assert.Equal(new[] { 10, 11 }, service.GetAllEmployees(Unit).Select(e => e.Id).OrderBy(i => i).ToList());
        // Passing true keeps only active employees.
        Assert.Equal(new[] { 10 }, Get<IEmployeeService>().GetAllEmployees(Unit, true).Select(e => e.Id).ToList());

        var employee = await Get<IEmployeeService>().GetByIdAsync(10);
        // The names come from the person row, and the e-mail and activity come from the user row
        // written by AddEmployee.
        Assert.Equal(("Ana", "Pop", "Ana@unit5", true), (employee.Person!.FirstName, employee.Person.LastName, employee.EmailAddress, employee.IsActive));
        Assert.Null(await Get<IEmployeeService>().GetByIdAsync(99));
        Seed(new PersonsView { Id = 20, FirstName = "Eva" }, new UsersView { Id = 13, PersonId = 20, UnitId = 6 });
        // User 13 has no employee row, yet it is found with person 20 through the user's PersonId.
        Assert.Equal(20, (await Get<IEmployeeService>().GetByIdAsync(13)).Person!.Id);

        // The UsedDays of the 2026 row is returned; a year without a row gives 0.
        Assert.Equal(7, await Get<IEmployeeService>().GetUsedPaidDaysOff(Unit, 10, 2026));
        Assert.Equal(0, await Get<IEmployeeService>().GetUsedPaidDaysOff(Unit, 10, 2025));
    }

    [Fact]
    public async Task ContagiousDiseases_AddGetListUpdateDelete_AndIsolationList()
    {
        // Each add returns the new id, and the ids grow with each add.
        var id = await Get<IContagiousDiseasesService>().AddContagiousDisease(new UtilityDTO_Int { Name = "Rujeolă" });
        var other = await Get<IContagiousDiseasesService>().AddContagiousDisease(new UtilityDTO_Int(0, "Varicelă"));
        Assert.True(id > 0 && other > id);

        Assert.Equal("Rujeolă", (await Get<IContagiousDiseasesService>().GetContagiousDisease(id)).Name);
        await Get<IContagiousDiseasesService>().UpdateContagiousDisease(new UtilityDTO_Int(id, "Rujeola"));
        Assert.Equal(new[] { "Rujeola", "Varicelă" }, (await Get<IContagiousDiseasesService>().GetContagiousDiseases()).Select(d => d.Name));
        Assert.Null(await Get<IContagiousDiseasesService>().GetContagiousDisease(999));
        // Updating an unknown id returns null.
        Assert.Null(await Get<IContagiousDiseasesService>().UpdateContagiousDisease(new UtilityDTO_Int(999, "Necunoscută")));

        // Only the disease a sick leave cites is on the isolation list.
        Seed(new LeaveManagementSickLeaveCertificateCode { Id = 1, Code = "01", LeaveTypeId = 1 },
            new LeaveManagementSickLeave { UnitId = Unit, EmployeeId = 10, LeaveTypeId = 1, CertificateCodeId = 1, ContagiousDiseaseCodeId = other, FromDate = new DateTime(2026, 3, 2), ToDate = new DateTime(2026, 3, 6) });
        // Only other, which the seeded sick leave cites, is on the isolation list.
        Assert.Equal(new[] { other }, (await Get<IContagiousDiseasesService>().GetContagiousDiseasesIsolationList()).Select(d => d.Id));

        Assert.True(await Get<IContagiousDiseasesService>().DeleteContagiousDisease(id));
        // A second delete of the same id reports false, and the list keeps only the other disease.
        Assert.False(await Get<IContagiousDiseasesService>().DeleteContagiousDisease(id));
        Assert.Single(await Get<IContagiousDiseasesService>().GetContagiousDiseases());
    }
}
