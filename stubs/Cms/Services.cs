// Plain stand-ins for CMS framework services: mimetype rows, the mutation log, activities and file downloads
// (QuaraNo.Cms.Mimetype, .TrackMutations, .Activities, .Download).
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mimetype
{
    public class MimetypeHelper
    {
        public virtual IEnumerable<MimetypeEntity> List => new EntityCollectionCache<MimetypeEntity>().Collection;

        /// <summary>
        /// Finds the row of the mimetype, inserting it when it is missing.
        /// </summary>
        public virtual MimetypeEntity ValidateMimetypeInDB(EntityHelper helper, string mimetype)
        {
            var entity = helper.FetchEntity<MimetypeEntity>(MimetypeFields.Mimetype == mimetype);
            if (entity == null)
            {
                entity = new MimetypeEntity { Mimetype = mimetype };
                entity.Save(helper);
            }
            return entity;
        }
    }
}

namespace QuaraNo.Cms.TrackMutations
{
    public enum TypeOfMutation
    {
        CreateFile,
        ReplaceFile
    }

    /// <summary>
    /// Writes each mutation to the request's log.
    /// </summary>
    public class MutationLoggerHelper
    {
        public virtual void Log(CmsRequestContext requestContext, EntityHelper helper, string source, uint id, TypeOfMutation mutation)
            => requestContext.Logging().Log(requestContext, source, $"{mutation} {id}");
    }
}

namespace QuaraNo.Cms.Activities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityLabelAttribute : Attribute
    {
        public ActivityLabelAttribute(string label) => Label = label;

        public string Label { get; }
    }

    /// <summary>
    /// A tracked piece of work; Save writes its state to the request's log.
    /// </summary>
    public abstract class ActivityBase<T> where T : ActivityBase<T>
    {
        public int Progress { get; set; }
        public string Error { get; set; }

        public virtual void Save(CmsRequestContext requestContext)
            => requestContext.Logging().Log(requestContext, typeof(T).GetCustomAttribute<ActivityLabelAttribute>()?.Label ?? typeof(T).Name, $"progress {Progress} {Error}");
    }

    /// <summary>
    /// An uploaded file waiting in a temporary place, with the name it was uploaded under.
    /// </summary>
    public class TempFileInfoActivity
    {
        public FileInfo TemporaryFile { get; set; }
        public string Filename { get; set; }
    }
}

namespace QuaraNo.Cms.Download
{
    public interface ISessionContainer
    {
    }

    public abstract class DownloadRequestBase
    {
        protected DownloadRequestBase(ISessionContainer session) { }

        public abstract string Filename { get; }

        public virtual string ETag { get; set; }

        public abstract IActionResult GetDownload(CmsOnlineRequestContext requestContext);

        /// <summary>
        /// The file at path as the answer, with its mimetype, ETag and, unless inline, its download name.
        /// </summary>
        protected IActionResult GetDownload(CmsOnlineRequestContext requestContext, string path, string filename, string mimetype, bool inline)
            => new PhysicalFileResult(path, mimetype ?? "application/octet-stream")
            {
                FileDownloadName = inline ? null : filename,
                EntityTag = ETag == null ? null : new EntityTagHeaderValue($"\"{ETag}\"")
            };
    }
}
