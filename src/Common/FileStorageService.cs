/*
 * Contract of the file-storage service, covering listing, lookup, creation, adding and overwriting
 * files, renaming, deleting and purging nodes, plus directory content views, file revisions and
 * per-node permissions. Nodes are addressed by numeric node id, by a list of path segments or by a
 * path string, each through its own overload. Most operations take a CmsRequestContext, and most
 * also take an EntityHelper. Overloads without the helper leave its choice to the implementation.
 * CacheCounter, DirectoryNodes and ResetCache appear here as on FileStorageDirectoryNodeCache, and
 * both interfaces extend ICacheControl.
 */
using System.Collections.Generic;
using System.IO;
using QuaraNo.Orm.Entities;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Activities;
using QuaraNo.Common.Caching;
using QuaraNo.Cms.FileStorage.Api.Nodes;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    /// <summary>
    /// Read-only result of a directory content request: the caller's access level, the child nodes
    /// as simple models, and AutoLoadMoreTemplateItemModel entries. Admin is nullable, so consumers
    /// must handle the unset case as well as true and false.
    /// </summary>
    public interface IFileStorageDirectoryInfoModel
    {
        bool? Admin { get; }

        FileStorageAccess Access
        {
            get;
        }

        List<SimpleFileStorageNodeModel> Content
        {
            get;
        }

        List<Html.AutoLoadMoreTemplateItemModel> Template
        {
            get;
        }
    }

    public interface FileStorageService : ICacheControl
    {
        string StorageRoot { get; }

        string StoragePath { get; }

        int CacheCounter { get; }
    
        FileStorageNodeContainer DirectoryNodes { get; }

        void ResetCache();

        List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext);

        List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext, uint? Id);

        /// <summary>
        /// Path overloads here take the path already split into segments, while GetNode takes it as
        /// a single string.
        /// </summary>
        List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path);

        FileStorageEntity GetFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, string filename);

        FileStorageEntity GetNode(EntityHelper entityHelper, CmsRequestContext requestContext, string path);

        /// <summary>
        /// The prefix is passed separately from the path, and the implementation decides how the
        /// two are joined.
        /// </summary>
        FileStorageEntity GetNode(EntityHelper entityHelper, CmsRequestContext requestContext, string pathPrefix, string path);

        FileStorageEntity GetDirectoryEntity(EntityHelper entityHelper, CmsRequestContext requestContext, uint? Id);

        FileStorageEntity GetDirectoryEntity(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path);
        
        FileStorageEntity CreateDirectory(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path);

        FileStorageEntity CreateDirectory(EntityHelper entityHelper, CmsRequestContext context, uint? FkNode, string name);

        FileStorageEntity GetFileEntity(EntityHelper entityHelper, CmsRequestContext requestContext, uint? Id);

        /// <summary>
        /// Unlike most members, this takes a non-nullable node id before the request context and
        /// reports its outcome as a bool instead of returning the entity.
        /// </summary>
        bool DeleteEntity(EntityHelper entityHelper, uint fkNode, CmsRequestContext requestContext);

        /// <summary>
        /// AddFile has four forms. One takes only a temporary upload and leaves the target
        /// directory to the implementation. Others give the directory by id or as an entity, or
        /// take an existing FileInfo with an explicit filename.
        /// </summary>
        FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, TempFileInfoActivity tempFile);

        FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, TempFileInfoActivity tempFile, uint FkDirectoryNode);

        FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, TempFileInfoActivity tempFile);
      
        FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, FileInfo file, string filename);

        FileStorageEntity OverwriteFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, TempFileInfoActivity tempFile);

        FileStorageEntity OverwriteFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, FileInfo file);

        IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, uint? FkNode);

        IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, EntityHelper entityHelper, uint? fkNode);

        /// <summary>
        /// The two shorter overloads leave addHierachy to the implementation, and the shortest also
        /// leaves the EntityHelper to it.
        /// </summary>
        IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, EntityHelper entityHelper, uint? fkNode, bool addHierachy);

        FileStorageEntity RenameNode(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, string name);

        /// <summary>
        /// Revisions and details take a non-nullable node id and return the lightweight
        /// SimpleFileStorageNodeModel instead of entities.
        /// </summary>
        List<SimpleFileStorageNodeModel> GetFileRevisions(EntityHelper entityHelper, CmsRequestContext context, uint FkNode);

        SimpleFileStorageNodeModel GetFileDetailModel(EntityHelper entityHelper, CmsRequestContext context, uint FkNode);

        bool Purge(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path);

        bool Purge(EntityHelper entityHelper, CmsRequestContext requestContext, uint? fkNode);

        List<SimpleFileStoragePermissionsViewModel> PermissionsOverview(CmsRequestContext requestContext, PermissionsAutoloadModel pager);

        SimpleFileStoragePermissionsViewModel PermissionsDetails(CmsRequestContext requestContext, SimpleFileStoragePermissionsModel model);
        SimpleFileStoragePermissionsViewModel PermissionsDetails(EntityHelper entityHelper, CmsRequestContext requestContext, SimpleFileStoragePermissionsModel model);

        SimpleFileStoragePermissionsViewModel PermissionsSave(CmsRequestContext requestContext, SimpleFileStoragePermissionsViewModel model);

        bool PermissionsDelete(CmsRequestContext requestContext, SimpleFileStoragePermissionsViewModel model);

        /// <summary>
        /// Returns a FileStorageAccess level for a node. Denied is 0 and Write (3) contains the
        /// Read bit (1), so a bitwise AND with Read succeeds for both Read and Write.
        /// </summary>
        FileStorageAccess ValidateAccess(CmsRequestContext requestContext, uint? fkNode);

        FileStorageFileModel AsFileStorageModel(FileStorageEntity fileEntity);

        /// <summary>
        /// These return FileInfo and DirectoryInfo objects. Creating such objects in .NET does not
        /// require the path to exist, so check Exists before reading.
        /// </summary>
        FileInfo GetProposedFileInfo(FileStorageEntity entity);

        FileInfo GetProposedFileInfo(SimpleFileStorageNodeModel fileNode);

        DirectoryInfo GetProposedDirectoryInfo(FileStorageEntity entity);
    }
}
