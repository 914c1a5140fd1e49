/*
 * Exercises AuthenticationManager against the cloud backend: password sign-in that loads and syncs
 * workspaces, the refusal messages for bad or blocked accounts, applying a login made elsewhere,
 * token refresh followed by the core assembly, and logout. Each test works in its own temporary
 * current directory, and because the session lives in static state the tests share the
 * ProcessState collection.
 */
extern alias core;
using GarbeRa.Services;
using Xunit;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class SignInTests
{
    [Fact]
    public async Task AuthenticateAsync_SetsSessionLoadsWorkspacesAndSyncsThem()
    {
        using var dir = new TempCurrentDirectory();
        // Saving the session for restarts needs DPAPI, which throws here: sign-in must survive it.
        var (ok, error) = await AuthenticationManager.AuthenticateAsync("alice@example.com", "alice-pass-1");
        try
        {
            // Passing error as the assertion message shows the refusal text if sign-in fails.
            Assert.True(ok, error);
            Assert.True(SharedState.IsAuthenticated);
            Assert.Equal("uid-alice", SharedState.CurrentUserUid);
            Assert.Equal("alice@example.com", AuthenticationManager.CurrentUserEmail);
            Assert.Equal(SharedState.AuthToken, AuthenticationManager.GetAuthToken());
            // The seeded account owns ws-team, so its cached entry carries the owner role.
            Assert.Contains(WorkspaceManager.CachedWorkspaces, w => w.WorkspaceId == "ws-team" && w.Name == "Design Team" && w.CurrentUserRole == "owner");

            // Workspace sync runs in the background after sign-in; the manifest and the cached
            // script file appear only once it has stamped every workspace.
            await CloudStandIn.WaitForStartupSyncAsync();
            var manifest = WorkspaceSyncService.GetScriptManifest("ws-team");
            Assert.Equal("Door Count", manifest["scr-team-doors"].Name);
            Assert.True(File.Exists(Path.Combine(PluginPaths.GetWorkspaceCacheFolder("ws-team"), "scr-team-doors.py")));
        }
        finally { AuthenticationManager.Logout(); }
    }

    /// <summary>
    /// Each row pairs credentials with the exact message returned; the last two rows give the same
    /// texts BackendApiTests expects for the backend's EmailNotVerified and AccountDisabled codes.
    /// </summary>
    [Theory]
    [InlineData("", "alice-pass-1", "Please enter email and password.")]
    [InlineData("alice@example.com", "wrong-pass", "Incorrect password.")]
    [InlineData("nobody@example.com", "x-pass-1", "The email address or password is not valid.")]
    [InlineData("mallory@example.com", "mallory-pass-1", "This user has been disabled.")]
    [InlineData("dave@example.com", "dave-pass-1", "Verify your email before signing in.")]
    [InlineData("erin@example.com", "erin-pass-1", "This account can't sign in.")]
    public async Task AuthenticateAsync_Refusals(string email, string password, string message)
    {
        using var dir = new TempCurrentDirectory();
        // Logging out first means a false IsAuthenticated afterwards comes from this refusal, not
        // from a session a previous test left behind.
        AuthenticationManager.Logout();
        var (ok, error) = await AuthenticationManager.AuthenticateAsync(email, password);
        Assert.False(ok);
        Assert.Equal(message, error);
        Assert.False(AuthenticationManager.IsAuthenticated);
    }

    [Fact]
    public async Task ApplyExternalLoginAsync_BootstrapsNewAccountAndAppliesIt()
    {
        using var dir = new TempCurrentDirectory();
        var user = await CloudStandIn.NewUserAsync();
        // Takes a login completed outside this class, given as email, uid and tokens, and makes it
        // the current session.
        var (ok, error) = await AuthenticationManager.ApplyExternalLoginAsync(user.Email, user.Uid, user.IdToken, user.RefreshToken);
        try
        {
            Assert.True(ok, error);
            Assert.Equal(user.Uid, SharedState.CurrentUserUid);
            Assert.Equal(user.IdToken, AuthenticationManager.GetAuthToken());
            // The backend's bootstrap created the personal workspace the sign-in then loaded.
            Assert.Contains(WorkspaceManager.CachedWorkspaces, w => w.WorkspaceId == user.Uid && w.Type == "personal");
            await CloudStandIn.WaitForStartupSyncAsync();
        }
        finally { AuthenticationManager.Logout(); }
    }

    [Fact]
    public async Task ApplyExternalLoginAsync_Refusals()
    {
        using var dir = new TempCurrentDirectory();
        var alice = await CloudStandIn.SignInAsync("alice@example.com", "alice-pass-1");
        // An empty uid is refused with a message naming the required fields.
        Assert.Equal((false, "Missing email, uid or idToken."),
            await AuthenticationManager.ApplyExternalLoginAsync(alice.Email, "", alice.IdToken, alice.RefreshToken));
        // A token of another user than the uid claimed.
        Assert.Equal((false, "Your session expired. Sign in again."),
            await AuthenticationManager.ApplyExternalLoginAsync("bob@example.com", "uid-bob", alice.IdToken, null));
        // Neither refusal may leave a session behind.
        Assert.False(AuthenticationManager.IsAuthenticated);
    }

    [Fact]
    public async Task RefreshTokenAsync_ReplacesTheToken()
    {
        using var dir = new TempCurrentDirectory();
        var user = await CloudStandIn.NewUserAsync();
        Assert.True((await AuthenticationManager.ApplyExternalLoginAsync(user.Email, user.Uid, user.IdToken, user.RefreshToken)).Ok);
        // Core takes the Loader's session over and follows its token refreshes.
        core::CoreInitializer.ApplyAuthenticatedSessionFromLoader(typeof(AuthenticationManager).Assembly);
        try
        {
            await CloudStandIn.WaitForStartupSyncAsync();
            // RefreshTokenAsync uses the refresh token kept from the login to get a new id token,
            // which must differ from the first and reach the Loader's SharedState,
            // AuthenticationManager and core's SharedState alike.
            string fresh = await AuthenticationManager.RefreshTokenAsync();
            Assert.False(string.IsNullOrEmpty(fresh));
            Assert.NotEqual(user.IdToken, fresh);
            Assert.Equal(fresh, SharedState.AuthToken);
            Assert.Equal(fresh, AuthenticationManager.GetAuthToken());
            Assert.Equal(fresh, core::GarbeRa.SharedState.AuthToken);
            // GetMeAsync accepting the fresh token shows the backend takes it for the same
            // account.
            Assert.Equal(user.Uid, (await BackendApiClient.GetMeAsync(fresh)).AccountUid);
        }
        finally
        {
            // Clearing OnAuthTokenRefreshed drops any callback left on the shared state, so later
            // tests' refreshes reach no stale handler.
            SharedState.OnAuthTokenRefreshed = null;
            AuthenticationManager.Logout();
        }
    }

    [Fact]
    public async Task RefreshTokenAsync_EndsTheSessionOfADisabledAccount()
    {
        using var dir = new TempCurrentDirectory();
        var user = await CloudStandIn.NewUserAsync();
        Assert.True((await AuthenticationManager.ApplyExternalLoginAsync(user.Email, user.Uid, user.IdToken, user.RefreshToken)).Ok);
        await CloudStandIn.WaitForStartupSyncAsync();
        // Overwriting the account document with status disabled after sign-in means the next
        // refresh must notice it and end the session instead of returning a token.
        await CloudStandIn.PutDocumentAsync("accounts/" + user.Uid, new { email = user.Email, plan = "free", status = "disabled", bootstrapCompleted = true });

        // A null result means no token was obtained; both session flags and the uid must then be
        // cleared.
        Assert.Null(await AuthenticationManager.RefreshTokenAsync());
        Assert.False(AuthenticationManager.IsAuthenticated || SharedState.IsAuthenticated);
        Assert.Null(AuthenticationManager.CurrentUserUid);
    }

    [Fact]
    public async Task Logout_ClearsTheSession()
    {
        using var dir = new TempCurrentDirectory();
        var user = await CloudStandIn.NewUserAsync();
        Assert.True((await AuthenticationManager.ApplyExternalLoginAsync(user.Email, user.Uid, user.IdToken, user.RefreshToken)).Ok);
        await CloudStandIn.WaitForStartupSyncAsync();

        AuthenticationManager.Logout();

        Assert.False(AuthenticationManager.IsAuthenticated);
        Assert.Null(AuthenticationManager.GetAuthToken());
        Assert.Null(AuthenticationManager.CurrentUserEmail);
        Assert.Null(AuthenticationManager.CurrentUserUid);
        // The rest of the add-in reads the session from SharedState.
        Assert.Equal((false, null, null), (SharedState.IsAuthenticated, SharedState.AuthToken, SharedState.CurrentUserUid));
        // Without its refresh token the session can't be renewed either.
        Assert.Null(await AuthenticationManager.RefreshTokenAsync());
    }
}
