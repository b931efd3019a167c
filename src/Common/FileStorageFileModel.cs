/*
 * Upload model whose properties map to file storage columns through FileStorageField, except Url,
 * which has no column mapping.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageFileModel : TemporaryUploadedFileModel
    {
        [FileStorageField(FileStorageIndex.Id)]
        [EntityProjector(true)]
        public virtual uint? Id { get; set; }

        /// <summary>
        /// Maps to the Name column rather than to a separate title column, and validation caps it
        /// at 100 characters.
        /// </summary>
        [FileStorageField(FileStorageIndex.Name)]
        [MaxLength(100)]
        public virtual string Title { get; set; }

        [FileStorageField(FileStorageIndex.Revision)]
        public virtual uint? Revision { get; set; }

        [FileStorageField(FileStorageIndex.FkMimetype)]
        public virtual uint? FkMimetype { get; set; }

        public virtual string Url { get; set; }
    }
}
