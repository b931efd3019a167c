/*
 * Stands up the file storage provider against its own SQLite database and temporary folder, and
 * acts as the message broker and logger the provider is given, so tests can read Messages and
 * Logged. The constructor has to keep its order: connection string, schema, roles, settings,
 * cache, provider, services, then the request contexts. EntityHelper.ConnectionString is static,
 * so every TestHost points it at its own database and test parallelization is disabled. Dispose
 * deletes the root with the database and all stored and uploaded files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Cms;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Mimetype;
using QuaraNo.Cms.Session;
using QuaraNo.Cms.TrackMutations;
using QuaraNo.Common.IO;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.Threading;
using QuaraNo.Orm.Entities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileStorage.Api.Tests;

/// <summary>
/// Joins the library as a host does: a SQLite file with the schema applied, files in a temporary folder, the
/// services wired, and request contexts for an admin, an editor, a reader and a user without roles.
/// </summary>
public sealed class TestHost : IDisposable, IMessageBroker, ILogger
{
    /// <summary>
    /// Root holds cms.db and the upload folders, and serves as PrivateStoragePath, where the
    /// provider keeps stored files.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("filestorage-test-").FullName;
    /// <summary>
    /// Every message the provider publishes, in order.
    /// </summary>
    public readonly List<object> Messages = new();
    public readonly List<string> Logged = new();
    public readonly FileStorageSettings Settings;
    public readonly FileStorageDirectoryNodeCacheService Cache;
    public readonly FileStorageProviderService<SimpleFileStorageNodeModel> Storage;
    public readonly AuthorizationEntity AdminRole, EditorRole, ReaderRole;
    public readonly CmsRequestContext Admin, Editor, Reader, Nobody, System;
    public readonly IServiceProvider Services;

    public TestHost(Dictionary<string, string> settings = null, ILock<FileStorageEntity, uint> entityLock = null)
    {
        // Pooling is off, so no pooled connection keeps the database file open when Dispose
        // deletes Root.
        EntityHelper.ConnectionString = $"Data Source={Path.Combine(Root, "cms.db")};Pooling=False";
        using (var connection = new SqliteConnection(EntityHelper.ConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Both schema scripts are read from the test output folder; Role sets FkDomain 1, the
            // id this single domain row is expected to get.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "filestorage.sql"))
                + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cms-stubs.sql"))
                + "INSERT INTO domain (name) VALUES ('main');";
            command.ExecuteNonQuery();
        }

        using (var helper = EntityHelper.Create())
        {
            // The admin role carries the SystemAdmin role name, which lets Admin write everywhere
            // in the tests without a grant.
            AdminRole = Role(helper, nameof(CmsAuthorizationRoles.SystemAdmin), "Admin");
            EditorRole = Role(helper, "Editor", "Staff 10");
            ReaderRole = Role(helper, "Reader", "Staff 9");
        }

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection((settings ?? new()).ToDictionary(s => "FileStorage:" + s.Key, s => s.Value))
            .Build();
        Settings = new FileStorageSettings(configuration);
        Cache = new FileStorageDirectoryNodeCacheService(Settings, NullLogger<FileStorageDirectoryNodeCacheService>.Instance);
        // The same account instance is handed to SessionHelper and later to the System context,
        // which has no roles yet is expected to get Write.
        var systemAccount = new Account { Id = 1 };
        Storage = new FileStorageProviderService<SimpleFileStorageNodeModel>(Cache, new SessionHelper(systemAccount),
            NullLogger<FileStorageProviderService<SimpleFileStorageNodeModel>>.Instance, new CmsApplicationInfo { PrivateStoragePath = Root },
            new MimetypeHelper(), new IOHelper(), Settings, new MutationLoggerHelper(), this, entityLock ?? new KeyedLock<FileStorageEntity, uint>());

        var services = Services = new ServiceCollection()
            .AddSingleton(new EntityCollectionCache<MimetypeEntity>())
            .AddSingleton(new EntityCollectionCache<AuthorizationEntity>())
            .BuildServiceProvider();
        // Account ids 2 to 5 differ from the system account's 1, and Nobody has no roles.
        Admin = new CmsRequestContext(new Account { Id = 2 }, [AdminRole], services, this);
        Editor = new CmsRequestContext(new Account { Id = 3 }, [EditorRole], services, this);
        Reader = new CmsRequestContext(new Account { Id = 4 }, [ReaderRole], services, this);
        Nobody = new CmsRequestContext(new Account { Id = 5 }, [], services, this);
        System = new CmsRequestContext(systemAccount, [], services, this);
    }

    private static AuthorizationEntity Role(EntityHelper helper, string role, string label)
    {
        var entity = new AuthorizationEntity { Role = role, Label = label, FkDomain = 1 };
        entity.Save(helper);
        return entity;
    }

    public FileStorageEntity Folder(string name, FileStorageEntity parent = null)
    {
        using var helper = EntityHelper.Create();
        // Runs without a transaction and always as Admin.
        return Storage.CreateDirectory(helper, Admin, parent?.Id, name);
    }

    /// <summary>
    /// Uploads a temporary file with the content under the name, in a transaction that commits.
    /// </summary>
    public FileStorageEntity Upload(FileStorageEntity folder, string name, string content = "content", CmsRequestContext context = null)
    {
        using var helper = EntityHelper.Create();
        helper.Transaction();
        var entity = Storage.AddFile(helper, context ?? Admin, folder, TempFile(name, content));
        helper.Commit();
        return entity;
    }

    public TempFileInfoActivity TempFile(string name, string content)
    {
        // Each temp file gets its own random folder, so the same name can be uploaded again
        // without overwriting an earlier one.
        var file = new FileInfo(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "upload", Path.GetRandomFileName())).FullName, name));
        File.WriteAllText(file.FullName, content);
        return new TempFileInfoActivity { TemporaryFile = file, Filename = name };
    }

    public SimpleFileStoragePermissionsViewModel Grant(FileStorageEntity folder, AuthorizationEntity role, FileStorageAccess access, bool inherit = true, CmsRequestContext context = null)
        => Storage.PermissionsSave(context ?? Admin, new SimpleFileStoragePermissionsViewModel { FkNode = folder?.Id, FkAuthentication = role.Id, Access = access, Inherit = inherit });

    public T Run<T>(Func<EntityHelper, T> action)
    {
        using var helper = EntityHelper.Create();
        return action(helper);
    }

    /// <summary>
    /// Matches by name alone, so history rows and rows in any folder are returned too.
    /// </summary>
    public List<FileStorageEntity> Rows(string name) => Run(h => h.FetchCollection<FileStorageEntity>(FileStorageFields.Name == name));

    /// <summary>
    /// Records the message instead of delivering it.
    /// </summary>
    public void Publish<T>(T message) => Messages.Add(message);

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Every level is enabled, and each entry is stored already formatted.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        => Logged.Add(formatter(state, exception));

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// A lock that runs Before once ahead of the action, as another upload that finishes while this one waits.
/// </summary>
public sealed class RacingLock : ILock<FileStorageEntity, uint>
{
    /// <summary>
    /// Cleared before it runs, so the AddFile it makes can wait on this lock again without running
    /// Before a second time.
    /// </summary>
    public Action Before;

    /// <summary>
    /// Nothing is actually locked; the action runs at once with the key.
    /// </summary>
    public void DefaultWaitForLock(uint key, Action<uint> action)
    {
        var before = Before;
        Before = null;
        before?.Invoke();
        action(key);
    }
}
