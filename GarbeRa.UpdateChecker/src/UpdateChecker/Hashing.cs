using System.Security.Cryptography;
using System.Text;

namespace GarbeRa.UpdateChecker;

internal static class Hashing
{
    /// <summary>SHA-256 of the file as 64 lowercase hex digits.</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Ordinal comparison whose time does not depend on where the strings differ; null never
    /// matches.
    /// </summary>
    public static bool ConstantTimeEquals(string? left, string? right)
    {
        if (left is null || right is null)
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(left),
            Encoding.UTF8.GetBytes(right));
    }
}
