/*
 * Configuration holders. FileStorageSettings reads the "FileStorage" section through
 * SettingsHelperBase, with attribute-declared defaults. FileStorageViewSettings is a
 * Json.NET-serialized options object whose member errors are ignored.
 */
using QuaraNo.Common.Configuration;
using Microsoft.Extensions.Configuration;
using System.Runtime.Serialization;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Common;

namespace QuaraNo.Cms.FileStorage.Api.Common
{
    public class FileStorageSettings : SettingsHelperBase
    {
        public FileStorageSettings(IConfiguration configuration) : base("FileStorage", configuration)
        {
        }

        [ConfigurationSetting(AppSetting = "filestorage_path", DefaultValue = "FileStorage")]
        public virtual string StoragePath { get; protected set; }

        /// <summary>
        /// When unset, DefaultAccess is Denied, the zero value with no access bits.
        /// </summary>
        [ConfigurationSetting(AppSetting = "filestorage_default_access", DefaultValue = FileStorageAccess.Denied)]
        public virtual FileStorageAccess DefaultAccess { get; protected set; }

        [ConfigurationSetting(AppSetting = "create_revisions", DefaultValue = true)]
        public virtual bool AllowCreateRevisions { get; protected set; }
    }

    public class FileStorageViewSettings
    {
        public enum FileNodeClickAction
        {
            Download,
            Details
        }

        public virtual FileNodeClickAction? ActionOnClickFile { get; set; }

        /// <summary>
        /// Marking each error handled lets Json.NET continue past a value it cannot convert. For
        /// example, an unknown ActionOnClickFile string leaves that property null instead of
        /// failing the whole object.
        /// </summary>
        [OnError]
        internal void OnError(StreamingContext context, ErrorContext errorContext)
        {
            errorContext.Handled = true;
        }
    }
}
