/*
 * Exercises the substitutions service against a ticketing server running as a separate process and
 * against the test database. Each test seeds time-offs with one action and adds substitutions with
 * ticket transfer through the service. It then checks which agent the server now reports for each
 * ticket, and what the service reads back. The server is created in a field initializer, so the
 * overridden Settings can hand its address to the ticketing client while the host is composed.
 * Five tickets are seeded: four belong to Absent (two inside the usual leave window, one after it,
 * one overdue) and one to Other. Dispose tears down the host before the server.
 */
using NorveLin.DTOs.Substitutions;
using NorveLin.External.Services;
using NorveLin.Interfaces;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.Tests;

/// <summary>
/// Jobs 10–12 (substitutions, their dashboard counts, ReturnSubstitutionActions) against the
/// ticketing stand-in, and the ticketing client's credentials (job 23).
/// </summary>
public class SubstitutionsServiceTests : ServiceTestBase
{
    /// <summary>
    /// Employee ids double as ticketing agent ids: Absent owns most seeded tickets, Cover is the
    /// default substitute and Other owns ticket 104; Unit is the unit id every seeded row uses.
    /// </summary>
    private const int Unit = 5, Absent = 1, Cover = 2, Other = 3;
    /// <summary>
    /// Every date is an offset from the UTC date of the run, so due dates and leave windows keep
    /// the same relative order on any day.
    /// </summary>
    private static readonly DateTime Today = DateTime.UtcNow.Date;

    // Field initializers run before the base constructor calls Compose.
    private readonly TicketingServerHost _server = new(new TicketingServerHost.Ticket[]
    {
        new(101, Absent, Today.AddDays(11)), new(102, Absent, Today.AddDays(12)), new(103, Absent, Today.AddDays(40)),
        new(104, Other, Today.AddDays(11)), new(105, Absent, Today.AddDays(-5))
    });

    public SubstitutionsServiceTests()
    {
        // Only Absent and Other are added as employees in this class; Cover and the substitutes 4
        // and 6 used later are not added here.
        AddEmployee(Absent, Unit, "Ana", "Pop");
        AddEmployee(Other, Unit, "Ion", "Rus");
    }

    /// <summary>The host's settings with the ticketing address of the stand-in this test started.</summary>
    protected override Dictionary<string, string?> Settings
    {
        get
        {
            // Takes the base settings and sets only the ticketing base URL on them, so the
            // ticketing client calls the server this instance started.
            var settings = base.Settings;
            settings["TicketingApi:BaseUrl"] = _server.BaseUrl;
            return settings;
        }
    }

    private ISubstitutionsService Service => Get<ISubstitutionsService>();

    /// <summary>A time-off of the employee from today + fromDay to today + toDay, its one action in that status.</summary>
    private int TimeOff(int employeeId, int fromDay, int toDay, int statusId = 2)
    {
        // The action is nested in the time-off's collection so one Seed stores both; its StatusId
        // defaults to 2, which the tests treat as approved, and its dates give the leave window
        // the service reports.
        var timeOff = new LeaveManagementTimeOff
        {
            UnitId = Unit, EmployeeId = employeeId, UserId = employeeId,
            LeaveManagementTimeOffActions =
            {
                new LeaveManagementTimeOffAction
                {
                    UnitId = Unit, StatusId = statusId, CreationDate = DateTime.UtcNow,
                    StartDate = Today.AddDays(fromDay), EndDate = Today.AddDays(toDay)
                }
            }
        };
        Seed(timeOff);
        // The returned Id is the key the time-off has after Seed has stored it.
        return timeOff.Id;
    }

