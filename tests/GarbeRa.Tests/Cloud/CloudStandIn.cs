using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarbeRa.Services;

namespace GarbeRa.Tests.Cloud;

/// <summary>
/// The tests' side of the cloud stand-in (started by stubs/with-cloud.sh): sign-in through its
/// identitytoolkit over the same proxy the product uses, fresh verified users, and its admin port
/// (CLOUD_STANDIN_URL) for the few changes the product itself can't make.
/// </summary>
internal static class CloudStandIn
{
    public sealed record Account(string Email, string Password, string Uid, string IdToken, string RefreshToken);

    private static readonly HttpClient Http = new HttpClient();

    private static string Admin =>
        Environment.GetEnvironmentVariable("CLOUD_STANDIN_URL")
        ?? throw new InvalidOperationException("Run the tests through stubs/with-cloud.sh (CLOUD_STANDIN_URL is not set).");

    public static async Task<Account> SignInAsync(string email, string password)
    {
        using var response = await Http.PostAsJsonAsync(
            "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=test",
            new { email, password, returnSecureToken = true });
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        response.EnsureSuccessStatusCode();
        return new Account(email, password, (string)body["localId"]!, (string)body["idToken"]!, (string)body["refreshToken"]!);
    }

    /// <summary>
    /// Grants alice update access up to 4.2.0: the stand-in's accounts start without it, so only a
    /// test's own call opens the update gate.
    /// </summary>
    public static Task GrantAliceUpdateAccessAsync() =>
        PutDocumentAsync("accounts/uid-alice", new
        {
            email = "alice@example.com", plan = "free", status = "active", bootstrapCompleted = true,
            updateAccess = new { allowed = true, targetVersion = "4.2.0" }
        });

    /// <summary>A new, email-verified user with no account yet (the product bootstraps it).</summary>
    public static async Task<Account> NewUserAsync()
    {
        string email = "u" + Guid.NewGuid().ToString("N")[..12] + "@example.com";
        using (var up = await Http.PostAsJsonAsync(
            "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=test",
            new { email, password = "pass-word-1", returnSecureToken = true }))
            up.EnsureSuccessStatusCode();
        using (var verify = await Http.PatchAsJsonAsync(Admin + "/admin/users/" + email, new { emailVerified = true }))
            verify.EnsureSuccessStatusCode();
        return await SignInAsync(email, "pass-word-1");
    }

    /// <summary>A new user with a bootstrapped account, signed in as the Loader's SharedState.</summary>
    public static async Task<Account> UseNewAccountAsync()
    {
        var account = await NewUserAsync();
        await BackendApiClient.BootstrapAsync(account.IdToken, Guid.NewGuid().ToString("N"));
        Use(account);
        return account;
    }

    public static void Use(Account account)
    {
        SharedState.CurrentUserUid = account?.Uid;
        SharedState.CurrentUserEmail = account?.Email;
        SharedState.AuthToken = account?.IdToken;
        SharedState.IsAuthenticated = account != null;
    }

    public static async Task PutObjectAsync(string bucket, string name, byte[] data)
    {
        using var response = await Http.PutAsync(Admin + "/admin/storage/" + bucket + "/" + name, new ByteArrayContent(data));
        response.EnsureSuccessStatusCode();
    }

    public static async Task PutDocumentAsync(string path, object data)
    {
        using var response = await Http.PutAsJsonAsync(Admin + "/admin/firestore/" + path, data);
        response.EnsureSuccessStatusCode();
    }

    public static async Task<byte[]> DownloadAsync(string url, string idToken = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (idToken != null) request.Headers.Authorization = new("Bearer", idToken);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Waits until the background startup sync has stamped every cached workspace.</summary>
    public static async Task WaitForStartupSyncAsync()
    {
        for (int i = 0; i < 100; i++)
        {
            string state = File.Exists(PluginPaths.SessionWorkspaceStatePath) ? File.ReadAllText(PluginPaths.SessionWorkspaceStatePath) : "";
            if (WorkspaceManager.CachedWorkspaces?.All(w => state.Contains("lastSync_" + w.WorkspaceId)) == true)
                return;
            await Task.Delay(100);
        }
        throw new TimeoutException("The startup sync did not finish.");
    }
}
