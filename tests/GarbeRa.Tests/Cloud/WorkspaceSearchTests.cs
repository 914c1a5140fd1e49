/*
 * Runs the core assembly's SearchWorkspaceScriptsHandler, reached through the extern alias, over
 * workspaces created in the cloud. The first test makes two named workspaces and uses the personal
 * one, uploads four scripts, and copies the account's uid, token and sign-in flag into the core
 * SharedState before listing and searching. The second test clears that flag and expects a single
 * error result whose message starts with a sign-in hint.
 */
extern alias core;
using GarbeRa.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreSharedState = core::GarbeRa.SharedState;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class WorkspaceSearchTests
{
    /// <summary>
    /// Puts the query into the Parameters of a new CommandContext and calls Handle synchronously,
    /// returning the raw CommandResult.
    /// </summary>
    private static core::CommandResult Search(string query) =>
        new core::SearchWorkspaceScriptsHandler().Handle(new core::CommandContext { Parameters = new JObject { ["query"] = query } });

    [Fact]
    public async Task SearchWorkspaceScripts_FindsMatchesAcrossAccessibleWorkspaces()
    {
        using var dir = new TempCurrentDirectory();
        var user = await CloudStandIn.UseNewAccountAsync();
        string alpha = await WorkspaceManager.CreateWorkspaceAsync("Alpha " + Guid.NewGuid().ToString("N"));
        string beta = await WorkspaceManager.CreateWorkspaceAsync("Beta " + Guid.NewGuid().ToString("N"));
        await WorkspaceSyncService.UploadScriptAsync(alpha, "Wall Report", "# Counts walls.\n", user.Uid);
        await WorkspaceSyncService.UploadScriptAsync(beta, "wall report", "# Counts walls too.\n", user.Uid);
        await WorkspaceSyncService.UploadScriptAsync(beta, "Openings", "# Lists every door.\n", user.Uid);
        await WorkspaceSyncService.UploadScriptAsync(user.Uid, "Sheets", "# Lists sheets.\n", user.Uid);
        CoreSharedState.CurrentUserUid = user.Uid;
        CoreSharedState.AuthToken = user.IdToken;
        CoreSharedState.IsAuthenticated = true;

        var workspaces = core::WorkspaceMcpCatalog.LoadAccessibleWorkspaces();
        Assert.Equal(new[] { (alpha, "owner"), (beta, "owner"), (user.Uid, "owner") },
            workspaces.Select(w => (w.WorkspaceId, w.CurrentUserRole))); // sorted by name; the personal one is "Personal"

        var data = Search("wall report").ResponseData;
        // Three workspaces hold four scripts in all. "wall report" matches "Wall Report" in alpha
        // and "wall report" in beta regardless of case, so there are two matches, both exact.
        // Because the name occurs in two workspaces, the search needs disambiguation.
        Assert.Equal((3, 4, 2, 2, true), ((int)data["workspace_count"], (int)data["total_scripts"], (int)data["match_count"], (int)data["exact_match_count"], (bool)data["requires_disambiguation"]));
        // The repeated name is compared ignoring case, since the two uploads differ only in case.
        Assert.Equal(new[] { "Wall Report" }, (List<string>)data["repeated_names"], StringComparer.OrdinalIgnoreCase);
        // A description match counts too.
        var matches = (List<Dictionary<string, object>>)Search("door").ResponseData["matches"];
        // "door" appears only in the description of beta's "Openings" script, so exactly one match
        // is returned, and it is from beta.
        Assert.Equal(beta, Assert.Single(matches)["workspace_id"]);
    }

    [Fact]
    public void SearchWorkspaceScripts_SignedOutIsOneError()
    {
        CoreSharedState.IsAuthenticated = false;
        var result = Search("wall");
        Assert.Equal("workspace_search_failed", result.ResponseData["error"]);
        Assert.StartsWith("Could not search every accessible workspace: Sign in", result.ResultMessage);
    }
}
