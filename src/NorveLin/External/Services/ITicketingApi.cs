/*
 * Refit contract for the ticketing service. A GET lists ticket ids for an agent between two dates,
 * and a PUT moves the given ticket ids from one agent to another.
 */
using Microsoft.AspNetCore.Mvc;
using Refit;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorveLin.External.Services
{
    public interface ITicketingApi
    {
        /// <summary>
        /// agentId goes into the path and both dates into the query string. ApiResponse reports a
        /// failed status instead of throwing.
        /// </summary>
        [Get("/api/tickets/{agentId}/tickets-in-range")]
        Task<ApiResponse<List<int>>> GetDueTicketsForAgentInRange(int agentId, [Query] DateTime startDate, [Query] DateTime endDate);

        [Put("/api/tickets/{oldAgentId}/{newAgentId}/replace-agents-in-tickets")]
        Task<ApiResponse<IActionResult>> ReplaceAgentInTickets([FromRoute] int oldAgentId, [FromRoute] int newAgentId, [FromBody] List<int> ticketIds);
    }
}
