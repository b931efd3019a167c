/*
 * Builds an in-memory folder tree from flat node records and answers path, access and subtree
 * queries against it. Fill must run first: it indexes nodes by id, links each to its parent unless
 * that would close a loop, flags orphans and children of deleted folders as deleted, and stores
 * the top-level permissions. Access climbs from a node through its ancestors, then falls back to
 * inheritable top-level permissions and finally the configured default.
 */
using System.Collections.Generic;
using System.Linq;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Exceptions;

namespace QuaraNo.Cms.FileStorage.Api.Nodes
{
    public class FileStorageNodeContainer
    {
        public readonly FileStorageSettings Settings;

        public FileStorageNodeContainer(FileStorageSettings settings)
        {
            Settings = settings;
        }

        internal virtual Dictionary<uint, FileStorageRelation> NodesById { get; set; }
        internal virtual List<FileStorageRelation> RootNodes { get; set; }
        /// <summary>
        /// Permissions that sit above every node, used when fkNode is null and as the inheritable
        /// fallback.
        /// </summary>
        internal virtual List<FileStorageNodeAccess> TopPermissions { get; set; }
        /// <summary>
        /// Nodes left unlinked because their parent chain led back to them; null when there are
        /// none.
        /// </summary>
        internal virtual List<FileStorageRelation> CirculairReference { get; set; }
        public virtual FileStorageAccess DefaultAccess { get => Settings.DefaultAccess; }

        /// <summary>
        /// Returns the folders from the root down to fkNode, e.g. node 7 under 3 under root 1 gives
        /// [1, 3, 7]; unknown ids throw NodeNotFoundException.
        /// </summary>
        public List<FileStorageNode> GetPath(uint fkNode)
        {
            if (NodesById.TryGetValue(fkNode, out FileStorageRelation? relation) == false)
            {
                throw new NodeNotFoundException();
            }

            List<FileStorageNode> path = new List<FileStorageNode>();
            for (FileStorageRelation? currentRelation = relation; currentRelation != null; currentRelation = currentRelation.ParentNode)
            {
                path.Add(currentRelation.Node);
            }
            // Collected child-first, so reversing puts the root at index 0.
            path.Reverse();

            return path;
        }

        /// <summary>
        /// A null node asks for root-level access: the matching top permissions, or else the
        /// default.
        /// </summary>
        public virtual FileStorageAccess Access(CmsRequestContext request, uint? fkNode)
        {
            if (fkNode == null)
            {
                return FileStorageRelation.MatchPermissions(request, TopPermissions)
                    ?? DefaultAccess;
            }

            FileStorageRelation? relation = null;

            if (NodesById.TryGetValue(fkNode.Value, out relation) == false
             || relation == null)
            {
                throw new System.Exception("Invalid node");
            }

            // Node and ancestor entries are tried first; only if none match does it try
            // inheritable top permissions, then the settings default. The relation is passed as
            // its own source so Inherit false entries count on the node itself but not on its
            // ancestors.
            return relation.Access(request, relation)
                ?? GetDefaultPermission(request)
                ?? DefaultAccess;
        }

        protected virtual FileStorageAccess? GetDefaultPermission(CmsRequestContext requestContext)
        {
            FileStorageAccess? highestPermission = null;

            if(!TopPermissions.IsEmpty())
            {
                // Entries with Inherit false are dropped, as they apply only where fkNode is null,
                // not to nodes below; a null Inherit counts as inheritable.
                highestPermission = FileStorageRelation.MatchPermissions(requestContext, 
                    TopPermissions.Where(p => p.Inherit != false).ToList()
                );
            }

            return highestPermission;
        }

        /// <summary>
        /// Follows the would-be parent chain upward and returns true if it reaches fkNode or any
        /// node twice, e.g. linking 5 under 8 when 8 is already linked under 5.
        /// </summary>
        protected virtual bool HasCirculairReference(FileStorageRelation? parentItem, uint fkNode)
        {
            HashSet<uint> soFar = new HashSet<uint>();
            soFar.Add(fkNode);

            while(parentItem != null)
            {
                if (soFar.Contains(parentItem.Node.FkNode))
                {
                    return true;
                }

                soFar.Add(parentItem.Node.FkNode);

                parentItem = parentItem.ParentNode;
            }

            return false;
        }

