/*
 * Loads and saves DevExpress report layouts for the web report designer and viewer, addressing
 * each layout by a url string of slash-separated segments. The current user's unit comes from
 * HttpContext.Items["User"]. Layouts are read from AuthDynamicReports by report type and unit,
 * falling back to the row with a null UnitId; invoice layouts come from IDTOService with the same
 * fallback. GetUrls builds the "Designer/{ResourceName}/{Id}" urls that GetDataAsync and
 * SetDataAsync split back apart, and GetReportTypeFromUrl maps the ResourceName segment to a type
 * id. Saving only ever writes a row for the user's own unit, updating it or inserting a new one.
 */
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;
using PELVAVIOAuthenticatorDB.Models.User;
using SynoRel.Interfaces.Common.Reports;

namespace SynoRel.Services.Common.Reports
{
    public class DocumentReportStorage : ReportStorageWebExtension
    {
        private IHttpContextAccessor _ctx;
        private IAuthApplicationDbContext _authDb;
        private IDTOService _dtoService;
        public Dictionary<string, XtraReport> Reports;
        public DocumentReportStorage(IHttpContextAccessor contextAccessor, IAuthApplicationDbContext authDbContext, IDTOService dtoService)
        {
            _ctx = contextAccessor;
            _authDb = authDbContext;
            _dtoService = dtoService;
            Reports = new Dictionary<string, XtraReport>();

        }
        #region ReportStorage

        /// <summary>
        /// Handles two url forms: designer urls such as "Designer/HrLeave/7", where segment 1 names
        /// the type, and viewer urls, where segment 0 names the type and, for invoices, segment 1
        /// holds the record id.
        /// </summary>
        public override async Task<byte[]> GetDataAsync(string url)
        {
            object userObj;
            _ctx.HttpContext.Items.TryGetValue("User", out userObj);
            UserDTO userDto = userObj as UserDTO;

            int? unitId = userDto.UnitId;
            // A lifted comparison: a null UnitId compares false, so users with no unit or a unit
            // of 0 or less get the empty layout at the end.
            if (unitId > 0)
            {
                if (url.Contains("Designer"))
                {
                    int typeId = GetReportTypeFromUrl(url.Split("/")[1]);
                    AuthDynamicReport? report = await _authDb.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId);
                    if (report == null)
                    {
                        // No layout exists for this unit, so the shared default row, the one with
                        // a null UnitId, is used instead.
                        report = await _authDb.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == null);
                    }
                    if (report != null)
                    {
                        // Returns a new array copied from the stored bytes rather than the
                        // entity's own array.
                        using (var ms = new MemoryStream(report.LayoutData))
                        {
                            return ms.ToArray();
                        }
                    }
                }
                else
                {
                    string typeName = url.Split("/")[0];
                    byte[]? layoutData = null;

                    if (typeName.Contains("IncomingInvoice"))
                    {
                        // Segment 1 must parse as a long, so "IncomingInvoice/42" gives id 42; a
                        // non-numeric segment makes Convert.ToInt64 throw.
                        long id = Convert.ToInt64(url.Split("/")[1]);
                        layoutData = await _dtoService.GetReportLayout(unitId, id);
                        if (layoutData == null)
                        {
                            // Same fallback order as the database branch: the unit's own layout
                            // first, then the one for a null unit.
                            layoutData = await _dtoService.GetReportLayout(null, id);
                        }
                    }
                    else
                    {
                        int typeId = GetReportTypeFromUrl(typeName);
                        AuthDynamicReport? report = await _authDb.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId);
                        layoutData = report?.LayoutData;
                        
                        if (layoutData == null)
                        {
                            report = await _authDb.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == null);
                            layoutData = report?.LayoutData;
                        }
                    }


                    // Journal layouts are shared and retitled per url, so "JournalReport/CashBook"
                    // loads the stored layout and changes only lblTitle. The checks test the whole
                    // url, so a url containing both words ends with the bank title.
                    if (typeName.Contains("JournalReport") && layoutData != null)
                    {
                        using (MemoryStream ms = new MemoryStream(layoutData))
                        {
                            XtraReport r = new XtraReport();
                            r.LoadLayout(ms);
                            // Searches nested controls; if no label named lblTitle exists, the
                            // title keeps its stored text.
                            XRLabel? lblTitle = r.FindControl("lblTitle", true) as XRLabel;
                            if (url.Contains("CashBook") && lblTitle != null)
                                lblTitle.Text = "Registru de casă";
                            if (url.Contains("BankJournal") && lblTitle != null)
                                lblTitle.Text = "Jurnal de bancă";

                            // The edited report is serialized again, so the caller receives the
                            // retitled XML instead of the stored bytes.
                            using (MemoryStream ms2 = new MemoryStream())
                            {
                                r.SaveLayoutToXml(ms2);
                                return ms2.ToArray();
                            }
                        }
                    }


