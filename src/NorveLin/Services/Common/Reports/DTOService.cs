/*
 * Answers IDTOService report layout requests by unit and id, returning null for every call.
 */
using NorveLin.Interfaces.Common.Reports;

namespace NorveLin.Services.Common.Reports;

public class DTOService : IDTOService
{
    public async Task<byte[]> GetReportLayout(int? unitId, long id)
    {
        return null;
    }
}
