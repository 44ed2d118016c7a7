using System.Text;
using DevExpress.XtraReports.Services;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorveLin.Interfaces;
using NorveLin.Interfaces.Common.Reports;
using NorveLin.Services;
using NorveLin.Services.Common.Reports;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOAuthenticatorDB.Models.ContextGeneral;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Interfaces.User;
using PELVAVIOAuthService.Services;
using PELVAVIODocumentManagementSystem_Backend.Interfaces;
using PELVAVIODocumentManagementSystem_Backend.Services;

namespace NorveLin.Tests;

/// <summary>Jobs 21 (leave documents) and 22 (report layouts).</summary>
public class DocumentsAndReportsTests : ServiceTestBase
{
    /// <summary>
    /// As a field initializer this is assigned before the base constructor runs, so Settings sees
    /// it whenever it is read.
    /// </summary>
    private readonly string _storageFolder = Path.Combine(Path.GetTempPath(), "norvelin-documents-" + Guid.NewGuid());
    private readonly string _designerUrl;

    public DocumentsAndReportsTests()
    {
        var db = Get<AuthApplicationDbContext>();
        var timeOff = new AuthDynamicReportType { Name = "Time off", ResourceName = "HrTimeOff" };
        var request = new AuthDynamicReportType { Name = "Request", ResourceName = "HrTimeOffRequest", Parent = timeOff };
        db.AddRange(timeOff, request, new AuthDynamicReportType { Name = "Payroll", ResourceName = "PayrollReport" },
            new AuthDynamicReportType { Name = "Cash book", ResourceName = "CashBookJournalReport" });
        db.Users.Add(new User { Id = 7, LanguageId = 2 });
        db.SaveChanges();
        // Request's id is known only after SaveChanges. The URL takes the form
        // Designer/HrTimeOffRequest/2 when that id is 2.
        _designerUrl = $"Designer/HrTimeOffRequest/{request.Id}";
    }

    protected override Dictionary<string, string?> Settings => new(base.Settings) { ["DocumentManagement:StorageFolder"] = _storageFolder };

