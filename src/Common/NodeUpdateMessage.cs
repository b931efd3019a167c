/*
 * Message carrying a node id and revision. Both are nullable, so receivers must handle missing
 * values.
 */
using QuaraNo.Common;
using QuaraNo.Common.MessageBroker;
using Newtonsoft.Json;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class NodeUpdateMessage
    {
        public uint? FkNode { get; set; }

        public uint? Revision { get; set; }
    }
}