                    // Every other type is returned byte for byte as stored.
                    if (layoutData != null)
                        using (MemoryStream ms = new MemoryStream(layoutData))
                        {
                            return ms.ToArray();
                        }
                }

            }
            
            // Empty-report layout used when no stored layout applies. ToArray gives only the
            // written XML.
            using (MemoryStream ms = new MemoryStream())
            {
                new XtraReport().SaveLayoutToXml(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Single throws unless exactly one type has ResourceName "HrTimeOff". Each child type
        /// becomes a key such as "Designer/HrLeave/7", displayed as "Name [ParentName]".
        /// </summary>
        public override Dictionary<string, string> GetUrls()
        {
            AuthDynamicReportType reportParentType = _authDb.AuthDynamicReportTypes.Single(x => x.ResourceName == "HrTimeOff");

            Dictionary<string, string> values = _authDb.AuthDynamicReportTypes
                                                        .Include(x => x.Parent)
                                                        .Where(x => x.ParentId == reportParentType.Id).ToDictionary(
                                                                x => "Designer/" + x.ResourceName + "/" + x.Id.ToString(),
                                                                y => y.Name + " [" + y.Parent?.Name + "]");

            return values;
        }

        /// <summary>
        /// Casting Id to int? makes a missing type come back as null rather than 0, so the ?? can
        /// throw an ArgumentException instead of handing type 0 to the queries.
        /// </summary>
        public int GetReportTypeFromUrl(string type)
        {
            // The id of the report type whose ResourceName is the name in the url (as GetUrls writes it).
            return _authDb.AuthDynamicReportTypes.Where(x => x.ResourceName == type).Select(x => (int?)x.Id).FirstOrDefault()
                ?? throw new ArgumentException("Report type not present in DocumentReportStorage");
        }
        /// <summary>
        /// Every url is accepted here. An unknown type only fails later, when GetReportTypeFromUrl
        /// throws.
        /// </summary>
        public override bool IsValidUrl(string url)
        {
            return true;
        }

        /// <summary>
        /// The new report is stored under the url the designer proposed, and that same url is
        /// returned as its address.
        /// </summary>
        public override async Task<string> SetNewDataAsync(XtraReport report, string defaultUrl)
        {
            await SetDataAsync(report, defaultUrl);
            return defaultUrl;
        }

        /// <summary>
        /// Saving is allowed for every url; SetDataAsync decides whether anything is actually
        /// written.
        /// </summary>
        public override bool CanSetData(string url)
        {
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no HttpContext or no UserDTO in it, and
        /// writes nothing for a unit of 0 or less.
        /// </summary>
        public override async Task SetDataAsync(XtraReport report, string url)
        {

            HttpContext? context = _ctx.HttpContext;
            if (context == null)
            {
                throw new InvalidOperationException("HttpContext is not available");
            }
            object userObj;
            if (!context.Items.TryGetValue("User", out userObj))
            {
                throw new InvalidOperationException("User not found in HttpContext.Items");
            }
            UserDTO? userDto = userObj as UserDTO;
            if (userDto == null)
            {
                throw new InvalidOperationException("User object is not of type UserDTO");
            }
            // Nullable.Value throws InvalidOperationException when the user has no unit.
            int unitId = userDto.UnitId.Value;
            if (unitId > 0)
            {
                // "Designer/HrLeave/7" yields "HrLeave", and a bare "HrLeave" is used whole, so
                // both designer urls and plain type names resolve.
                string typeName = url.Split("/").Length > 1 ?  url.Split("/")[1] : url;
                int typeId = GetReportTypeFromUrl(typeName);
                // Only the unit's own row is looked up, so the shared null-unit default is never
                // overwritten; a first save creates a copy for the unit.
                AuthDynamicReport? rpReport = await _authDb.AuthDynamicReports.FirstOrDefaultAsync(x => x.TypeId == typeId && x.UnitId == unitId);
                if (rpReport != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        report.SaveLayoutToXml(ms);
                        // ToArray stores exactly the written XML.
                        rpReport.LayoutData = ms.ToArray();
                    }
                    // Marks the whole entity as modified so SaveChangesAsync writes the new
                    // LayoutData.
                    _authDb.Instance.Entry(rpReport).State = EntityState.Modified;
                    await _authDb.Instance.SaveChangesAsync();
                }
                else
                {
                    // The new row records the type name from the url as its ReportName.
                    rpReport = new AuthDynamicReport()
                    {
                        UnitId = unitId,
                        TypeId = typeId,
                        ReportName = typeName
                    };
                        using (MemoryStream ms = new MemoryStream())
                        {
                            report.SaveLayoutToXml(ms);
                            rpReport.LayoutData = ms.ToArray();
                        }
                    _authDb.Instance.Entry(rpReport).State = EntityState.Added;
                    await _authDb.Instance.SaveChangesAsync();
                }
            }

        }

        #endregion ReportStorage

    }
}