    /// <summary>
    /// Id 7 matches the Users row seeded above.
    /// </summary>
    private void SignIn(int? unitId) =>
        Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Items = { ["User"] = new UserDTO { Id = 7, UnitId = unitId } } };

    /// <summary>
    /// The report has one band holding the label lblTitle, which Title reads back out of stored
    /// layout bytes.
    /// </summary>
    private static XtraReport Report(string title)
    {
        var band = new XRControl { Name = "Detail" };
        band.Controls.Add(new XRLabel { Name = "lblTitle", Text = title });
        var report = new XtraReport();
        report.Controls.Add(band);
        return report;
    }

    /// <summary>
    /// The label is searched for through the whole control tree. The result is null when there is
    /// no such label, as with an empty layout.
    /// </summary>
    private static string? Title(byte[] layout) =>
        (XtraReport.FromXmlStream(new MemoryStream(layout), true).FindControl("lblTitle", true) as XRLabel)?.Text;

    [Fact]
    public async Task UploadFile_CreatesUnitFolderOnce_AndFileUrlGivesStoredBytes()
    {
        var files = Get<IFileManagerLeaveManagement>();
        var bytes = Encoding.UTF8.GetBytes("medical certificate");
        IFormFile form = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "certificate.pdf")
            { Headers = new HeaderDictionary(), ContentType = "application/pdf" };

        // Unit 3 uploads twice and unit 4 once, all by user 7.
        var first = await files.UploadFile(form, 3, 7);
        var second = await Get<IFileManagerLeaveManagement>().UploadFile(form, 3, 7);
        var otherUnit = await files.UploadFile(form, 4, 7);

        Assert.Equal(first.folderId, second.folderId);
        Assert.NotEqual(first.folderId, otherUnit.folderId);
        // The unit's folder is named LeaveManagement and lists both of unit 3's files in upload
        // order.
        var folder = await files.GetFolderById(3, 7, second.folderId!.Value);
        Assert.Equal("LeaveManagement", folder.Name);
        Assert.Equal(new[] { first.fileId, second.fileId }, folder.Files.Select(x => (int?)x.Id));
        var url = await files.GetFileUrl(second.fileId!.Value);
        // The download URL is a file URI, and its LocalPath reads back the exact uploaded bytes.
        Assert.Equal(bytes, File.ReadAllBytes(new Uri(url).LocalPath));
    }

    [Fact]
    public async Task DesignerLayout_SavedThenLoaded_GivesLabelText()
    {
        SignIn(3);
        // GetUrls gives a single entry: Request, the only seeded type with a parent.
        var urls = Get<ReportStorageWebExtension>().GetUrls();

        await Get<ReportStorageWebExtension>().SetDataAsync(Report("Cerere de concediu"), urls.Keys.Single());
        var report = await Get<IReportProviderAsync>().GetReportAsync(_designerUrl, new ReportProviderContext());

        // The entry's name is the type name followed by its parent's name in brackets, and saving
        // added no further key.
        Assert.Equal(new Dictionary<string, string> { [_designerUrl] = "Request [Time off]" }, urls);
        Assert.Equal("Cerere de concediu", (report.FindControl("lblTitle", true) as XRLabel)?.Text);
    }

    [Fact]
    public async Task UnitLayout_FallsBackToShared_AndSecondSaveReplacesUnitRow()
    {
        var db = Get<AuthApplicationDbContext>();
        using var shared = new MemoryStream();
        Report("Shared").SaveLayoutToXml(shared);
        // A row with no UnitId is the shared layout of the Request type.
        db.AuthDynamicReports.Add(new AuthDynamicReport { TypeId = db.AuthDynamicReportTypes.Single(x => x.ResourceName == "HrTimeOffRequest").Id, LayoutData = shared.ToArray() });
        db.SaveChanges();
        SignIn(3);

        // Unit 3 has no row of its own, so the shared layout is returned.
        Assert.Equal("Shared", Title(await Get<ReportStorageWebExtension>().GetDataAsync(_designerUrl)));
        await Get<ReportStorageWebExtension>().SetDataAsync(Report("First"), _designerUrl);
        await Get<ReportStorageWebExtension>().SetDataAsync(Report("Second"), _designerUrl);
        Assert.Equal("Second", Title(await Get<ReportStorageWebExtension>().GetDataAsync(_designerUrl)));
        // Two saves leave a single unit-3 row, holding the second layout.
        Assert.Equal(1, Get<AuthApplicationDbContext>().AuthDynamicReports.Count(x => x.UnitId == 3));
        SignIn(4);
        // Unit 4 also falls back to the shared layout, this time reached by the bare resource name
        // instead of the designer URL.
        Assert.Equal("Shared", Title(await Get<ReportStorageWebExtension>().GetDataAsync("HrTimeOffRequest")));
        Assert.Null(Title(await Get<ReportStorageWebExtension>().GetDataAsync("CashBookJournalReport"))); // no layout stored: the empty one
        SignIn(null);
        // With no unit signed in, a report is still produced.
        Assert.NotNull(await Get<IReportProviderAsync>().GetReportAsync(_designerUrl, new ReportProviderContext()));
    }

    [Fact]
    public async Task UnknownReportType_Throws()
    {
        SignIn(3);
        // A resource name that matches no seeded type throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Get<ReportStorageWebExtension>().GetDataAsync("Designer/HrUnknown/1"));
    }

    public override void Dispose()
    {
        base.Dispose();
        // A test that uploads nothing never creates the folder, so existence is checked first. The
        // recursive delete removes the stored files along with it.
        if (Directory.Exists(_storageFolder))
        {
            Directory.Delete(_storageFolder, true);
        }
    }
}
