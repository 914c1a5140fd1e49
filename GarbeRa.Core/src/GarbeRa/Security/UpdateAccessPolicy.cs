/*
 * Grants update access only when every identity and status value matches exactly. A blank
 * expectedUid rejects everything, so a null uid never matches a null expectation.
 */
namespace GarbeRa.Security
{
    public static class UpdateAccessPolicy
    {
        public static bool Allows(string product, string profile, string uid, string status, bool allowed, string targetVersion, string expectedProfile, string expectedUid)
        {
            if (product != "garbera" || profile != expectedProfile || string.IsNullOrWhiteSpace(expectedUid) || uid != expectedUid || status != "active" || allowed == false || targetVersion == null) return false;
            System.Version parsed;
            // An empty version passes. Otherwise it must parse with major 4 or higher: "4.0"
            // passes, while "3.9" fails, and so does "4", because Version.TryParse needs at least
            // two components.
            return targetVersion.Length == 0 || (System.Version.TryParse(targetVersion, out parsed) && parsed.Major >= 4);
        }
    }
}