        public virtual FileStorageNodeContainer Fill(List<FileStorageNode> nodes, List<FileStorageNodeAccess> topPermissions)
        {
            List<FileStorageRelation> topLevelNodes = new List<FileStorageRelation>();
            List<FileStorageRelation>? circulairReference = null;

            // ToDictionary throws on duplicate FkNode values.
            Dictionary<uint, FileStorageRelation> lookup = nodes.ToDictionary(
                n => n.FkNode,
                n => new FileStorageRelation
                {
                    Node = n,
                    ParentNode = null,
                    Children = new List<FileStorageRelation>()
                }
            );

            foreach (var node in lookup.Values)
            {
                var data = node.Node;
                FileStorageRelation? parentItem = null;

                if (data.FkParentNode == null)
                {
                    topLevelNodes.Add(node);
                }
                else if (data.FkParentNode != 0 && lookup.TryGetValue(data.FkParentNode!.Value, out parentItem))
                {
                    if (!HasCirculairReference(parentItem, node.Node.FkNode))
                    {
                        node.ParentNode = parentItem;
                        parentItem.Children.Add(node);
                    }
                    else
                    {
                        // Loop-closing nodes stay unlinked and unflagged, but are recorded for
                        // Debug.
                        circulairReference ??= new List<FileStorageRelation>();
                        circulairReference.Add(node);
                    }
                }
                else
                {
                    // in other case it is marked as deleted, failed parent node
                    data.Deleted = true;
                }
            }

            // Runs after all links exist, from every folder without a parent (roots, orphans and
            // loop ends), so a deleted folder's whole subtree is marked deleted.
            MarkDeletedRecursively(lookup.Values.Where(n => n.ParentNode == null).ToList(), false);

            RootNodes = topLevelNodes;
            NodesById = lookup!;
            TopPermissions = topPermissions;
            CirculairReference = circulairReference;

            return this;
        }

        /// <summary>
        /// Descends only below deleted nodes, forcing their whole subtree deleted; children of a
        /// live node are not visited.
        /// </summary>
        protected virtual void MarkDeletedRecursively(List<FileStorageRelation> relations, bool parentDeleted)
        {
            if (relations.IsEmpty())
            {
                return;
            }

            foreach (var relation in relations)
            {
                if (parentDeleted || relation.Node.Deleted)
                {
                    relation.Node.Deleted = true;
                    MarkDeletedRecursively(relation.Children, true);
                }
            }
        }

        /// <summary>
        /// Returns fkNode followed by all its descendants depth-first, e.g. [3, 7, 9] for 3 with
        /// child 7 and grandchild 9; deleted nodes are included and an unknown id gives null.
        /// </summary>
        public virtual List<uint>? GetRelatedNodesRecursive(uint fkNode)
        {
            FileStorageRelation? relation = null;

            if (NodesById.TryGetValue(fkNode, out relation) == false)
            {
                return null;
            }

            List<uint> related = new List<uint>();
            AddChildrenToList(related, relation);

            return related;
        }

        protected virtual void AddChildrenToList(List<uint> related, FileStorageRelation parent)
        {
            related.Add(parent.Node.FkNode);

            foreach (FileStorageRelation child in parent.Children)
            {
                AddChildrenToList(related, child);
            }
        }

        /// <summary>
        /// Hands out the container's own dictionary and lists, so changing them through the
        /// snapshot changes the container.
        /// </summary>
        public virtual ContainerDebug Debug()
        {
            return new ContainerDebug(
                NodesById,
                RootNodes,
                TopPermissions,
                CirculairReference
            );
        }

        public class ContainerDebug
        {
            public readonly Dictionary<uint, FileStorageRelation>? NodesById;
            public readonly List<FileStorageRelation>? RootNodes;
            public readonly List<FileStorageNodeAccess>? TopPermissions;
            public readonly List<FileStorageRelation>? CirculairReference;

            public ContainerDebug(
                Dictionary<uint, FileStorageRelation>? nodesById,
                List<FileStorageRelation>? rootNodes,
                List<FileStorageNodeAccess>? topPermissions,
                List<FileStorageRelation>? circulairReference)
            {
                NodesById = nodesById;
                RootNodes = rootNodes;
                TopPermissions = topPermissions;
                CirculairReference = circulairReference;
            }
        }
    }
}
