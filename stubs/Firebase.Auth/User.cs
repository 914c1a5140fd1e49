// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
namespace Firebase.Auth;

public class User
{
    public string Uid { get; set; }
    public FirebaseCredential Credential { get; set; }
}
