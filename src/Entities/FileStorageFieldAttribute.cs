/*
 * Maps an enum value to a file storage column for property-level model mapping, as
 * FileStorageFileModel does for Id, Name, Revision and FkMimetype. The Field getter switches on
 * the stored index and returns the static field of the same name, or null for an index that has no
 * case.
 */
using QuaraNo.Orm.Entities;
using System;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    //Attribute für die Datenbankspaltennamen
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class FileStorageFieldAttribute : EntityFieldReferenceAttribute
    {
        /// <summary>
        /// For example, [FileStorageField(FileStorageIndex.Name)] on FileStorageFileModel.Title
        /// stores Name here, and Field later returns FileStorageFields.Name, so Title binds to the
        /// Name column.
        /// </summary>
        public FileStorageFieldAttribute(FileStorageIndex field)
        {
            FieldIndex = field;
        }

        /// <summary>
        /// Can be set after construction, and because nothing is cached, changing it changes which
        /// column Field reports.
        /// </summary>
        public FileStorageIndex FieldIndex { get; set; }
        /// <summary>
        /// AllowMultiple on the class lets one property carry several of these attributes, and each
        /// one resolves its own column independently.
        /// </summary>
        public override iEntityField Field
        {
            get
            {
                switch (FieldIndex)
                {
                    case FileStorageIndex.Id:
                        return FileStorageFields.Id;
                    case FileStorageIndex.PkId:
                        return FileStorageFields.PkId;
                    case FileStorageIndex.Name:
                        return FileStorageFields.Name;
                    case FileStorageIndex.Description:
                        return FileStorageFields.Description;
                    case FileStorageIndex.NodeType:
                        return FileStorageFields.NodeType;
                    case FileStorageIndex.DateModified:
                        return FileStorageFields.DateModified;
                    case FileStorageIndex.FkMimetype:
                        return FileStorageFields.FkMimetype;
                    case FileStorageIndex.FkAccount:
                        return FileStorageFields.FkAccount;
                    case FileStorageIndex.PkHistory:
                        return FileStorageFields.PkHistory;
                    case FileStorageIndex.Revision:
                        return FileStorageFields.Revision;
                    case FileStorageIndex.Deleted:
                        return FileStorageFields.Deleted;
                    case FileStorageIndex.DateCreated:
                        return FileStorageFields.DateCreated;
                    case FileStorageIndex.Length:
                        return FileStorageFields.Length;
                    case FileStorageIndex.FkOwnerGroup:
                        return FileStorageFields.FkOwnerGroup;
                    case FileStorageIndex.OwnershipRole:
                        return FileStorageFields.OwnershipRole;
                    case FileStorageIndex.DatePublished:
                        return FileStorageFields.DatePublished;
                    case FileStorageIndex.SemVersion:
                        return FileStorageFields.SemVersion;
                    // An index value with no case, such as an undefined number cast to the enum,
                    // returns null.
                    default:
                        return null;
                }
            }
        }
    }
}
