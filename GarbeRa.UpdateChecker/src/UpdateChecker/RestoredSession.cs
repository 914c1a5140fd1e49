namespace GarbeRa.UpdateChecker;

/// <summary>
/// A saved sign-in whose refresh token was exchanged for a fresh Firebase ID token.
/// </summary>
internal sealed record RestoredSession(string Uid, string IdToken);
