// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
namespace Firebase.Auth;

/// <summary>The tokens of a signed-in user.</summary>
public class FirebaseCredential
{
    public string IdToken { get; set; }
    public string RefreshToken { get; set; }
}
