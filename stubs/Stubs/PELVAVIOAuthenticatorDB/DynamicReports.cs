// Stand-in for the maker's PELVAVIOAuthenticatorDB report-layout rows (not served): the members
// that DocumentReportStorage reads and writes.
namespace PELVAVIOAuthenticatorDB.Models.ContextGeneral;

/// <summary>A stored report layout; UnitId null is the shared layout of its type.</summary>
public class AuthDynamicReport
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
    public int TypeId { get; set; }
    public string? ReportName { get; set; }
    public byte[] LayoutData { get; set; } = Array.Empty<byte>();
}

/// <summary>A report type; its children (ParentId) are the layouts the designer lists.</summary>
public class AuthDynamicReportType
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ResourceName { get; set; }
    public int? ParentId { get; set; }
    public AuthDynamicReportType? Parent { get; set; }
}
