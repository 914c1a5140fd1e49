// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
namespace Firebase.Auth;

/// <summary>The result of a sign-in or sign-up.</summary>
public class UserCredential
{
    public User User { get; set; }
}
