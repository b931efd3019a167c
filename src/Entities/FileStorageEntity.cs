/*
 * Typed wrapper over one row of the file storage table. Every property reads through GetValue with
 * the column's field and writes through the base indexer, so the entity keeps no state beyond the
 * base row. Downloads read Id and FkMimetype through it.
 */
using QuaraNo.Orm.Entities;
using System;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    public class FileStorageEntity : EntityBase
    {
        /// <summary>
        /// Binds the entity to FileStorageFields.Table, the same table the directory cache queries.
        /// </summary>
        public FileStorageEntity() : base(FileStorageFields.Table) { }

        /// <summary>
        /// Unlike the other keys this is non-nullable, so the getter asks GetValue for a plain
        /// uint.
        /// </summary>
        public uint Id
        {
            // The trailing ! only silences nullable warnings and neither checks nor changes the
            // value.
            get { return GetValue<uint>(FileStorageFields.Id.Field)!; }
            set { base[FileStorageFields.Id.Field] = value; }
        }

        public uint? PkId
        {
            get { return GetValue<uint?>(FileStorageFields.PkId.Field)!; }
            set { base[FileStorageFields.PkId.Field] = value; }
        }

        public string Name
        {
            get { return GetValue<string>(FileStorageFields.Name.Field)!; }
            set { base[FileStorageFields.Name.Field] = value; }
        }

        public string Description
        {
            get { return GetValue<string>(FileStorageFields.Description.Field)!; }
            set { base[FileStorageFields.Description.Field] = value; }
        }

        /// <summary>
        /// Directory rows carry eFileStorageNodeType.Dir, and the directory cache selects on that
        /// value.
        /// </summary>
        public eFileStorageNodeType? NodeType
        {
            get { return GetValue<eFileStorageNodeType?>(FileStorageFields.NodeType.Field)!; }
            set { base[FileStorageFields.NodeType.Field] = value; }
        }

        /// <summary>
        /// One of the three fields the directory cache lists as dependencies, alongside NodeType
        /// and Deleted.
        /// </summary>
        public DateTime? DateModified
        {
            get { return GetValue<DateTime?>(FileStorageFields.DateModified.Field)!; }
            set { base[FileStorageFields.DateModified.Field] = value; }
        }

        /// <summary>
        /// FileStorageDownload matches this against cached mimetype ids to pick the download's
        /// mimetype.
        /// </summary>
        public uint? FkMimetype
        {
            get { return GetValue<uint?>(FileStorageFields.FkMimetype.Field)!; }
            set { base[FileStorageFields.FkMimetype.Field] = value; }
        }

        public uint? FkAccount
        {
            get { return GetValue<uint?>(FileStorageFields.FkAccount.Field)!; }
            set { base[FileStorageFields.FkAccount.Field] = value; }
        }

        public uint? FkOwnerGroup
        {
            get { return GetValue<uint?>(FileStorageFields.FkOwnerGroup.Field)!; }
            set { base[FileStorageFields.FkOwnerGroup.Field] = value; }
        }

        public FileStorageNodeOwnershipRole? OwnershipRole
        {
            get { return GetValue<FileStorageNodeOwnershipRole?>(FileStorageFields.OwnershipRole.Field)!; }
            set { base[FileStorageFields.OwnershipRole.Field] = value; }
        }

        /// <summary>
        /// The directory cache treats rows with a null PkHistory as current and skips all others.
        /// </summary>
        public uint? PkHistory
        {
            get { return GetValue<uint?>(FileStorageFields.PkHistory.Field)!; }
            set { base[FileStorageFields.PkHistory.Field] = value; }
        }

        public uint? Revision
        {
            get { return GetValue<uint?>(FileStorageFields.Revision.Field)!; }
            set { base[FileStorageFields.Revision.Field] = value; }
        }

        public long? Length
        {
            get { return GetValue<long?>(FileStorageFields.Length.Field)!; }
            set { base[FileStorageFields.Length.Field] = value; }
        }

        /// <summary>
        /// Nullable, and the directory cache counts both null and false as not deleted.
        /// </summary>
        public bool? Deleted
        {
            get { return GetValue<bool?>(FileStorageFields.Deleted.Field)!; }
            set { base[FileStorageFields.Deleted.Field] = value; }
        }

        public DateTime? DateCreated
        {
            get { return GetValue<DateTime?>(FileStorageFields.DateCreated.Field)!; }
            set { base[FileStorageFields.DateCreated.Field] = value; }
        }

        public DateTime? DatePublished
        {
            get { return GetValue<DateTime?>(FileStorageFields.DatePublished.Field)!; }
            set { base[FileStorageFields.DatePublished.Field] = value; }
        }

        public string SemVersion
        {
            get { return GetValue<string>(FileStorageFields.SemVersion.Field)!; }
            set { base[FileStorageFields.SemVersion.Field] = value; }
        }
    }
}
