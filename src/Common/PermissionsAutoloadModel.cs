/*
 * Autoload pager for permission listings, narrowed to one node by FkNode. Its filter class is
 * empty and adds no criteria.
 */
namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class PermissionsAutoloadModel : AutoloadModel<PermissionsAutoloadModel.PermissionsFilter>
    {
        public uint? FkNode
        {
            get;
            set;
        }

        public class PermissionsFilter
        {
        }
    }
}
