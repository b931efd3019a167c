/*
 * Model carrying a single optional unsigned node reference and nothing else.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileModel
    {
        public uint? FkNode { get; set; }
    }
}
