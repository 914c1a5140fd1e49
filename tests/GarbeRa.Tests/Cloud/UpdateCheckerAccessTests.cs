/*
 * Checks that FirebaseAuthorization reads a signed-in user's update access from the backend as an
 * allowed flag plus a target version.
 */
using GarbeRa.UpdateChecker;
using Xunit;

namespace GarbeRa.Tests.Cloud;

public class UpdateCheckerAccessTests
{
    private static FirebaseAuthorization Authorization() =>
        new(new HttpClient(), new AppPaths(), new FileLogger(Path.Combine(Path.GetTempPath(), "garbera-checker-test.log")));

    [Fact]
    public async Task GetUpdateAccessAsync_ReadsTheBackendAnswer()
    {
        // Access must be granted first, since the seeded accounts start without it.
        await CloudStandIn.GrantAliceUpdateAccessAsync();
        var account = await CloudStandIn.SignInAsync("alice@example.com", "alice-pass-1");
        var access = await Authorization().GetUpdateAccessAsync(new RestoredSession(account.Uid, account.IdToken), CancellationToken.None);
        Assert.Equal(new UpdateAccess(true, "4.2.0"), access);
    }
}
