// Stand-in for the maker's document-management system DTOs (another product, not served): the
// members that FileManagerLeaveManagement sets and reads.
namespace PELVAVIODocumentManagementSystem_Backend.Models
{
    /// <summary>An uploaded file as bytes, with the form fields it came with.</summary>
    public class FormFileLikeDTO
    {
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
        public byte[] FileBytes { get; set; } = Array.Empty<byte>();
        public long Length { get; set; }
        public string? Name { get; set; }
    }
}

namespace PELVAVIODocumentManagementSystem_Backend_Service.Models.DocumentManageement
{
    /// <summary>A folder, with its files when asked for.</summary>
    public class FilesFolderListDTO
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public List<FileListDTO> Files { get; set; } = new();
    }

    public class FileListDTO
    {
        public int Id { get; set; }
        public string? FileName { get; set; }
    }
}
