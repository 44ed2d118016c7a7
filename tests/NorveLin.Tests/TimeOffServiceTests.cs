/*
 * Exercises the time-off service over a seeded test database, covering requests and their actions,
 * leave balances and business-day counting with a unit holiday. It also covers planned leave, type
 * and status lists and dashboard counts. The constructor seeds three employees and a translated
 * leave type and status. It also seeds special-leave types, an area with contracts for Ana and
 * Ion, one unit holiday and Ana's 2027 balance, so every test starts from the same data. Most
 * calls go through the interface; a few cast to TimeOffService to reach members called on the
 * class.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs.EmployeeTimeOffDays;
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOffFromData;
using NorveLin.Interfaces;
using NorveLin.Services;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>
/// Jobs 1–9 through ITimeOffService: requests, lists, business days, balances, planned leave,
/// special-leave types, type and status lists, dashboard.
/// </summary>
public class TimeOffServiceTests : ServiceTestBase
{
    /// <summary>
    /// Ana and Ion belong to Unit; Eva belongs to OtherUnit and shows that results are filtered by
    /// unit.
    /// </summary>
    private const int Unit = 10, OtherUnit = 20, Ana = 101, Ion = 102, Eva = 103;
    /// <summary>
    /// A fixed Monday, so business-day counts do not depend on the day the tests run.
    /// </summary>
    private static readonly DateTime Mar1 = new(2027, 3, 1);

    public TimeOffServiceTests()
    {
        // The fifth argument is taken as the hire date; the seniority test counts full years from
        // it.
        AddEmployee(Ana, Unit, "Ana", "Pop", new DateTime(2015, 3, 1));
        AddEmployee(Ion, Unit, "Ion", "Dinu", new DateTime(2024, 6, 1));
        AddEmployee(Eva, OtherUnit, "Eva", "Lup");
        // Type 2 and status 2 get language-2 names for the translation test, and special type 13
        // is seeded so the list can be shown to leave it out. Ana starts 2027 with 21 days, 2 used
        // and 3 carried over.
        Seed(new LeaveManagementLeaveType { Id = 2, Name = "Medical", Code = "CM", LeaveManagementLeaveTypeTranslations = { new() { LanguageId = 2, Name = "Sick", Abbreviation = "SK" } } },
            new LeaveManagementTimeOffStatusTranslation { StatusId = 2, LanguageId = 2, Name = "Approved" },
            new LeaveManagementSpecialLeaveType { Id = 5, Name = "Nunta" }, new LeaveManagementSpecialLeaveType { Id = 13, Name = "Hidden" },
            new LeaveManagementArea { Id = 1 },
            new LeaveManagementWorkContract { Id = 501, EmployeeId = Ana, AreaId = 1 },
            new LeaveManagementWorkContract { Id = 502, EmployeeId = Ion, AreaId = 1 },
            // Wednesday 3 March 2027 is a holiday of the unit.
            new LeaveManagementNationalHoliday { UnitId = Unit, Year = 2027, Date = new DateTime(2027, 3, 3), Name = "H" },
            new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ana, Year = 2027, Days = 21, UsedDays = 2, DaysFromPreviousYear = 3 });
    }

    private ITimeOffService Service => Get<ITimeOffService>();

    /// <summary>
    /// The end date is start + days − 1, and BusinessDaysOff is sent equal to that calendar day
    /// count.
    /// </summary>
    private static TimeOffFromDataDTO Request(int employeeId, int typeId, DateTime start, int days, int statusId = 1, int id = 0) =>
        new() { Id = id, EmployeeId = employeeId, TypeId = typeId, StatusId = statusId, StartDate = start, EndDate = start.AddDays(days - 1), BusinessDaysOff = days };

    /// <summary>
    /// Single fails if the employee has no 2027 row or more than one.
    /// </summary>
    private int? UsedDays(int employeeId) =>
        Db.LeaveManagementEmployeeTimeOffDays.Single(x => x.EmployeeId == employeeId && x.Year == 2027).UsedDays;

    [Fact]
    public async Task Request_CreateUpdateApprove_ReadBackWithHistoryAndActions_UsedDaysFollow()
    {
        // Creating a 4-day request, while it is still pending, already counts it: Ana's 2 used
        // days become 6.
        var id = await Service.Create(Request(Ana, 1, Mar1, 4), Unit, Ana);
        Assert.Equal(6, UsedDays(Ana));

        var update = Request(Ana, 1, Mar1, 5, id: id);
        update.StartHour = "08:00";
        update.EndHour = "16:00";
        // The numbers fit status changes adjusting the balance by the difference from the latest
        // action's days, with Update leaving it alone. After the 5-day update, approving 9 gives 6
        // − 5 + 9 = 10, then approving 7 gives 10 − 9 + 7 = 8.
        await Service.Update(update, Unit, Ana);
        Assert.Equal(id, await Service.AddTimeoffStatus(Request(Ana, 1, Mar1, 9, statusId: 2, id: id), Unit, 1));
        Assert.Equal(10, UsedDays(Ana));
        await Service.AddTimeoffStatus(Request(Ana, 1, Mar1, 7, statusId: 2, id: id), Unit, 1);
        Assert.Equal(8, UsedDays(Ana));
        // An unknown request id gives 0 and leaves the balance at 8.
        Assert.Equal(0, await Service.AddTimeoffStatus(Request(Ana, 1, Mar1, 9, statusId: 2, id: 999), Unit, 1));
        Assert.Equal(8, UsedDays(Ana));

        var timeOff = await Service.GetTimeOff(id, Unit, 1);
        // The latest action wins: status 2 and the end date of the 7-day approval, Mar1 + 6.
        Assert.Equal((2, Mar1.AddDays(6)), (timeOff.StatusId!.Value, timeOff.EndDate!.Value));
        Assert.Equal(4, timeOff.BusinessDaysOff); // 1–7 March: Mon, Tue, Thu, Fri; the 3rd is a holiday
        var history = await Service.GetTimeOffHistory(id, 2);
        // The history shows the 7 days as sent with the approval, not the 4 business days above,
        // and a null start hour because that approval carried no hours.
        Assert.Equal(("Ana Pop", "Ana Pop", 7, "Approved", (TimeOnly?)null), (history.Employee!.Name, history.User!.Name, history.BusinessDaysOff!.Value, history.Status!.Name, history.StartHour));
        Assert.Null(await Service.GetTimeOffHistory(999, 2));
        Assert.Null(await Service.GetTimeOff(999, Unit, 1));
        Seed(new LeaveManagementTimeOff { Id = 901, UnitId = Unit, EmployeeId = Ion, UserId = Ion }); // a request with no action yet
        var empty = await Service.GetTimeOff(901, Unit, 1);
        // With no action at all, GetTimeOff falls back to status 1 and no hours.
        Assert.Equal((1, (string?)null), (empty.StatusId!.Value, empty.StartHour));
        await Service.Update(timeOff, Unit, Ana); // a full-day request, without hours, as GetTimeOff gives it back
        var actions = await Service.GetTimeOffActions(id, Unit, 2);
        // Five actions: the create and the first update (both pending), the two approvals, and the
        // update just sent, which carries the approved status it was read back with.
        Assert.Equal(new[] { "În așteptare", "În așteptare", "Approved", "Approved", "Approved" }, actions.Select(a => a.Status.Name));

        Seed(new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ion, Year = DateTime.UtcNow.Year, Days = 25 });
        // PaidDaysOff comes back as the 25 days of the row seeded for the current UTC year.
        Assert.Equal(25, (await Service.GetTimeOff(await Service.Create(Request(Ion, 2, Mar1, 1), Unit, Ion), Unit, 1)).PaidDaysOff);
        // The same request's actions are not returned when asked for through another unit.
        Assert.Empty(await Service.GetTimeOffActions(id, OtherUnit, 2));
    }

    [Fact]
    public async Task VacationDays_WithAndWithoutBalanceRow()
    {
        var id = await Service.Create(Request(Ion, 1, Mar1, 2), Unit, Ion);
        await Service.AddTimeoffStatus(Request(Ion, 1, Mar1, 3, statusId: 2, id: id), Unit, 1);

        // Ion has no balance row, so days left come back as 21 and days used as 0, even after an
        // approved 3-day request.
        Assert.Equal((21, 0), (await Service.GetVacationDaysLeft(Unit, Ion, 2027), await Service.GetVacationDaysUsed(Unit, Ion, 2027)));
        // For Ana, 21 + 3 carried − 2 used = 22 left.
        Assert.Equal((22, 2), (await Service.GetVacationDaysLeft(Unit, Ana, 2027), await Service.GetVacationDaysUsed(Unit, Ana, 2027)));
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public async Task RejectOrCancel_RemovesFutureSubstitutionOnly(int statusId)
    {
        var future = await Service.Create(Request(Ion, 2, Mar1, 2), Unit, Ion);
        var past = await Service.Create(Request(Ion, 2, Mar1, 2), Unit, Ion);
        LeaveManagementSubstitution Substitution(int timeOffId, DateTime start) => new()
        {
            UnitId = Unit, TimeOffId = timeOffId, StartDate = start, EndDate = start.AddDays(1),
            LeaveManagementSubstitutionActions = { new() { UnitId = Unit, SubstituteEmployeeId = Ana, LeaveManagementSubstitutionActionTickets = { new() { TicketId = 7 } } } }
        };
        // Both requests have the same dates; only the substitutions' own start dates differ, one
        // 30 days ahead of now and one 30 days back.
        Seed(Substitution(future, DateTime.UtcNow.AddDays(30)), Substitution(past, DateTime.UtcNow.AddDays(-30)));

        await Service.AddTimeoffStatus(Request(Ion, 2, Mar1, 2, statusId, future), Unit, 1);
        await Service.AddTimeoffStatus(Request(Ion, 2, Mar1, 2, statusId, past), Unit, 1);

        // Only the substitution starting in the future is removed, together with its ticket row,
        // so one ticket row is left.
        Assert.Equal(new[] { past }, Db.LeaveManagementSubstitutions.Select(s => s.TimeOffId));
        Assert.Equal(1, Db.LeaveManagementSubstitutionActionTickets.Count());
    }

    [Fact]
    public async Task Lists_ShowTheUnitsRequestsByTheirLatestAction()
    {
        var vacation = await Service.Create(Request(Ana, 1, Mar1, 2), Unit, Ana);
        await Service.AddTimeoffStatus(Request(Ana, 1, Mar1, 3, statusId: 2, id: vacation), Unit, Ion);
        var medical = await Service.Create(Request(Ion, 2, Mar1, 1), Unit, Ion);
        await Service.Create(Request(Eva, 2, Mar1, 1), OtherUnit, Eva);
        // Request 900 is seeded directly: approved, tied to contract 501 and dated later in the
        // year.
        Seed(new LeaveManagementTimeOff { Id = 900, UnitId = Unit, EmployeeId = Ana, UserId = 1, WorkContractId = 501,
            LeaveManagementTimeOffActions = { new() { UnitId = Unit, StatusId = 2, TypeId = 1, StartDate = new DateTime(2027, 9, 1), EndDate = new DateTime(2027, 9, 2), CreationDate = DateTime.UtcNow } } });

        var all = (await Service.GetAllTimeOffList(Unit)).ToList();
        // Eva's request in OtherUnit is not listed.
        Assert.Equal(new[] { medical, vacation, 900 }, all.Select(t => t.Id));
        var latest = all.Single(t => t.Id == vacation);
        // The vacation row shows its latest action, the approval with its 3-day end date and
        // status 2, and carries both of its actions.
        Assert.Equal(("Ana Pop", Mar1.AddDays(2), 2, 2), (latest.EmployeeName, latest.EndDate!.Value, latest.Actions!.Count, latest.StatusId!.Value));
        // The data source reports the 3 days sent with the approval, although the third day of
        // that range is the unit's holiday.
        Assert.Equal(3, (await Service.GetTimeOffDataSource(1, Unit)).Single(t => t.Id == vacation).BusinessDaysOff);
        Assert.Equal(new[] { vacation, 900 }, (await Service.GetTimeOffDataSource(1, Unit)).Select(t => t.Id));
        Assert.Equal(new[] { medical }, (await Service.GetTimeOffDataSource(2, Unit)).Select(t => t.Id));
        var listed = (await Service.GetTimeOffList(Unit)).Single(t => t.Id == vacation);
        Assert.Equal((2, "Concediu de odihnă"), (listed.Status.Id, listed.Type.Name));
        // The counts here and for Ana below match one row per action: vacation's two plus one each
        // for medical and 900 make 4, and Ana's type-1 rows make 3.
        Assert.Equal(4, (await Service.GetTimeOffsAsync(Unit)).Count());
        var pending = (await ((TimeOffService)Service).GetTimeOffsAsync(Unit, 2)).Single();
        Assert.Equal((medical, 2, 1), (pending.Id, pending.Type.Id, pending.Status.Id));
        Assert.Equal(3, (await Service.GetTimeOffsAsync(Unit, 1, Ana)).Count());
        var approved = (await Service.GetTimeOffSimplyeListByEmployee(Ana)).ToList();
        Assert.Equal(new[] { vacation, 900 }, approved.Select(t => t.Id));
        // The name is the type code followed by the start and end dates in the current culture's
        // short format.
        Assert.Equal($"CO: {Mar1.ToShortDateString()} - {Mar1.AddDays(2).ToShortDateString()}", approved[0].Name);
        // Only request 900 was seeded with a work contract, and only it comes back.
        Assert.Equal(new[] { 900 }, (await Service.GetTimeOffFromWorkContract(Ana)).Select(t => t.Id));
        // Rejecting the medical request (status 3) removes it from the approved list below.
        await Service.AddTimeoffStatus(Request(Ion, 2, Mar1, 1, statusId: 3, id: medical), Unit, 1);
        Assert.Equal(new[] { vacation, 900 }, (await Service.GetSimpleApprovedList(Unit)).Select(t => t.Id).Order());
        Assert.Equal(new[] { vacation }, (await ((TimeOffService)Service).GetSubtitutedApprovedTimeOffsForUserAsync(Unit)).Select(t => t.Id));
    }

    [Fact]
    public async Task BusinessDays_LessWeekendAndUnitHoliday_StartAfterEndGivesZero()
    {
        var friday = new DateTime(2027, 2, 26);
        // From Friday to the next Friday there are six weekdays. Unit loses the Wednesday holiday
        // to give 5, OtherUnit keeps 6, and a start after the end gives 0.
        Assert.Equal(5, await Service.GetNumberOfBusinessDaysOff(friday, friday.AddDays(7), Unit));
        Assert.Equal(6, await Service.GetNumberOfBusinessDaysOff(friday, friday.AddDays(7), OtherUnit));
        Assert.Equal(0, await Service.GetNumberOfBusinessDaysOff(friday.AddDays(7), friday, Unit));
    }

    [Fact]
    public async Task Balances_AddUpdateReadDelete()
    {
        var id = await Service.AddEmployeesTimeOffDays(new EmployeeTimeOffDaysDTO { EmployeeId = Ion, UnitId = Unit, Year = 2027, Days = 22 }, Unit, 1);
        // A second add for the same employee, unit and year returns the existing row's id instead
        // of creating a row.
        Assert.Equal(id, await Service.AddEmployeesTimeOffDays(new EmployeeTimeOffDaysDTO { EmployeeId = Ion, UnitId = Unit, Year = 2027, Days = 23, UsedDays = 1 }, Unit, 1));
        await Service.UpdateEmployeesTimeOffDays(new EmployeeTimeOffDaysDTO { Id = id, Days = 24, UsedDays = 4, DaysFromPreviousYear = 2 });
        var row = await Service.GetTimeOffDaysConfig(id, Unit);
        Assert.Equal(("Ion Dinu", 24, 4, 2), (row.EmployeeName, row.Days, row.UsedDays!.Value, row.DaysFromPreviousYear!.Value));
        // After the update to 24 days, 4 used and 2 carried: 24 + 2 − 4 = 22 left, 4 used.
        Assert.Equal((22, 4), (await Service.GetVacationDaysLeft(Unit, Ion, 2027), await Service.GetVacationDaysUsed(Unit, Ion, 2027)));

        var single = await Service.UpdateOrCreateEmployeeTimeOffDays(new EmployeeTimeOffDaysFromDataDTO { EmployeeId = Ion, Year = 2028, Days = 20 }, Unit);
        // The same employee and year give the same id, so the second call updates the row instead
        // of inserting one.
        Assert.Equal(single, await Service.UpdateOrCreateEmployeeTimeOffDays(new EmployeeTimeOffDaysFromDataDTO { EmployeeId = Ion, Year = 2028, Days = 21 }, Unit));
        var plural = await Service.UpdateOrCreateEmployeesTimeOffDays(new EmployeeTimeOffDaysFromDataDTO { EmployeeId = Ana, Year = 2028, Days = 19, Observation = "x" }, Unit);
        var created = Db.LeaveManagementEmployeeTimeOffDays.Single(x => x.Id == plural);
        // The plural variant created Ana's 2028 row and stored the CO type on it.
        Assert.Equal((19, (int?)TimeOffType.CO), (created.Days, created.EmployeeTimeOffTypeId));
        // Ion's 2028 row shows 21, the days of the second upsert.
        Assert.Equal(new[] { 19, 21 }, (await Service.GetEmployeesTimeOff(2028, Unit)).OrderBy(x => x.EmployeeId).Select(x => x.Days));

        // True when the employee has a balance row: Ion does, Eva has none.
        Assert.True(await Service.GetEmployeeTimeOffDays(Ion));
        Assert.False(await Service.GetEmployeeTimeOffDays(Eva));
        Assert.Equal(new[] { "Ana Pop", "Ion Dinu" }, (await Service.GetEmployeesWithTimeOffDays(Unit)).Select(e => e.Name));
        Assert.Equal(new[] { Ana, Ion }, (await Service.GetEmployeeList(Unit)).Select(e => e.Id));
        Assert.True(await Service.DeleteEmployeesTimeOffDays(id));
        // The second delete finds no row and returns false.
        Assert.False(await Service.DeleteEmployeesTimeOffDays(id));
    }

    [Fact]
    public async Task GenerateEmployeeTimeOffDays_CarriesPreviousYearsDays_CountsSeniority()
    {
        // Ana now has two 2027 rows: the constructor's (21 days, 2 used, 3 carried) and this one
        // (21 days, nothing else).
        Seed(new LeaveManagementEmployeeStatus { Id = 1 },
            new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ana, Year = 2027, Days = 21 }); // a second 2027 row for Ana
        AddEmployee(104, Unit, "Ioana", "Bis", new DateTime(2016, 2, 29));
        // Db is read once, so the employees are changed and saved through the same context that
        // tracks them.
        var db = Db;
        foreach (var employee in db.LeaveManagementEmployees)
        {
            employee.EmployeeStatusId = 1;
        }
        db.Instance.SaveChanges();

        Assert.True(await Service.GenerateEmployeeTimeOffDays(2028, Unit));

        // Ordered by employee id to match the expected array.
        var rows = Db.LeaveManagementEmployeeTimeOffDays.Where(x => x.Year == 2028).OrderBy(x => x.EmployeeId)
            .Select(x => new { x.EmployeeId, x.Days, x.DaysFromPreviousYear }).ToList();
        // Ana: 13 full years at 1 March 2028 → 21 + 2, and last year's 21 days; Ion: 4 years, no row in 2027;
        // Ioana, hired 29 February 2016: 12 years, her period ending 28 February 2029.
        Assert.Equal(new[] { new { EmployeeId = Ana, Days = 23, DaysFromPreviousYear = (int?)21 }, new { EmployeeId = Ion, Days = 21, DaysFromPreviousYear = (int?)0 },
            new { EmployeeId = 104, Days = 23, DaysFromPreviousYear = (int?)0 } }, rows);
    }

    [Fact]
    public async Task PlannedLeave_ListAddUpdateDelete()
    {
        AddEmployee(105, Unit, "Dan", "Fara");
        Seed(new LeaveManagementWorkContract { Id = 503, EmployeeId = 105 }); // a contract without an area: not listed
        Assert.Equal(new[] { Ana, Ion }, (await Service.GetTimeOffSchedulerList(Unit)).Select(s => s.EmployeeId));
        // Mar1 to Mar1 + 4 is Monday to Friday: five weekdays less the Wednesday holiday give 4
        // days off.
        var id = await Service.AddScheduler(new TimeOffSchedulerDTO { EmployeeId = Ana, StartDate = Mar1, EndDate = Mar1.AddDays(4) }, Unit, 1);
        Assert.Equal(4, Db.LeaveManagementScheduleTimeOffs.Single(s => s.Id == id).DaysOff);

        var updated = await Service.UpdateScheduler(new TimeOffSchedulerDTO { Id = id, EmployeeId = Ion, StartDate = Mar1, EndDate = Mar1.AddDays(11) }, Unit, 1);
        Assert.Equal((Ion, Mar1.AddDays(11)), (updated.EmployeeId, updated.EndDate!.Value));
        var stored = Db.LeaveManagementScheduleTimeOffs.Single();
        // The update kept the same row and recounted it: Mar1 to Mar1 + 11 has ten weekdays, less
        // the holiday, giving 9.
        Assert.Equal((id, Ion, 9), (stored.Id, stored.EmployeeId, stored.DaysOff));
        Assert.True(await Service.DeleteScheduler(id));
        Assert.False(await Service.DeleteScheduler(id));
    }

    [Fact]
    public async Task TypeAndStatusLists_TranslateOrFallBack_SpecialLeaveTypesLeaveOut13()
    {
        var types = await Service.GetTimeOffTypes(2);
        // In language 2, type 1 keeps its untranslated name and code and is the default, while
        // type 2 shows its translation.
        Assert.Equal(new[] { ("Concediu de odihnă", "CO", true), ("Sick", "SK", false) }, types.Select(t => (t.Name, t.Abbreviation, t.Default)));
        // In language 1, type 2 shows its own code CM.
        Assert.Equal("CM", (await Service.GetTimeOffTypes(1)).Single(t => t.Id == 2).Abbreviation);
        var statuses = await Service.GetTimeOffStatuses(2);
        Assert.Equal(("În așteptare", true), (statuses[0].Name, statuses[0].Default));
        // Only status 2 has a language-2 translation; statuses 1 and 3 show their own names, and
        // status 1 is the default.
        Assert.Equal(("Approved", "Respins"), (statuses[1].Name, statuses[2].Name));
        Assert.Equal(new[] { "Concediu de odihnă", "Medical" }, (await Service.GetTypesList()).Select(t => t.Name));
        // Type 13 is seeded but left out of the list.
        Assert.Equal(new[] { 5 }, (await Service.GetSpecialLeaveTypesList()).Select(t => t.Id));
    }

    [Fact]
    public async Task Dashboard_CountsTheUnitsLeaveInTheRange()
    {
        // Ana's approved leave starts at Mar1, Ion's pending request 20 days later, and Eva's is
        // in OtherUnit.
        var ana = await Service.Create(Request(Ana, 2, Mar1, 2), Unit, Ana);
        await Service.AddTimeoffStatus(Request(Ana, 2, Mar1, 2, statusId: 2, id: ana), Unit, 1);
        await Service.Create(Request(Ion, 2, Mar1.AddDays(20), 2), Unit, Ion);
        await Service.Create(Request(Eva, 2, Mar1, 2), OtherUnit, Eva);

        Assert.Equal(1, await Service.DashboardGetCurrentNumberOfEmployeesWithTimeOff(Mar1, Mar1.AddDays(7), Unit));
        // A week counts only Ana; a month also counts Ion, whose request is still pending, so the
        // count does not depend on approval.
        Assert.Equal(2, await Service.DashboardGetCurrentNumberOfEmployeesWithTimeOff(Mar1, Mar1.AddMonths(1), Unit));
    }
}
