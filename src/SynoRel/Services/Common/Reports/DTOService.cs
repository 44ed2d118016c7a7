/*
 * Supplies a report layout for a unit and an id; as shown, GetReportLayout returns null for every
 * input.
 */
using SynoRel.Interfaces.Common.Reports;

namespace SynoRel.Services.Common.Reports
{
    public class DTOService : IDTOService
    {
        public async Task<byte[]> GetReportLayout(int? unitId, long id)
        {
            return null;
        }
    }
}
