/*
 * Role choice for permission screens, a KeyValueModel over uint? with an optional FkDomain.
 */
using QuaraNo.Common;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class SimplePermissionsAuthorizationRoleModel:KeyValueModel<uint?>
    {
        public uint? FkDomain
        {
            get;
            set;
        }
    }
}
