using System;
using QuaraNo.Orm.Entities;
using QuaraNo.Cms.FileStorage.Api.Entities;
using System.Collections.Concurrent;
using QuaraNo.Cms.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    /// <summary>
    /// Used to reference fields in an EntityHelper, used by FileStorageEntity. Values start at
    /// Id = 0 and are implicit, so inserting or reordering members shifts every later value.
    /// </summary>
    [EnumEntityFieldReference(typeof(FileStorageFields))]
    public enum FileStorageIndex
    {
        Id= 0,
        PkId,
        Name,
        Description,
        NodeType,
        DateModified,
        FkMimetype,
        /// <summary>
        /// Kept so later values keep their positions; its use is a compile error.
        /// </summary>
        [Obsolete("Replace with FkAccount", true)]
        FkPassport,
        PkHistory,
        Revision,
        Deleted,
        DateCreated,
        Length,
        FkAccount,
        OwnershipRole,
        FkOwnerGroup,
        DatePublished,
        SemVersion
    }

    public enum FileStorageNodeOwnershipRole
    {
        Undefined,
        Restricted
    }

    /// <summary>
    /// Node types are distinct bits: Dir = 1, File = 2.
    /// </summary>
    public enum eFileStorageNodeType
    {
        Dir = 0x01,
        File = 0x02
    }
}
