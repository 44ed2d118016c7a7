/*
 * Drives the sick-leave service through its catalogues, its sick-leave records and its allowance
 * arithmetic. The setup is a unit with one employee, one seeded catalogue row of each kind and a
 * holiday on 1 January 2025. Certificate codes are added through the service itself by AddCode,
 * and Leave and Month build the request DTOs that AddSickLeave, UpdateSickLeave and the
 * calculation methods take. Adding a sick leave also writes a time off and an approved action, so
 * later tests check those rows after update and delete. The allowance tests fix the income so that
 * the daily allowance comes to 100 and each day paid at 75% comes to 75.
 */
using Microsoft.EntityFrameworkCore;
using NorveLin.DTOs;
using NorveLin.DTOs.SickLeave;
using NorveLin.DTOs.SickLeavesCertificateCodes;
using NorveLin.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>Jobs 13 (sick leaves), 14 (allowance) and 15 (catalogues), with their rules.</summary>
public class SickLeaveServiceTests : ServiceTestBase
{
    /// <summary>
    /// User is passed as the acting user to the add and update calls. Monday, 3 March 2025, starts
    /// most of the leaves.
    /// </summary>
    private const int Unit = 1, Employee = 10, User = 99;
    private static readonly DateTime Monday = new(2025, 3, 3);

    public SickLeaveServiceTests()
    {
        // The 1 January holiday makes January 2025 count 22 business days instead of 23 in the
        // calculation base.
        Seed(new LeaveManagementLeaveType { Id = 2, Name = "Concediu medical", Code = "CM" },
            new LeaveManagementDiseaseGroup { Id = 1, Explanation = "Boli obișnuite" },
            new LeaveManagementEmergency { Id = 1, Name = "Urgență medico-chirurgicală" },
            new LeaveManagementHealthInsuranceFund { Id = 1, Name = "Casa de Asigurări", Code = "CAS-B" },
            new LeaveManagementPrescriptionPlace { Id = 1, Name = "Medic de familie" },
            new LeaveManagementNationalHoliday { UnitId = Unit, Date = new DateTime(2025, 1, 1), Name = "Anul Nou" });
        AddEmployee(Employee, Unit, "Ana", "Pop");
    }

    private ISickLeaveService Service => Get<ISickLeaveService>();

    /// <summary>
    /// Codes default to leave type 2, and a sick leave takes its leave type from its code.
    /// </summary>
    private int AddCode(string code, int leaveTypeId = 2) => Service.AddSickLeavesCertificateCodes(Unit, new SickLeavesCertificateCodesDTO
    {
        Code = code, Name = "Cod " + code, DiseaseGroupId = 1, LeaveTypeId = leaveTypeId, FromDate = new DateTime(2020, 1, 1), HasIncomeTax = true
    }).GetAwaiter().GetResult();

    /// <summary>
    /// LeaveNumber is 1000 plus the start day, so a leave from Monday gets 1003. Calendar days
    /// count both ends, so Monday to Monday+11 gives 12.
    /// </summary>
    private static SickLeaveDTO Leave(int codeId, DateTime from, DateTime to, int? initialLeaveId = null, params MonthlyContributionDTO[] contributions) => new()
    {
        EmployeeId = Employee, LeaveSeries = "CCMAM", LeaveNumber = 1000 + from.Day, LeaveDate = from, FromDate = from, ToDate = to,
        CertificateCode = new UtilityDTO_Ext<int> { Id = codeId }, InitialLeaveId = initialLeaveId, Percentage = 75,
        PrescriptionPlaceId = 1, HealthInsuranceFundId = 1, EmergencyCodeId = 1, SickLeaveCalendarDays = (to - from).Days + 1,
        MonthlyContributions = contributions.ToList()
    };

    /// <summary>
    /// Business days and contribution days are set equal, so the income is spread over exactly
    /// these days.
    /// </summary>
    private static MonthlyContributionDTO Month(int month, int days, int income) =>
        new() { Year = 2025, Month = month, BusinessDays = days, ContributionDays = days, MonthlyGrossIncome = income };

