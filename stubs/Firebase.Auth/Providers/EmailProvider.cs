// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
namespace Firebase.Auth.Providers;

/// <summary>Email and password sign-in; the client refuses email calls unless this provider is configured.</summary>
public class EmailProvider : FirebaseAuthProvider
{
}