    /// <summary>
    /// The substitution covers exactly the leave window and asks for ticket transfer; tests that
    /// need another case change Id or StartDate on the returned object.
    /// </summary>
    private static SubstitutionUpsertDTO Upsert(int timeOffId, int employeeId, int fromDay, int toDay, int substitute) => new()
    {
        TimeOffId = timeOffId, SubstitutedEmployeeId = employeeId, SubstituteEmployeeId = substitute,
        TimeOffStartDate = Today.AddDays(fromDay), TimeOffEndDate = Today.AddDays(toDay),
        StartDate = Today.AddDays(fromDay), EndDate = Today.AddDays(toDay), TransferTickets = true
    };

    /// <summary>Adds a substitution with ticket transfer over a new approved time-off.</summary>
    private Task<int> Substitute(int employeeId, int fromDay, int toDay, int substitute = Cover) =>
        Service.AddSubstitution(Upsert(TimeOff(employeeId, fromDay, toDay), employeeId, fromDay, toDay, substitute), Unit, 9);

    /// <summary>The agent's tickets as the ticketing server now holds them.</summary>
    private async Task<List<int>> Tickets(int agentId) =>
        (await Get<ITicketingApi>().GetDueTicketsForAgentInRange(agentId, Today.AddYears(-1), Today.AddYears(1))).Content!.OrderBy(x => x).ToList();

    [Fact]
    public async Task AddSubstitution_MovesDueTicketsToSubstitute_AndReadsBack()
    {
        // Leave from day 10 to day 14: tickets 101 (due day 11) and 102 (day 12) fall inside it
        // and move to Cover. Tickets 103 (day 40) and 105 (day -5) fall outside and stay with
        // Absent, and 104 belongs to Other and is not touched.
        var id = await Substitute(Absent, 10, 14);

        Assert.Equal(new[] { 101, 102 }, await Tickets(Cover));
        Assert.Equal(new[] { 103, 105 }, await Tickets(Absent));
        // The moved ticket ids are also stored as rows of the substitution action; the later reads
        // report those rows as TicketingList.
        Assert.Equal(new[] { 101, 102 }, Db.LeaveManagementSubstitutionActionTickets.Select(t => t.TicketId).OrderBy(x => x));
        // Single also asserts that adding the substitution created exactly one action; the
        // document is attached to that action so the reads can be checked for documents as well as
        // tickets.
        var document = new LeaveManagementSubstitutionActionDocument { SubstitutionActionId = Db.LeaveManagementSubstitutionActions.Single().Id };
        Seed(document);
        var details = await Service.GetDetails(id, Unit);
        // Status reads Repartizata once a substitute is assigned; the time-off start comes from
        // the seeded action, day 10.
        Assert.Equal((Cover, "Repartizata", Today.AddDays(10)), (details.SubstituteEmployeeId!.Value, details.Status, details.TimeOffStartDate!.Value));
        var listed = Assert.Single(await Service.GetSubstitutions(Unit));
        // This call takes a time-off id, not an employee id.
        var byEmployee = await Service.GetSubstitutionByEmployee(details.TimeOffId, Unit);
        Assert.Equal((id, id), (listed.Id, byEmployee.Id));
        // All three read paths must return the same single action.
        foreach (var action in new[] { details, listed, byEmployee }.Select(s => Assert.Single(s.SubstitutionActions)))
        {
            // The tickets and documents handed over in that step.
            Assert.Equal(new[] { 101, 102 }, action.TicketingList.Select(t => t.Id).Order());
            Assert.Equal(document.Id, Assert.Single(action.DocumentsList).Id);
        }
        // For a time-off with no substitution, the service returns a DTO with Id 0 filled from the
        // time-off, not null. Null comes back for a time-off of another unit and for an unknown
        // id.
        var none = await Service.GetSubstitutionByEmployee(TimeOff(Other, 3, 4), Unit);
        Assert.Equal((0, Other, Today.AddDays(3)), (none.Id, none.SubstitutedEmployeeId!.Value, none.TimeOffStartDate!.Value));
        Assert.Null(await Service.GetSubstitutionByEmployee(details.TimeOffId, Unit + 1));
        Assert.Null(await Service.GetSubstitutionByEmployee(999, Unit));
        // The update is matched on the DTO's Id, which Upsert leaves at its default, so the
        // existing substitution of this time-off does not match.
        Assert.False(await Service.UpdateSubstitution(Upsert(details.TimeOffId, Absent, 10, 14, Other), Unit, 9)); // no substitution of that id
        // The status list holds exactly these two names, in this order.
        Assert.Equal(new[] { "Nerepartizata", "Repartizata" }, (await Service.GetStatusList()).Select(s => s.Name));
    }

