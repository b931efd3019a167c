/*
 * Permission entry extended for display. FkNode maps to the FkFileStorage field and Role to the
 * authorization role field.
 */
using System.Collections.Generic;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Entities;
using QuaraNo.Common;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class SimpleFileStoragePermissionsViewModel : SimpleFileStoragePermissionsModel
    {
        /// <summary>
        /// Name and Roles carry no field attribute and are not filled by attribute mapping.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        [FileStorageAccessField(FileStorageAccessFieldIndex.FkFileStorage)]
        public uint? FkNode
        {
            get;
            set;
        }

        [AuthenticationField(AuthorizationFieldIndex.Role)]
        public string Role
        {
            get;
            set;
        }

        public List<SimplePermissionsAuthorizationRoleModel> Roles { get; set; }
    }
}
