/*
 * Runs the invite flow end to end: an owner invites a new member, the core assembly's listener
 * announces the pending invite to the member's session, and accepting all invites adds the member
 * with the invited role.
 */
extern alias core;
using GarbeRa.Services;
using Xunit;
using CoreSharedState = core::GarbeRa.SharedState;
using Listener = core::GarbeRa.Services.WorkspaceNotificationListener;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class InviteNotificationTests
{
    [Fact]
    public async Task PendingInvite_IsAnnounced_AndAcceptAllJoinsTheWorkspace()
    {
        using var dir = new TempCurrentDirectory();
        var member = await CloudStandIn.UseNewAccountAsync();
        // UseNewAccountAsync switches SharedState to each account in turn, so the owner, set last,
        // creates the workspace and sends the invite.
        var owner = await CloudStandIn.UseNewAccountAsync();
        string id = await WorkspaceManager.CreateWorkspaceAsync("Invites " + Guid.NewGuid().ToString("N"));
        await WorkspaceManager.InviteMemberAsync(id, member.Email, "editor");

        // The listener reads the core assembly's own SharedState, so the member's session is
        // copied into it by hand.
        CoreSharedState.CurrentUserEmail = member.Email;
        CoreSharedState.CurrentUserUid = member.Uid;
        CoreSharedState.AuthToken = member.IdToken;
        CoreSharedState.IsAuthenticated = true;
        var announced = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> onNotification = message => announced.TrySetResult(message);
        Listener.OnNotification += onNotification;
        try
        {
            Listener.Start();
            Assert.Equal("You have been invited to a workspace.", await announced.Task.WaitAsync(TimeSpan.FromSeconds(15)));
            await Listener.AcceptAllInvitesAsync();
        }
        finally
        {
            Listener.OnNotification -= onNotification;
            Listener.Stop();
        }

        Assert.Contains((member.Uid, "editor"), (await WorkspaceManager.LoadWorkspaceMembersAsync(id)).Select(m => (m.Uid, m.Role)));
    }
}
