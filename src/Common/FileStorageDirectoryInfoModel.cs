/*
 * Describes a directory listing, and a generic variant retypes its node list.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Html;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageDirectoryInfoModel : IFileStorageDirectoryInfoModel
    {
        public virtual bool? Admin { get; set; }
        public virtual FileStorageAccess Access { get; set; }
        public virtual System.Collections.Generic.List<SimpleFileStorageNodeModel> Content { get; set; } = null;
        public virtual System.Collections.Generic.List<AutoLoadMoreTemplateItemModel> Template { get; set; } = null;
    }

    public class FileStorageDirectoryInfoModel<T> : FileStorageDirectoryInfoModel where T : SimpleFileStorageNodeModel
    {
        /// <summary>
        /// This hides rather than overrides the base Content, so the two lists are separate and
        /// code holding the base type sees only the base list.
        /// </summary>
        public System.Collections.Generic.List<T> Content { get; set; } = null;
    }
}
