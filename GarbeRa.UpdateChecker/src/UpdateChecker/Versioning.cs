using System.Text.RegularExpressions;

namespace GarbeRa.UpdateChecker;

internal static class Versioning
{
    /// <summary>
    /// Plain dotted digits only, two to four parts ("3.5.0"); pre-release tags, spaces, signs and
    /// path characters are rejected, so a safe version can also go into a file name.
    /// </summary>
    public static bool IsSafeVersion(string? version) =>
        version is not null &&
        Regex.IsMatch(version, @"^[0-9]+(\.[0-9]+){1,3}$") &&
        Version.TryParse(version, out _);

    /// <summary>
    /// True only when both parse and the candidate is numerically higher; missing parts count as 0,
    /// so "3.5" and "3.5.0" are equal and "3.10.0" is newer than "3.9.9".
    /// </summary>
    public static bool IsNewer(string? current, string? candidate)
    {
        return Version.TryParse(current, out Version? currentVersion)
            && Version.TryParse(candidate, out Version? candidateVersion)
            && Normalize(candidateVersion) > Normalize(currentVersion);
    }

    /// <summary>
    /// The first "Current=" line of version.txt ([Version] Current=x.y.z), read as the add-in's
    /// ConfigReader reads it; null when the file or the line is missing.
    /// </summary>
    public static string? ReadLocalVersion(string path)
    {
        if (!File.Exists(path))
            return null;

        Match match = Regex.Match(File.ReadAllText(path), @"(?im)^\s*Current\s*=\s*([^\r\n]+)\s*$");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
