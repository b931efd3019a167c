/*
 * Flat model of a storage node, with most properties tied by FileStorageField attributes to entity
 * fields. Mimetype maps to the separate mimetype field. Access has no field attribute, and Parents
 * is marked ignored for projection, so neither comes from the attribute mapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Entities;
using QuaraNo.Common;
using QuaraNo.Cms.FileStorage.Api.Nodes;
using QuaraNo.Orm.Entities;
using System.Runtime.Serialization;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class SimpleFileStorageNodeModel
    {
        /// <summary>
        /// FkNode maps to the Id field, which is distinct from PkId and PkHistory. It is the
        /// property given EntityProjector(true).
        /// </summary>
        [EntityProjector(true)]
        [FileStorageField(Entities.FileStorageIndex.Id)]
        public uint? FkNode
        {
            get;
            set;
        }

        /// <summary>
        /// IgnoreDataMember keeps PkId out of data-contract serialization.
        /// </summary>
        [IgnoreDataMember]
        [FileStorageField(Entities.FileStorageIndex.PkId)]
        public uint? PkId
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.NodeType)]
        public eFileStorageNodeType NodeType
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.Revision)]
        public uint? Revision
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.Name)]
        public string Name
        {
            get;
            set;
        }

        [MimetypeField(MimetypeFieldIndex.Mimetype)]
        public string Mimetype
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.DateCreated)]
        public DateTime? DateCreated
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.DateModified)]
        public DateTime? DateModified
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.DatePublished)]
        public DateTime? DatePublished
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.SemVersion)]
        public string SemVersion
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.Description)]
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// PkHistory is excluded from data-contract serialization, and BindNever stops MVC model
        /// binding from setting it from request data.
        /// </summary>
        [IgnoreDataMember]
        [BindNever]
        [FileStorageField(Entities.FileStorageIndex.PkHistory)]
        public uint? PkHistory
        {
            get;
            set;
        }

        [FileStorageField(Entities.FileStorageIndex.Length)]
        public long? Length
        {
            get;
            set;
        }

        /// <summary>
        /// No field attribute, so attribute-driven projection leaves this null until code sets it.
        /// </summary>
        public FileStorageAccess? Access
        {
            get;
            set;
        }

        /// <summary>
        /// Ignore = true keeps the projector away from this list of parent nodes.
        /// </summary>
        [EntityProjector(Ignore= true)]
        public List<FileStorageNode> Parents
        {
            get;
            set;
        }
    }
}
