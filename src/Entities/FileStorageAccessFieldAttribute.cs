/*
 * Lets a property name a file-storage-access column by an enum value, and the Field getter turns
 * that value into the matching field object.
 */
using QuaraNo.Cms.Entities;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using System;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    //Attribute für die Datenbankspaltennamen
    [AttributeUsage(AttributeTargets.Property)]
    public class FileStorageAccessFieldAttribute : EntityFieldReferenceAttribute
    {
        /// <summary>
        /// Attribute arguments must be compile-time constants, so the column is passed as an enum
        /// and resolved later instead of being passed as a field object.
        /// </summary>
        public FileStorageAccessFieldAttribute(FileStorageAccessFieldIndex field)
        {
            FieldIndex = field;
        }

        public FileStorageAccessFieldIndex FieldIndex { get; set; }
        /// <summary>
        /// Resolved on every read and not cached; each enum case returns the static field of the
        /// same name.
        /// </summary>
        public override iEntityField Field
        {
            get
            {
                switch (FieldIndex)
                {
                    case FileStorageAccessFieldIndex.Id:
                        return FileStorageAccessFields.Id;
                    case FileStorageAccessFieldIndex.FkFileStorage:
                        return FileStorageAccessFields.FkFileStorage;
                    case FileStorageAccessFieldIndex.FkAccount:
                        return FileStorageAccessFields.FkAccount;
                    case FileStorageAccessFieldIndex.FkAuthorization:
                        return FileStorageAccessFields.FkAuthorization;
                    case FileStorageAccessFieldIndex.Access:
                        return FileStorageAccessFields.Access;
                    case FileStorageAccessFieldIndex.Inherit:
                        return FileStorageAccessFields.Inherit;
                    case FileStorageAccessFieldIndex.DateCreated:
                        return FileStorageAccessFields.DateCreated;
                    case FileStorageAccessFieldIndex.DateModified:
                        return FileStorageAccessFields.DateModified;
                    // An enum value without a case, such as one cast from an out-of-range integer,
                    // yields null, so callers get no column.
                    default:
                        return null;
                }
            }
        }
    }
}
