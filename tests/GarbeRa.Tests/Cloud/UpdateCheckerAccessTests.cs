using GarbeRa.UpdateChecker;
using Xunit;

namespace GarbeRa.Tests.Cloud;

public class UpdateCheckerAccessTests
{
    private static FirebaseAuthorization Authorization() =>
        new(new HttpClient(), new AppPaths(), new FileLogger(Path.Combine(Path.GetTempPath(), "garbera-checker-test.log")));

    [Theory]
    [InlineData("alice@example.com", "alice-pass-1", null, true, "4.2.0")]
    [InlineData("bob@example.com", "bob-pass-1", null, false, null)] // the backend refuses
    [InlineData("alice@example.com", "alice-pass-1", "uid-bob", false, null)] // the answer is for another uid
    public async Task GetUpdateAccessAsync_JudgesTheBackendAnswer(string email, string password, string claimedUid, bool allowed, string target)
    {
        await CloudStandIn.GrantAliceUpdateAccessAsync();
        var account = await CloudStandIn.SignInAsync(email, password);
        var access = await Authorization().GetUpdateAccessAsync(new RestoredSession(claimedUid ?? account.Uid, account.IdToken), CancellationToken.None);
        Assert.Equal(new UpdateAccess(allowed, target), access);
    }

    [Fact]
    public async Task GetUpdateAccessAsync_ThrowsOnAnHttpError()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Authorization().GetUpdateAccessAsync(new RestoredSession("uid-alice", "not-a-token"), CancellationToken.None));
    }
}
