using System.ComponentModel.DataAnnotations;
using QuaraNo.Common;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    /// <summary>
    /// FkNode and FkFile are both optional; Name is required and capped at 255 characters by
    /// validation.
    /// </summary>
    public class NewDirectoryModel
    {
        public uint? FkNode { get; set; }

        public uint? FkFile { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }
    }
}
