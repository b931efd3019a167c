/*
 * Maps a node's id, ownership role and owner group to file storage columns, and the view model
 * adds nothing to this.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageOwnershipRoleModel
    {
        [FileStorageField(FileStorageIndex.Id)]
        [EntityProjector(true)]
        public uint? Id { get; set; }

        [FileStorageField(FileStorageIndex.OwnershipRole)]
        public FileStorageNodeOwnershipRole? OwnershipRole { get; set; } = null;
        [FileStorageField(FileStorageIndex.FkOwnerGroup)]
        public uint? FkOwnerGroup { get; set; } = null;
    }

    /// <summary>
    /// Inherits every mapping unchanged, so it projects the same three columns.
    /// </summary>
    public class FileStorageOwnershipRoleViewModel : FileStorageOwnershipRoleModel
    {
    }
}