    [Fact]
    public async Task UpdateSubstitution_MovesTicketsFromLastSubstituteToNewOne()
    {
        // This is the same setup as the first test: tickets 101 and 102 start with Cover.
        var id = await Substitute(Absent, 10, 14);
        var timeOffId = (await Service.GetDetails(id, Unit)).TimeOffId;

        // Each pass names a new substitute, and the tickets must follow from whoever holds them
        // now (Cover, then 4), not from Absent.
        foreach (var substitute in new[] { 4, 6 })
        {
            var upsert = Upsert(timeOffId, Absent, 10, 14, substitute);
            upsert.Id = id;
            upsert.StartDate = Today.AddDays(11); // the substitute starts a day into the leave
            Assert.True(await Service.UpdateSubstitution(upsert, Unit, 9));
            Assert.Equal(new[] { 101, 102 }, await Tickets(substitute));
        }

        // Cover ends with nothing, so the first update took the tickets from the original
        // substitute.
        Assert.Empty(await Tickets(Cover));
        var details = await Service.GetDetails(id, Unit);
        // There are three actions, the add plus one per update. The stored StartDate still reads
        // day 10 although each update sent day 11.
        Assert.Equal((6, 3, Today.AddDays(10)), (details.SubstituteEmployeeId!.Value, details.SubstitutionActions.Count, details.StartDate!.Value));
        // Each hand-over keeps the tickets it moved.
        Assert.All(details.SubstitutionActions, a => Assert.Equal(new[] { 101, 102 }, a.TicketingList.Select(t => t.Id).Order()));
    }

    [Fact]
    public async Task DeleteSubstitution_FutureGoes_StartedCannot_UnknownNotFound()
    {
        // The future substitution covers Absent from day 10; the started one covers Other from two
        // days ago.
        var future = await Substitute(Absent, 10, 14);
        var started = await Substitute(Other, -2, 5);

        // The future substitution is removed and can no longer be read. The started one and an
        // unknown id come back as error results with codes, not as exceptions.
        Assert.True((await Service.DeleteSubstitution(future)).IsSuccess);
        Assert.Null(await Service.GetDetails(future, Unit));
        Assert.Equal("Substitutions.CannotDelete", (await Service.DeleteSubstitution(started)).Error.Code);
        Assert.Equal("Substitutions.NotFound", (await Service.DeleteSubstitution(999)).Error.Code);
    }

    [Fact]
    public async Task VerifyUser_ApprovedTimeOffOfKnownUser_OthersZero()
    {
        // A user row with the absent employee's id is added to the authentication database; Other
        // gets none.
        var auth = Get<AuthApplicationDbContext>();
        auth.Users.Add(new User { Id = Absent, LanguageId = 1 });
        auth.SaveChanges();
        var approved = TimeOff(Absent, 3, 4);

        // The time-off id comes back only for an approved time-off of the unit whose employee has
        // a user row. A wrong unit, status 1, or Other without a user row each give 0.
        Assert.Equal(approved, await Service.VerifyUser(approved, Unit));
        Assert.Equal(0, await Service.VerifyUser(approved, Unit + 1));
        Assert.Equal(0, await Service.VerifyUser(TimeOff(Absent, 6, 7, statusId: 1), Unit));
        Assert.Equal(0, await Service.VerifyUser(TimeOff(Other, 3, 4), Unit));
    }

