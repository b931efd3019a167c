/*
 * Serves one stored file as a download and records the outcome on a download activity. The
 * constructor resolves the content type from the cached mimetype collection. GetDownload locates
 * the file on disk, sets the ETag, delegates to the base download, and marks the activity as done
 * or failed. Any failure yields a null result with status 404.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Linq;
using System;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageDownload : DownloadRequestBase
    {
        protected readonly FileStorageService _fileStorageService = null;
        protected FileStorageDownloadActivity _activity = null;
        protected FileStorageEntity _file = null;

        public FileStorageDownload(CmsRequestContext requestContext, ISessionContainer session, FileStorageEntity file, FileStorageDownloadActivity activity, FileStorageService fileStorageService)
            : base(session)
        {
            _file = file;
            _activity = activity;
            _fileStorageService = fileStorageService;

            // Stays null when no cached mimetype has the file's FkMimetype.
            Mimetype = requestContext.GetService<EntityCollectionCache<MimetypeEntity>>()
                        .Collection
                        .FirstOrDefault(m => m.Id == file.FkMimetype)?.Mimetype;
        }

        /// <summary>
        /// The served name comes from the activity, not from the file row.
        /// </summary>
        public override string Filename => _activity.Filename;

        // Wird im OutputDownload in den Content-Type Response Header gesetzt
        public virtual string Mimetype { get; set; }

        // Wird im OutputDowload in den Content-Disposition Response Header gesetzt
        public virtual bool Inline { get; set; } = false;

        public override IActionResult GetDownload(CmsOnlineRequestContext requestContext)
        {
            FileInfo filePath = _file.GetProposedFileInfo(_fileStorageService);
            // Both the disk path and the ETag come from extension methods that take the storage
            // service.
            ETag = _file.SuggestedETag(_fileStorageService);

            _activity.Filepath = filePath?.FullName;

            try
            {
                // If GetProposedFileInfo returned null, this check throws a null reference
                // exception, which lands in the general handler below with that exception's
                // message.
                if (!filePath.Exists) { throw new FileNotFoundException(); }

                IActionResult result = base.GetDownload(requestContext, _activity.Filepath, Filename, Mimetype, Inline);

                if (result == null)
                {
                    throw new Exception("Failed to get the download IActionResult");
                }

                // A value of 100 marks success, while the failure paths set -1 and an Error text
                // instead.
                _activity.Progress = 100;
                _activity.Save(requestContext);
                requestContext.Logging().Log(requestContext, nameof(FileStorageDownload), $"{Filename} ({_file.Id}) is being downloaden");
                return result;
            }
            catch (FileNotFoundException)
            {
                _activity.Progress = -1;
                _activity.Error = "File not found";
                requestContext.Response.StatusCode = 404;
                return null;
            }
            catch (Exception ex)
            {
                _activity.Progress = -1;
                _activity.Error = ex.Message;
                requestContext.Response.StatusCode = 404;
                return null;
            }
            finally
            {
                // Persists failure states too, so on success the activity is saved twice.
                _activity.Save(requestContext);
            }
        }
    }
}
