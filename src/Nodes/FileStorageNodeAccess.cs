/*
 * One access entry on a node: a null FkAuthorization applies to everyone, a null Access is
 * ignored, and Inherit false limits the entry to the node where it is set, as
 * FileStorageRelation.MatchPermissions evaluates them.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Nodes
{
    public class FileStorageNodeAccess
    {
        [EntityProjector(true)]
        [FileStorageAccessField(FileStorageAccessFieldIndex.Id)]
        public uint? Id { get; set; }
        
        [FileStorageAccessField(FileStorageAccessFieldIndex.FkAuthorization)]
        public uint? FkAuthorization { get; set; }
        
        [FileStorageAccessField(FileStorageAccessFieldIndex.Access)]
        public FileStorageAccess? Access { get; set; }
        
        [FileStorageAccessField(FileStorageAccessFieldIndex.Inherit)]
        public bool? Inherit { get; set; }
    }
}
