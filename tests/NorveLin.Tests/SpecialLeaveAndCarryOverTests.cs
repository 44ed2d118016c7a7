/*
 * Tests special leaves and the carry-over of leftover days through the time-off service. The setup
 * is two employees of unit 10, each linked to one work contract, plus two special leave types.
 * Special leaves are read by work contract, and the id that AddSpecialLeave returns is the id of a
 * time-off action; the delete test uses it to find the time off. The carry-over test seeds yearly
 * day rows across two units and runs the update twice.
 */
using NorveLin.DTOs.TimeOff;
using NorveLin.DTOs.TimeOffFromData;
using NorveLin.Interfaces;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>
/// Jobs 7 and 4: special leaves (add, list, get, update, delete) and the carry-over of last
/// year's leftover days, through ITimeOffService.
/// </summary>
public class SpecialLeaveAndCarryOverTests : ServiceTestBase
{
    /// <summary>
    /// Work contracts 501 and 502 belong to Ana and Ion, and reads go by contract rather than by
    /// employee.
    /// </summary>
    private const int Unit = 10, OtherUnit = 20, Ana = 101, Ion = 102, AnaContract = 501, IonContract = 502;
    private static readonly DateTime Aug2 = new(2027, 8, 2);

    public SpecialLeaveAndCarryOverTests()
    {
        AddEmployee(Ana, Unit, "Ana", "Pop");
        AddEmployee(Ion, Unit, "Ion", "Dinu");
        Seed(new LeaveManagementLeaveType { Id = 2, Name = "Special", Code = "PS" },
            new LeaveManagementSpecialLeaveType { Id = 5, Name = "Nunta" }, new LeaveManagementSpecialLeaveType { Id = 6, Name = "Deces" },
            new LeaveManagementWorkContract { Id = AnaContract, EmployeeId = Ana },
            new LeaveManagementWorkContract { Id = IonContract, EmployeeId = Ion });
    }

    private ITimeOffService Service => Get<ITimeOffService>();

    /// <summary>
    /// Each wedding is special type 5 and time-off type 2, lasts three days from Monday 2 August
    /// 2027, and is added for unit 10 by user 1.
    /// </summary>
    private Task<int> AddWedding(int employeeId) => Service.AddSpecialLeave(new SpecialLeavesDTO
    {
        EmployeeId = employeeId, TypeId = 5, TimeOffTypeId = 2, FromDate = Aug2, ToDate = Aug2.AddDays(2), NoDays = 3, Observation = "nunta"
    }, Unit, 1);

    [Fact]
    public async Task AddedSpecialLeave_ListedForItsEmployeesWorkContractOnly()
    {
        var id = await AddWedding(Ana);

        var leave = Assert.Single(await Service.GetSpecialLeaves(AnaContract, Unit));
        // Here the name is first name then surname.
        Assert.Equal((id, Ana, "Ana Pop", "Nunta", 3, Aug2, 2), (leave.Id, leave.EmployeeId, leave.Name, leave.TypeName, leave.NoDays, leave.FromDate, leave.TimeOffTypeId));
        Assert.Empty(await Service.GetSpecialLeaves(IonContract, Unit));
        // The same contract under another unit lists nothing.
        Assert.Empty(await Service.GetSpecialLeaves(AnaContract, OtherUnit));
    }

    [Fact]
    public async Task UpdateSpecialLeave_ChangesWhatGetSpecialLeaveReturns()
    {
        var id = await AddWedding(Ana);
        Assert.Equal("nunta", (await Service.GetSpecialLeave(AnaContract, id)).Observation);
        // Ana's leave is not found through Ion's contract.
        Assert.Null(await Service.GetSpecialLeave(IonContract, id));

        var updated = await Service.UpdateSpecialLeave(AnaContract, new SpecialLeavesDTO
        {
            Id = id, TypeId = 6, FromDate = Aug2.AddDays(7), ToDate = Aug2.AddDays(8), NoDays = 2, Observation = "deces"
        });

        var read = await Service.GetSpecialLeave(AnaContract, id);
        Assert.Equal(("Deces", 2, Aug2.AddDays(7), Aug2.AddDays(8), "deces"), (read.TypeName, read.NoDays, read.FromDate, read.ToDate, read.Observation));
        // The value the update returns already carries the new type name.
        Assert.Equal(read.TypeName, updated.TypeName);
    }

    [Fact]
    public async Task DeleteSpecialLeave_RemovesActionAndEmptyTimeOff_UnknownIdGivesFalse()
    {
        var alone = await AddWedding(Ana);
        var withApproval = await AddWedding(Ion);
        // The returned id is an action id, so Ion's time off is found through it.
        var timeOffId = Db.LeaveManagementTimeOffActions.Single(a => a.Id == withApproval).TimeOffId;
        // An approval action is added to Ion's time off, so that time off still has an action
        // after the special leave is deleted.
        await Service.AddTimeoffStatus(new TimeOffFromDataDTO { Id = timeOffId, EmployeeId = Ion, TypeId = 2, StatusId = 2, StartDate = Aug2, EndDate = Aug2.AddDays(2), BusinessDaysOff = 3 }, Unit, 1);

        Assert.True(await Service.DeleteSpecialLeave(alone));
        Assert.True(await Service.DeleteSpecialLeave(withApproval));

        // Ana's time off, left without actions, is removed, while Ion's remains.
        Assert.Equal(new[] { timeOffId }, Db.LeaveManagementTimeOffs.Select(t => t.Id));
        Assert.Empty(await Service.GetSpecialLeaves(AnaContract, Unit));
        Assert.False(await Service.DeleteSpecialLeave(alone));
        Assert.False(await Service.DeleteSpecialLeave(999));
    }

    [Fact]
    public async Task PreviousYearsLeftoverDays_ReachNextYearsRow_SecondRunKeepsFigures()
    {
        Seed(new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ana, Year = 2027, Days = 21, DaysFromPreviousYear = 3, UsedDays = 5 },
            new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ana, Year = 2028, Days = 22, DaysFromPreviousYear = 0 },
            new LeaveManagementEmployeeTimeOffDay { UnitId = Unit, EmployeeId = Ion, Year = 2027, Days = 21 },
            new LeaveManagementEmployeeTimeOffDay { UnitId = OtherUnit, EmployeeId = Ion, Year = 2028, Days = 21, DaysFromPreviousYear = 0 });

        // Ana's 2027 leftover is 21 + 3 − 5 = 19, which is written to her 2028 row. Ion has no
        // 2028 row in unit 10, so only one row changes.
        Assert.Equal(1, await Service.UpdateEmployeesTimeOffDaysFromPreviousYear(Unit, 2027));
        // The second run finds nothing to change and returns 0.
        Assert.Equal(0, await Service.UpdateEmployeesTimeOffDaysFromPreviousYear(Unit, 2027));

        Assert.Equal(new int?[] { 19, 0 }, Db.LeaveManagementEmployeeTimeOffDays.Where(x => x.Year == 2028).OrderBy(x => x.EmployeeId).Select(x => x.DaysFromPreviousYear));
        // The 22 days of 2028 plus the 19 carried over make 41.
        Assert.Equal(41, await Service.GetVacationDaysLeft(Unit, Ana, 2028));
    }
}
