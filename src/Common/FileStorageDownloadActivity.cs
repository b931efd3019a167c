/*
 * Activity record for a single download; FileStorageDownload reads Filename as the served name and
 * writes the resolved disk path, progress and error onto it.
 */
using QuaraNo.Cms.Activities;
using QuaraNo.Orm;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    [ActivityLabel("FileStorageDownload")]
    public class FileStorageDownloadActivity : ActivityBase<FileStorageDownloadActivity>
    {
        public uint? FileId { get; set; } = null;
        public string Filename { get; set; } = null;

        public uint? Revision { get; set; } = null;

        public uint? FkRequestLog { get; set; } = null;

        public bool? FromCache { get; set; } = null;

        public string Filepath { get; set; } = null;
    }
}
