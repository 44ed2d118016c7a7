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
using Xunit;

namespace NorveLin.Tests;

/// <summary>Jobs 21 (leave documents) and 22 (report layouts), composed as the web host does.</summary>
public class DocumentsAndReportsTests : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly string _storageFolder = Path.Combine(Path.GetTempPath(), "norvelin-documents-" + Guid.NewGuid());
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;
    private readonly string _designerUrl;

    public DocumentsAndReportsTests()
    {
        _connection.Open();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DocumentManagement:StorageFolder"] = _storageFolder })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        services.AddDbContext<AuthApplicationDbContext>(o => o.UseSqlite(_connection));
        services.AddScoped<IAuthApplicationDbContext>(sp => sp.GetRequiredService<AuthApplicationDbContext>());
        services.AddScoped<IUserService, UserService>();
        services.AddSingleton<IDocumentManagementServices, DocumentManagementServices>();
        // The registrations as DI_Root makes them.
        services.AddScoped<IFileManagerLeaveManagement, FileManagerLeaveManagement>();
        services.AddScoped<IDTOService, DTOService>();
        services.AddScoped<ReportStorageWebExtension, DocumentReportStorage>();
        services.AddScoped<IReportProviderAsync, DocumentReportProviderAsync>();
        _provider = services.BuildServiceProvider();
        _scope = _provider.CreateScope();

        var db = _scope.ServiceProvider.GetRequiredService<AuthApplicationDbContext>();
        db.Database.EnsureCreated();
        var timeOff = new AuthDynamicReportType { Name = "Time off", ResourceName = "HrTimeOff" };
        var request = new AuthDynamicReportType { Name = "Request", ResourceName = "HrTimeOffRequest", Parent = timeOff };
        db.AddRange(timeOff, request, new AuthDynamicReportType { Name = "Payroll", ResourceName = "PayrollReport" });
        db.Users.Add(new User { Id = 7, LanguageId = 2 });
        db.SaveChanges();
        _designerUrl = $"Designer/HrTimeOffRequest/{request.Id}";
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    private void SignIn(int unitId) =>
        Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Items = { ["User"] = new UserDTO { Id = 7, UnitId = unitId } } };

    private static XtraReport Report(string title)
    {
        var band = new XRControl { Name = "Detail" };
        band.Controls.Add(new XRLabel { Name = "lblTitle", Text = title });
        var report = new XtraReport();
        report.Controls.Add(band);
        return report;
    }

    private static string? Title(byte[] layout) =>
        (XtraReport.FromXmlStream(new MemoryStream(layout), true).FindControl("lblTitle", true) as XRLabel)?.Text;

    [Fact]
    public async Task UploadFile_CreatesUnitFolderOnce_AndFileUrlGivesStoredBytes()
    {
        var files = Get<IFileManagerLeaveManagement>();
        var bytes = Encoding.UTF8.GetBytes("medical certificate");
        IFormFile form = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "certificate.pdf")
            { Headers = new HeaderDictionary(), ContentType = "application/pdf" };

        var first = await files.UploadFile(form, 3, 7);
        var second = await files.UploadFile(form, 3, 7);
        var otherUnit = await files.UploadFile(form, 4, 7);

        Assert.Equal(first.folderId, second.folderId);
        Assert.NotEqual(first.folderId, otherUnit.folderId);
        var folder = await files.GetFolderById(3, 7, second.folderId!.Value);
        Assert.Equal("LeaveManagement", folder.Name);
        Assert.Equal(new[] { first.fileId, second.fileId }, folder.Files.Select(x => (int?)x.Id));
        var url = await files.GetFileUrl(second.fileId!.Value);
        Assert.Equal(bytes, File.ReadAllBytes(new Uri(url).LocalPath));
    }

    [Fact]
    public async Task DesignerLayout_SavedThenLoaded_GivesLabelText()
    {
        SignIn(3);
        var storage = Get<ReportStorageWebExtension>();

        var urls = storage.GetUrls();
        await storage.SetDataAsync(Report("Cerere de concediu"), urls.Keys.Single());
        var report = await Get<IReportProviderAsync>().GetReportAsync(_designerUrl, new ReportProviderContext());

        Assert.Equal(new Dictionary<string, string> { [_designerUrl] = "Request [Time off]" }, urls);
        Assert.Equal("Cerere de concediu", (report.FindControl("lblTitle", true) as XRLabel)?.Text);
    }

    [Fact]
    public async Task UnitLayout_FallsBackToShared_AndSecondSaveReplacesUnitRow()
    {
        var db = Get<AuthApplicationDbContext>();
        using var shared = new MemoryStream();
        Report("Shared").SaveLayoutToXml(shared);
        db.AuthDynamicReports.Add(new AuthDynamicReport { TypeId = db.AuthDynamicReportTypes.Single(x => x.ResourceName == "HrTimeOffRequest").Id, LayoutData = shared.ToArray() });
        db.SaveChanges();
        SignIn(3);
        var storage = Get<ReportStorageWebExtension>();

        Assert.Equal("Shared", Title(await storage.GetDataAsync(_designerUrl)));
        await storage.SetDataAsync(Report("First"), _designerUrl);
        await storage.SetDataAsync(Report("Second"), _designerUrl);
        Assert.Equal("Second", Title(await storage.GetDataAsync(_designerUrl)));
        Assert.Equal(1, db.AuthDynamicReports.Count(x => x.UnitId == 3));
        SignIn(4);
        Assert.Equal("Shared", Title(await storage.GetDataAsync("HrTimeOffRequest")));
    }

    [Fact]
    public async Task UnknownReportType_Throws()
    {
        SignIn(3);
        await Assert.ThrowsAsync<ArgumentException>(() => Get<ReportStorageWebExtension>().GetDataAsync("Designer/HrUnknown/1"));
    }

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
        _connection.Dispose();
        if (Directory.Exists(_storageFolder))
        {
            Directory.Delete(_storageFolder, true);
        }
    }
}
