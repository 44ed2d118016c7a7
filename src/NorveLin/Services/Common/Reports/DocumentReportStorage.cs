/*
 * Stores report layouts as XML bytes in the AuthDynamicReports table, one row per report type and
 * unit, for the DevExpress web report designer and viewer. Reads turn a URL segment into a report
 * type through GetReportTypeFromUrl, prefer the current unit's row, and fall back to the shared
 * row whose UnitId is null; invoice layouts come through IDTOService instead. Writes go to the
 * current unit's row and add it if absent. Reads and writes take the user from
 * HttpContext.Items["User"], and GetDataAsync returns an empty report layout when nothing is
 * found.
 */
using DevExpress.XtraReports.Web.Extensions;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models;
using NorveLin.Interfaces.Common.Reports;
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;
using PELVAVIOAuthenticatorDB.Models.User;

namespace NorveLin.Services.Common.Reports
{
    public class DocumentReportStorage : ReportStorageWebExtension
    {
        private IHttpContextAccessor contextAccessor;
        private IAuthApplicationDbContext authDbContext;
        private readonly IDTOService _dtoService;

        public Dictionary<string, XtraReport> Reports;

        public DocumentReportStorage(
                                     IHttpContextAccessor contextAccessor,
                                     IAuthApplicationDbContext authDbContext,
                                     IDTOService dtoService
                                    )
        {
            this.contextAccessor = contextAccessor;
            this.authDbContext = authDbContext;
            this._dtoService = dtoService;
            Reports = new Dictionary<string, XtraReport>();
        }

        public override async Task<byte[]> GetDataAsync(string url)
        {
            contextAccessor.HttpContext.Items.TryGetValue("User", out var currentContext);
            var user = currentContext as UserDTO;
            // UnitId is nullable; a null unit makes the comparison below false, so such users get
            // the empty layout.
            var unitId = user.UnitId;
            if (unitId > 0)
            {
                // Designer URLs come from GetUrls as "Designer/<ResourceName>/<Id>", so segment 1
                // names the report type; the trailing id plays no part in the lookup.
                if (url.Contains("Designer"))
                {
                    string reportType = url.Split("/")[1];
                    int typeId = GetReportTypeFromUrl(reportType);
                    var reportLayout = await authDbContext.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId);

                    if (reportLayout == null)
                    {
                        // When this unit has no layout, the shared layout stored with a null
                        // UnitId is used.
                        reportLayout = await authDbContext.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == null);
                    }

                    if (reportLayout != null)
                    {
                        using var s = new MemoryStream(reportLayout.LayoutData);
                        return s.ToArray();
                    }
                }
                else
                {
                    // Viewer URLs start with the report id, e.g. for "IncomingInvoice/42" it is
                    // "IncomingInvoice", and 42 is the parameter read below.
                    string reportId = url.Split("/")[0];

                    byte[] layoutData = null;
                    if (reportId.Contains("IncomingInvoice"))
                    {
                        // The second segment must be a number: a non-numeric value makes
                        // Convert.ToInt64 throw, and a URL without a slash throws on the index.
                        long param = Convert.ToInt64(url.Split("/")[1]);
                        // The unit-specific invoice layout is tried first, then the one looked up
                        // with a null unit.
                        layoutData = await _dtoService.GetReportLayout(user.UnitId, param);
                        if (layoutData == null)
                        {
                            layoutData = await _dtoService.GetReportLayout(null, param);
                        }
                    }
                    else
                    {
                        // Throws ArgumentException when no report type has this name.
                        int typeId = GetReportTypeFromUrl(reportId);
                        layoutData = (await authDbContext.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId))?.LayoutData;

                        if (layoutData == null)
                        {
                            layoutData = (await authDbContext.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == null))?.LayoutData;
                        }
                    }

