// Stand-in for the ticketing server, which cannot be had: keeps in memory the tickets read at
// start from the JSON file named by the setting Tickets:File ([{"id":1,"agentId":7,
// "dueDate":"2026-03-10"}, ...]) and serves the two routes that ITicketingApi calls. Listens
// where --urls says (http://127.0.0.1:PORT).
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var tickets = JsonSerializer.Deserialize<List<Ticket>>(File.ReadAllText(app.Configuration["Tickets:File"]!), JsonSerializerOptions.Web)!;
var gate = new object();

// Ids of the agent's tickets whose due day lies between the two dates' days, both included.
app.MapGet("/api/tickets/{agentId}/tickets-in-range", (int agentId, DateTime startDate, DateTime endDate) =>
{
    lock (gate)
    {
        return tickets.Where(t => t.AgentId == agentId && t.DueDate.Date >= startDate.Date && t.DueDate.Date <= endDate.Date)
            .Select(t => t.Id)
            .ToList();
    }
});

// Gives the listed tickets that belong to the old agent to the new one; others stay as they are.
app.MapPut("/api/tickets/{oldAgentId}/{newAgentId}/replace-agents-in-tickets", (int oldAgentId, int newAgentId, List<int> ticketIds) =>
{
    lock (gate)
    {
        foreach (var ticket in tickets.Where(t => t.AgentId == oldAgentId && ticketIds.Contains(t.Id)))
        {
            ticket.AgentId = newAgentId;
        }
    }
    return Results.Ok();
});

app.Run();

/// <summary>A ticket as the file holds it.</summary>
class Ticket
{
    public int Id { get; set; }
    public int AgentId { get; set; }
    public DateTime DueDate { get; set; }
}
