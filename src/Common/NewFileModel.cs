/*
 * Request for a new file, made of FileModel's members plus a required temporary uploaded file.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class NewFileModel : FileModel
    {
        [Required]
        public TemporaryUploadedFileModel File { get; set; }
    }
}