    [Fact]
    public async Task Catalogues_AddEditGetListAndDeleteCertificateCodes()
    {
        var id = AddCode("01");

        var added = await Service.GetCertificateCode(id);
        Assert.Equal(("01", 2, 1, true), (added.Code, added.LeaveTypeId, added.DiseaseGroupId, added.HasIncomeTax));
        added.Name = "Boală obișnuită";
        added.ToDate = new DateTime(2030, 12, 31);
        // The edit writes the name and end date; both the unit's data source and the plain list
        // then show the edited code.
        await Service.EditSickLeavesCertificateCodes(Unit, added);
        var edited = Assert.Single(await Service.GetCertificateCodesDataSource(Unit));
        Assert.Equal(("Boală obișnuită", new DateTime(2030, 12, 31)), (edited.Name, edited.ToDate));
        Assert.Equal(("01", "Boală obișnuită"), (Assert.Single(await Service.GetCertificateCodes()).Code, edited.Name));

        Assert.Equal("Boli obișnuite", Assert.Single(await Service.GetDiseaseGroups()).Name);
        Assert.Equal("Urgență medico-chirurgicală", Assert.Single(await Service.GetEmergencys()).Name);
        Assert.Equal("CAS-B", Assert.Single(await Service.GetHealthInsuranceFunds()).Code);
        Assert.Equal("Medic de familie", Assert.Single(await Service.GetPrescriptionPlaces()).Name);

        Assert.True(await Service.DeleteSickLeavesCertificateCodes(id));
        Assert.False(await Service.DeleteSickLeavesCertificateCodes(id));
        Assert.Null(await Service.GetCertificateCode(id));
        // After deletion, reading or editing the code gives null and the list is empty.
        Assert.Null(await Service.EditSickLeavesCertificateCodes(Unit, added));
        Assert.Empty(await Service.GetCertificateCodes());
    }

    [Fact]
    public async Task SickLeaves_AddThenGetInEveryList()
    {
        var codeId = AddCode("01");
        var id = await Service.AddSickLeave(Leave(codeId, Monday, Monday.AddDays(11), null, Month(1, 22, 2200), Month(2, 20, 2000)), Unit, User);

        var leave = await Service.GetSickLeave(id);
        // The employee name is surname first, and the disease group and fund come from the code
        // and the seeded catalogues.
        Assert.Equal(("Pop Ana", "01", "CAS-B", "Boli obișnuite"), (leave.EmployeeName, leave.CertificateCode!.Code, leave.HealthInsuranceFund!.Code, leave.DiseaseGroupName));
        Assert.Equal((2, 2, 12), (leave.LeaveTypeId, leave.MonthlyContributions.Count, leave.SickLeaveCalendarDays));
        Assert.Equal(id, Assert.Single(await Service.GetSickLeaves(Unit)).Id);
        Assert.Equal(id, Assert.Single(await Service.GetSickLeavesDataSource(Employee)).Id);
        // The list name joins series and number with a space.
        Assert.Equal("CCMAM 1003", Assert.Single(await Service.GetEmployeeSickLeaves(Employee, Unit)).Name);
        // Employee id 0 still returns the unit's leave.
        Assert.Single(await Service.GetEmployeeSickLeaves(0, Unit));
        Assert.Empty(await Service.GetSickLeaves(2));
        Assert.Null(await Service.GetSickLeave(999));
    }

    [Fact]
    public async Task AddSickLeave_WritesApprovedTimeOffActionWithBusinessDays()
    {
        var id = await Service.AddSickLeave(Leave(AddCode("01"), Monday, Monday.AddDays(11)), Unit, User);

        var timeOffId = (await Service.GetSickLeave(id)).TimeOffId;
        var action = Assert.Single(Db.LeaveManagementTimeOffActions.Where(a => a.TimeOffId == timeOffId));
        // Monday 3 to Friday 14 March hold 10 weekdays. The action is approved (status 2), carries
        // the code's leave type 2 and starts on the leave's first day.
        Assert.Equal((2, 10, 2, Monday), (action.StatusId, action.BusinessDaysOff, action.TypeId, action.StartDate));
        Assert.Equal(Employee, Db.LeaveManagementTimeOffs.Single(t => t.Id == timeOffId).EmployeeId);
    }

    [Fact]
    public async Task CalculationBase_ListsSixMonthsBeforeThenWorksOutAllowance()
    {
        var leave = await Service.GetSickLeaveCalculationBase(Leave(AddCode("01"), Monday, Monday.AddDays(11)), Unit);

        // September 2024 to February 2025; 1 January is a holiday of the unit.
        Assert.Equal(new[] { 21, 23, 21, 22, 22, 20 }, leave.MonthlyContributions.Select(m => m.BusinessDays!.Value));
        Assert.Equal((2024, 9, 2025, 2), (leave.MonthlyContributions[0].Year, leave.MonthlyContributions[0].Month, leave.MonthlyContributions[5].Year, leave.MonthlyContributions[5].Month));
        Assert.All(leave.MonthlyContributions, m => Assert.Equal((m.BusinessDays, 0), (m.ContributionDays, m.MonthlyGrossIncome)));
        // With no income, the daily allowance and the total are 0, while the 10 business days are
        // still split 5 to the unit and 5 to the health fund.
        Assert.Equal((129, 0, 0m, 5, 5, 0), (leave.TotalContributionDays, leave.TotalGrossIncome, leave.DailyAllowance, leave.UnitDays, leave.HealthFundDays, leave.SickLeaveAllowance));

        leave.TotalGrossIncome = 12900;
        // 12900 over 129 days gives 100 a day. At 75% that is 75 a day, so each 5-day share gets
        // 375 and the total is 750.
        var recalculated = await Service.GetSickLeaveReCalculationBase(leave, Unit);
        Assert.Equal((100m, 375, 375, 750), (recalculated.DailyAllowance, recalculated.UnitAllowance, recalculated.HealthFundAllowance, recalculated.SickLeaveAllowance));
    }

