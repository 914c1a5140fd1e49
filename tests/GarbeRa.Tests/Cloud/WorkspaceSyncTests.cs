/*
 * Covers WorkspaceSyncService's round trip between the Firestore documents under
 * workspaces/{id}/scripts and the workspace's local cache folder. An upload creates a document and
 * then updates it under the same id with a higher version, and a refused upload leaves the
 * manifest empty. A download rebuilds the .py files, the manifest and the name-to-id mapping from
 * the cloud, while a failed read leaves the cache as it was. A delete removes the document, the
 * cached file and both entries. NewWorkspaceAsync signs in a new account and creates a uniquely
 * named workspace that it owns.
 */
using GarbeRa.Services;
using Xunit;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class WorkspaceSyncTests
{
    private static async Task<(CloudStandIn.Account Owner, string WorkspaceId)> NewWorkspaceAsync()
    {
        var owner = await CloudStandIn.UseNewAccountAsync();
        return (owner, await WorkspaceManager.CreateWorkspaceAsync("Sync " + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task UploadScriptAsync_CreatesThenUpdatesWithTheExpectedVersion()
    {
        using var dir = new TempCurrentDirectory();
        var (owner, ws) = await NewWorkspaceAsync();

        string id = await WorkspaceSyncService.UploadScriptAsync(ws, "Tool", "\"\"\"First.\"\"\"\n", owner.Uid);
        // Uploading again under the same name returns the id from the first upload, so the second
        // call updates the document instead of creating a new one.
        Assert.Equal(id, await WorkspaceSyncService.UploadScriptAsync(ws, "Tool", "# Second.\nx = 2\n", owner.Uid));

        var doc = await FirestoreClient.GetDocumentAsync($"workspaces/{ws}/scripts/{id}");
        // Version 2 comes back as a long. The description is taken from the leading comment of the
        // new code, so "# Second." yields "Second.".
        Assert.Equal((2L, "# Second.\nx = 2\n", "Second."), (doc["version"], doc["code"], doc["description"]));
        Assert.Equal(owner.Uid, await WorkspaceSyncService.GetScriptCreatorAsync(ws, "Tool"));
        // A name with no uploaded script gives null rather than throwing.
        Assert.Null(await WorkspaceSyncService.GetScriptCreatorAsync(ws, "Unknown"));
        // With a null second argument, the name "Tool" alone resolves to the cached id and to the
        // path of its cached file.
        Assert.True(WorkspaceSyncService.TryResolveCachedScript(ws, null, "Tool", out string resolvedId, out _, out string file));
        Assert.Equal((id, "# Second.\nx = 2\n"), (resolvedId, File.ReadAllText(file)));
    }

    [Fact]
    public async Task UploadScriptAsync_ServerRefusalWritesNothing()
    {
        using var dir = new TempCurrentDirectory();
        var (owner, ws) = await NewWorkspaceAsync();
        // A whitespace-only name is refused by the server with InvalidArgument before anything is
        // cached.
        var error = await Assert.ThrowsAsync<BackendApiException>(() => WorkspaceSyncService.UploadScriptAsync(ws, "  ", "x = 1\n", owner.Uid));
        Assert.Equal(BackendErrorCode.InvalidArgument, error.Code);
        Assert.Empty(WorkspaceSyncService.GetScriptManifest(ws));
    }

    [Fact]
    public async Task DownloadWorkspaceScriptsAsync_ReplacesTheCache()
    {
        using var dir = new TempCurrentDirectory();
        var (owner, ws) = await NewWorkspaceAsync();
        string a = await WorkspaceSyncService.UploadScriptAsync(ws, "A", "a = 1\n", owner.Uid);
        string b = await WorkspaceSyncService.UploadScriptAsync(ws, "B", "b = 1\n", owner.Uid);
        string folder = PluginPaths.GetWorkspaceCacheFolder(ws);
        // Removing the manifest and the id-mapping file, adding a stray file and overwriting one
        // cached script set up a cache that the download must replace entirely.
        File.Delete(Path.Combine(folder, "_script_manifest.json"));
        File.Delete(Path.Combine(folder, "_script_ids.json"));
        File.WriteAllText(Path.Combine(folder, "stale.py"), "old");
        File.WriteAllText(Path.Combine(folder, a + ".py"), "edited locally");

        await WorkspaceSyncService.DownloadWorkspaceScriptsAsync(ws);

        // Only the two scripts held in the cloud remain, so stale.py is removed. Both sides are
        // sorted because Directory.GetFiles gives no order.
        Assert.Equal(new[] { a + ".py", b + ".py" }.Order(), Directory.GetFiles(folder, "*.py").Select(Path.GetFileName).Order());
        // The local edit is overwritten with the cloud code.
        Assert.Equal("a = 1\n", File.ReadAllText(Path.Combine(folder, a + ".py")));
        // The manifest is keyed by script id with the name in each entry, while the mapping below
        // runs the other way, from name to id.
        Assert.Equal(new[] { (a, "A"), (b, "B") }.Order(), WorkspaceSyncService.GetScriptManifest(ws).Select(e => (e.Key, e.Value.Name)).Order());
        Assert.Equal(new Dictionary<string, string> { ["A"] = a, ["B"] = b }, WorkspaceSyncService.GetScriptIdMapping(ws));
    }

    [Fact]
    public async Task DownloadWorkspaceScriptsAsync_FailedReadKeepsTheCache()
    {
        using var dir = new TempCurrentDirectory();
        var (owner, ws) = await NewWorkspaceAsync();
        string a = await WorkspaceSyncService.UploadScriptAsync(ws, "A", "a = 1\n", owner.Uid);
        // Another user's token: Firestore refuses the list.
        CloudStandIn.Use(await CloudStandIn.SignInAsync("bob@example.com", "bob-pass-1"));

        // The refused listing surfaces as InvalidOperationException from the download.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WorkspaceSyncService.DownloadWorkspaceScriptsAsync(ws));
        // The cached file is still there after the failed download.
        Assert.True(File.Exists(Path.Combine(PluginPaths.GetWorkspaceCacheFolder(ws), a + ".py")));
    }

    [Fact]
    public async Task DeleteScriptFromCloudAsync_RemovesDocumentFileAndEntries()
    {
        using var dir = new TempCurrentDirectory();
        var (owner, ws) = await NewWorkspaceAsync();
        string a = await WorkspaceSyncService.UploadScriptAsync(ws, "A", "a = 1\n", owner.Uid);
        string b = await WorkspaceSyncService.UploadScriptAsync(ws, "B", "b = 1\n", owner.Uid);

        await WorkspaceSyncService.DeleteScriptFromCloudAsync(ws, "A");
        // Deleting a name that has no script completes without throwing.
        await WorkspaceSyncService.DeleteScriptFromCloudAsync(ws, "Unknown");

        Assert.Null(await FirestoreClient.GetDocumentAsync($"workspaces/{ws}/scripts/{a}"));
        Assert.NotNull(await FirestoreClient.GetDocumentAsync($"workspaces/{ws}/scripts/{b}"));
        Assert.False(File.Exists(Path.Combine(PluginPaths.GetWorkspaceCacheFolder(ws), a + ".py")));
        Assert.Equal(new[] { b }, WorkspaceSyncService.GetScriptManifest(ws).Keys);
        Assert.Equal(new[] { "B" }, WorkspaceSyncService.GetScriptIdMapping(ws).Keys);
    }
}
