/*
 * Fetches a stored report layout by id and turns it into an XtraReport for DevExpress's
 * asynchronous report provider. The layout bytes are read first, and a null result returns null
 * before any user lookup. The user is then read from the request's HttpContext items under "User",
 * and the id is stripped of its query string before the designer and unit checks.
 */
using DevExpress.XtraReports.Services;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Interfaces.User;

namespace SynoRel.Services.Common.Reports
{
    public class DocumentReportProviderAsync : IReportProviderAsync
    {
        private readonly IUserService _authUserService;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

        private readonly ReportStorageWebExtension _reportStorageWebExtension;

        public DocumentReportProviderAsync(IUserService authUserService,
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ReportStorageWebExtension reportStorageWebExtension) {
            _authUserService = authUserService;
            _httpContextAccessor = httpContextAccessor;
            this._reportStorageWebExtension = reportStorageWebExtension;
        }
        /// <summary>
        /// Storage receives the id with any query string still attached; it is trimmed only after
        /// the layout is loaded.
        /// </summary>
        public async Task<XtraReport> GetReportAsync(string id, ReportProviderContext context)
        {
            byte[] downloadedReportLayout = await this._reportStorageWebExtension.GetDataAsync(id);
            if (downloadedReportLayout == null)
            {
                // Handle the case where data retrieval fails
                return null;
            }

            _httpContextAccessor.HttpContext.Items.TryGetValue("User", out var userObj);
            UserDTO user = userObj as UserDTO;
            // A user with no unit gets 0, which skips the unit branch below.
            int unitId = user.UnitId ?? 0;
            
            int userId = user.Id;
            int languageId = await _authUserService.GetUserLanguageIdAsync(userId);
            id=  RemoveQueryStringsFromReportId(id);
            using (MemoryStream ms = new MemoryStream(downloadedReportLayout))
            {

                var report = XtraReport.FromXmlStream(ms, true);
                if (!id.Contains("Designer"))
                {
                    if (unitId > 0)
                    {
                        var documentType = GetDocumentType(id);
                    }
                }
                return report;

            }
        }

        private static string GetDocumentType(string id)
        {
            // Returns the text before the first slash, so "Invoice/Print" gives "Invoice"; an id
            // with no slash comes back whole.
            return id.Split("/")[0];
        }
        private static string  RemoveQueryStringsFromReportId(string id) {
            // Drops everything from the first "?", so "Invoice/Print?x=1" becomes "Invoice/Print".
            if(id.Contains("?"))
                id=  id.Split("?")[0];
            return id;
        }


      
        private System.Collections.Specialized.NameValueCollection GetQueryStringParams(string id)
        {
            // The id is appended to an absolute base so Uri can isolate its query part;
            // "Invoice?x=1&y=2" yields x=1 and y=2.
            return System.Web.HttpUtility.ParseQueryString(new Uri("http://not-a-real-url.com/"+id).Query);
        }

        

       
    }

}
