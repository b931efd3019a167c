/*
 * Caches one container holding every live directory node, and rebuilds it from the database when
 * the cache wrapper calls its factory. Reading DirectoryNodes asks the wrapper for the object. On
 * a rebuild, an entity helper loads current, non-deleted directory rows joined to their access
 * entries, loads root-level access entries, and fills a new container with both. Each rebuild
 * increments a counter, which is exposed with the last update time as stats. ForceUpdate and
 * ResetCache both call the wrapper's ForceUpdate.
 */
using QuaraNo.Common.Caching;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Nodes;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageDirectoryNodeCacheService : FileStorageDirectoryNodeCache, ICacheControl
    {
        public readonly ILogger Logger = null;
        public readonly FileStorageSettings Settings = null;

        /// <summary>
        /// Counts rebuilds and is changed only through Interlocked, so increments from concurrent
        /// rebuilds are not lost.
        /// </summary>
        private int _cacheCounter = 0;

        public FileStorageDirectoryNodeCacheService(FileStorageSettings fileStorageSettings, ILogger<FileStorageDirectoryNodeCacheService> logger)
        {
            Settings = fileStorageSettings;
            Logger = logger;
        }

        /// <summary>
        /// A timeout of 900 seconds is 15 minutes, and the three listed directory-table fields are
        /// registered as dependencies of the cached container.
        /// </summary>
        protected virtual CacheMethodOutput<FileStorageNodeContainer> cacheDirectoryNodes { get; } = new CacheMethodOutput<FileStorageNodeContainer>()
        {
            TimeoutSeconds = 900,
            Dependencies = new() { FileStorageFields.DateModified, FileStorageFields.NodeType, FileStorageFields.Deleted },
            Blocking = true,
        };

        public void ForceUpdate()
            => cacheDirectoryNodes.ForceUpdate();

        #region Cache Control
        public System.DateTime? UpdateTime => cacheDirectoryNodes?.LastUpdateDateTime;
        public int CacheCounter => _cacheCounter;
        public virtual FileStorageDirectoryNodeCacheStats GetFileStorageDirectoryNodeCacheStats => new FileStorageDirectoryNodeCacheStats()
        {
            LastUpdateDateTime = cacheDirectoryNodes?.LastUpdateDateTime,
            CacheCounter = CacheCounter,
        };

        /// <summary>
        /// Has the same effect as ForceUpdate, plus a debug log entry.
        /// </summary>
        public virtual void ResetCache()
        {
            Logger?.LogDebug("ResetCache called");

            cacheDirectoryNodes.ForceUpdate();
        }
        #endregion

        public virtual FileStorageNodeContainer DirectoryNodes => cacheDirectoryNodes.GetObject(() =>
        {
            FileStorageNodeContainer container = GetDirectoryNodeContainer();
            // Runs only when the wrapper invokes the factory, so the counter tracks rebuilds, not
            // reads.
            System.Threading.Interlocked.Increment(ref _cacheCounter);
            return container;
        });

        public virtual FileStorageNodeContainer GetDirectoryNodeContainer()
        {
            // The helper lives only for the two queries, and both results are fully loaded lists
            // before it is disposed.
            using (var entityHelper = EntityHelper.Create())
            {
                return GetDirectoryNodeContainer(entityHelper);
            }
        }

        public virtual FileStorageNodeContainer GetDirectoryNodeContainer(EntityHelper entityHelper)
        {
            Logger?.LogDebug("Create new DirectoryNodeContainer");

            EntityProjector<FileStorageNode> nodeProjector = EntityProjector<FileStorageNode>.CreateFromModel();

            // Keeps only directory rows whose PkHistory is null and whose Deleted is null or
            // false, ordered by Id; the left join keeps directories that have no access rows.
            var query = new Query()
                .SetTable(FileStorageFields.Table)
                .AddJoin(FileStorageFields.Relations.FileStorageAccess, JoinType.LeftJoin)
                .AddCondition(
                    FileStorageFields.NodeType == eFileStorageNodeType.Dir
                    & FileStorageFields.PkHistory == null
                    & (FileStorageFields.Deleted == null | FileStorageFields.Deleted == false)
                )
                .AddOrder(FileStorageFields.Id)
                .AddGroupingAndFields(nodeProjector);

            List<FileStorageNode> nodes =
                nodeProjector.Merge(entityHelper, query);

            // Root-level permissions are loaded on the same helper and passed with the nodes into
            // Fill.
            return new FileStorageNodeContainer(Settings).Fill(nodes, GetTopLevelPermissions(entityHelper));
        }

        public List<FileStorageNodeAccess> GetTopLevelPermissions(EntityHelper entityHelper)
        {
            EntityProjector<FileStorageNodeAccess> permissionsProjector = EntityProjector<FileStorageNodeAccess>.CreateFromModel();

            // Entries with a null FkFileStorage are those attached to no node.
            var query = new Query()
                .SetTable(FileStorageAccessFields.Table)
                .AddCondition(FileStorageAccessFields.FkFileStorage == null)
                .AddGroupingAndFields(permissionsProjector);

            return permissionsProjector.Merge(entityHelper, query);
        }
    }
}
