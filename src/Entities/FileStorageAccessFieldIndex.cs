/*
 * Access-entry field numbers start at 1 and are explicit, so reordering members does not change
 * any value.
 */
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    [EnumEntityFieldReference(typeof(FileStorageAccessFields))]
    public enum FileStorageAccessFieldIndex
    {
        Id = 1,
        FkFileStorage = 2,
        FkAccount = 3,
        FkAuthorization = 4,
        Access = 5,
        DateCreated = 6,
        DateModified = 7,
        Inherit= 8,
    }
}
