/*
 * Tree view of storage nodes. Each node carries type, name, length, mimetype and change date, and
 * nests child nodes of the same type in Children.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Cms.FileStorage.Api.Entities;
using Newtonsoft.Json;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class RecursiveFileStorageNode
    {
        public eFileStorageNodeType NodeType { get; set; }

        public string Name { get; set; }

        public long? Length { get; set; }

        public string Mimetype { get; set; }

        public DateTime DateChanged { get; set; }

        public List<RecursiveFileStorageNode> Children { get; set; }
    }
}