    /// <summary>
    /// lastDay 11 gives 10 business days, and lastDay 2 gives 3 (Monday to Wednesday). Codes 01 and
    /// 16 split the 10 days 5 and 5. Code 07 puts all 10 on the health fund, and 92 puts all 3
    /// there. Code 02 gives 3 to the unit and 7 to the accident fund. Codes 05 and 04 leave their 3
    /// days with the unit.
    /// </summary>
    [Theory]
    [InlineData("01", 11, 5, 5, 0)]
    [InlineData("16", 11, 5, 5, 0)]
    [InlineData("05", 2, 3, 0, 0)]
    [InlineData("07", 11, 0, 10, 0)]
    [InlineData("92", 2, 0, 3, 0)]
    [InlineData("02", 11, 3, 0, 7)]
    [InlineData("04", 2, 3, 0, 0)]
    public async Task ReCalculation_SplitsDaysByCodeGroup(string code, int lastDay, int unitDays, int healthDays, int accidentDays)
    {
        // Daily allowance 100 (4200 over 42 days), paid at 75%.
        var leave = await Service.GetReCalculationMonthlyContributions(
            Leave(AddCode(code), Monday, Monday.AddDays(lastDay), null, Month(1, 22, 2200), Month(2, 20, 2000)), Unit);

        Assert.Equal((unitDays, healthDays, accidentDays), (leave.UnitDays, leave.HealthFundDays, leave.AccidentFundDays));
        Assert.Equal((100m, unitDays * 75, healthDays * 75, accidentDays * 75), (leave.DailyAllowance, leave.UnitAllowance, leave.HealthFundAllowance, leave.AccidentFundAllowance));
        // The total pays every counted day at 75, whichever fund carries it.
        Assert.Equal((unitDays + healthDays + accidentDays) * 75, leave.SickLeaveAllowance);
    }

    [Theory]
    [InlineData(2, 7, 3)]
    [InlineData(6, 0, 10)]
    public async Task ReCalculation_ContinuationCountsTheInitialLeave(int initialLastDay, int unitDays, int healthDays)
    {
        var codeId = AddCode("01");
        // The initial leave starts two weeks before Monday, on 17 February. With initialLastDay 2
        // it covers 17–19 February, which is 3 business days; with 6 it runs to 23 February, which
        // is 5 business days.
        var initialId = await Service.AddSickLeave(Leave(codeId, Monday.AddDays(-14), Monday.AddDays(-14 + initialLastDay)), Unit, User);

        // Only February counts here, 2000 over 20 days, so the daily allowance is again 100 and
        // each health-fund day pays 75.
        var leave = await Service.GetReCalculationMonthlyContributions(Leave(codeId, Monday, Monday.AddDays(11), initialId, Month(2, 20, 2000)), Unit);

        // The continuation keeps its own 10 business days, but its split follows the initial
        // leave. After 3 initial days it is 7 unit days and 3 health-fund days; after 5 initial
        // days all 10 go to the health fund.
        Assert.Equal((10, unitDays, healthDays), (leave.SickLeaveBusinessDays, leave.UnitDays, leave.HealthFundDays));
        Assert.Equal(healthDays * 75, leave.HealthFundAllowance);
    }

    [Fact]
    public async Task ReCalculation_NoContributionDaysGivesNoDailyAllowance()
    {
        var leave = await Service.GetReCalculationMonthlyContributions(
            Leave(AddCode("01"), Monday, Monday.AddDays(11), null, Month(2, 0, 3000)), Unit);

        // With zero contribution days the daily allowance is 0 even though the income is 3000. The
        // 5 unit days are still counted but pay nothing.
        Assert.Equal((3000, 0, 0m, 5, 0), (leave.TotalGrossIncome, leave.TotalContributionDays, leave.DailyAllowance, leave.UnitDays, leave.SickLeaveAllowance));
    }

