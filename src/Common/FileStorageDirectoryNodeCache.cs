/*
 * Interface for caching the file-storage directory tree, extending ICacheControl. A counter and an
 * optional update time describe the cached state, and DirectoryNodes or GetDirectoryNodeContainer
 * returns the container. ResetCache discards it.
 */
using System;
using QuaraNo.Orm.Entities;
using QuaraNo.Common.Caching;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Nodes;
using QuaraNo.Orm;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public interface FileStorageDirectoryNodeCache : ICacheControl
    {
        int CacheCounter
        {
            get;
        }

        DateTime? UpdateTime
        {
            get;
        }

        FileStorageNodeContainer DirectoryNodes
        {
            get;
        }

        FileStorageDirectoryNodeCacheStats GetFileStorageDirectoryNodeCacheStats { get; }

        void ResetCache();

        FileStorageNodeContainer GetDirectoryNodeContainer();

        /// <summary>
        /// Variant of the parameterless overload that takes a caller-supplied EntityHelper; the
        /// parameterless form leaves the choice of helper to the implementation.
        /// </summary>
        FileStorageNodeContainer GetDirectoryNodeContainer(EntityHelper entityHelper);
    }
}
