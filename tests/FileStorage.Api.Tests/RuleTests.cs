/*
 * Exercises the file storage provider through a fresh TestHost per test. Each test builds folders,
 * grants and uploads through the host's helpers, and sometimes edits rows directly. It then
 * asserts on the access level returned, the nodes found, the rows in the database, the files on
 * disk or the messages the host recorded. Tests that change rows behind the provider's back call
 * ResetCache before asserting, so the directory tree is read again. Tests that need a particular
 * transaction state open their own EntityHelper and call Transaction and Commit themselves.
 */
using Microsoft.AspNetCore.Http;
using QuaraNo.Cms;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Exceptions;
using QuaraNo.Cms.FileStorage.Api.Extensions;
using QuaraNo.Orm.Entities;

namespace FileStorage.Api.Tests;

/// <summary>
/// The rules the jobs rest on: access, names, paths, revisions, transactions, permissions and downloads.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Access_admins_and_the_system_account_write_and_a_role_without_grant_is_denied()
    {
        // Admin and System have no grant on docs yet are expected to get Write, Editor gets only
        // the Read its role was given, and Reader's role has no grant and no default, so it is
        // Denied.
        using var host = new TestHost();
        var folder = host.Folder("docs");
        host.Grant(folder, host.EditorRole, FileStorageAccess.Read);

        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.Admin, folder.Id));
        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.System, folder.Id));
        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Editor, folder.Id));
        Assert.Equal(FileStorageAccess.Denied, host.Storage.ValidateAccess(host.Reader, folder.Id));
    }

    [Fact]
    public void Access_comes_from_the_nearest_granting_folder()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var b = host.Folder("b", a);
        var c = host.Folder("c", b);
        // c has no grant of its own, so the lookup climbs to b, whose Read wins over a's Write
        // because b is nearer, even though Write is the higher level.
        host.Grant(a, host.EditorRole, FileStorageAccess.Write);
        host.Grant(b, host.EditorRole, FileStorageAccess.Read);

        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.Editor, a.Id));
        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Editor, c.Id));
    }

    [Fact]
    public void Access_grants_without_inherit_stop_at_their_folder()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var b = host.Folder("b", a);
        // With inherit false the grant covers a itself but not b below it, and Reader holds
        // nothing else, so b ends up Denied.
        host.Grant(a, host.ReaderRole, FileStorageAccess.Read, inherit: false);

        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Reader, a.Id));
        Assert.Equal(FileStorageAccess.Denied, host.Storage.ValidateAccess(host.Reader, b.Id));
    }

    [Fact]
    public void Access_top_level_grants_hold_at_the_root_and_below_only_when_inherited()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        // A null folder makes a top-level grant; Reader's inherits down into docs, while Editor's
        // non-inheriting one should hold only when asking about the root (null).
        host.Grant(null, host.ReaderRole, FileStorageAccess.Read);
        var editorGrant = host.Grant(null, host.EditorRole, FileStorageAccess.Write, inherit: false);

        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Reader, folder.Id));
        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.Editor, null));
        Assert.Equal(FileStorageAccess.Denied, host.Storage.ValidateAccess(host.Editor, folder.Id));

        // Inherit is set to null straight in the database, and after ResetCache the grant is
        // expected to reach docs, so a null Inherit counts as inheriting.
        host.Run(h => h.UpdateDirect(new FileStorageAccessEntity { Inherit = null }, FileStorageAccessFields.Id == editorGrant.Id));
        host.Storage.ResetCache();
        Assert.Equal(FileStorageAccess.Write, host.Storage.ValidateAccess(host.Editor, folder.Id));
    }

    [Fact]
    public void Access_falls_back_to_the_default_access_setting()
    {
        // The host puts the key under the FileStorage: section, so a user with no grant at all
        // gets Read both in a folder and at the root.
        using var host = new TestHost(new() { ["filestorage_default_access"] = "Read" });
        var folder = host.Folder("docs");

        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Nobody, folder.Id));
        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Nobody, null));
    }

    [Fact]
    public void Access_fails_under_a_deleted_folder_and_ignores_a_circular_parent()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var b = host.Folder("b", a);
        var x = host.Folder("x");
        var y = host.Folder("y", x);
        host.Grant(y, host.ReaderRole, FileStorageAccess.Read);
        var underOrphan = host.Folder("c", host.Folder("orphan"));
        host.Grant(underOrphan, host.ReaderRole, FileStorageAccess.Read);
        // Gives x its own child y as parent, so x and y form a loop of two folders.
        host.Run(h => h.UpdateDirect(new FileStorageEntity { PkId = y.Id }, FileStorageFields.Id == x.Id));
        // Re-parents the folder named orphan, which sits above c, to id 999, an id no folder here
        // has, so c's chain breaks one level up.
        host.Run(h => h.UpdateDirect(new FileStorageEntity { PkId = 999 }, FileStorageFields.Id == underOrphan.PkId));
        host.Run(h => h.UpdateDirect(new FileStorageEntity { Deleted = true }, FileStorageFields.Id == a.Id));
        host.Storage.ResetCache();

        // b lies under deleted a and c's chain ends at a missing parent; both are expected to
        // throw rather than answer Denied.
        Assert.ThrowsAny<Exception>(() => host.Storage.ValidateAccess(host.Reader, b.Id));
        Assert.ThrowsAny<Exception>(() => host.Storage.ValidateAccess(host.Reader, underOrphan.Id));
        // x is in the loop yet still resolves to Read through y's grant, and the loop is reported
        // exactly once in the debug view.
        Assert.Equal(FileStorageAccess.Read, host.Storage.ValidateAccess(host.Reader, x.Id));
        Assert.Single(host.Storage.DirectoryNodes.Debug().CirculairReference);
        // A deleted folder no longer has a path, so GetPath throws NodeNotFoundException.
        Assert.Throws<NodeNotFoundException>(() => host.Storage.DirectoryNodes.GetPath(a.Id));
    }

    [Fact]
    public void Directory_content_leaves_out_folders_the_user_may_not_see_and_refuses_denied_folders()
    {
        using var host = new TestHost();
        var docs = host.Folder("docs");
        host.Folder("hidden", docs);
        host.Grant(host.Folder("open", docs), host.ReaderRole, FileStorageAccess.Read);
        // docs grants Reader Read without inheriting, so hidden stays invisible while open has its
        // own grant; the assertion also fixes the order open, then a.txt.
        host.Grant(docs, host.ReaderRole, FileStorageAccess.Read, inherit: false);
        host.Upload(docs, "a.txt");

        Assert.Equal(["open", "a.txt"], host.Storage.GetDirectoryContent(host.Reader, docs.Id).Content.Select(n => n.Name));
        // Nobody has no grant and no default access, so listing docs throws instead of returning
        // an empty list.
        Assert.Throws<AccessDeniedException>(() => host.Storage.GetDirectoryContent(host.Nobody, docs.Id));
    }

    [Fact]
    public void Names_upload_refuses_illegal_characters_a_trailing_space_and_more_than_255_characters()
    {
        using var host = new TestHost();
        using var helper = EntityHelper.Create();
        // The transaction is never committed, so whatever AddFile stores is dropped when the
        // helper is disposed.
        helper.Transaction();

        // The last argument overrides the temp file's own name; a pipe, a trailing space and 256
        // characters must each throw, while exactly 255 is accepted.
        foreach (var name in new[] { "a|b.txt", "a.txt ", new string('a', 256) })
            Assert.ThrowsAny<Exception>(() => host.Storage.AddFile(helper, host.Admin, null, host.TempFile("a.txt", "x").TemporaryFile, name));
        Assert.Equal(255, host.Storage.AddFile(helper, host.Admin, null, host.TempFile("a.txt", "x").TemporaryFile, new string('a', 255)).Name.Length);
    }

    [Fact]
    public void Names_rename_refuses_illegal_names_names_without_letter_or_digit_and_existing_names()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        var file = host.Upload(folder, "a.txt");
        host.Upload(folder, "b.txt");
        using var helper = EntityHelper.Create();

        // A question mark, a name of dots only (no letter or digit) and the name of a sibling each
        // throw; a.txt staying a single row shows no rename got through.
        foreach (var name in new[] { "a?.txt", "...", "b.txt" })
            Assert.ThrowsAny<Exception>(() => host.Storage.RenameNode(helper, host.Admin, file, name));
        Assert.Single(host.Rows("a.txt"));
    }

    [Fact]
    public void Paths_are_walked_level_by_level_and_a_missing_segment_finds_nothing()
    {
        using var host = new TestHost();
        var a = host.Folder("a");
        var c = host.Folder("c", host.Folder("b", a));
        var file = host.Upload(c, "d.txt");
        host.Folder("e");
        using var helper = EntityHelper.Create();

        // GetNode takes a base and a relative path; slashes at either end are ignored and /B/c/
        // still finds folder b, so segments match regardless of case.
        Assert.Equal(c.Id, host.Storage.GetNode(helper, host.Admin, "a", "/B/c/").Id);
        Assert.Equal(file.Id, host.Storage.GetNode(helper, host.Admin, "a/b/c/d.txt").Id);
        // A missing middle segment finds nothing, and "/" gives null rather than the root.
        Assert.Null(host.Storage.GetNode(helper, host.Admin, "a/x/c"));
        Assert.Null(host.Storage.GetNode(helper, host.Admin, "/"));
        // A folder c exists, but not under e, so paths are walked from each level's children
        // rather than matched by name anywhere.
        Assert.Null(host.Storage.GetNode(helper, host.Admin, "e/c/d.txt"));
        Assert.Null(host.Storage.GetFile(helper, host.Admin, "a/x/d.txt"));
    }

    [Fact]
    public void Revisions_off_replacing_keeps_no_history_and_delete_purges_at_once()
    {
        using var host = new TestHost(new() { ["create_revisions"] = "false" });
        var folder = host.Folder("docs");
        var first = host.Upload(folder, "a.txt", "one");
        var second = host.Upload(folder, "a.txt", "two");
        // Taken before the replace: the file's folder on disk, which should then hold one file
        // named after revision 2.
        var directory = first.GetProposedDirectoryInfo(host.Storage);

        // The revision number still counts up to 2, but no older row or file is kept beside it.
        Assert.Equal(2u, second.Revision);
        Assert.Single(host.Rows("a.txt"));
        Assert.Equal(["2"], directory.GetFiles().Select(f => f.Name));
        using var helper = EntityHelper.Create();
        // With revisions switched off, asking for a file's revisions throws.
        Assert.ThrowsAny<Exception>(() => host.Storage.GetFileRevisions(helper, host.Admin, first.Id));

        // Delete removes the row and the file's folder on disk at once.
        host.Storage.DeleteEntity(helper, first.Id, host.Admin);
        Assert.Empty(host.Rows("a.txt"));
        Assert.False(Directory.Exists(directory.FullName));
    }

    [Fact]
    public void Upload_of_a_name_stored_while_waiting_for_the_lock_becomes_its_next_revision()
    {
        var racing = new RacingLock();
        using var host = new TestHost(entityLock: racing);
        var folder = host.Folder("docs");
        using var helper = EntityHelper.Create();
        helper.Transaction();
        // Before runs inside the second upload's lock wait, on the same helper and transaction, so
        // a.txt is already stored when the second upload's action runs.
        racing.Before = () => host.Storage.AddFile(helper, host.Admin, folder, host.TempFile("a.txt", "one"));

        var second = host.Storage.AddFile(helper, host.Admin, folder, host.TempFile("a.txt", "two"));
        helper.Commit();

        Assert.Equal(2u, second.Revision);
        // Exactly one a.txt row has no PkHistory, so the second upload became the current revision
        // rather than a second file of the same name.
        Assert.Single(host.Rows("a.txt"), r => r.PkHistory == null);
    }

    [Fact]
    public void Transactions_a_rolled_back_upload_leaves_no_row_no_file_and_no_message()
    {
        using var host = new TestHost();
        FileStorageEntity file;
        // The helper is disposed without Commit, which rolls the upload back.
        using (var helper = EntityHelper.Create())
        {
            helper.Transaction();
            file = host.Storage.AddFile(helper, host.Admin, null, host.TempFile("a.txt", "x"));
        }

        Assert.Empty(host.Rows("a.txt"));
        Assert.False(file.GetProposedFileInfo(host.Storage).Exists);
        Assert.Empty(host.Messages);
    }

    [Fact]
    public void Transactions_messages_and_cache_resets_wait_for_the_commit()
    {
        using var host = new TestHost();
        using var helper = EntityHelper.Create();
        // Reading DirectoryNodes loads the cache first, so CacheCounter has a value to compare
        // after the commit.
        _ = host.Storage.DirectoryNodes;
        var counter = host.Storage.CacheCounter;
        helper.Transaction();
        var folder = host.Storage.CreateDirectory(helper, host.Admin, null, "docs");
        var file = host.Storage.AddFile(helper, host.Admin, folder, host.TempFile("a.txt", "x"));

        // Before the commit, the file is not on disk, the cached tree does not know the new folder
        // (null is read as empty), and nothing has been published.
        Assert.False(file.GetProposedFileInfo(host.Storage).Exists);
        Assert.Empty(host.Storage.DirectoryNodes.GetRelatedNodesRecursive(folder.Id) ?? []);
        Assert.Empty(host.Messages);
        helper.Commit();

        Assert.True(file.GetProposedFileInfo(host.Storage).Exists);
        Assert.Equal([folder.Id], host.Storage.DirectoryNodes.GetRelatedNodesRecursive(folder.Id));
        // A folder and a file were added, yet the counter is expected to rise by exactly one,
        // after the commit.
        Assert.Equal(counter + 1, host.Storage.CacheCounter);
        Assert.Equal(file.Id, Assert.IsType<NodeUpdateMessage>(Assert.Single(host.Messages)).FkNode);
    }

    [Fact]
    public void Permissions_need_write_access_and_users_grant_only_roles_they_hold()
    {
        using var host = new TestHost();
        var folder = host.Folder("docs");
        host.Grant(folder, host.EditorRole, FileStorageAccess.Write);
        host.Grant(folder, host.ReaderRole, FileStorageAccess.Read);

        // Editor holds Write on docs and may grant its own role, even at a lower level.
        Assert.Equal(FileStorageAccess.Read, host.Grant(folder, host.EditorRole, FileStorageAccess.Read, context: host.Editor).Access);
        // Editor does not hold the admin role, so it may not grant it.
        Assert.ThrowsAny<Exception>(() => host.Grant(folder, host.AdminRole, FileStorageAccess.Write, context: host.Editor));
        // Reader has only Read on docs, which is not enough to change grants.
        Assert.ThrowsAny<Exception>(() => host.Grant(folder, host.ReaderRole, FileStorageAccess.Write, context: host.Reader));
        var other = host.Grant(host.Folder("other"), host.ReaderRole, FileStorageAccess.Read);
        // Editor has Write on docs but none on other, so saving a grant that exists on other, with
        // FkNode pointing at docs, must be refused.
        Assert.ThrowsAny<Exception>(() => host.Storage.PermissionsSave(host.Editor, new SimpleFileStoragePermissionsViewModel { Id = other.Id, FkNode = folder.Id, FkAuthentication = host.EditorRole.Id, Access = FileStorageAccess.Write }));
        // Details give the grant's stored folder back, not a folder taken from the request.
        Assert.Equal(other.FkNode, host.Storage.PermissionsDetails(host.Admin, other).FkNode);
        Assert.Throws<NotAuthorizedException>(() => host.Storage.PermissionsOverview(host.Reader, new PermissionsAutoloadModel { FkNode = folder.Id }));
        Assert.ThrowsAny<Exception>(() => host.Upload(folder, "a.txt", context: host.Reader));
    }

    [Fact]
    public void Download_of_a_missing_file_answers_404()
    {
        using var host = new TestHost();
        var file = host.Upload(host.Folder("docs"), "a.txt");
        // Only the stored file is deleted; its row stays, so the download finds the entity but no
        // content.
        File.Delete(file.GetProposedFileInfo(host.Storage).FullName);
        // A real HttpResponse is passed so the status code set by the download can be read back.
        var context = new CmsOnlineRequestContext(host.Admin.Account, [host.AdminRole], new DefaultHttpContext().Response, host.Services, host);
        var activity = new FileStorageDownloadActivity { Filename = "a.txt" };

        Assert.Null(new FileStorageDownload(context, null, file, activity, host.Storage).GetDownload(context));

        // Besides the 404 on the response, the activity records progress -1 and the error text.
        Assert.Equal((404, -1, "File not found"), (context.Response.StatusCode, activity.Progress, activity.Error));
    }
}
