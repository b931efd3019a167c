/*
 * Flat record of one storage folder, mapped field by field from the store;
 * FileStorageNodeContainer links records into a tree through FkParentNode and may set Deleted on
 * orphans and on children of deleted folders.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Nodes
{
    public class FileStorageNode
    {
        [EntityProjector(true)]
        [FileStorageField(FileStorageIndex.Id)]
        public uint FkNode { get; set; }

        [FileStorageField(FileStorageIndex.Name)]
        public string Name { get; set; }

        [FileStorageField(FileStorageIndex.Deleted)]
        public bool Deleted { get; set; } = false;

        [FileStorageField(FileStorageIndex.PkId)]
        public uint? FkParentNode { get; set; }

        [EntityProjector]
        public List<FileStorageNodeAccess> Permissions { get; set; }
    }
}
