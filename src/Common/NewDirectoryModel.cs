using System.ComponentModel.DataAnnotations;
using QuaraNo.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    /// <summary>
    /// FkNode and FkFile are both optional; Name is required and capped by validation at the
    /// length of the name column.
    /// </summary>
    public class NewDirectoryModel
    {
        public uint? FkNode { get; set; }

        public uint? FkFile { get; set; }

        [Required]
        [MaxLength(FileStorageFields.Maxlength.Name)]
        public string Name { get; set; }
    }
}
