// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
using System;

namespace Firebase.Auth;

/// <summary>A refused sign-in call; Message is the service's error message (e.g. INVALID_PASSWORD).</summary>
public class FirebaseAuthException : Exception
{
    public FirebaseAuthException(string message) : base(message)
    {
    }
}
