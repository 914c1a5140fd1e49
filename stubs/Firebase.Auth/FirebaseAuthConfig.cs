// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
using Firebase.Auth.Providers;

namespace Firebase.Auth;

public class FirebaseAuthConfig
{
    public string ApiKey { get; set; }
    public string AuthDomain { get; set; }
    public FirebaseAuthProvider[] Providers { get; set; }
}
