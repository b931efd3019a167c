/*
 * Signals refused access to a storage node, optionally naming the node id in its message.
 */
namespace QuaraNo.Cms.FileStorage.Api.Exceptions
{
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
            : base()
        {

        }

        public AccessDeniedException(uint? FkNode)
            :base($"Access denied on node {FkNode}")
        {

        }
    }
}
