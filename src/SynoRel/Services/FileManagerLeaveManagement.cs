/*
 * Stores uploaded leave-management files through a document management service. UploadFile copies
 * an IFormFile into memory and wraps it in a one-item FormFileLikeDTO list. It then passes the
 * list to UploadFilesToAzure, which resolves a category id and the "LeaveManagement" root folder
 * before calling the service's upload. That folder is created when the unit's root has no folder
 * of that name. GetFileUrl and GetFolderById return the service's results unchanged.
 */
using Microsoft.AspNetCore.Http;
using PELVAVIODocumentManagementSystem_Backend.Interfaces;
using PELVAVIODocumentManagementSystem_Backend.Models;
using PELVAVIODocumentManagementSystem_Backend_Service.Models.DocumentManageement;
using SynoRel.Interfaces;

namespace SynoRel.Services
{
    public class FileManagerLeaveManagement(
        IDocumentManagementServices documentManagementServices
    ) : IFileManagerLeaveManagement
    {
        /// <summary>
        /// The same name is used to search for the folder and to create it, so later uploads find
        /// the folder an earlier upload created.
        /// </summary>
        const string CATEGORY_NAME = "LeaveManagement";
        private readonly IDocumentManagementServices _documentManagementServices = documentManagementServices;

        private async Task<int> GetLeaveManagementCategoryId(int unitId)
        {
            return 0;
        }

        private async Task<int> GetLeaveManagementFolder(int unitId, int categoryId)
        {
            var folders = await _documentManagementServices.GetFoldersByNameFromRoot(
                unitId,
                CATEGORY_NAME
            );

            // A null folder list gives folder id 0 and creates nothing, and that 0 is then passed
            // on as the upload's folderId.
            if (folders == null)
            {
                return 0;
            }

            // The null-conditional tolerates null entries in the returned list.
            if (!folders.Any(x => x?.Name == CATEGORY_NAME))
            {
                var folder = await _documentManagementServices.AddFolder(
                    null,
                    CATEGORY_NAME,
                    unitId: unitId,
                    categoryId: categoryId
                );
                return folder.Id;
            }
            else
            {
                // When several folders share the name, the first one in the list is used.
                var folder = folders.FirstOrDefault(x => x?.Name == CATEGORY_NAME);
                return folder?.Id ?? 0;
            }
        }

        public async Task<FilesFolderListDTO> GetFolderById(
            int? unitId,
            int? userId,
            int fileId
        )
        {
            var ret = await _documentManagementServices.GetFolderById(fileId, true);
            return ret;
        }

        private async Task<(
            int? fileId,
            int? physicalStorageId
        )> UploadFilesToAzure(List<FormFileLikeDTO> files, int unitId, int userId)
        {
            var categoryId = await GetLeaveManagementCategoryId(unitId);
            var leaveManagementFolderId = await GetLeaveManagementFolder(unitId, categoryId);
            // The service's (fileId, physicalStorageId) tuple is returned as is.
            var file = await _documentManagementServices.UploadFilesToAzure(
                folderId: leaveManagementFolderId,
                userId: userId,
                files: files,
                categoryId: categoryId
            );
            return file;
        }

        public async Task<byte[]> ConvertFormFileToArray(IFormFile file)
        {
            // The whole file is buffered in memory before upload, so memory use grows with the
            // upload size.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }

        public async Task<string> GetFileUrl(int fileId)
        {
            var url = await _documentManagementServices.GetFileDownloadUrl(fileId);
            return url;
        }

        public async Task<(int? fileId, int? physicalStorageId)> UploadFile(
            IFormFile image,
            int unitId,
            int userId
        )
        {
            var files = new List<FormFileLikeDTO>();
            // Length is set from the copied byte count rather than read from the form file.
            var bytesArray = await ConvertFormFileToArray(image);

            files.Add(
                new FormFileLikeDTO
                {
                    FileName = image.FileName,
                    Name = image.Name,
                    FileBytes = bytesArray,
                    Length = bytesArray.Length,
                    ContentType = image.ContentType,
                }
            );

            var uploadedFile = await UploadFilesToAzure(files, unitId, userId);
            return uploadedFile;
        }
    }
}
