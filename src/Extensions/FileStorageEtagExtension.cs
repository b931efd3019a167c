using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class FileStorageEtagExtension
    {
        /// <summary>
        /// Tag combines the file's last write time and revision, e.g. 20240105123000 with revision
        /// 26 gives 20240105123000001A.
        /// </summary>
        public static string SuggestedETag(this FileStorageEntity entity, FileStorageService service)
        {
            var fileInfo = entity.GetProposedFileInfo(service);

            return $"{fileInfo.LastWriteTime.ToString("yyyyMMddHHmmss")}{entity.Revision.GetValueOrDefault():X4}";
        }
    }
}
