/*
 * Rename request, made of FileModel's members plus a required new name bound by attribute to the
 * Name storage field.
 */
using System.ComponentModel.DataAnnotations;
using QuaraNo.Cms.FileStorage.Api.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class RenameFileModel : FileModel
    {
        [FileStorageField(Entities.FileStorageIndex.Name)]
        [Required]
        public string Name { get; set; }
    }
}
