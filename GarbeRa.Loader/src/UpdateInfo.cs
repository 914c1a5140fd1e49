using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    /// <summary>
    /// One GarbeRa.Core.dll update found in the Firestore document updates/pmm_core_{year}_v4.
    /// Keeps the raw REST document, so the install step can read its download metadata with
    /// ResourcesBlobReader.ParseMetadata without fetching it again.
    /// </summary>
    public class UpdateInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string CurrentVersion { get; set; }
        public string RevitVersion { get; set; }
        public JObject FirebaseDocument { get; set; }
    }
}
