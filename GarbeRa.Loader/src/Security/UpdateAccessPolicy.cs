/*
 * Grants update access only when every check passes: product "garbera", a matching profile, a
 * non-blank expected uid that equals uid, status "active", allowed true, and a non-null target
 * version.
 */
using System;

namespace GarbeRa.Security
{
    public static class UpdateAccessPolicy
    {
        public static bool Allows(
            string product, string profile, string uid, string status, bool allowed,
            string targetVersion, string expectedProfile, string expectedUid)
        {
            if (product != "garbera" || profile != expectedProfile
                || String.IsNullOrWhiteSpace(expectedUid) || uid != expectedUid
                || status != "active" || allowed != true || targetVersion == null) return false;
            Version version;
            // An empty target passes; otherwise it must parse with major 4 or higher, so "4.0"
            // passes and "3.9" or "abc" fail.
            return targetVersion.Length == 0 || (Version.TryParse(targetVersion, out version) && version.Major >= 4);
        }
    }
}
