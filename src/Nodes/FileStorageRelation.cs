/*
 * Tree link around a FileStorageNode that resolves a request's access level: the node's own
 * matching entries decide first, otherwise the search moves up to the parent, and null means no
 * entry anywhere in the chain matched. Within one node, MatchPermissions keeps the highest level
 * among matching entries.
 */
using System.Runtime.Serialization;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Extensions;

namespace QuaraNo.Cms.FileStorage.Api.Nodes
{
    public class FileStorageRelation
    {
        public FileStorageNode Node { get; set; }

        /// <summary>
        /// Left out of data-contract serialization, so a serialized tree carries only the downward
        /// Children links.
        /// </summary>
        [IgnoreDataMember]
        public FileStorageRelation? ParentNode { get; set; }

        public List<FileStorageRelation> Children { get; set; }

        public FileStorageAccess? Access(CmsRequestContext request, FileStorageRelation? source)
        {
            // Asking about any deleted node, including an ancestor reached while climbing, throws
            // instead of returning a level.
            if (this.Node.Deleted == true)
            {
                throw new Exception("Directory node doesn't exist");
            }

            FileStorageAccess? highestPermission = GetHighestPermissionFromNode(request, source);
            if (highestPermission != null)
            {
                return highestPermission;
            }

            if (ParentNode != null)
            {
                // source stays the node first asked, so ancestors can skip their Inherit false
                // entries.
                highestPermission = ParentNode.Access(request, source);

                if (highestPermission != null)
                {
                    return highestPermission;
                }
            }

            return null;
        }

        public FileStorageAccess? GetHighestPermissionFromNode(CmsRequestContext? requestContext, FileStorageRelation? sourceNode)
        {
            return MatchPermissions(requestContext, Node.Permissions, this, sourceNode);
        }

        public static FileStorageAccess? MatchPermissions(CmsRequestContext? requestContext, List<FileStorageNodeAccess>? permissions, FileStorageRelation? currentNode = null, FileStorageRelation? sourceNode = null)
        {
            if (permissions.IsEmpty())
            {
                return null;
            }

            FileStorageAccess? highestPermission = null;

            foreach (FileStorageNodeAccess permission in permissions)
            {
                if (permission.Access == null)
                {
                    continue;
                }

                // Inherit false entries count only on the node first asked; with no currentNode,
                // as for top-level permissions, they always count.
                if (permission.Inherit == false
                    && currentNode != null
                    && currentNode != sourceNode)
                {
                    continue;
                }

                // Entries without an authorization apply to everyone.
                if (permission.FkAuthorization == null)
                {
                    highestPermission = permission.HighestPermission(highestPermission);
                }
                else if (requestContext == null)
                {
                    highestPermission = Highest(FileStorageAccess.Denied, highestPermission);
                }
                else if (requestContext.IsAuthorized(permission.FkAuthorization.Value))
                {
                    highestPermission = permission.HighestPermission(highestPermission);
                }
            }

            return highestPermission;
        }

        /// <summary>
        /// Compares by enum value, so the level with the larger number wins; a null on either side
        /// yields the other, e.g. Highest(null, x) is x.
        /// </summary>
        public static FileStorageAccess? Highest(FileStorageAccess? newValue, FileStorageAccess? currentValue)
        {
            if (newValue == null)
            {
                return currentValue;
            }

            if (currentValue == null)
            {
                return newValue;
            }

            if (newValue > currentValue)
            {
                return newValue;
            }

            return currentValue;
        }
    }
}
