/*
 * Flat model of one permission entry, each property tied by attribute to a FileStorageAccess
 * field. All are nullable, so an unset value differs from false or zero.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class SimpleFileStoragePermissionsModel
    {
        [EntityProjector(true)]
        [FileStorageAccessField(FileStorageAccessFieldIndex.Id)]
        public uint? Id
        {
            get;
            set;
        }

        [FileStorageAccessField(FileStorageAccessFieldIndex.Inherit)]
        public bool? Inherit
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the FkAuthorization field despite its own name, because the attribute decides the
        /// mapping.
        /// </summary>
        [FileStorageAccessField(FileStorageAccessFieldIndex.FkAuthorization)]
        public uint? FkAuthentication
        {
            get;
            set;
        }

        [FileStorageAccessField(FileStorageAccessFieldIndex.Access)]
        public FileStorageAccess? Access
        {
            get;
            set;
        }
    }
}
