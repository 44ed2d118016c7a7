/*
 * Stores leave management files through a document management service, in a folder named by
 * CATEGORY_NAME under a unit's root. UploadFile buffers an IFormFile into a FormFileLikeDTO.
 * UploadFilesToAzure then resolves a category id and a folder id, creating the folder when needed,
 * and hands the list to the service, which returns the folder and file ids. GetFolderById and
 * GetFileUrl pass their calls straight through to the service.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIODocumentManagementSystem_Backend.Interfaces;
using PELVAVIODocumentManagementSystem_Backend.Models;
using PELVAVIODocumentManagementSystem_Backend_Service.Models.DocumentManageement;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public class FileManagerLeaveManagement : IFileManagerLeaveManagement
    {
        private IDocumentManagementServices _documentManagementServices;
        private const string CATEGORY_NAME = "LeaveManagement";
        public FileManagerLeaveManagement(
            IDocumentManagementServices documentManagementServices)
        {
            _documentManagementServices = documentManagementServices; 
        }

         /// <summary>
         /// Returns 0 as written; that value becomes the categoryId used for folder creation and
         /// upload.
         /// </summary>
         private async Task<int> GetLeaveManagementCategoryId(int unitId)
        {
            int categoryId = 0;

            return categoryId;
        }

        /// <summary>
        /// Returns 0 when the lookup gives null. When no entry is named exactly CATEGORY_NAME, it
        /// creates one and returns the new Id; otherwise it returns the first match's Id. Null
        /// entries are skipped through ?.
        /// </summary>
        private async Task<int> GetLeaveManagementFolder(int unitId, int categoryId)
        {
            var leaveManagementFolders = await _documentManagementServices.GetFoldersByNameFromRoot(unitId, CATEGORY_NAME);

            if (leaveManagementFolders is null)
            {
                return 0;
            }

            if (!leaveManagementFolders.Any(x => x?.Name == CATEGORY_NAME))
            {
                // The folder is created with a null first argument and with the category id
                // resolved beforehand.
                return (await _documentManagementServices.AddFolder(null, CATEGORY_NAME, unitId, categoryId)).Id;
            }

            return leaveManagementFolders.FirstOrDefault(x => x?.Name == CATEGORY_NAME)?.Id ?? 0;
        }

        public async Task<FilesFolderListDTO> GetFolderById(
            int? unitId,
            int? userId,
            int fileId)
        {
            // Only fileId reaches the service; unitId and userId are not passed on.
            return await _documentManagementServices.GetFolderById(fileId, true);
        }
       
        private async Task<(int? folderId, int? fileId)> UploadFilesToAzure(List<FormFileLikeDTO> files, int unitId, int userId)
        {
            var categoryId = await GetLeaveManagementCategoryId(unitId);
            // The category id is resolved first because folder creation takes it as an argument.
            var folderId = await GetLeaveManagementFolder(unitId, categoryId);
            return await _documentManagementServices.UploadFilesToAzure(folderId, userId, files, categoryId);
        }

        public async Task<byte[]> ConvertFormFileToArray(IFormFile file)
        {
            // The whole file is copied into memory, so its size is limited by available memory.
            using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        public async Task<string> GetFileUrl(int fileId)
        {
            return await _documentManagementServices.GetFileDownloadUrl(fileId);
        }

        public async Task<(int? folderId, int? fileId)> UploadFile(IFormFile image, int unitId, int userId)
        {
            List<FormFileLikeDTO> files = new List<FormFileLikeDTO>();

            var fileBytes = await ConvertFormFileToArray(image);
            // Length is taken from the copied byte count, matching FileBytes exactly.
            files.Add(new FormFileLikeDTO()
            {
                FileName = image.FileName,
                ContentType = image.ContentType,
                FileBytes = fileBytes,
                Length = fileBytes.Length,
                Name = image.Name,
            });

            return await UploadFilesToAzure(files, unitId, userId);
        }
    }
}
