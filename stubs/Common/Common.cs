// Small working replacements for the common library (QuaraNo.Common.*): models, list extensions, caching,
// keyed locks, IO and path helpers, mimetypes by extension, the message broker and settings from configuration.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;

namespace QuaraNo.Common
{
    public class KeyValueModel<T>
    {
        public T Id { get; set; }
        public string Label { get; set; }
    }
}

namespace QuaraNo.Common.Collections.List
{
    public static class ListExtensions
    {
        /// <summary>
        /// True for null or an empty list.
        /// </summary>
        public static bool IsEmpty<T>(this List<T> list) => list == null || list.Count == 0;

        /// <summary>
        /// Removes and returns the first item; null when the list is empty.
        /// </summary>
        public static T Pop<T>(this List<T> list) where T : class
        {
            if (list.Count == 0)
                return null;

            var first = list[0];
            list.RemoveAt(0);
            return first;
        }
    }
}

namespace QuaraNo.Common.Caching
{
    public interface ICacheControl
    {
        void ForceUpdate();
    }

    /// <summary>
    /// Keeps the output of a builder until TimeoutSeconds pass or ForceUpdate is called; with Blocking, one
    /// builder runs at a time and the others wait for its value.
    /// </summary>
    public class CacheMethodOutput<T> : ICacheControl
    {
        private readonly object gate = new();
        private volatile Tuple<T, DateTime> entry;

        public int TimeoutSeconds { get; set; }
        public List<object> Dependencies { get; set; }
        public bool Blocking { get; set; }
        public DateTime? LastUpdateDateTime { get; private set; }

        public T GetObject(Func<T> build)
        {
            if (Current() is { } cached)
                return cached.Item1;
            if (!Blocking)
                return Store(build());

            lock (gate)
            {
                return Current() is { } built ? built.Item1 : Store(build());
            }
        }

        public void ForceUpdate() => entry = null;

        private Tuple<T, DateTime> Current()
        {
            var current = entry;
            return current != null && current.Item2.AddSeconds(TimeoutSeconds) > DateTime.UtcNow ? current : null;
        }

        private T Store(T value)
        {
            entry = Tuple.Create(value, DateTime.UtcNow);
            LastUpdateDateTime = DateTime.Now;
            return value;
        }
    }
}

namespace QuaraNo.Common.Threading
{
    public interface ILock<TEntity, TKey>
    {
        /// <summary>
        /// Runs the action while holding the lock of the key, waiting for it first.
        /// </summary>
        void DefaultWaitForLock(TKey key, Action<TKey> action);
    }

    /// <summary>
    /// One lock per key within this process.
    /// </summary>
    public class KeyedLock<TEntity, TKey> : ILock<TEntity, TKey>
    {
        private readonly ConcurrentDictionary<TKey, object> locks = new();

        public void DefaultWaitForLock(TKey key, Action<TKey> action)
        {
            lock (locks.GetOrAdd(key, _ => new object()))
            {
                action(key);
            }
        }
    }
}

namespace QuaraNo.Common.IO
{
    public class IOHelper
    {
        public virtual bool DirectoryExists(string path) => Directory.Exists(path);

        public virtual void MoveFile(string source, string target) => File.Move(source, target);
    }

    public static class PathHelpers
    {
        /// <summary>
        /// Joins the parts into one full path.
        /// </summary>
        public static string Normalize(string[] parts) => Path.GetFullPath(Path.Combine(parts));

        /// <summary>
        /// The file at path; its folder is created when it is missing.
        /// </summary>
        public static System.IO.FileInfo FileInfo(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return new System.IO.FileInfo(path);
        }
    }
}

namespace QuaraNo.Common.Mimetype
{
    public static class FileInfoMimetypeExtensions
    {
        /// <summary>
        /// The mimetype of the file's extension; application/octet-stream when it is unknown.
        /// </summary>
        public static string MimeType(this FileInfo file)
            => new FileExtensionContentTypeProvider().TryGetContentType(file.Name, out var mimetype) ? mimetype : "application/octet-stream";
    }
}

namespace QuaraNo.Common.MessageBroker
{
    public interface IMessageBroker
    {
        void Publish<T>(T message);
    }
}

namespace QuaraNo.Common.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationSettingAttribute : Attribute
    {
        public string AppSetting { get; set; }
        public object DefaultValue { get; set; }
    }

    /// <summary>
    /// Fills each [ConfigurationSetting] property from its key in the section, converted to the property's
    /// type, or from its DefaultValue when the key is absent.
    /// </summary>
    public abstract class SettingsHelperBase
    {
        protected SettingsHelperBase(string section, IConfiguration configuration)
        {
            var values = configuration.GetSection(section);
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var setting = property.GetCustomAttribute<ConfigurationSettingAttribute>();
                if (setting == null)
                    continue;

                var text = values[setting.AppSetting];
                property.SetValue(this, text == null
                    ? setting.DefaultValue
                    : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
            }
        }
    }
}
