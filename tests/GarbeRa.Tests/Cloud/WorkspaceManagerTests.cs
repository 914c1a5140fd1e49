/*
 * Exercises WorkspaceManager against a signed-in cloud account. The tests cover loading the user's
 * workspaces with roles and last-sync times, creating and deleting a workspace with its scripts
 * and cache folder, and inviting, accepting and managing members, including an accept made while
 * signed out. Each test runs inside a TempCurrentDirectory and sets the current account with
 * CloudStandIn.Use, so the identity in force at each call decides what the backend allows. Every
 * class in the "ProcessState" collection runs one at a time under xUnit, because WorkspaceManager
 * keeps the active workspace and the cached list in static members.
 */
using GarbeRa.Services;
using Xunit;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class WorkspaceManagerTests
{
    [Fact]
    public async Task LoadUserWorkspacesAsync_ReadsMeAndPicksTheActiveWorkspace()
    {
        using var dir = new TempCurrentDirectory();
        CloudStandIn.Use(await CloudStandIn.SignInAsync("bob@example.com", "bob-pass-1"));
        // The active workspace and its last-sync time are stored before the load, so the load has
        // to read both back rather than start fresh.
        WorkspaceManager.SetActiveWorkspace("ws-team");
        var synced = new DateTime(2026, 12, 14, 12, 0, 0, 123, DateTimeKind.Utc);
        WorkspaceManager.WriteLastSync("ws-team", synced);

        var workspaces = await WorkspaceManager.LoadUserWorkspacesAsync("uid-bob");

        var team = Assert.Single(workspaces, w => w.WorkspaceId == "ws-team");
        Assert.Equal(("Design Team", "team", "editor"), (team.Name, team.Type, team.CurrentUserRole));
        Assert.Equal(synced, team.LastSync.ToUniversalTime());
        Assert.Contains(workspaces, w => w.WorkspaceId == "uid-bob" && w.Type == "personal" && w.MemberCount == 1);
        // Assert.Same proves that the returned list is the object held in CachedWorkspaces, not a
        // copy of it.
        Assert.Same(workspaces, WorkspaceManager.CachedWorkspaces);
        // A persisted active workspace that is still listed is kept.
        Assert.Equal("ws-team", WorkspaceManager.ActiveWorkspaceId);
        Assert.Equal("editor", await WorkspaceManager.GetCurrentUserRoleAsync("ws-team"));
        // A workspace missing from the user's list yields the role "guest" rather than null or an
        // exception.
        Assert.Equal("guest", await WorkspaceManager.GetCurrentUserRoleAsync("ws-not-mine"));
    }

    [Fact]
    public async Task CreateThenDelete_DeletesInChunksUntilDeleted()
    {
        using var dir = new TempCurrentDirectory();
        var owner = await CloudStandIn.UseNewAccountAsync();
        // The Guid suffix keeps each run's workspace name unique.
        string id = await WorkspaceManager.CreateWorkspaceAsync("Team " + Guid.NewGuid().ToString("N"));
        Assert.True(Directory.Exists(PluginPaths.GetWorkspaceCacheFolder(id)));
        Assert.Equal("owner", WorkspaceManager.CachedWorkspaces.Single(w => w.WorkspaceId == id).CurrentUserRole);
        // Five scripts take three chunks of two.
        for (int i = 0; i < 5; i++)
            await WorkspaceSyncService.UploadScriptAsync(id, "Tool " + i, "# tool " + i + "\n", owner.Uid);
        WorkspaceManager.SetActiveWorkspace(id);

        await WorkspaceManager.DeleteWorkspaceAsync(id);

        // Both the workspace document and every document in its scripts subcollection must be gone
        // after the chunked delete.
        Assert.Null(await FirestoreClient.GetDocumentAsync("workspaces/" + id));
        Assert.Empty(await FirestoreClient.ListDocumentsAsync("workspaces/" + id + "/scripts"));
        Assert.False(Directory.Exists(PluginPaths.GetWorkspaceCacheFolder(id)));
        // After deleting the active workspace, the active id falls back to the owner's personal
        // workspace, whose id is the owner's uid.
        Assert.Equal(owner.Uid, WorkspaceManager.ActiveWorkspaceId);
        Assert.DoesNotContain(WorkspaceManager.CachedWorkspaces, w => w.WorkspaceId == id);
    }

    [Fact]
    public async Task InviteAcceptAndMemberManagement()
    {
        using var dir = new TempCurrentDirectory();
        var member = await CloudStandIn.UseNewAccountAsync();
        // The member account is made first and the owner second, so the owner is the signed-in
        // account when the workspace is created and the invite is sent.
        var owner = await CloudStandIn.UseNewAccountAsync();
        string id = await WorkspaceManager.CreateWorkspaceAsync("Shared " + Guid.NewGuid().ToString("N"));
        await WorkspaceManager.InviteMemberAsync(id, member.Email, "editor");

        CloudStandIn.Use(member);
        await WorkspaceManager.AcceptPendingInvitesAsync(member.Email);
        // Clearing the cached list means the role below cannot come from a list filled before the
        // membership existed.
        WorkspaceManager.SetCachedWorkspaces(null);
        Assert.Equal("editor", await WorkspaceManager.GetCurrentUserRoleAsync(id));
        // Only owners and admins invite.
        var refused = await Assert.ThrowsAsync<BackendApiException>(() => WorkspaceManager.InviteMemberAsync(id, "x@example.com", "editor"));
        Assert.Equal(BackendErrorCode.Forbidden, refused.Code);

        CloudStandIn.Use(owner);
        // The member listing puts the owner first, then the invited member with the role given in
        // the invite.
        Assert.Equal(new[] { (owner.Uid, "owner"), (member.Uid, "editor") },
            (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Select(m => (m.Uid, m.Role)));
        await WorkspaceManager.ChangeMemberRoleAsync(id, member.Uid, "guest");
        Assert.Equal("guest", (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Single(m => m.Uid == member.Uid).Role);
        // Transferring ownership makes the member the owner and demotes the former owner to
        // "admin", and the listing below reflects that order.
        await WorkspaceManager.TransferOwnershipAsync(id, member.Uid);
        Assert.Equal(new[] { (member.Uid, "owner"), (owner.Uid, "admin") },
            (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Select(m => (m.Uid, m.Role)));

        CloudStandIn.Use(member);
        // Now the owner, the member removes the former owner, which leaves a single member.
        await WorkspaceManager.RemoveMemberAsync(id, owner.Uid);
        Assert.Equal(new[] { member.Uid }, (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Select(m => m.Uid));
    }

    [Fact]
    public async Task AcceptPendingInvitesAsync_SwallowsFailures()
    {
        using var dir = new TempCurrentDirectory();
        var member = await CloudStandIn.UseNewAccountAsync();
        var owner = await CloudStandIn.UseNewAccountAsync();
        string id = await WorkspaceManager.CreateWorkspaceAsync("Shared " + Guid.NewGuid().ToString("N"));
        await WorkspaceManager.InviteMemberAsync(id, member.Email, "editor");

        // Signed out, the listing is refused; the failure is swallowed and the invite stays pending.
        CloudStandIn.Use(null);
        await WorkspaceManager.AcceptPendingInvitesAsync(member.Email);

        CloudStandIn.Use(owner);
        // The invite was never accepted, so the owner is still the only member.
        Assert.Equal(new[] { owner.Uid }, (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Select(m => m.Uid));
    }
}
