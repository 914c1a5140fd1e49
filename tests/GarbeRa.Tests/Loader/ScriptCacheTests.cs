/*
 * Checks the per-workspace script cache, whose JSON manifest maps script ids to a name and a
 * physical file name beside loose legacy .py files. SeedCache gives id1 a manifest entry with its
 * file present and id2 an entry whose file is absent. It also writes Legacy.py, Gone.py and a file
 * one level above the folder. Other tests cover broken manifests and the "__script_id__" action
 * strings that pair a workspace with a script id.
 */
using GarbeRa;
using GarbeRa.Services;
using Xunit;

namespace GarbeRa.Tests.Loader;

[Collection("ProcessState")]
public class ScriptCacheTests
{
    private const string Ws = "ws1";

    private static string SeedCache()
    {
        string folder = PluginPaths.GetWorkspaceCacheFolder(Ws);
        WorkspaceScriptManifestStore.Save(folder, new Dictionary<string, WorkspaceScriptManifestEntry>
        {
            ["id1"] = new WorkspaceScriptManifestEntry { Name = "Walls", File = WorkspaceScriptManifestStore.GetPhysicalFileName("id1") },
            ["id2"] = new WorkspaceScriptManifestEntry { Name = "Gone", File = WorkspaceScriptManifestStore.GetPhysicalFileName("id2") },
        });
        File.WriteAllText(Path.Combine(folder, WorkspaceScriptManifestStore.GetPhysicalFileName("id1")), "print(1)");
        File.WriteAllText(Path.Combine(folder, "Legacy.py"), "print(2)");
        File.WriteAllText(Path.Combine(folder, "Gone.py"), "print(3)");
        // Outside.py lies beside the workspace folder, so the "../Outside" row shows a name cannot
        // climb out of it.
        File.WriteAllText(Path.Combine(folder, "..", "Outside.py"), "print(4)");
        return folder;
    }

    /// <summary>
    /// Rows: a manifest id wins; an unknown id falls back to the manifest name ("Walls" gives id1).
    /// A name found only as Legacy.py returns that name as its id. id2 keeps its id and name while
    /// its path comes from Gone.py. Anything unresolved returns false with every output null.
    /// </summary>
    [Theory]
    [InlineData("id1", null, "id1", "Walls", "id1.py")]
    [InlineData("nope", "Walls", "id1", "Walls", "id1.py")]
    [InlineData(null, "Legacy", "Legacy", "Legacy", "Legacy.py")]
    [InlineData("id2", "Gone", "id2", "Gone", "Gone.py")]
    [InlineData(null, "Missing", null, null, null)]
    [InlineData(null, "../Outside", null, null, null)]
    [InlineData(null, null, null, null, null)]
    public void TryResolveCachedScript_ManifestIdThenNameThenLegacyFile(string id, string name,
        string expectedId, string expectedName, string expectedFile)
    {
        using var dir = new TempCurrentDirectory();
        string folder = SeedCache();
        bool found = WorkspaceSyncService.TryResolveCachedScript(Ws, id, name, out string rid, out string rname, out string path);
        Assert.Equal(expectedFile != null, found);
        Assert.Equal((expectedId, expectedName), (rid, rname));
        Assert.Equal(expectedFile == null ? null : Path.Combine(folder, expectedFile), path);
    }

    [Fact]
    public void ManifestStore_RoundTripsAndReadsBrokenFilesAsEmpty()
    {
        using var dir = new TempCurrentDirectory();
        string folder = SeedCache();
        var manifest = WorkspaceSyncService.GetScriptManifest(Ws);
        Assert.Equal(new[] { "id1", "id2" }, manifest.Keys.OrderBy(k => k));
        Assert.Equal("Walls", manifest["id1"].Name);
        Assert.True(WorkspaceScriptManifestStore.TryResolveByName(folder, "Walls", out string sid, out _, out _));
        Assert.Equal("id1", sid);

        // Overwriting each manifest file with invalid JSON, like pointing at a folder that does
        // not exist, loads as an empty manifest instead of throwing.
        foreach (string file in Directory.GetFiles(folder, "*.json"))
            File.WriteAllText(file, "{ not json");
        Assert.Empty(WorkspaceScriptManifestStore.Load(folder));
        Assert.Empty(WorkspaceScriptManifestStore.Load(Path.Combine(folder, "absent")));
    }

    [Fact]
    public void ScriptIdAction_RoundTripsAndSplitsOnTheFirstMarker()
    {
        // The workspace id comes first and the script id is kept whole, so parsing splits on the
        // first marker only and "a/__script_id__/b" comes back intact.
        string action = WorkspaceSyncService.BuildScriptIdAction("ws1", "a/__script_id__/b");
        Assert.Equal("ws1/__script_id__/a/__script_id__/b", action);
        Assert.True(WorkspaceSyncService.TryParseScriptIdAction(action, out string ws, out string sid));
        Assert.Equal(("ws1", "a/__script_id__/b"), (ws, sid));
        Assert.Throws<ArgumentException>(() => WorkspaceSyncService.BuildScriptIdAction(" ", "x"));
        Assert.Throws<ArgumentException>(() => WorkspaceSyncService.BuildScriptIdAction("ws", null));
    }

    /// <summary>
    /// Rejected: null, a path without the marker, an empty workspace part and a blank script id.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("ws1/tools/run.py")]
    [InlineData("/__script_id__/x")]
    [InlineData("ws1/__script_id__/ ")]
    public void TryParseScriptIdAction_RejectsOtherActions(string action)
    {
        Assert.False(WorkspaceSyncService.TryParseScriptIdAction(action, out string ws, out string sid));
    }
}
