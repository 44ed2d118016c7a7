using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using PELVAVIODocumentManagementSystem_Backend_Service.Models.DocumentManageement;

namespace NorveLin.Interfaces
{
    public interface IFileManagerLeaveManagement
    {
        Task<FilesFolderListDTO> GetFolderById(int? unitId, int? userId, int fileId);
        Task<byte[]> ConvertFormFileToArray(IFormFile file);
        Task<string> GetFileUrl(int fileId);
        /// <summary>
        /// Stores the file in the unit's "LeaveManagement" folder, created on first use.
        /// </summary>
        Task<(int? folderId, int? fileId)> UploadFile(IFormFile image, int unitId, int userId);
    }
}
