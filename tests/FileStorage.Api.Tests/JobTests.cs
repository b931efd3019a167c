/*
 * Each test builds a disposable TestHost, sets up folders, uploads and permission rows through its
 * helpers, then makes the host's calls on the storage service and checks the results. The checks
 * look at returned models, raw rows read back by name, files on disk under
 * Root/FileStorage/<id>/<revision>, and the lines and messages the host captured. Most calls take
 * host.Admin as the request context, so any access check passes. Two tests use host.Editor to show
 * what a single granted or revoked permission row changes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using QuaraNo.Cms;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Extensions;
using QuaraNo.Orm.Entities;

namespace FileStorage.Api.Tests;

/// <summary>
/// One test a job, through the calls a host makes.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Three keys of the FileStorage section feed StoragePath, DefaultAccess and
    /// AllowCreateRevisions. An empty configuration is expected to give "FileStorage", Denied and
    /// true.
    /// </summary>
    [Fact]
    public void Settings_are_read_from_the_section_with_defaults_and_view_settings_skip_malformed_values()
    {
        var configured = new FileStorageSettings(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["FileStorage:filestorage_path"] = "files",
            ["FileStorage:filestorage_default_access"] = "Read",
            ["FileStorage:create_revisions"] = "false",
        }).Build());
        // Comparing one tuple checks all three settings at once, so a failure shows every value.
        Assert.Equal(("files", FileStorageAccess.Read, false), (configured.StoragePath, configured.DefaultAccess, configured.AllowCreateRevisions));

        var defaults = new FileStorageSettings(new ConfigurationBuilder().Build());
        Assert.Equal(("FileStorage", FileStorageAccess.Denied, true), (defaults.StoragePath, defaults.DefaultAccess, defaults.AllowCreateRevisions));

        Assert.Equal(FileStorageViewSettings.FileNodeClickAction.Details,
            JsonConvert.DeserializeObject<FileStorageViewSettings>("{\"ActionOnClickFile\":\"Details\"}").ActionOnClickFile);
        // An enum name that FileStorageViewSettings does not define, here Open, is expected to
        // leave ActionOnClickFile null rather than make deserialization throw.
        Assert.Null(JsonConvert.DeserializeObject<FileStorageViewSettings>("{\"ActionOnClickFile\":\"Open\"}").ActionOnClickFile);
    }

    /// <summary>
    /// Uses three nested folders a/b/c. The tree object is expected to be the same instance until
    /// ResetCache, which builds a new one and raises CacheCounter by exactly one.
    /// </summary>
    [Fact]
    public void Folder_tree_is_cached_until_reset_and_gives_paths_and_related_nodes()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var b = host.Folder("b", a);
        var c = host.Folder("c", b);

        var tree = host.Cache.DirectoryNodes;
        Assert.Same(tree, host.Cache.DirectoryNodes);
        // GetPath lists the names from the root down to the folder itself.
        Assert.Equal(["a", "b", "c"], tree.GetPath(c.Id).Select(n => n.Name));
        // The related nodes of b are b and its descendant c; its parent a is not included.
        Assert.Equal([b.Id, c.Id], tree.GetRelatedNodesRecursive(b.Id));
        Assert.Equal(host.Cache.CacheCounter, host.Cache.GetFileStorageDirectoryNodeCacheStats.CacheCounter);

        var counter = host.Cache.CacheCounter;
        host.Cache.ResetCache();
        Assert.NotSame(tree, host.Cache.DirectoryNodes);
        Assert.Equal(counter + 1, host.Cache.CacheCounter);
        // After the reset, access is checked against the rebuilt tree. The admin gets Write on c
        // without any permission row.
        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.Admin, c.Id));
    }

    /// <summary>
    /// CreateDirectory takes either a parent id (null for the root) and one name, or a path of
    /// names.
    /// </summary>
    [Fact]
    public void Folders_are_created_under_a_parent_and_along_a_path()
    {
        using var host = new TestHost();
        using var helper = EntityHelper.Create();
        var docs = host.Storage.CreateDirectory(helper, host.Admin, null, "docs");
        var year = host.Storage.CreateDirectory(helper, host.Admin, docs.Id, "2024");

        // In the path form, the existing docs and 2024 are reused and only june is created. That
        // is why the new folder's PkId is the id of year.
        var again = host.Storage.CreateDirectory(helper, host.Admin, ["docs", "2024", "june"]);

        Assert.Equal(year.Id, again.PkId);
        Assert.Equal(["docs", "2024", "june"], host.Storage.DirectoryNodes.GetPath(again.Id).Select(n => n.Name));

        // A file named notes at the root is expected not to stop a folder path notes/a from being
        // created.
        host.Upload(null, "notes");
        var underFileName = host.Storage.CreateDirectory(helper, host.Admin, ["notes", "a"]);
        Assert.Equal(["notes", "a"], host.Storage.DirectoryNodes.GetPath(underFileName.Id).Select(n => n.Name));
    }

    /// <summary>
    /// Listing is expected to put folders before files and sort files by name, so a.pdf comes
    /// before b.txt although it was uploaded later.
    /// </summary>
    [Fact]
    public void Directory_content_lists_folders_and_files_through_the_service_interface()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        host.Folder("sub", folder);
        host.Upload(folder, "b.txt");
        host.Upload(folder, "a.pdf");
        // The storage is called through the FileStorageService type to show the same calls work
        // through the service interface.
        FileStorageService service = host.Storage;

        var content = service.GetDirectoryContent(host.Admin, folder.Id);

        Assert.Equal(["sub", "a.pdf", "b.txt"], content.Content.Select(n => n.Name));
        // The mimetype comes from the .pdf extension.
        Assert.Equal("application/pdf", content.Content[1].Mimetype);
        using var helper = EntityHelper.Create();
        // Passing true fills each node's Parents. For a node directly in docs, Parents holds just
        // docs.
        var withParents = service.GetDirectoryContent(host.Admin, helper, folder.Id, true);
        Assert.Equal(["docs"], withParents.Content[0].Parents.Select(p => p.Name));
    }

    /// <summary>
    /// With no folder argument, List gives only root rows, so the file inside docs does not appear.
    /// A folder id or a path of names gives that folder's rows.
    /// </summary>
    [Fact]
    public void List_gives_the_rows_of_the_root_a_folder_and_a_path_and_projections()
    {
        using var host = new TestHost();
        var docs = host.Folder("docs");
        host.Upload(docs, "a.txt");
        using var helper = EntityHelper.Create();

        Assert.Equal(["docs"], host.Storage.List(helper, host.Admin).Select(e => e.Name));
        Assert.Equal(["a.txt"], host.Storage.List(helper, host.Admin, docs.Id).Select(e => e.Name));
        Assert.Equal(["a.txt"], host.Storage.List(helper, host.Admin, ["docs"]).Select(e => e.Name));
        var projected = host.Storage.List(helper, host.Admin, EntityProjector<SimpleFileStorageNodeModel>.CreateFromModel(), docs.Id);
        // The projection model receives just the fields it maps. PkId is the id of the folder
        // holding the file.
        Assert.Equal(("a.txt", "text/plain", docs.Id), (projected.Single().Name, projected.Single().Mimetype, projected.Single().PkId));
    }

    [Fact]
    public void Nodes_files_and_folders_are_found_by_path_and_id()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var b = host.Folder("b", a);
        var file = host.Upload(b, "c.txt");
        using var helper = EntityHelper.Create();

        // A path with a leading slash resolves to folder b, whose PkId is a's id.
        var folder = host.Storage.GetNode(helper, host.Admin, "/a/b");
        Assert.Equal((b.Id, a.Id), (folder.Id, folder.PkId));
        // A root folder has a null PkId.
        Assert.Null(host.Storage.GetNode(helper, host.Admin, "a").PkId);
        // The second string is resolved below the folder the first one names.
        Assert.Equal(file.Id, host.Storage.GetNode(helper, host.Admin, "a", "b/c.txt").Id);
        Assert.Equal(file.Id, host.Storage.GetFile(helper, host.Admin, b, "c.txt").Id);
        Assert.Equal(file.Id, host.Storage.GetFile(helper, host.Admin, "a/b/c.txt").Id);
        Assert.Equal(b.Id, host.Storage.GetDirectoryEntity(helper, host.Admin, b.Id).Id);
        Assert.Equal(b.Id, host.Storage.GetDirectoryEntity(helper, host.Admin, ["a", "b"]).Id);
        Assert.Equal("c.txt", host.Storage.GetFileEntity(helper, host.Admin, file.Id).Name);
    }

    /// <summary>
    /// Checks a first upload end to end.
    /// </summary>
    [Fact]
    public void Upload_stores_row_file_mimetype_and_mutation()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");

        var file = host.Upload(folder, "report.pdf", "pdf content");

        var row = host.Rows("report.pdf").Single();
        // The expected length 11 is the character count of "pdf content". A first upload has
        // revision 1.
        Assert.Equal((folder.Id, 1u, 11L), (row.PkId, row.Revision, row.Length));
        // Each revision is stored as a file named after its revision number, inside a folder named
        // after the node id.
        Assert.Equal("pdf content", File.ReadAllText(Path.Combine(host.Root, "FileStorage", file.Id.ToString(), "1")));
        Assert.Equal("application/pdf", new EntityCollectionCache<MimetypeEntity>().Collection.Single(m => m.Id == row.FkMimetype).Mimetype);
        // The mutation log is expected to record CreateFile with the new node's id.
        Assert.Contains(host.Logged, l => l.Contains("CreateFile " + file.Id));
    }

    /// <summary>
    /// Uploading the same name into the same folder again replaces the file.
    /// </summary>
    [Fact]
    public void Replacing_a_file_adds_a_revision_with_history_and_announces_it_after_commit()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        var first = host.Upload(folder, "a.txt", "one");

        var second = host.Upload(folder, "a.txt", "two!");

        // The replacement keeps the node id and raises the revision from 1 to 2.
        Assert.Equal((first.Id, 2u), (second.Id, second.Revision));
        Assert.Equal("two!", File.ReadAllText(second.GetProposedFileInfo(host.Storage).FullName));
        // A second row keeps the old revision, with PkHistory pointing at the node id.
        Assert.Equal(first.Id, host.Rows("a.txt").Single(r => r.PkHistory != null).PkHistory);
        // The revision 1 file stays on disk beside the new one.
        Assert.Equal("one", File.ReadAllText(Path.Combine(host.Root, "FileStorage", first.Id.ToString(), "1")));
        // The last NodeUpdateMessage published is expected to carry revision 2.
        Assert.Equal(2u, host.Messages.OfType<NodeUpdateMessage>().Last().Revision);
        using var helper = EntityHelper.Create();
        // Revisions are listed newest first.
        Assert.Equal([2u, 1u], host.Storage.GetFileRevisions(helper, host.Admin, first.Id).Select(r => r.Revision));
        // The length 4 is the length of "two!", the content of revision 2.
        Assert.Equal((2u, 4L), (host.Storage.GetFileDetailModel(helper, host.Admin, first.Id).Revision, host.Storage.GetFileDetailModel(helper, host.Admin, first.Id).Length));
    }

    [Fact]
    public void Rename_changes_the_name_only()
    {
        using var host = new TestHost();
        var file = host.Upload(host.Folder("docs"), "a.txt");
        using var helper = EntityHelper.Create();

        var renamed = host.Storage.RenameNode(helper, host.Admin, file, "b.txt");

        Assert.Equal(("b.txt", file.Revision), (renamed.Name, renamed.Revision));
        // No row keeps the old name, so a rename leaves no history row.
        Assert.Empty(host.Rows("a.txt"));
    }

    /// <summary>
    /// Gives an editor Write on docs, which is enough to delete it and everything below it.
    /// </summary>
    [Fact]
    public void Delete_marks_the_node_deleted_and_keeps_its_file()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        var file = host.Upload(folder, "a.txt");
        host.Upload(host.Folder("sub", folder), "b.txt");
        host.Grant(folder, host.EditorRole, FileStorageAccess.Write);
        using var helper = EntityHelper.Create();

        // This overload takes the node id before the request context, unlike the other calls.
        Assert.True(host.Storage.DeleteEntity(helper, folder.Id, host.Editor));

        // All four rows are kept and marked Deleted, so deleting a folder also marks the folder,
        // the file and the subfolder with its file below it.
        Assert.All(new[] { "a.txt", "docs", "sub", "b.txt" }, name => Assert.True(host.Rows(name).Single().Deleted));
        // Deleting a node leaves its stored file on disk.
        Assert.True(file.GetProposedFileInfo(host.Storage).Exists);
        // Deleted rows are expected to be left out of listings, leaving the root empty.
        Assert.Empty(host.Storage.List(helper, host.Admin));
    }

    /// <summary>
    /// Purge removes rows already marked deleted, together with their files. It can be scoped by a
    /// path of names, a folder id, or null for the whole tree.
    /// </summary>
    [Fact]
    public void Purge_removes_deleted_rows_and_their_files_by_path_id_and_whole_tree()
    {
        using var host = new TestHost();
        var docs = host.Folder("docs");
        var keep = host.Upload(docs, "keep.txt");
        var byPath = host.Upload(docs, "path.txt");
        var byId = host.Upload(host.Folder("other"), "id.txt");
        var all = host.Upload(null, "root.txt");
        using var helper = EntityHelper.Create();
        foreach (var file in new[] { byPath, byId, all })
            host.Storage.DeleteEntity(helper, file.Id, host.Admin);

        helper.Transaction();
        // Purging docs removes path.txt but not keep.txt, which was never deleted.
        Assert.True(host.Storage.Purge(helper, host.Admin, ["docs"]));
        Assert.True(host.Storage.Purge(helper, host.Admin, byId.PkId));
        // The cast selects the folder-id overload; a bare null could also match the path overload.
        Assert.True(host.Storage.Purge(helper, host.Admin, (uint?)null));
        // Before commit the folder of a purged file still exists, so disk removal is expected to
        // wait for the commit.
        Assert.True(byPath.GetProposedFileInfo(host.Storage).Directory.Exists);
        helper.Commit();

        Assert.All(new[] { byPath, byId, all }, f => Assert.False(f.GetProposedDirectoryInfo(host.Storage).Exists));
        Assert.Empty(host.Rows("path.txt").Concat(host.Rows("id.txt")).Concat(host.Rows("root.txt")));
        // keep.txt keeps both its row and its file.
        Assert.Single(host.Rows("keep.txt"));
        Assert.True(keep.GetProposedFileInfo(host.Storage).Exists);

        var deleted = host.Folder("deleted");
        host.Upload(host.Folder("live", deleted), "in-live.txt");
        // UpdateDirect marks only the folder row as deleted, so live and its file stay unmarked.
        host.Run(h => h.UpdateDirect(new FileStorageEntity { Deleted = true }, FileStorageFields.Id == deleted.Id));
        helper.Transaction();
        // Purging the deleted folder is still expected to remove its unmarked subtree.
        host.Storage.Purge(helper, host.Admin, deleted.Id);
        helper.Commit();
        Assert.Empty(host.Rows("live").Concat(host.Rows("in-live.txt")));
    }

    [Fact]
    public void Permissions_are_saved_listed_detailed_and_deleted()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");

        // Grant is expected to save a row for the role and folder with Inherit set to true.
        var saved = host.Grant(folder, host.EditorRole, FileStorageAccess.Read);

        Assert.Equal(("Editor", folder.Id, true), (saved.Role, saved.FkNode, saved.Inherit));
        var listed = host.Storage.PermissionsOverview(host.Admin, new PermissionsAutoloadModel { FkNode = folder.Id }).Single();
        Assert.Equal((saved.Id, FileStorageAccess.Read, "Editor"), (listed.Id, listed.Access, listed.Role));
        Assert.Equal(host.EditorRole.Id, host.Storage.PermissionsDetails(host.Admin, new SimpleFileStoragePermissionsModel { Id = saved.Id }).FkAuthentication);
        // The Read row is what gives the editor Read access.
        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Editor, folder.Id));

        Assert.True(host.Storage.PermissionsDelete(host.Admin, saved));
        Assert.Empty(host.Storage.PermissionsOverview(host.Admin, new PermissionsAutoloadModel { FkNode = folder.Id }));
        // Once the row is deleted, the editor falls back to Denied access.
        Assert.Equal(FileStorageAccess.Denied, host.Storage.ValidateAccess(host.Editor, folder.Id));
    }

    [Fact]
    public void Authorization_roles_are_offered_per_user_and_checked()
    {
        using var host = new TestHost();
        var model = new SimpleFileStoragePermissionsViewModel { FkAuthentication = host.AdminRole.Id };

        // SetAuthorizationRoles fills Roles with labelled choices for the admin, in the order the
        // next line expects.
        model.SetAuthorizationRoles(host.Admin);

        Assert.Equal(["Admin (main)", "Staff 9 (main)", "Staff 10 (main)"], model.Roles.Select(r => r.Label));
        // The editor holds only its own role.
        Assert.Equal([host.EditorRole.Id], host.Editor.GetAuthorizationsRoles().Select(r => r.Id));
        model.ValidateAuthorized(host.Admin);
        // The model names the admin role, which the editor does not hold, so the editor is
        // expected to be refused.
        Assert.Throws<QuaraNo.Cms.Authentication.NotAuthorizedException>(() => model.ValidateAuthorized(host.Editor));
    }

    [Fact]
    public void File_model_disk_paths_and_etag_follow_id_and_revision()
    {
        using var host = new TestHost();
        var file = host.Upload(host.Folder("docs"), "a.txt");
        // Listing the file's folder yields the node model of the single file it holds.
        var node = host.Storage.GetDirectoryContent(host.Admin, file.PkId).Content.Single();

        var model = file.AsFileStorageModel(host.Storage);

        // For revision 1 the stored file is Root/FileStorage/<id>/1.
        var expected = Path.Combine(host.Root, "FileStorage", file.Id.ToString(), "1");
        Assert.Equal((file.Id, "a.txt", "text/plain", 1u, expected), (model.Id, model.Filename, model.Mimetype, model.Revision, model.File.FullName));
        Assert.Equal(expected, node.GetProposedFileInfo(host.Storage).FullName);
        Assert.Equal(Path.GetDirectoryName(expected), file.GetProposedDirectoryInfo(host.Storage).FullName);
        // The ETag is the file's local last write time, to the second, followed by "0001" for
        // revision 1.
        Assert.Equal(File.GetLastWriteTime(expected).ToString("yyyyMMddHHmmss") + "0001", file.SuggestedETag(host.Storage));
    }

    [Fact]
    public void Download_answers_the_stored_file_and_saves_the_activity()
    {
        using var host = new TestHost();
        var file = host.Upload(host.Folder("docs"), "a.pdf");
        // Passing host as the logger sends the activity's Save line into host.Logged.
        var context = new CmsOnlineRequestContext(host.Admin.Account, [host.AdminRole], new DefaultHttpContext().Response, host.Services, host);
        var activity = new FileStorageDownloadActivity { Filename = "a.pdf" };

        var result = Assert.IsType<PhysicalFileResult>(new FileStorageDownload(context, null, file, activity, host.Storage).GetDownload(context));

        // The result serves the stored revision's file with its mimetype. Because the download is
        // not inline, it also carries the download name.
        Assert.Equal((file.GetProposedFileInfo(host.Storage).FullName, "application/pdf", "a.pdf"), (result.FileName, result.ContentType, result.FileDownloadName));
        // The ETag is sent quoted.
        Assert.Equal($"\"{file.SuggestedETag(host.Storage)}\"", result.EntityTag.Tag.ToString());
        // The download is expected to set the activity's progress to 100 and save it. The saved
        // line carries the FileStorageDownload label.
        Assert.Equal(100, activity.Progress);
        Assert.Contains(host.Logged, l => l.Contains("FileStorageDownload") && l.Contains("progress 100"));
    }
}