    [Fact]
    public async Task UpdateSickLeave_AddsActionAndWritesLeaveAndContributions()
    {
        var codeId = AddCode("01");
        var id = await Service.AddSickLeave(Leave(codeId, Monday, Monday.AddDays(11), null, Month(2, 20, 2000)), Unit, User);
        var leave = await Service.GetSickLeave(id);
        // Shortening the leave to Friday 7 March leaves 5 business days, which the new action
        // records.
        leave.ToDate = Monday.AddDays(4);
        leave.Percentage = 100;
        leave.DoctorName = "Dr. Ionescu";
        // A daily allowance set on the DTO is stored as sent.
        leave.DailyAllowance = 187.5m;
        leave.PrescriptionPlaceId = null;
        leave.MonthlyContributions[0].MonthlyGrossIncome = 4000;
        // The February contribution is edited in place and January is added after it, so the
        // stored order is 4000 then 2200.
        leave.MonthlyContributions.Add(Month(1, 22, 2200));
        Seed(new LeaveManagementLeaveType { Id = 3, Name = "Accident de muncă", Code = "AM" });
        // Switching to a code of leave type 3 moves both the sick leave and the new action to type
        // 3.
        leave.CertificateCode = new UtilityDTO_Ext<int> { Id = AddCode("02", 3) };

        await Service.UpdateSickLeave(leave, Unit, User);

        var stored = await Service.GetSickLeave(id);
        Assert.Equal((Monday.AddDays(4), 100, "Dr. Ionescu", 4000), (stored.ToDate, stored.Percentage, stored.DoctorName, stored.MonthlyContributions[0].MonthlyGrossIncome));
        Assert.Equal(new int?[] { 4000, 2200 }, stored.MonthlyContributions.Select(m => m.MonthlyGrossIncome));
        Assert.Equal(("02", 3), (stored.CertificateCode!.Code, stored.LeaveTypeId!.Value));
        Assert.Null(stored.PrescriptionPlaceId);
        Assert.Equal(187.5m, stored.DailyAllowance);
        var actions = Db.LeaveManagementTimeOffActions.Where(a => a.TimeOffId == leave.TimeOffId).OrderBy(a => a.Id).ToList();
        Assert.Equal(2, actions.Count);
        // The original action is kept, and a second one with the observation "Modificare CM" is
        // appended with 5 days and status 2.
        Assert.Equal(("Modificare CM", 5, 2, 3), (actions[1].Observation, actions[1].BusinessDaysOff, actions[1].StatusId, actions[1].TypeId!.Value));

        // An unknown sick leave changes nothing and comes back as given.
        var unknown = Leave(AddCode("03"), Monday, Monday.AddDays(1));
        unknown.Id = 999;
        // An unknown id returns the same DTO instance and adds no action, so the table still holds
        // two.
        Assert.Same(unknown, await Service.UpdateSickLeave(unknown, Unit, User));
        Assert.Equal(2, Db.LeaveManagementTimeOffActions.Count());
    }

    [Fact]
    public async Task DeleteSickLeave_RemovesContributionsActionsAndTimeOff()
    {
        var codeId = AddCode("01");
        // keptId lies three weeks later and has no contributions, so after id is deleted only
        // keptId's own time off and action remain.
        var keptId = await Service.AddSickLeave(Leave(codeId, Monday.AddDays(21), Monday.AddDays(22)), Unit, User);
        var id = await Service.AddSickLeave(Leave(codeId, Monday, Monday.AddDays(11), null, Month(2, 20, 2000)), Unit, User);

        // Deleting under another unit fails and leaves the row in place.
        Assert.False(await Service.DeleteSickLeave(id, 2));
        Assert.True(await Service.DeleteSickLeave(id, Unit));

        Assert.Equal(keptId, Assert.Single(await Service.GetSickLeaves(Unit)).Id);
        Assert.Empty(Db.LeaveManagementSickLeaveMonthlyContributions);
        Assert.Single(Db.LeaveManagementTimeOffs);
        Assert.Single(Db.LeaveManagementTimeOffActions);
        // A second delete of the same id gives false.
        Assert.False(await Service.DeleteSickLeave(id, Unit));
    }

    [Fact]
    public async Task GetInitialSickLeaves_LeavesOutContinuationsAndTheLeaveItself()
    {
        var codeId = AddCode("01");
        var first = await Service.AddSickLeave(Leave(codeId, Monday, Monday.AddDays(4)), Unit, User);
        var second = await Service.AddSickLeave(Leave(codeId, Monday.AddDays(14), Monday.AddDays(18)), Unit, User);
        // This third leave continues first through its initial leave id.
        await Service.AddSickLeave(Leave(codeId, Monday.AddDays(5), Monday.AddDays(9), first), Unit, User);

        // When asked for second, the service leaves out second itself and the continuation, so
        // only first remains.
        var initial = Assert.Single(await Service.GetInitialSickLeaves(Employee, second, Unit));
        Assert.Equal(first, initial.Id);
        // This name joins the series, the number and further text with " | ".
        Assert.StartsWith("CCMAM | 1003 | ", initial.Name);
        // With leave id 0 no leave is excluded as the current one, so first and second both come
        // back.
        Assert.Equal(2, (await Service.GetInitialSickLeaves(Employee, 0, Unit)).Count());
    }
}
