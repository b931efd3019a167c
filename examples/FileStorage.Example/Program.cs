// The host's part, as a CMS does it: points the ORM at a SQLite file, applies the schema, wires the services,
// then creates a folder, uploads the file named on the command line into it and lists the folder.
// Usage: dotnet run --project examples/FileStorage.Example -- <file> [data folder]
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Cms;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.Mimetype;
using QuaraNo.Cms.Session;
using QuaraNo.Cms.TrackMutations;
using QuaraNo.Common.IO;
using QuaraNo.Common.Threading;
using QuaraNo.Orm.Entities;

if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: FileStorage.Example <file> [data folder]");
    return 1;
}

var file = new FileInfo(args[0]);
var dataFolder = args.Length > 1 ? Directory.CreateDirectory(args[1]).FullName : Directory.CreateTempSubdirectory("filestorage-").FullName;

EntityHelper.ConnectionString = $"Data Source={Path.Combine(dataFolder, "cms.db")}";
using (var connection = new SqliteConnection(EntityHelper.ConnectionString))
{
    connection.Open();
    foreach (var script in new[] { "filestorage.sql", "cms-stubs.sql" })
    {
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, script));
        command.ExecuteNonQuery();
    }
}

// Settings come from the FileStorage section, here environment variables such as FileStorage__create_revisions.
var settings = new FileStorageSettings(new ConfigurationBuilder().AddEnvironmentVariables().Build());
var directoryNodeCache = new FileStorageDirectoryNodeCacheService(settings, NullLogger<FileStorageDirectoryNodeCacheService>.Instance);
var storage = new FileStorageProviderService<SimpleFileStorageNodeModel>(
    directoryNodeCache,
    new SessionHelper(new Account { Id = 1 }),
    NullLogger<FileStorageProviderService<SimpleFileStorageNodeModel>>.Instance,
    new CmsApplicationInfo { PrivateStoragePath = dataFolder },
    new MimetypeHelper(), new IOHelper(), settings, new MutationLoggerHelper(),
    null,
    new KeyedLock<FileStorageEntity, uint>());

// An upload arrives as a temporary file; the storage moves it when it replaces a file.
var upload = new FileInfo(Path.Combine(Directory.CreateTempSubdirectory("upload-").FullName, file.Name));
file.CopyTo(upload.FullName);

FileStorageEntity folder;
CmsRequestContext context;
using (var helper = EntityHelper.Create())
{
    helper.Transaction();
    var admin = helper.FetchEntity<AuthorizationEntity>(AuthorizationFields.Role == nameof(CmsAuthorizationRoles.SystemAdmin))
        ?? new AuthorizationEntity { Role = nameof(CmsAuthorizationRoles.SystemAdmin), Label = "System admin" };
    admin.Save(helper);
    context = new CmsRequestContext(new Account { Id = 2 }, [admin]);

    folder = storage.CreateDirectory(helper, context, ["documents"]);
    storage.AddFile(helper, context, folder, new TempFileInfoActivity { TemporaryFile = upload, Filename = file.Name });
    helper.Commit();
}
upload.Directory!.Delete(true);

Console.WriteLine($"Folder {folder.Name} (id {folder.Id}) in {dataFolder}");
foreach (var node in storage.GetDirectoryContent(context, folder.Id).Content)
{
    Console.WriteLine($"  {node.NodeType} {node.Name} revision {node.Revision} {node.Mimetype} {node.Length} bytes");
    if (node.NodeType == eFileStorageNodeType.File)
        Console.WriteLine($"    stored at {storage.GetProposedFileInfo(node).FullName}");
}
return 0;
