/*
 * Loads a report for the DevExpress report viewer: the layout bytes come from the injected
 * ReportStorageWebExtension, the current user comes from the request's HttpContext items, and the
 * XML is deserialized into an XtraReport. Ids may carry a query string, and a type prefix before
 * the first slash; small helpers strip or parse these parts.
 */
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Services;
using DevExpress.XtraReports.Web.Extensions;
using PELVAVIOAuthService.Interfaces.User;
using Microsoft.AspNetCore.Http;
using PELVAVIOAuthenticatorDB.Models.User;

namespace NorveLin.Services.Common.Reports
{
    public class DocumentReportProviderAsync : IReportProviderAsync
    {
        private IUserService authUserService;
        private IHttpContextAccessor httpContextAccessor;
        private ReportStorageWebExtension reportStorageWebExtension;

        public DocumentReportProviderAsync(IUserService authUserService,
                                           IHttpContextAccessor httpContextAccessor,
                                           ReportStorageWebExtension reportStorageWebExtension)
        {
            this.authUserService = authUserService;
            this.httpContextAccessor = httpContextAccessor;
            this.reportStorageWebExtension = reportStorageWebExtension;
        }

        public async Task<XtraReport> GetReportAsync(string id, ReportProviderContext context)
        {
            // The id goes to storage with any query string still attached. A null result means
            // there is no layout, and the caller gets null instead of a report.
            var reportLayout = await reportStorageWebExtension.GetDataAsync(id);

            if (reportLayout == null)
                return null;

            // The current user is read from HttpContext.Items under "User"; if it is missing or
            // not a UserDTO, user is null and the next line throws. A user with no unit counts as
            // unit 0, which skips the unit's branch below, as storage does.
            httpContextAccessor.HttpContext.Items.TryGetValue("User", out var currentContext);
            var user = currentContext as UserDTO;
            int unitId = user.UnitId ?? 0;
            int userId = user.Id;
            int userLanguageId = await authUserService.GetUserLanguageIdAsync(userId);

            // Stripping happens after the storage call, so only the Designer test and the type
            // parsing below see the bare id.
            id = RemoveQueryStringsFromReportId(id);

            using var s = new MemoryStream(reportLayout);
            var report = XtraReport.FromXmlStream(s, true);

            if (!id.Contains("Designer"))
            {
                if (unitId > 0)
                {
                    var type = GetDocumentType(id);
                }
            }

            return report;
        }

        /// <summary>
        /// Returns the text before the first slash, e.g. "IncomingInvoice/42" gives
        /// "IncomingInvoice". An id with no slash comes back whole.
        /// </summary>
        private static string GetDocumentType(string id)
        {
            return id.Split("/")[0];
        }

        /// <summary>
        /// Drops everything from the first question mark on, e.g. "JournalReport/3?x=1" becomes
        /// "JournalReport/3". Ids without a question mark are returned as is.
        /// </summary>
        static string RemoveQueryStringsFromReportId(string id)
        {
            if (id.Contains("?"))
            {
                id = id.Split("?")[0];
            }
            return id;
        }

        /// <summary>
        /// Uri needs an absolute address, so the id is appended to a fixed base address. For
        /// "Report/1?a=2&amp;b=3" the query "?a=2&amp;b=3" parses to a=2 and b=3.
        /// </summary>
        private System.Collections.Specialized.NameValueCollection GetQueryStringParams(string id)
        {
            Uri uri = new Uri($"http://not-a-real-url.com/{id}");
            return System.Web.HttpUtility.ParseQueryString(uri.Query);
        }
    }
}
