/*
 * Snapshot of the directory cache's last rebuild time and its rebuild count.
 */
using System;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageDirectoryNodeCacheStats
    {
        public DateTime? LastUpdateDateTime { get; set; } = null;
        public long? CacheCounter { get; set; } = null;
    }
}
