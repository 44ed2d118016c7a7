// Stand-in for the maker's document-management system (another product, not served): the calls
// that FileManagerLeaveManagement makes. Folders and file records are kept in memory (register it
// as a singleton); file bytes are written under the folder named by the setting
// DocumentManagement:StorageFolder, and a file's download URL is that stored file's address.
using Microsoft.Extensions.Configuration;
using PELVAVIODocumentManagementSystem_Backend.Models;
using PELVAVIODocumentManagementSystem_Backend_Service.Models.DocumentManageement;

namespace PELVAVIODocumentManagementSystem_Backend.Interfaces
{
    public interface IDocumentManagementServices
    {
        /// <summary>The unit's folders, from the root down, whose name contains the name.</summary>
        Task<List<FilesFolderListDTO>> GetFoldersByNameFromRoot(int unitId, string name);

        Task<FilesFolderListDTO> AddFolder(int? parentId, string name, int unitId, int categoryId);

        /// <summary>The folder, with its files when includeFiles; null for an unknown id.</summary>
        Task<FilesFolderListDTO?> GetFolderById(int id, bool includeFiles);

        /// <summary>Stores the files in the folder; gives the folder id and the last file's id.</summary>
        Task<(int? folderId, int? fileId)> UploadFilesToAzure(int folderId, int userId, List<FormFileLikeDTO> files, int categoryId);

        Task<string> GetFileDownloadUrl(int fileId);
    }
}

namespace PELVAVIODocumentManagementSystem_Backend.Services
{
    using PELVAVIODocumentManagementSystem_Backend.Interfaces;

    public class DocumentManagementServices : IDocumentManagementServices
    {
        private record Folder(int Id, int? ParentId, string Name, int UnitId);
        private record StoredFile(int Id, int FolderId, string FileName, string Path);

        private readonly string _storageFolder;
        private readonly List<Folder> _folders = new();
        private readonly List<StoredFile> _files = new();
        private readonly object _lock = new();

        public DocumentManagementServices(IConfiguration configuration)
        {
            _storageFolder = configuration["DocumentManagement:StorageFolder"]
                ?? throw new InvalidOperationException("DocumentManagement:StorageFolder is not set");
        }

        public Task<List<FilesFolderListDTO>> GetFoldersByNameFromRoot(int unitId, string name)
        {
            lock (_lock)
            {
                var found = new List<FilesFolderListDTO>();
                var level = _folders.Where(x => x.UnitId == unitId && x.ParentId == null).ToList();
                while (level.Count > 0)
                {
                    found.AddRange(level.Where(x => x.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).Select(x => ToDTO(x, false)));
                    var ids = level.Select(x => x.Id).ToHashSet();
                    level = _folders.Where(x => x.ParentId != null && ids.Contains(x.ParentId.Value)).ToList();
                }
                return Task.FromResult(found);
            }
        }

        public Task<FilesFolderListDTO> AddFolder(int? parentId, string name, int unitId, int categoryId)
        {
            lock (_lock)
            {
                var folder = new Folder(_folders.Count + 1, parentId, name, unitId);
                _folders.Add(folder);
                return Task.FromResult(ToDTO(folder, false));
            }
        }

        public Task<FilesFolderListDTO?> GetFolderById(int id, bool includeFiles)
        {
            lock (_lock)
            {
                var folder = _folders.FirstOrDefault(x => x.Id == id);
                return Task.FromResult(folder == null ? null : ToDTO(folder, includeFiles));
            }
        }

        public async Task<(int? folderId, int? fileId)> UploadFilesToAzure(int folderId, int userId, List<FormFileLikeDTO> files, int categoryId)
        {
            lock (_lock)
            {
                if (!_folders.Any(x => x.Id == folderId))
                {
                    throw new ArgumentException($"Folder {folderId} not found");
                }
            }
            int? fileId = null;
            foreach (var file in files)
            {
                var directory = Path.Combine(_storageFolder, folderId.ToString());
                Directory.CreateDirectory(directory);
                StoredFile stored;
                lock (_lock)
                {
                    int id = _files.Count + 1;
                    stored = new StoredFile(id, folderId, file.FileName ?? "", Path.GetFullPath(Path.Combine(directory, $"{id}_{Path.GetFileName(file.FileName)}")));
                    _files.Add(stored);
                }
                await File.WriteAllBytesAsync(stored.Path, file.FileBytes);
                fileId = stored.Id;
            }
            return (folderId, fileId);
        }

        public Task<string> GetFileDownloadUrl(int fileId)
        {
            lock (_lock)
            {
                var file = _files.FirstOrDefault(x => x.Id == fileId)
                    ?? throw new ArgumentException($"File {fileId} not found");
                return Task.FromResult(new Uri(file.Path).AbsoluteUri);
            }
        }

        private FilesFolderListDTO ToDTO(Folder folder, bool includeFiles)
        {
            return new FilesFolderListDTO
            {
                Id = folder.Id,
                Name = folder.Name,
                Files = includeFiles
                    ? _files.Where(x => x.FolderId == folder.Id).Select(x => new FileListDTO { Id = x.Id, FileName = x.FileName }).ToList()
                    : new List<FileListDTO>()
            };
        }
    }
}
