// Stand-in for DevExpress reporting's web storage extension and report provider contracts
// (commercial, not served): the members that DocumentReportStorage overrides and that
// DocumentReportProviderAsync implements, as the report designer's host calls them.
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web.Extensions
{
    /// <summary>Where the report designer and viewer read and write layouts by URL.</summary>
    public abstract class ReportStorageWebExtension
    {
        public abstract Task<byte[]> GetDataAsync(string url);
        public abstract Dictionary<string, string> GetUrls();
        public abstract bool IsValidUrl(string url);
        public abstract bool CanSetData(string url);
        public abstract Task SetDataAsync(XtraReport report, string url);
        public abstract Task<string> SetNewDataAsync(XtraReport report, string defaultUrl);
    }
}

namespace DevExpress.XtraReports.Services
{
    /// <summary>What the host passes along with a report id; the project reads nothing from it.</summary>
    public class ReportProviderContext
    {
    }

    /// <summary>Turns a report id into a report for the designer or viewer.</summary>
    public interface IReportProviderAsync
    {
        Task<XtraReport> GetReportAsync(string id, ReportProviderContext context);
    }
}