                    // Journal reports are reloaded and saved again so the title label can be
                    // changed per journal; the label is looked up recursively through nested
                    // bands. If neither lookup found a layout, the empty layout below is returned.
                    if (reportId.Contains("JournalReport") && layoutData != null)
                    {
                        using var fs = new MemoryStream(layoutData);
                        var report = new XtraReport();
                        report.LoadLayout(fs);
                        var lblTitle = report.FindControl("lblTitle", true) as XRLabel;

                        // The title depends on substrings of the whole URL; if both matched, the
                        // bank text, set second, would win. Without a lblTitle anywhere in the
                        // layout, the report is saved back unchanged.
                        if (url.Contains("CashBook") && lblTitle != null)
                        {
                            lblTitle.Text = "Registru de casă";
                        }
                        if (url.Contains("BankJournal") && lblTitle != null)
                        {
                            lblTitle.Text = "Jurnal de bancă";
                        }
                        using var ms = new MemoryStream();
                        report.SaveLayoutToXml(ms);
                        return ms.ToArray();
                    }
                    else if (reportId.Contains("PayrollReport"))
                    {
                        if (layoutData != null)
                        {
                            using var ms = new MemoryStream(layoutData);
                            return ms.ToArray();
                        }
                    }
                    else
                    {
                        if (layoutData != null)
                        {
                            using var ms = new MemoryStream(layoutData);
                            return ms.ToArray();
                        }
                    }
                }
            }

            // Reached for users without a positive unit, for Designer URLs with no stored layout,
            // and whenever no layout was found.
            using var emptyLayoutStream = new MemoryStream();
            var emptyReport = new XtraReport();
            emptyReport.SaveLayoutToXml(emptyLayoutStream);
            // ToArray gives only the written XML; GetBuffer's trailing zero bytes made it unloadable.
            return emptyLayoutStream.ToArray();
        }

        public override Dictionary<string, string> GetUrls()
        {
            // Single throws unless exactly one type is named HrTimeOff. Only its direct children
            // are listed, keyed as "Designer/<ResourceName>/<Id>" (the form GetDataAsync and
            // SetDataAsync parse) and labelled "Name [ParentName]".
            var reportParentType = authDbContext.AuthDynamicReportTypes.Single(x => x.ResourceName == "HrTimeOff");
            return authDbContext.AuthDynamicReportTypes.Include(x => x.Parent).Where(x => x.ParentId == reportParentType.Id).ToDictionary(x => "Designer" + "/" + x.ResourceName + "/" + x.Id.ToString(), y => y.Name + " [" + y.Parent?.Name + "]");
        }

        /// <summary>
        /// Throws ArgumentException when no type matches. When several types share a name, the
        /// first one the query returns is used.
        /// </summary>
        public int GetReportTypeFromUrl(string type)
        {
            // The id of the report type whose ResourceName is the name in the URL (as GetUrls writes it).
            return authDbContext.AuthDynamicReportTypes.Where(x => x.ResourceName == type).Select(x => (int?)x.Id).FirstOrDefault()
                ?? throw new ArgumentException("Report type not present in DocumentReportStorage");
        }

        /// <summary>
        /// Every URL is accepted, so no id is rejected here.
        /// </summary>
        public override bool IsValidUrl(string url)
        {
            return true;
        }

        /// <summary>
        /// Saves the new report like any edit, under its default URL, and returns that URL
        /// unchanged as the report's URL.
        /// </summary>
        public override async Task<string> SetNewDataAsync(XtraReport report, string defaultUrl)
        {

            await SetDataAsync(report, defaultUrl);
            return defaultUrl;

        }

        /// <summary>
        /// Saving is allowed for every URL; SetDataAsync itself decides whether anything is
        /// written.
        /// </summary>
        public override bool CanSetData(string url)
        {
            return true;
        }

        /// <summary>
        /// A missing HttpContext, a missing user entry or a value that is not a UserDTO each throws
        /// InvalidOperationException before anything is saved.
        /// </summary>
        public override async Task SetDataAsync(XtraReport report, string url)
        {
            var httpContext = contextAccessor.HttpContext
                ?? throw new InvalidOperationException("HttpContext is not available");

            if (!httpContext.Items.TryGetValue("User", out var currentContext))
            {
                throw new InvalidOperationException("User not found in HttpContext.Items");
            }

            var user = currentContext as UserDTO
                ?? throw new InvalidOperationException("User object is not of type UserDTO");

            // Value throws InvalidOperationException for a user without a unit. A unit of zero or
            // less saves nothing and returns normally.
            var unitId = user.UnitId.Value;
            if (unitId > 0)
            {
                // A URL with a slash gives its second segment, and a bare type name is taken
                // whole, so "Designer/<ResourceName>/<Id>" gives <ResourceName>.
                string typeName = url.Split("/").Length > 1 ? url.Split("/")[1] : url;
                int typeId = GetReportTypeFromUrl(typeName);
                // Only this unit's row is matched, so the shared null-unit layout is never
                // overwritten. A unit's first save creates its own copy, which reads then prefer.
                var reportLayout = await authDbContext.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId);

                if (reportLayout != null)
                {
                    using var stream = new MemoryStream();
                    report.SaveLayoutToXml(stream);
                    // ToArray stores exactly the written XML; GetBuffer's trailing zero bytes made it unloadable.
                    reportLayout.LayoutData = stream.ToArray();
                    authDbContext.Instance.Entry(reportLayout).State = EntityState.Modified;
                    await authDbContext.Instance.SaveChangesAsync();
                }
                else
                {
                    // ReportName stores the type name taken from the URL.
                    reportLayout = new AuthDynamicReport { UnitId = unitId, TypeId = typeId, ReportName = typeName };
                    using (var stream = new MemoryStream())
                    {
                        report.SaveLayoutToXml(stream);
                        reportLayout.LayoutData = stream.ToArray();
                    }
                    authDbContext.Instance.Entry(reportLayout).State = EntityState.Added;
                    await authDbContext.Instance.SaveChangesAsync();
                }
            }
        }
    }
}