    [Fact]
    public async Task DashboardCounts_CountWhatFallsInTheRange()
    {
        // One substitution lies ahead (days 10 to 14) and one has ended (days -10 to -1).
        await Substitute(Absent, 10, 14);
        await Substitute(Absent, -10, -1);
        // The document goes on the action with the lowest id; the range counts below place it on
        // the future substitution.
        Seed(new LeaveManagementSubstitutionActionDocument { SubstitutionActionId = Db.LeaveManagementSubstitutionActions.Min(a => a.Id) });

        // The range from today to day 30 catches only the future substitution: 2 tickets (101 and
        // 102), the 1 document and 1 substituted employee.
        Assert.Equal((2, 1, 1), (await Service.DashboardGetNumberOfRedirectedTickets(Today, Today.AddDays(30), Unit),
            await Service.DashboardGetNumberOfRedirectedDocuments(Today, Today.AddDays(30), Unit),
            await Service.DashboardGetNumberOfSubstitutedEmployees(Today, Today.AddDays(30), Unit)));
        // Widening back to day -30 adds the ended substitution, which moved only ticket 105 (due
        // day -5) because 101 and 102 were already with Cover. That gives 3 tickets, and 2
        // substituted employees although both substitutions are Absent's.
        Assert.Equal((3, 2), (await Service.DashboardGetNumberOfRedirectedTickets(Today.AddDays(-30), Today.AddDays(30), Unit),
            await Service.DashboardGetNumberOfSubstitutedEmployees(Today.AddDays(-30), Today.AddDays(30), Unit)));
        // The same range in another unit counts nothing.
        Assert.Equal(0, await Service.DashboardGetNumberOfRedirectedTickets(Today, Today.AddDays(30), Unit + 1));
    }

    [Fact]
    public async Task GetEmployeesWithActiveContractsByTimeOff_ApprovedNotEnded()
    {
        AddEmployee(4, Unit, "Dan", "Mos");
        TimeOff(Absent, 3, 4);
        TimeOff(Other, -5, -1);
        TimeOff(4, 3, 4, statusId: 1);

        var employee = Assert.Single(await Service.GetEmployeesWithActiveContractsByTimeOff(Unit));
        Assert.Equal((Absent, "Ana Pop"), (employee.Id, employee.Name));
    }

    [Fact]
    public async Task ReturnSubstitutionActions_GivesEndedBack_LeavesRunning_OnlyOnce()
    {
        // The ended substitution (Absent, days -10 to -1) moves 105 to Cover. The running one
        // (Other, days -2 to 14) moves 104, due day 11, to Cover.
        var ended = await Substitute(Absent, -10, -1);
        var running = await Substitute(Other, -2, 14);
        Assert.Equal(new[] { 104, 105 }, await Tickets(Cover));

        // The ended substitution's ticket goes back to Absent and its status returns to
        // Nerepartizata; the running one keeps its tickets and status.
        await Service.ReturnSubstitutionActions();

        Assert.Equal(new[] { 104 }, await Tickets(Cover));
        Assert.Contains(105, await Tickets(Absent));
        Assert.Equal("Nerepartizata", (await Service.GetDetails(ended, Unit)).Status);
        Assert.Equal("Repartizata", (await Service.GetDetails(running, Unit)).Status);

        // Given to the substitute again by hand: a second run must not take it back.
        await Get<ITicketingApi>().ReplaceAgentInTickets(Absent, Cover, new List<int> { 105 });
        // After this second run ticket 105 stays with Cover, and the ended substitution still
        // shows two actions.
        await Service.ReturnSubstitutionActions();

        Assert.Equal(new[] { 104, 105 }, await Tickets(Cover));
        Assert.Equal(2, (await Service.GetDetails(ended, Unit)).SubstitutionActions.Count);
    }

    public override void Dispose()
    {
        // The host is disposed before the server process it was talking to is stopped.
        base.Dispose();
        _server.Dispose();
    }
}
