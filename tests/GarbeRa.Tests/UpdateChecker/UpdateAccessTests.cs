/*
 * Tests how FirebaseAuthorization asks for update access and turns the JSON reply into an
 * UpdateAccess. An in-memory handler stands in for the network, records the request it gets and
 * returns a fixed body. The theory then checks the outcome, the URL and the bearer header, and a
 * separate fact checks that an HTTP error is thrown rather than read as a refusal.
 */
using System.Net;
using System.Text;
using GarbeRa.UpdateChecker;
using Xunit;

namespace GarbeRa.Tests.UpdateChecker;

public class UpdateAccessTests
{
    /// <summary>
    /// These identity fields match the session built below (uid U1). Each refused case changes one
    /// field or the shape of allowed/targetVersion, so only that change causes the refusal.
    /// </summary>
    private const string Active = "\"product\":\"garbera\",\"profile\":\"test\",\"uid\":\"U1\",\"status\":\"active\"";

    /// <summary>
    /// GET {ApiBaseUrl}/me/update-access with the ID token, judged as the Loader's
    /// UpdateAccessPolicy: every identity field must match and an allowed empty target means "*".
    /// </summary>
    [Theory]
    [InlineData("{" + Active + ",\"allowed\":true,\"targetVersion\":\"\"}", "*")]
    [InlineData("{" + Active + ",\"allowed\":true,\"targetVersion\":\"4.2.0\"}", "4.2.0")]
    [InlineData("{" + Active + ",\"allowed\":true,\"targetVersion\":\"3.9.0\"}", null)]
    [InlineData("{" + Active + ",\"allowed\":true,\"targetVersion\":420}", null)]
    [InlineData("{" + Active + ",\"allowed\":\"true\",\"targetVersion\":\"\"}", null)]
    [InlineData("{" + Active + ",\"allowed\":true}", null)]
    [InlineData("{\"product\":\"garbera\",\"profile\":\"test\",\"uid\":\"U2\",\"status\":\"active\",\"allowed\":true,\"targetVersion\":\"\"}", null)]
    [InlineData("{\"product\":\"garbera\",\"profile\":\"prod\",\"uid\":\"U1\",\"status\":\"active\",\"allowed\":true,\"targetVersion\":\"\"}", null)]
    [InlineData("{\"product\":\"garbera\",\"profile\":\"test\",\"uid\":\"U1\",\"status\":\"suspended\",\"allowed\":true,\"targetVersion\":\"\"}", null)]
    public async Task GetUpdateAccess_JudgesTheAssignment(string body, string expectedTarget)
    {
        // Captured inside the handler so the URL and headers can be checked after the call
        // returns.
        HttpRequestMessage seen = null;
        using HttpClient client = new(new AnsweringHandler(request =>
        {
            seen = request;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }));
        string folder = Directory.CreateTempSubdirectory("garbera-access-").FullName;
        FirebaseAuthorization authorization = new(client, null, new FileLogger(Path.Combine(folder, "log.txt")));

        UpdateAccess access = await authorization.GetUpdateAccessAsync(new RestoredSession("U1", "ID-TOKEN"), CancellationToken.None);

        // Expected access is granted exactly when a target is expected. For example, "*" gives
        // (true, "*") and null gives (false, null).
        Assert.Equal(new UpdateAccess(expectedTarget != null, expectedTarget), access);
        Assert.Equal("https://api.app.example/api/me/update-access", seen.RequestUri.ToString());
        Assert.Equal("Bearer ID-TOKEN", seen.Headers.Authorization.ToString());
    }

    [Fact]
    public async Task GetUpdateAccess_ThrowsOnHttpError()
    {
        using HttpClient client = new(new AnsweringHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        // A 401 reply must come out as HttpRequestException, not as a refused UpdateAccess.
        FirebaseAuthorization authorization = new(client, null, null);
        await Assert.ThrowsAsync<HttpRequestException>(
            () => authorization.GetUpdateAccessAsync(new RestoredSession("U1", "T"), CancellationToken.None));
    }

    private sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously, so each request gets the delegate's response.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
