/*
 * Keeps a tree of folders and files as database rows and stores each file's content on disk under
 * the storage root and storage path, in a folder per file id with one file per revision. Read
 * calls check access first. The system account and system or super admins always get write access;
 * other users are resolved through the cached directory-node container. Write calls check write
 * access and save rows through the caller's EntityHelper. Disk moves, copies, cache resets and
 * broker messages are hooked to commit when a transaction is open. Uploads run under a per-id lock
 * and either replace the current file, optionally keeping the old row as history, or store a new
 * one. Deletes mark rows recursively, and purges remove marked rows and queue their disk folders
 * for removal after commit. Folder permission entries are listed, saved and deleted behind the
 * same write checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Exceptions;
using QuaraNo.Cms.FileStorage.Api.Extensions;
using QuaraNo.Cms.FileStorage.Api.Nodes;
using QuaraNo.Cms.Mimetype;
using QuaraNo.Cms.Session;
using QuaraNo.Cms.TrackMutations;
using QuaraNo.Common.Caching;
using QuaraNo.Common.Collections.List;
using QuaraNo.Common.IO;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.Mimetype;
using QuaraNo.Common.Threading;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Operator;

namespace QuaraNo.Cms.FileStorage.Api.Common;

/// <summary>
/// T is the projection model used for directory listings and file details. ResetCache and
/// CacheCounter only forward to the directory node cache.
/// </summary>
public class FileStorageProviderService<T> : FileStorageService, ICacheControl where T : SimpleFileStorageNodeModel, new()
{
    /// <summary>
    /// Source name passed to the mutation logger for the create-file and replace-file entries
    /// written by StoreNewFile and OverwriteFile.
    /// </summary>
    public const string MutationLoggingFileSource = "FileStorage";

    public readonly CmsApplicationInfo CmsApplicationInfo;
    /// <summary>
    /// Holds the folder tree that the access checks and GetNode read. It is reset after commits
    /// that add, delete or re-permission folders.
    /// </summary>
    public readonly FileStorageDirectoryNodeCache DirectoryNodeCache;
    /// <summary>
    /// Keyed by node id. AddFile takes it around its check-then-write step so that two uploads
    /// aimed at the same file or folder run one after the other.
    /// </summary>
    public readonly ILock<FileStorageEntity, uint> FileStorageEntityLock;
    public readonly IOHelper IOHelper;
    public readonly ILogger Logger;
    public readonly IMessageBroker MessageBroker;
    public readonly MimetypeHelper MimetypeHelper;
    public readonly MutationLoggerHelper MutationLogger;
    public readonly ISessionHelper SessionHelper;
    public readonly FileStorageSettings Settings;

    /// <summary>
    /// Built once from T's model and reused by the listing, revision and detail queries.
    /// AddGroupingAndFields(projector) selects the columns it maps.
    /// </summary>
    protected virtual EntityProjector<T> entityInfoModelProjector { get; } = EntityProjector<T>.CreateFromModel();

    public FileStorageProviderService(
        FileStorageDirectoryNodeCache directoryNodeCache,
        ISessionHelper sessionHelper,
        ILogger<FileStorageProviderService<T>> logger, CmsApplicationInfo cmsApplicationInfo,
        MimetypeHelper mimetypeHelper, IOHelper ioHelper, FileStorageSettings fileStorageSettings, MutationLoggerHelper mutationLogger,
        IMessageBroker messageBroker,
        ILock<FileStorageEntity, uint> fileStorageEntityLock)
    {
        DirectoryNodeCache = directoryNodeCache;
        CmsApplicationInfo = cmsApplicationInfo;
        MimetypeHelper = mimetypeHelper;
        IOHelper = ioHelper;
        Settings = fileStorageSettings;
        SessionHelper = sessionHelper;
        MutationLogger = mutationLogger;
        Logger = logger;
        MessageBroker = messageBroker;
        FileStorageEntityLock = fileStorageEntityLock;
    }

    #region Property

    /// <summary>
    /// Files land at StorageRoot / StoragePath / node id / revision, as assembled by
    /// GetProposedFileInfo.
    /// </summary>
    public virtual string StorageRoot => CmsApplicationInfo.PrivateStoragePath;
    public virtual string StoragePath => Settings.StoragePath;

    public virtual void ResetCache()
    {
        DirectoryNodeCache.ResetCache();
    }

    public virtual int CacheCounter => DirectoryNodeCache.CacheCounter;

    /// <summary>
    /// Throws instead of returning null, so every caller can call Access on the result directly.
    /// </summary>
    public virtual FileStorageNodeContainer DirectoryNodes => DirectoryNodeCache.DirectoryNodes ?? throw new NullReferenceException("DirectoryNodeCache returns null");

    #endregion

    #region Getters

    /// <summary>
    /// System account and admin roles short-circuit to Write with no cache lookup. A null context
    /// skips that test and is judged by the container. The overload that takes an EntityHelper also
    /// looks at the open transaction.
    /// </summary>
    public virtual FileStorageAccess ValidateAccess(CmsRequestContext requestContext, uint? fkNode)
    {
        if (requestContext != null && (requestContext.Account == SessionHelper.SessionProvider.SystemAccount || requestContext.IsAuthorized(CmsAuthorizationRoles.SystemAdmin, CmsAuthorizationRoles.SuperAdmin)))
            return FileStorageAccess.Write;
        
        // A null fkNode asks for access to the root.
        return DirectoryNodes.Access(requestContext, fkNode);
    }

    public virtual IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, uint? fkNode)
    {
        // The helper is created here and disposed when the call returns, so the result must not
        // depend on a caller's transaction.
        using var entityHelper = EntityHelper.Create();
        return GetDirectoryContent(requestContext, entityHelper, fkNode);
    }

    /// <summary>
    /// Gets all the revisions of a specific file
    /// </summary>
    public virtual List<SimpleFileStorageNodeModel> GetFileRevisions(EntityHelper entityHelper, CmsRequestContext context, uint FkNode)
    {
        // Revision history is only kept when AllowCreateRevisions is set, so without it there is
        // nothing to list.
        if (!Settings.AllowCreateRevisions)
            throw new Exception("Revisions are not enabled");

        var projector = entityInfoModelProjector;
        // Matches the current row (Id == FkNode) and its history rows (PkHistory == FkNode),
        // newest revision first. Example: file 7 at revision 3 with history rows for revisions 1
        // and 2 gives three models ordered 3, 2, 1.
        var query = new Query()
            .SetTable(FileStorageFields.Table)
            .AddJoin(FileStorageFields.Relations.Mimetype, JoinType.Left)
            .AddCondition(FileStorageFields.NodeType == eFileStorageNodeType.File
                          & (FileStorageFields.Id == FkNode | FileStorageFields.PkHistory == FkNode)
                          & (FileStorageFields.Deleted == 0 | FileStorageFields.Deleted == null))
            .AddOrder(FileStorageFields.Revision, OrderByDirection.Desc)
            .AddGroupingAndFields(projector);

        var nodes = projector.Merge(entityHelper, query).Cast<SimpleFileStorageNodeModel>().ToList();
        // Returns null, not an empty list, when no live row matches.
        if (nodes.IsEmpty())
            return null;

        // Access is computed only for the first (highest revision) model, from its PkId. A denied
        // result rejects the whole list, and the other models keep their default Access.
        var currentNode = nodes.FirstOrDefault();
        if (currentNode != null)
        {
            currentNode.Access = ValidateAccess(context, currentNode.PkId);
            if (currentNode.Access == FileStorageAccess.Denied)
                throw new Exception("Access denied");
        }

        return nodes;
    }

    /// <summary>
    /// Gets the details of the current revision of a file.
    /// </summary>
    /// <param name="context">Cms Request Context</param>
    public virtual SimpleFileStorageNodeModel GetFileDetailModel(EntityHelper entityHelper, CmsRequestContext context, uint FkNode)
    {
        var projector = entityInfoModelProjector;
        // Only the current row of a live file matches. Deleted stored as either 0 or null counts
        // as live.
        var query = new Query()
            .SetTable(FileStorageFields.Table)
            .AddJoin(FileStorageFields.Relations.Mimetype, JoinType.Left)
            .AddCondition(FileStorageFields.Id == FkNode & FileStorageFields.NodeType == eFileStorageNodeType.File & FileStorageFields.PkHistory == null & (FileStorageFields.Deleted == 0 | FileStorageFields.Deleted == null))
            .AddGroupingAndFields(projector);

        // Returns null when no live file has this id. Access is checked only once a model exists.
        var model = projector.Merge(entityHelper, query).FirstOrDefault();
        if (model == null)
            return null;

        model.Access = ValidateAccess(context, model.PkId);
        if (model.Access == FileStorageAccess.Denied)
            throw new Exception("Access denied");

        return model;
    }

    /// <summary>
    /// Same as the four-argument overload, without filling each model's parent path.
    /// </summary>
    public virtual IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, EntityHelper entityHelper, uint? fkNode)
    {
        return GetDirectoryContent(requestContext, entityHelper, fkNode, false);
    }

    /// <summary>
    /// Gets the directory content based.
    /// </summary>
    public virtual IFileStorageDirectoryInfoModel GetDirectoryContent(CmsRequestContext requestContext, EntityHelper entityHelper, uint? fkNode, bool addHierachy)
    {
        // Admins see every subfolder. Other users see only subfolders whose own access is not
        // Denied.
        var isAdmin = requestContext.IsAuthorized(CmsAuthorizationRoles.SystemAdmin, CmsAuthorizationRoles.SuperAdmin);

        // Access here is that of the listed folder itself and is returned to the caller with the
        // content.
        var info = new FileStorageDirectoryInfoModel<T>
        {
            Content = [],
            Admin = isAdmin,
            Access = ValidateAccess(requestContext, fkNode)
        };


        if (info.Access == FileStorageAccess.Denied)
            throw new AccessDeniedException();

        // Lists current, live nodes directly under fkNode, with folders and files grouped by
        // NodeType and then sorted by name (see GetDirectoryContentQuery).
        var nodes = entityInfoModelProjector.Merge(entityHelper, GetDirectoryContentQuery(fkNode));
        var container = DirectoryNodeCache.DirectoryNodes;
        foreach (var model in nodes)
        {
            // Parents is filled from the cached tree only when asked for and only if the
            // projection left it null.
            if (addHierachy && model.PkId.HasValue)
                model.Parents ??= container.GetPath(model.PkId.Value);

            // Node types other than Dir and File fall through the switch and are left out.
            switch (model.NodeType)
            {
                case eFileStorageNodeType.Dir:
                    // Each subfolder is judged by its own id. Files are added without a per-file
                    // check because the folder's access was already checked above.
                    if (isAdmin || ValidateAccess(requestContext, model.FkNode) != FileStorageAccess.Denied)
                        info.Content.Add(model);

                    break;
                case eFileStorageNodeType.File:
                    info.Content.Add(model);
                    break;
            }
        }

        // The typed Content hides the base one that IFileStorageDirectoryInfoModel reads.
        ((FileStorageDirectoryInfoModel)info).Content = [.. info.Content];
        return info;
    }


    /// <summary>
    /// Lists the <see cref="FileStorageEntity"/> nodes in the root directory
    /// </summary>
    public virtual List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext)
    {
        // The cast picks the id overload rather than the path overload, and lists the root.
        return List(entityHelper, requestContext, (uint?)null);
    }

    public virtual List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext, uint? fkNode)
    {
        if (ValidateAccess(requestContext, fkNode) == FileStorageAccess.Denied)
            throw new AccessDeniedException(fkNode);

        // Returns full entities in the folders-first, name-sorted order of GetListQuery.
        return entityHelper.FetchCollection<FileStorageEntity>(GetListQuery(fkNode));
    }

    public virtual List<FileStorageEntity> List(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path)
    {
        // Resolves the path from the root with one query per segment. An empty path gives null and
        // so throws here.
        var directoryEntity = FindDirectoryEntity(entityHelper, path);
        if (directoryEntity == null)
            throw new Exception("Directory not found");

        // Access is checked on the resolved folder, not on its parent.
        if (ValidateAccess(requestContext, directoryEntity.Id) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        return entityHelper.FetchCollection<FileStorageEntity>(GetListQuery(directoryEntity.Id));
    }

    /// <summary>
    /// Looks up a current, live file by exact name in the given folder. A null directory means the
    /// root, in which case PkId is compared with null. Rows are read with FetchEntity, whose
    /// no-match result the callers in this class test for null.
    /// </summary>
    public virtual FileStorageEntity GetFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, string filename)
    {
        if (ValidateAccess(requestContext, directory?.Id) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        var query = new Query()
            .SetTable(FileStorageFields.Table)
            .AddJoin(FileStorageFields.Relations.Mimetype)
            .AddCondition(FileStorageFields.PkId == directory?.Id)
            .AddCondition(FileStorageFields.PkHistory == null)
            .AddCondition(FileStorageFields.Deleted == null | FileStorageFields.Deleted == 0)
            .AddCondition(FileStorageFields.Name == filename)
            .AddGroup(FileStorageFields.Table)
            .AddField(FileStorageFields.Table);

        return entityHelper.FetchEntity<FileStorageEntity>(query);
    }

    /// <summary>
    /// Splits a path into segments.
    /// </summary>
    protected virtual List<string> SplitPath(string path)
    {
        // Same as splitting with no prefix. Example: "/a/b/" gives ["a", "b"].
        return SplitPath(null, path);
    }

    /// <summary>
    /// Splits a path, with a path into segments.
    /// </summary>
    protected virtual List<string> SplitPath(string pathPrefix, string path)
    {
        // Joins prefix and path with exactly one slash, then drops one leading and one trailing
        // slash before splitting. Example: prefix "docs/" and path "a/b/" build "docs/a/b/", lose
        // the trailing slash, and split into ["docs", "a", "b"]. With no prefix, path "a" becomes
        // "/a" and then "a".
        var newPath = new StringBuilder();
        newPath.Append(pathPrefix);

        // A slash is only inserted when neither the prefix ends with one nor the path starts with
        // one, so "docs" + "a" becomes "docs/a".
        if (pathPrefix?.EndsWith("/") != true)
        {
            if (path?.StartsWith("/") != true)
                newPath.Append("/");
        }

        newPath.Append(path ?? string.Empty);
        if (newPath[0] == '/')
            newPath.Remove(0, 1);

        // An input that is only "/" or empty leaves no characters and so no segments.
        if (newPath.Length == 0)
            return [];

        // Only one trailing slash is removed, so "a//" still ends with an empty segment.
        var end = newPath.Length - 1;
        if (newPath[end] == '/')
            newPath.Remove(end, 1);

        return new List<string>(newPath.ToString().Split('/'));
    }

    /// <summary>
    /// Resolves a path from the root with no prefix.
    /// </summary>
    public virtual FileStorageEntity GetNode(EntityHelper entityHelper, CmsRequestContext requestContext, string path)
    {
        return GetNode(entityHelper, requestContext, null, path);
    }

    /// <summary>
    /// Walks the cached folder tree segment by segment, matching names without regard to case. Only
    /// the last segment can name a file, and that file is read from the database through GetFile.
    /// </summary>
    public virtual FileStorageEntity GetNode(EntityHelper entityHelper, CmsRequestContext requestContext, string pathPrefix, string path)
    {
        var segments = SplitPath(pathPrefix, path);
        if (segments.IsEmpty())
            return null;

        // The first pass matches against the root nodes and later passes against the children of
        // the previous match.
        var rootNodes = DirectoryNodes.RootNodes;
        FileStorageRelation foundNode = null;
        var list = new List<string>(segments);

        do
        {
            // Each pass removes one segment from the working copy, and the loop ends when the copy
            // is empty.
            var segment = list.Pop();
            if (segment == null)
                return null;

            var found = foundNode != null ? foundNode.Children.FirstOrDefault(n => string.Equals(n.Node.Name, segment, StringComparison.InvariantCultureIgnoreCase)) : rootNodes.FirstOrDefault(n => string.Equals(n.Node.Name, segment, StringComparison.InvariantCultureIgnoreCase));
            // A deleted folder anywhere on the path makes the whole lookup return null.
            if (found != null && found.Node?.Deleted == true)
                return null;

            // When the last segment matches no cached folder, it is looked up as a file in the
            // last matched folder, or in the root when nothing has matched yet. GetFile then
            // applies the access check.
            if (found == null && list.IsEmpty())
            {
                // Only Id and NodeType are set, which is all GetFile reads. The cached node's
                // FkNode carries the folder id.
                var directory = foundNode != null ? new FileStorageEntity { Id = foundNode.Node.FkNode, NodeType = eFileStorageNodeType.Dir } : null;
                return GetFile(entityHelper, requestContext, directory, segment);
            }

            // A missing intermediate folder ends the walk with null.
            if (found?.Node == null)
                return null;

            foundNode = found;
        } while (!list.IsEmpty());

        // A path ending on a folder yields a light entity with only id, parent, name and type taken
        // from the cache, not a full row.
        return new FileStorageEntity
        {
            Id = foundNode.Node.FkNode,
            PkId = foundNode.Node.FkParentNode,
            Name = foundNode.Node.Name,
            NodeType = eFileStorageNodeType.Dir,
        };
    }

    /// <summary>
    /// Throws when no folder row has this id. Access goes through the transaction-aware overload,
    /// so folders saved earlier in the same transaction can be judged.
    /// </summary>
    public virtual FileStorageEntity GetDirectoryEntity(EntityHelper entityHelper, CmsRequestContext requestContext, uint? Id)
    {
        var entity = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == Id & FileStorageFields.NodeType == eFileStorageNodeType.Dir);
        if (entity == null)
            throw new Exception("Directory not found");

        if (ValidateAccess(entityHelper, requestContext, entity.Id) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        return entity;
    }

    /// <summary>
    /// Unlike the id overload, an unknown path returns null. Access failures still throw.
    /// </summary>
    public virtual FileStorageEntity GetDirectoryEntity(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path)
    {
        var directoryEntity = FindDirectoryEntity(entityHelper, path);
        if (directoryEntity == null)
            return null;

        if (ValidateAccess(entityHelper, requestContext, directoryEntity.Id) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        return directoryEntity;
    }

    #endregion

    #region Create

    /// <summary>
    /// A null FkNode creates the folder in the root. Otherwise the parent must be a live folder,
    /// and write access is checked on the parent folder itself.
    /// </summary>
    public virtual FileStorageEntity CreateDirectory(EntityHelper entityHelper, CmsRequestContext context, uint? FkNode, string name)
    {
        if (string.IsNullOrEmpty(name))
            throw new Exception("Missing name");

        FileStorageEntity parentEntity = null;
        if (FkNode != null)
        {
            parentEntity = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == FkNode & FileStorageFields.NodeType == eFileStorageNodeType.Dir & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == false));
            if (!parentEntity.Exists())
                throw new Exception("Invalid parent directory");
        }

        if (!ValidateWriteAccess(entityHelper, context, parentEntity))
            throw new AccessDeniedException(parentEntity?.Id);

        // PkId holds the parent folder id. FkAccount stays null when the context or its account is
        // null.
        var entity = new FileStorageEntity { Name = name };
        entity.PkId = parentEntity?.Id;
        entity.NodeType = eFileStorageNodeType.Dir;
        entity.DateCreated = DateTime.Now;
        entity.DateModified = DateTime.Now;
        entity.FkAccount = context?.Account?.Id;

        entity.Save(entityHelper);
        // Inside a transaction the cache reset waits for a successful commit, so a rollback leaves
        // the cache as it was. Outside a transaction the row is already saved, and the cache is
        // reset at once.
        if (entityHelper.InTransaction)
        {
            entityHelper.OnCommitSuccesfull += ResetCache;
            return entity;
        }

        ResetCache();
        return entity;
    }

    /// <summary>
    /// Creates every missing folder along the path, like a recursive mkdir. Example: ["a", "b"]
    /// reuses "a" if a live root folder has that name, then creates "b" under it. Returns the last
    /// folder.
    /// </summary>
    public virtual FileStorageEntity CreateDirectory(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path)
    {
        if (path.IsEmpty())
            throw new Exception("No path provided");

        FileStorageEntity parentFolder = null;
        FileStorageEntity folder = null;

        // A transaction is opened only when the caller has none. Only that transaction is
        // committed at the end.
        var startTransaction = !entityHelper.InTransaction ? entityHelper.Transaction() : null;
        foreach (var name in path)
        {
            // An empty or null segment aborts the whole path.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException();

            // Existing live folders are reused; only missing ones are created, and write access
            // is checked on each parent at that point.
            folder = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Name == name & FileStorageFields.PkId == parentFolder?.Id & FileStorageFields.NodeType == eFileStorageNodeType.Dir & FileStorageFields.PkHistory == null & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == 0));
            if (!folder.Exists())
            {
                // A null parentFolder means the root, so the first segment needs write access to
                // the root.
                if (!ValidateWriteAccess(entityHelper, requestContext, parentFolder))
                    throw new Exception("Access denied");

                folder = new FileStorageEntity
                {
                    Name = name,
                    PkId = parentFolder?.Id,
                    NodeType = eFileStorageNodeType.Dir,
                    DateCreated = DateTime.Now,
                    DateModified = DateTime.Now,
                    FkAccount = requestContext.Account.Id
                };

                folder.Save(entityHelper);
            }

            parentFolder = folder;
        }

        // The reset is registered even when every folder already existed.
        entityHelper.OnCommitSuccesfull += ResetCache;

        // A caller's own transaction is left open for the caller to commit, and the cache reset
        // then waits for that commit.
        if (startTransaction != null)
            entityHelper.Commit();

        return folder;
    }

    #endregion

    #region Delete

        /// <summary>
    /// Gets file fs entity.
    /// </summary>
    /// <returns>Returns the <see cref="FileStorageEntity"/>, or null when not found</returns>
    public virtual FileStorageEntity GetFileEntity(EntityHelper entityHelper, CmsRequestContext requestContext, uint? Id)
    {
        // Matches only the current, live row of a file. Access is judged on the file's parent
        // folder (PkId), not on the file itself.
        var entity = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == Id & FileStorageFields.NodeType == eFileStorageNodeType.File & FileStorageFields.PkHistory == DBNull.Value & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == false));
        if (entity == null)
            return null;

        // Returns null for a missing file and throws for a denied one, so callers can tell the two
        // apart.
        if (ValidateAccess(requestContext, entity.PkId) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        return entity;
    }

    /// <summary>
    /// Soft-deletes the node and everything below it. When revisions are off, the marked rows are
    /// also purged in the same transaction. Write access is judged on the parent for a file and on
    /// the folder itself for a folder.
    /// </summary>
    public virtual bool DeleteEntity(EntityHelper entityHelper, uint fkNode, CmsRequestContext requestContext)
    {
        var deleteEntity = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == fkNode);
        if (deleteEntity == null)
            throw new Exception("Node not found");

        if (!ValidateWriteAccess(entityHelper, requestContext, deleteEntity))
            throw new Exception("Not authorized");

        // A transaction is opened here only when the caller has none, and only that one is
        // committed below.
        var startTransaction = !entityHelper.InTransaction ? entityHelper.Transaction() : null;

        // Only folder deletes reset the directory cache.
        if (deleteEntity.NodeType == eFileStorageNodeType.Dir)
            entityHelper.OnCommitSuccesfull += ResetCache;

        // A fresh LoopDetection per call, so ids seen in an earlier delete do not block this one.
        var result = DeleteEntityRecursive(entityHelper, deleteEntity, requestContext, new LoopDetection());
        // The node is now marked deleted, so Purge removes its rows and queues its disk folders
        // for removal after commit.
        if (result && Settings.AllowCreateRevisions == false)
            Purge(entityHelper, requestContext, fkNode);

        if (startTransaction != null)
            entityHelper.Commit();

        return result;
    }

    /// <summary>
    /// Uploads the temporary file into the root under its original filename.
    /// </summary>
    public virtual FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, TempFileInfoActivity tempFile)
    {
        return AddFile(entityHelper, requestContext, null, tempFile);
    }

    public virtual FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, TempFileInfoActivity tempFile, uint FkDirectoryNode)
    {
        // Throws when the id is missing or names a file rather than a folder.
        var directory = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == FkDirectoryNode);
        if (!directory.Exists() || directory.NodeType != eFileStorageNodeType.Dir)
            throw new Exception("Missing or invalid directory");

        return AddFile(entityHelper, requestContext, directory, tempFile);
    }

    /// <summary>
    /// Uses the temporary file on disk together with the filename it was uploaded as.
    /// </summary>
    public virtual FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, TempFileInfoActivity tempFile)
    {
        return AddFile(entityHelper, requestContext, directory, tempFile.TemporaryFile, tempFile.Filename);
    }

    /// <summary>
    /// Validates the name, then replaces the current file of that name if one exists, or stores a
    /// new one. This happens under a lock on the file's or folder's id. When a revision results, a
    /// node-update message follows.
    /// </summary>
    public virtual FileStorageEntity AddFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, FileInfo file, string filename)
    {
        // With no filename given, the name of the file on disk is used.
        filename ??= file.Name;

        if (CharacterExtension.FilenameInvalidCharacters(filename))
            throw new Exception("Filename contains illegal characters. File won't be added");

        // Longer names than the storage row accepts are refused before any work.
        if (filename.Length > FileStorageFields.Maxlength.Name)
            throw new Exception("Filename is too long to store");

        // A null directory stores the file in the root. A non-null one must be a folder.
        if (directory != null)
        {
            if (directory.NodeType != eFileStorageNodeType.Dir)
                throw new Exception("Not a directory");
        }

        var query = new Query()
                    .SetTable(FileStorageFields.Table)
                    .AddCondition(FileStorageFields.PkHistory == null
                                  & FileStorageFields.Name == filename
                                  & FileStorageFields.NodeType == eFileStorageNodeType.File
                                  & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == 0));

        if (directory != null)
            query.AddCondition(FileStorageFields.PkId == directory.Id);

        var fileEntity = entityHelper.FetchEntity<FileStorageEntity>(query);

        FileStorageEntity resultEntity = null;
        // Lock key: the existing file's id, else the folder's id, else 0 for the root. Example:
        // replacing file 40 locks on 40, and a new file in folder 12 locks on 12.
        var lockOnId = fileEntity.Exists() ? fileEntity.Id : directory.Exists() ? directory.Id : 0;
        FileStorageEntityLock.DefaultWaitForLock(lockOnId, _ =>
        {
            // Checked again under the lock, so a file stored by another upload while waiting is
            // replaced rather than a second current row with the same name created.
            fileEntity = entityHelper.FetchEntity<FileStorageEntity>(query);
            // OverwriteFile needs an open transaction and throws without one. StoreNewFile works
            // either way.
            resultEntity = fileEntity.Exists()
                ? OverwriteFile(entityHelper, requestContext, fileEntity, file)
                : StoreNewFile(entityHelper, requestContext, directory, file, filename);
        });

        if (resultEntity != null)
        {
            var fkNode = resultEntity.Id; // Make sure we don't get the closure bug
            // Only a result with a Revision value is announced, carrying its id and that revision.
            if (resultEntity.Revision is { } revision)
            {
                if (MessageBroker != null)
                {
                    // Outside a transaction the row is already stored, so the update goes out at
                    // once.
                    if (entityHelper.InTransaction)
                        entityHelper.OnCommitSuccesfull += () => PushNodeUpdate(fkNode, revision);
                    else
                        PushNodeUpdate(fkNode, revision);
                }
            }
        }
        return resultEntity;
    }

    /// <summary>
    /// Replaces the content with the uploaded temporary file.
    /// </summary>
    public virtual FileStorageEntity OverwriteFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, TempFileInfoActivity tempFile)
    {
        return OverwriteFile(entityHelper, requestContext, fileEntity, tempFile.TemporaryFile);
    }

    /// <summary>
    /// Keeps the same row id and raises its revision by one. With revisions on, a copy of the old
    /// row is kept as history. Example: file 40 at revision 2 gets a history row (PkHistory 40,
    /// revision 2, still at 40/2 on disk), and the current row becomes revision 3 with the new
    /// content at 40/3.
    /// </summary>
    public virtual FileStorageEntity OverwriteFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, FileInfo file)
    {
        // The row is re-read so that the checks below use stored values, not those passed in.
        fileEntity = GetFileEntity(entityHelper, requestContext, fileEntity.Id);
        if (!fileEntity.Exists())
            throw new Exception("None existing file");

        if (ValidateAccess(entityHelper, requestContext, fileEntity.PkId) != FileStorageAccess.Write)
            throw new Exception("Access denied");

        // The disk move below is hooked to the commit, so a transaction is required.
        if (!entityHelper.InTransaction)
            throw new Exception("Not in transaction");

        // Filled before the copy so that the history row carries a creation date too.
        fileEntity.DateCreated ??= fileEntity.DateModified;

        // The current revision's path is taken before the revision is raised. It is the file
        // removed when revisions are off.
        var currentRevision = fileEntity.GetProposedFileInfo(this);
        FileStorageEntity newRevisionEntity;
        if (Settings.AllowCreateRevisions)
        {
            newRevisionEntity = new FileStorageEntity();
            // Every non-key column is copied, so the history row keeps the old name, parent,
            // length, mimetype and revision number.
            foreach (var field in FileStorageFields.Table)
            {
                if (field.PrimaryKey) continue;
                newRevisionEntity.SetValue(field, fileEntity[field]);
            }

            // PkHistory makes GetProposedFileInfo resolve to the same per-file folder, so the old
            // content stays where it is.
            newRevisionEntity.PkHistory = fileEntity.Id;
            newRevisionEntity.DateModified = DateTime.Now;
            newRevisionEntity.Save(entityHelper);
        }

        fileEntity.Length = file.Length;
        fileEntity.DateModified = DateTime.Now;
        fileEntity.FkMimetype = GetMimetypeId(entityHelper, file.MimeType());
        fileEntity.FkAccount = requestContext.Account.Id;
        fileEntity.Revision = fileEntity.Revision + 1;
        // Publication date and version are cleared because they described the previous content.
        fileEntity.DatePublished = null;
        fileEntity.SemVersion = null;
        fileEntity.Save(entityHelper);

        // Move file to proposed storage location
        var newRevision = fileEntity.GetProposedFileInfo(this);
        // Existence is taken now, and any stale file at the new path is removed when the hook
        // runs.
        var fileExists = newRevision.Exists;
        // Runs just before commit, once all rows are saved, so the temp file is moved only for a
        // transaction that gets that far.
        entityHelper.OnBeforeCommit += () =>
        {
            if (fileExists)
                File.Delete(newRevision.FullName);

            IOHelper.MoveFile(file.FullName, newRevision.FullName);

            // Without history rows nothing points at the old revision any more, so its file is
            // removed.
            if (!Settings.AllowCreateRevisions)
                File.Delete(currentRevision.FullName);
        };

        MutationLogger.Log(requestContext, entityHelper, MutationLoggingFileSource, fileEntity.Id, TypeOfMutation.ReplaceFile);

        // Re-read through GetFileEntity so the caller gets the stored row after the access check.
        return GetFileEntity(entityHelper, requestContext, fileEntity.Id);
    }

    /// <summary>
    /// Renames a current file. GetFileEntity only returns file rows, so folders are rejected as
    /// "None existing file".
    /// </summary>
    public virtual FileStorageEntity RenameNode(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity fileEntity, string name)
    {
        if (CharacterExtension.FilenameInvalidCharacters(name))
            throw new Exception("Filename contains illegal characters. File won't be renamed");

        fileEntity = GetFileEntity(entityHelper, requestContext, fileEntity.Id);
        if (!fileEntity.Exists())
            throw new Exception("None existing file");

        if (ValidateAccess(requestContext, fileEntity.PkId) != FileStorageAccess.Write)
            throw new Exception("Access denied");

        // The name must contain at least one ASCII letter or digit somewhere. Example: "x.pdf"
        // passes, "..." and "--" do not.
        if (!minimumFilename.IsMatch(name))
            throw new Exception("Invalid name");

        // Any other row with this name under the same parent blocks the rename. The count does not
        // filter out deleted or history rows.
        if (entityHelper.Count<FileStorageEntity>(FileStorageFields.Id != fileEntity.Id & FileStorageFields.Name == name & FileStorageFields.PkId == fileEntity.PkId) > 0)
            throw new Exception("Filename exists");

        // Writes only Name and DateModified to the current row's id. History rows keep their old
        // name.
        entityHelper.UpdateDirect(new FileStorageEntity { Name = name, DateModified = DateTime.Now}, FileStorageFields.Id == fileEntity.Id);

        return GetFileEntity(entityHelper, requestContext, fileEntity.Id);
    }

    /// <summary>
    /// Returns null for a null or missing entity and throws for a folder. The mimetype string is
    /// looked up in MimetypeHelper.List by FkMimetype.
    /// </summary>
    public virtual FileStorageFileModel AsFileStorageModel(FileStorageEntity fileEntity)
    {
        if (!fileEntity.Exists())
            return null;

        if (fileEntity.NodeType != eFileStorageNodeType.File)
            throw new Exception("Node is not a file");

        return new FileStorageFileModel
        {
            Id = fileEntity.Id,
            Filename = fileEntity.Name,
            FkMimetype = fileEntity.FkMimetype,
            Mimetype = MimetypeHelper.List.Where(m => m.Id == fileEntity.FkMimetype).Select(m => m.Mimetype).FirstOrDefault(),
            Revision = fileEntity.Revision,
            File = fileEntity.GetProposedFileInfo(this)
        };
    }

    /// <summary>
    /// Example: id 40 at revision 3 gives the normalized path of StorageRoot, StoragePath, "40",
    /// "3". A history row with PkHistory 40 and revision 2 gives ..., "40", "2".
    /// </summary>
    public virtual FileInfo GetProposedFileInfo(FileStorageEntity entity)
    {
        if (entity.NodeType != eFileStorageNodeType.File)
            throw new Exception("Not a file node");

        return PathHelpers.FileInfo(PathHelpers.Normalize([StorageRoot, StoragePath, (entity.PkHistory ?? entity.Id).ToString(), entity.Revision.ToString()]));
    }

    /// <summary>
    /// Same layout for a model, where FkNode carries the node's own id.
    /// </summary>
    public virtual FileInfo GetProposedFileInfo(SimpleFileStorageNodeModel fileNode)
    {
        if (fileNode.NodeType != eFileStorageNodeType.File)
            throw new Exception("Not a file node");

        return PathHelpers.FileInfo(PathHelpers.Normalize([StorageRoot, StoragePath, (fileNode.PkHistory ?? fileNode.FkNode).ToString(), fileNode.Revision.ToString()]));
    }

    /// <summary>
    /// Gives the per-file folder that holds every revision of a file, so only file nodes are
    /// accepted. Purge deletes this folder after commit.
    /// </summary>
    public virtual DirectoryInfo GetProposedDirectoryInfo(FileStorageEntity entity)
    {
        if (entity.NodeType != eFileStorageNodeType.File)
            throw new Exception("Not a directory node");

        return new DirectoryInfo(PathHelpers.Normalize([StorageRoot, StoragePath, (entity.PkHistory ?? entity.Id).ToString()]));
    }

    /// <summary>
    /// Forwards to the directory node cache.
    /// </summary>
    public void ForceUpdate()
    {
        DirectoryNodeCache.ForceUpdate();
    }

    /// <summary>
    /// Inside a transaction the check uses the container the cache provides for this EntityHelper
    /// instead of the shared DirectoryNodes.
    /// </summary>
    public virtual FileStorageAccess ValidateAccess(EntityHelper entityHelper, CmsRequestContext requestContext, uint? fkNode)
    {
        if (requestContext != null && (requestContext.Account == SessionHelper.SessionProvider.SystemAccount || requestContext.IsAuthorized(CmsAuthorizationRoles.SystemAdmin, CmsAuthorizationRoles.SuperAdmin)))
            return FileStorageAccess.Write;

        if (entityHelper.InTransaction)
            return DirectoryNodeCache.GetDirectoryNodeContainer(entityHelper).Access(requestContext, fkNode);

        return DirectoryNodes.Access(requestContext, fkNode);
    }

    /// <summary>
    /// A file is judged by its parent folder and a folder by itself. A null entity means the root,
    /// where new nodes are created.
    /// </summary>
    public virtual bool ValidateWriteAccess(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity entity)
    {
        if (entity != null && entity.NodeType == eFileStorageNodeType.File)
            return ValidateAccess(entityHelper, requestContext, entity.PkId) == FileStorageAccess.Write;

        // If entity is null then we are creating something in root
        return ValidateAccess(entityHelper, requestContext, entity?.Id) == FileStorageAccess.Write;
    }


    /// <summary>
    /// List projected entities.
    /// </summary>
    /// <param name="fkNode">The parent directory.</param>
    public virtual List<N> List<N>(EntityHelper entityHelper, CmsRequestContext requestContext, EntityProjectorMapping<N> mapping, uint? fkNode) where N : new()
    {
        if (ValidateAccess(requestContext, fkNode) == FileStorageAccess.Denied)
            throw new Exception("Not authorized");

        return entityHelper.FetchProjection(mapping, GetListQuery(fkNode));
    }

    /// <summary>
    /// Current, live children of a folder (null for the root). Folders and files are grouped by
    /// NodeType, then sorted by name.
    /// </summary>
    protected virtual Query GetListQuery(uint? Id)
    {
        return new Query()
            .SetTable(FileStorageFields.Table)
            .AddJoin(FileStorageFields.Relations.Mimetype, JoinType.Left)
            .AddCondition(FileStorageFields.PkHistory == null)
            .AddCondition(FileStorageFields.PkId == Id)
            .AddCondition(FileStorageFields.Deleted == null | FileStorageFields.Deleted == false)
            .AddOrder(FileStorageFields.NodeType)
            .AddOrder(FileStorageFields.Name);
    }

    /// <summary>
    /// Same conditions as GetListQuery, but used for the projected directory listing, so each can
    /// be overridden on its own.
    /// </summary>
    protected virtual Query GetDirectoryContentQuery(uint? Id)
    {
        return new Query().SetTable(FileStorageFields.Table)
            .AddJoin(FileStorageFields.Relations.Mimetype, JoinType.Left)
            .AddCondition(FileStorageFields.PkHistory == null)
            .AddCondition(FileStorageFields.PkId == Id)
            .AddCondition(FileStorageFields.Deleted == null | FileStorageFields.Deleted == false)
            .AddOrder(FileStorageFields.NodeType)
            .AddOrder(FileStorageFields.Name);
    }

    /// <summary>
    /// Resolves a folder path from the root with one query per segment, following live folder rows
    /// only. Returns null on the first missing segment or for an empty path.
    /// </summary>
    protected virtual FileStorageEntity FindDirectoryEntity(EntityHelper helper, List<string> path)
    {
        FileStorageEntity folder = null;
        uint? parentId = null;

        foreach (var name in path)
        {
            folder = helper.FetchEntity<FileStorageEntity>(FileStorageFields.Name == name & FileStorageFields.PkId == parentId & (FileStorageFields.Deleted == 0 | FileStorageFields.Deleted == null) & FileStorageFields.NodeType == eFileStorageNodeType.Dir);
            if (folder == null)
                return null;

            parentId = folder.Id;
        }

        return folder;
    }

    /// <summary>
    /// Anything not marked Restricted is allowed. A restricted node is allowed only for the system
    /// account, its owning account or members of its owner group.
    /// </summary>
    protected bool AllowedByOwnershipRole(CmsRequestContext requestContext, FileStorageEntity entity)
    {
        if (requestContext.Account == SessionHelper.SessionProvider.SystemAccount)
            return true;

        if (entity.OwnershipRole != FileStorageNodeOwnershipRole.Restricted)
            return true;

        if (entity.FkAccount == requestContext.Account.Id)
            return true;

        if (entity.FkOwnerGroup.HasValue && requestContext.IsAuthorized(entity.FkOwnerGroup.Value))
            return true;

        return false;
    }

    /// <summary>
    /// Marks the node and, for a folder, every live child deleted. Returns true when any save
    /// succeeded. Ownership and write checks apply to folders, while files rely on the caller's
    /// check or their parent folder's.
    /// </summary>
    protected virtual bool DeleteEntityRecursive(EntityHelper entityHelper, FileStorageEntity entity, CmsRequestContext requestContext, LoopDetection loop)
    {
        if (!entity.Exists())
            throw new Exception("Missing filestorage entity");

        if (entity.NodeType == eFileStorageNodeType.Dir && !AllowedByOwnershipRole(requestContext, entity))
            throw new AccessDeniedException(entity.Id);

        if (entity.NodeType == eFileStorageNodeType.Dir && !ValidateWriteAccess(entityHelper, requestContext, entity))
            throw new AccessDeniedException(entity.Id);

        // An already deleted node throws. Children are fetched with deleted rows excluded, so this
        // only triggers for the node the caller passed in.
        if (entity.Deleted == true)
            throw new Exception("File doesn't exist");

        var result = false;
        // One LoopDetection is shared through the whole walk, so a node reached twice throws
        // instead of recursing without end.
        if (!loop.Add(entity.Id))
            throw new Exception("Circular reference found");

        switch (entity.NodeType)
        {
            case eFileStorageNodeType.Dir:
                // The flag is set in memory here, but the folder row is only saved after its
                // children.
                entity.Deleted = true;
                entity.DateModified = DateTime.Now;

                // Files and sub-folders are fetched as children and deleted first, while this
                // folder still stands for their access checks.
                var children = entityHelper.FetchCollection<FileStorageEntity>(FileStorageFields.PkId == entity.Id & FileStorageFields.PkHistory == null & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == false));
                foreach (var child in children)
                {
                    if (DeleteEntityRecursive(entityHelper, child, requestContext, loop))
                        result = true;
                }

                // The folder counts as deleted once its own save succeeds, even when it had no
                // children.
                if (entityHelper.Save(entity).OK)
                    result = true;
                break;
            case eFileStorageNodeType.File:
                entity.Deleted = true;
                entity.DateModified = DateTime.Now;
                if (entityHelper.Save(entity).OK)
                    result = true;
                break;
            default:
                throw new NotSupportedException("Invalid node type");
        }

        return result;
    }

    /// <summary>
    /// Does nothing when no broker is configured.
    /// </summary>
    protected virtual void PushNodeUpdate(uint fkNode, uint revision)
    {
        MessageBroker?.Publish(new NodeUpdateMessage
        {
            FkNode = fkNode, Revision = revision
        });
    }

    /// <summary>
    /// Saves the row first, so the new id fixes the disk path at id/1. Then it copies the source
    /// file there, deferring the copy to just before commit inside a transaction.
    /// </summary>
    protected virtual FileStorageEntity StoreNewFile(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity directory, FileInfo file, string filename)
    {
        if (directory != null)
        {
            if (directory.NodeType != eFileStorageNodeType.Dir)
                throw new Exception("Node is not a directory");
        }

        // Write access is checked on the target folder, or on the root for null.
        if (!ValidateWriteAccess(entityHelper, requestContext, directory))
            throw new Exception("Access denied");

        filename ??= file.Name;

        var fileEntity = new FileStorageEntity
        {
            NodeType = eFileStorageNodeType.File,
            Name = filename,
            Length = file.Length,
            DateCreated = DateTime.Now,
            DateModified = DateTime.Now,
            Revision = 1,
            FkMimetype = GetMimetypeId(entityHelper, file.MimeType()),
            PkId = directory?.Id,
        };

        fileEntity.Save(entityHelper);

        // Copy file to proposed storage location
        var newFsFile = fileEntity.GetProposedFileInfo(this);

        // Throws when IOHelper reports the per-file folder for this path missing. The row is
        // already saved at that point.
        if (!IOHelper.DirectoryExists(newFsFile.DirectoryName))
            throw new Exception("Storage path not available");

        // A stale file at the target path is removed. If removal fails, it is logged at debug
        // level and the upload is refused.
        if (newFsFile.Exists)
        {
            try
            {
                newFsFile.Delete();
            }
            catch
            {
                Logger?.LogDebug("File already exists on disc, and can't be deleted: " + newFsFile.FullName);
                throw new Exception("File already exists on disc, and can't be deleted");
            }
        }

        // The file is copied, not moved, so the source stays in place. Inside a transaction the
        // copy waits until the rows are about to commit.
        if (entityHelper.InTransaction)
        {
            entityHelper.OnBeforeCommit += () =>
            {
                // Finally copy the file
                File.Copy(file.FullName, newFsFile.FullName);
            };
        }
        else
        {
            File.Copy(file.FullName, newFsFile.FullName);
        }

        MutationLogger.Log(requestContext, entityHelper, MutationLoggingFileSource, fileEntity.Id, TypeOfMutation.CreateFile);

        return fileEntity;
    }

    /// <summary>
    /// Returns the id of the matching mimetype row from ValidateMimetypeInDB, or null when that
    /// call yields no existing row, which leaves FkMimetype empty.
    /// </summary>
    protected virtual uint? GetMimetypeId(EntityHelper helper, string mimetypeStr)
    {
        var mimetype = MimetypeHelper.ValidateMimetypeInDB(helper, mimetypeStr);
        if (mimetype.Exists())
            return mimetype.Id;
        else
            return null;
    }

    #endregion

    #region Permissions

    /// <summary>
    /// Needs write access on the folder. Lists its permission entries joined with their
    /// authorization, using a helper of its own.
    /// </summary>
    public virtual List<SimpleFileStoragePermissionsViewModel> PermissionsOverview(CmsRequestContext requestContext, PermissionsAutoloadModel pager)
    {
        var fkNode = pager.FkNode;

        using var entityHelper = EntityHelper.Create();

        var access = ValidateAccess(requestContext, fkNode);
        if (access != FileStorageAccess.Write)
            throw new NotAuthorizedException();

        var projector = EntityProjector<SimpleFileStoragePermissionsViewModel>.CreateFromModel();
        var query = new Query()
                    .SetTable(FileStorageAccessFields.Table)
                    .AddJoin(FileStorageAccessFields.Relations.Authorization, JoinType.Left)
                    .AddCondition(FileStorageAccessFields.FkFileStorage == fkNode);

        return projector.Merge(entityHelper, query);
    }

    /// <summary>
    /// Opens and disposes a helper for the lookup.
    /// </summary>
    public virtual SimpleFileStoragePermissionsViewModel PermissionsDetails(CmsRequestContext requestContext, SimpleFileStoragePermissionsModel model)
    {
        using var entityHelper = EntityHelper.Create();
        return PermissionsDetails(entityHelper, requestContext, model);
    }

    /// <summary>
    /// Returns null for an unknown entry id. Otherwise it needs write access on the folder the
    /// entry belongs to.
    /// </summary>
    public virtual SimpleFileStoragePermissionsViewModel PermissionsDetails(EntityHelper entityHelper, CmsRequestContext requestContext, SimpleFileStoragePermissionsModel model)
    {
        var projector = EntityProjector<SimpleFileStoragePermissionsViewModel>.CreateFromModel();
        var query = new Query()
                    .SetTable(FileStorageAccessFields.Table)
                    .AddJoin(FileStorageAccessFields.Relations.Authorization, JoinType.Left)
                    .AddCondition(FileStorageAccessFields.Id == model.Id)
                    .AddGroupingAndFields(projector);

        var projectedEntity = projector.Merge(entityHelper, query).FirstOrDefault();
        if (projectedEntity == null)
            return null;

        var access = ValidateAccess(requestContext, projectedEntity.FkNode);
        if (access != FileStorageAccess.Write)
            throw new Exception("Not authorized");

        return projectedEntity;
    }

    /// <summary>
    /// Saves in a transaction of its own, then re-reads the entry through PermissionsDetails with
    /// the same helper, which checks access again.
    /// </summary>
    public virtual SimpleFileStoragePermissionsViewModel PermissionsSave(CmsRequestContext requestContext, SimpleFileStoragePermissionsViewModel model)
    {
        using var entityHelper = EntityHelper.Create();

        entityHelper.Transaction();
        var entity = PermissionsSaveEntity(entityHelper, requestContext, model);
        entityHelper.Commit();

        return PermissionsDetails(entityHelper, requestContext, new SimpleFileStoragePermissionsModel { Id = entity.Id });
    }

    /// <summary>
    /// Needs an open transaction and write access on the target folder. An existing entry also
    /// needs write access on the folder it is on now. Users who are neither the system account nor
    /// admins may only assign an authorization they hold themselves.
    /// </summary>
    protected virtual FileStorageAccessEntity PermissionsSaveEntity(EntityHelper entityHelper, CmsRequestContext requestContext, SimpleFileStoragePermissionsViewModel model)
    {
        if (!entityHelper.InTransaction)
            throw new Exception("Not in transaction");

        var access = ValidateAccess(requestContext, model.FkNode);
        if (access != FileStorageAccess.Write)
            throw new Exception("Not authorized");

        var entity = entityHelper.FetchEntity<FileStorageAccessEntity>(FileStorageAccessFields.Id == model.Id);
        // An existing entry is moved only when its own folder may be written too.
        if (entity.Exists() && ValidateAccess(requestContext, entity.FkFileStorage) != FileStorageAccess.Write)
            throw new Exception("Not authorized");

        // No entry with this id means a new one is created.
        entity ??= new FileStorageAccessEntity
        {
            DateCreated = DateTime.Now
        };

        entity.FkFileStorage = model.FkNode;
        entity.Access = model.Access;
        // The model's FkAuthentication is stored as the entry's FkAuthorization.
        entity.FkAuthorization = model.FkAuthentication;
        // A missing Inherit value is stored as false.
        entity.Inherit = model.Inherit ?? false;

        // The system account skips the whole check, and admins skip the authorization test inside
        // it.
        if (requestContext.Account != SessionHelper.SessionProvider.SystemAccount)
        {
            if (entity.FkAuthorization.HasValue && !requestContext.IsAuthorized(CmsAuthorizationRoles.SystemAdmin, CmsAuthorizationRoles.SuperAdmin))
            {
                if (!requestContext.IsAuthorized(entity.FkAuthorization.Value))
                    throw new Exception("Not allowed to set this authorization");
            }
        }

        // An unchanged entry is neither saved nor followed by a cache reset.
        if (entity.IsDirty)
        {
            entity.DateModified = DateTime.Now;
            entity.Save(entityHelper);

            entityHelper.OnCommitSuccesfull += ResetCache;
        }

        return entity;
    }

    /// <summary>
    /// Deletes one permission entry in a transaction of its own. The cache reset is registered
    /// before the checks but only fires if the commit succeeds.
    /// </summary>
    public virtual bool PermissionsDelete(CmsRequestContext requestContext, SimpleFileStoragePermissionsViewModel model)
    {
        using var entityHelper = EntityHelper.Create();
        entityHelper.Transaction();

        // Clear cache on Commit match
        entityHelper.OnCommitSuccesfull += ResetCache;

        var entity = entityHelper.FetchEntity<FileStorageAccessEntity>(FileStorageAccessFields.Id == model.Id);
        if (!entity.Exists())
            throw new Exception("Permission doesn't exist");

        var access = ValidateAccess(requestContext, entity.FkFileStorage);
        if (access != FileStorageAccess.Write)
            throw new Exception("Not authorized");

        // The commit follows the delete, and the delete's result is returned.
        var result = entityHelper.Delete(entity);

        entityHelper.Commit();

        return result;
    }

    #endregion

    #region Purge

    /// <summary>
    /// An unknown path gives null, which Exists reports as missing, so this throws.
    /// </summary>
    public virtual bool Purge(EntityHelper entityHelper, CmsRequestContext requestContext, List<string> path)
    {
        var directory = GetDirectoryEntity(entityHelper, requestContext, path);
        if (!directory.Exists())
            throw new Exception("Directory not found");

        // Purges beneath the resolved folder.
        return Purge(entityHelper, requestContext, directory.Id);
    }

    /// <summary>
    /// Removes rows that are marked deleted, or that lie under a marked folder, together with their
    /// history rows. Disk folders are removed only after commit. A null id walks every root-level
    /// node and needs root write access. Returns false only for an unknown id.
    /// </summary>
    public virtual bool Purge(EntityHelper entityHelper, CmsRequestContext requestContext, uint? fkNode)
    {
        // Row deletes and the disk hooks both depend on the commit, so a transaction is required.
        if (!entityHelper.InTransaction) throw new Exception("Not in a transaction");

        // Clear the cache on commit match
        entityHelper.OnCommitSuccesfull += ResetCache;

        if (fkNode == null)
        {
            if (!ValidateWriteAccess(entityHelper, requestContext, null))
                throw new Exception("Not authorized");

            // Purge all revisions
            var directories = entityHelper.FetchCollection<FileStorageEntity>(FileStorageFields.PkHistory == null & FileStorageFields.PkId == null);

            foreach (var directory in directories)
                PurgeEntitiesRecursive(entityHelper, requestContext, directory, false, new LoopDetection());
        }
        else
        {
            var baseEntity = entityHelper.FetchEntity<FileStorageEntity>(FileStorageFields.Id == fkNode);
            if (baseEntity == null)
                return false;

            PurgeEntitiesRecursive(entityHelper, requestContext, baseEntity, false, new LoopDetection());
        }

        return true;
    }

    /// <summary>
    /// Example: live folder A holds deleted folder B, which holds live file f. A is walked with
    /// false, B with true (its own flag), and f with true. So f's rows and disk folder go, B's row
    /// goes, and A stays.
    /// </summary>
    protected virtual void PurgeEntitiesRecursive(EntityHelper entityHelper, CmsRequestContext requestContext, FileStorageEntity entity, bool parentDeleted, LoopDetection loopDetector)
    {
        // The detector is checked first, so even a node that later fails the checks below is
        // recorded.
        if (!loopDetector.Add(entity.Id))
            throw new Exception("Loop detected");

        if (!entity.Exists())
            throw new Exception("None existing entity");

        if (entity.PkHistory != null)
            throw new Exception("Can't deal with revision version of entity");

        // Write access is checked on every visited node, so one unwritable node aborts the whole
        // purge.
        if (!ValidateWriteAccess(entityHelper, requestContext, entity))
            throw new Exception("Not authorized");

        switch (entity.NodeType)
        {
            case eFileStorageNodeType.Dir:
            {
                // Unlike the listing queries, deleted children are included here, because those
                // are what a purge removes.
                var children = entityHelper.FetchCollection<FileStorageEntity>(FileStorageFields.PkId == entity.Id & FileStorageFields.PkHistory == null);
                foreach (var child in children)
                    PurgeEntitiesRecursive(entityHelper, requestContext, child, child.Deleted.GetValueOrDefault() | entity.Deleted.GetValueOrDefault() | parentDeleted, loopDetector);

                // Children are handled before the folder's own row, and a live folder outside any
                // deleted branch is kept.
                if (!parentDeleted && entity.Deleted != true)
                    return;

                entityHelper.Delete(entity);
            }
                break;
            case eFileStorageNodeType.File:
            {
                if (!parentDeleted && entity.Deleted != true)
                    return;

                // Taken before the rows go, while the entity still gives its id.
                var directory = entity.GetProposedDirectoryInfo(this);
                // Removes the current row and every history row of the file.
                entityHelper.DeleteEntities<FileStorageEntity>(FileStorageFields.Id == entity.Id | FileStorageFields.PkHistory == entity.Id);
                if (!directory.Exists)
                    return;

                var fullpath = directory.FullName; // Make sure we don't get the delegate bug
                    
                // The disk folder is removed only once the commit succeeds, so a rollback keeps
                // the files that match the restored rows.
                entityHelper.OnCommitSuccesfull += () => DeleteDirectoryIncludingFiles(fullpath);
            }
                break;
            default:
                throw new Exception("Invalid node type");
        }
    }

    /// <summary>
    /// Runs from the commit hook. Failures are logged rather than thrown, because the rows are
    /// already gone by then.
    /// </summary>
    protected void DeleteDirectoryIncludingFiles(string fullpath)
    {
        try
        {
            Directory.Delete(fullpath, true);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Exception deleting {Fullpath}", fullpath);
        }
    }

    #endregion

    /// <summary>
    /// Records node ids seen during one recursive walk. Add returns false for an id it has already
    /// seen. Example: Add(5) true, Add(7) true, Add(5) false.
    /// </summary>
    public class LoopDetection
    {
        private HashSet<uint> storage { get; set; }
        public bool Add(uint id)
        {
            if (storage == null)
            {
                storage = new HashSet<uint> { id };
                return true;
            }

            if (storage.Contains(id)) return false;
            storage.Add(id);

            return true;
        }
    }

    /// <summary>
    /// Unanchored and case-insensitive, so one ASCII letter or digit anywhere in the name is
    /// enough. The instance is static and shared.
    /// </summary>
    protected static Regex minimumFilename = new Regex("[a-z0-9]{1,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
