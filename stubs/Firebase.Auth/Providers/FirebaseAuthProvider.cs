// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
namespace Firebase.Auth.Providers;

/// <summary>A sign-in method the client is configured with.</summary>
public abstract class FirebaseAuthProvider
{
}
