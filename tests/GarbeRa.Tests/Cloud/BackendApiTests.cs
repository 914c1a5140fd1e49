/*
 * Checks that BackendApiClient.RequestAsync turns the backend's error envelopes into a
 * BackendApiException with a code and a user-facing message, and that a signed-out call fails with
 * its own message.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarbeRa.Tests.Cloud;

/// <summary>
/// Shares the ProcessState collection because each test writes SharedState.AuthToken, which other
/// tests in that collection also set.
/// </summary>
[Collection("ProcessState")]
public class BackendApiTests
{
    [Theory]
    [InlineData(null, "POST", "/v1/workspaces", BackendErrorCode.Unauthenticated, "Your session expired. Sign in again.")]
    [InlineData("dave@example.com", "POST", "/v1/workspaces", BackendErrorCode.EmailNotVerified, "Verify your email before signing in.")]
    [InlineData("erin@example.com", "POST", "/v1/workspaces", BackendErrorCode.AccountDisabled, "This account can't sign in.")]
    [InlineData("alice@example.com", "POST", "/v1/workspaces", BackendErrorCode.InvalidArgument, "A workspace name of 1 to 100 characters is required.")]
    [InlineData("alice@example.com", "DELETE", "/v1/workspaces/ws-missing", BackendErrorCode.NotFound, "Workspace not found.")]
    public async Task RequestAsync_MapsTheErrorEnvelope(string email, string method, string path, BackendErrorCode code, string message)
    {
        SharedState.AuthToken = email == null ? "not-a-token"
            : (await CloudStandIn.SignInAsync(email, email.Split('@')[0] + "-pass-1")).IdToken;
        var error = await Assert.ThrowsAsync<BackendApiException>(() => BackendApiClient.RequestAsync(method, path, new JObject()));
        Assert.Equal((code, message), (error.Code, error.Message));
    }

    [Fact]
    public async Task RequestAsync_SignedOutFailsBeforeTheNetwork()
    {
        SharedState.AuthToken = null;
        var error = await Assert.ThrowsAsync<BackendApiException>(() => BackendApiClient.RequestAsync("GET", "/me"));
        Assert.Equal((BackendErrorCode.Unauthenticated, "You are signed out."), (error.Code, error.Message));
    }
}
