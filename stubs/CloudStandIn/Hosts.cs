// Stand-in (test infrastructure, not product code): the host names the cloud stand-in plays,
// taken from the URLs the product's code calls.
namespace CloudStandIn;

public static class Hosts
{
    public const string IdentityToolkit = "identitytoolkit.googleapis.com";
    public const string SecureToken = "securetoken.googleapis.com";
    public const string Firestore = "firestore.googleapis.com";
    public const string Storage = "firebasestorage.googleapis.com";

    /// <summary>Every backend API host the code names (Loader, Core, update checker).</summary>
    public static readonly string[] Backend = { "functions.backend.example", "backend.example", "api.app.example" };

    public static bool IsServed(string host)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        return host == IdentityToolkit || host == SecureToken || host == Firestore || host == Storage
            || Backend.Contains(host);
    }
}
