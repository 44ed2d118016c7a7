/*
 * Declares an async lookup that returns a report layout as bytes.
 */
using System;
using System.Threading.Tasks;


namespace NorveLin.Interfaces.Common.Reports
{
    public interface IDTOService
    {
        Task<byte[]> GetReportLayout(int? unitId, Int64 id);

    }
}
