/*
 * Checks UpdateAccessPolicy.Allows and how ResourcesBlobReader reads a document of typed fields
 * into metadata. It also checks that a download URL is accepted only inside the configured bucket,
 * with product, size and hash in range.
 */
using GarbeRa;
using GarbeRa.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarbeRa.Tests.Loader;

public class UpdateRuleTests
{
    private const string Bucket = "https://firebasestorage.googleapis.com/v0/b/garbera-test-PROJECT_NUMBER-eu";
    private static readonly string Sha = new string('a', 64);

    /// <summary>
    /// Only the first two rows pass. Product garbera, profile equal to "test", the expected uid,
    /// active status and the allowed flag are all required. A different product, profile, uid or
    /// status fails, as does a cleared flag. An empty target and 4.0.1 pass, while 3.9.0, "latest"
    /// and null fail. A null uid fails against a blank expected uid.
    /// </summary>
    [Theory]
    [InlineData("garbera", "test", "U1", "active", true, "", "U1", true)]
    [InlineData("garbera", "test", "U1", "active", true, "4.0.1", "U1", true)]
    [InlineData("garbera", "test", "U1", "active", true, "3.9.0", "U1", false)]
    [InlineData("garbera", "test", "U1", "active", true, "latest", "U1", false)]
    [InlineData("garbera", "test", "U1", "active", true, null, "U1", false)]
    [InlineData("garbera", "test", "U1", "active", false, "", "U1", false)]
    [InlineData("garbera", "test", "U1", "disabled", true, "", "U1", false)]
    [InlineData("garbera", "test", "U2", "active", true, "", "U1", false)]
    [InlineData("garbera", "test", null, "active", true, "", " ", false)]
    [InlineData("garbera", "prod", "U1", "active", true, "", "U1", false)]
    [InlineData("other", "test", "U1", "active", true, "", "U1", false)]
    public void UpdateAccessPolicy_AllowsOnlyAnExactActiveMatch(string product, string profile, string uid,
        string status, bool allowed, string target, string expectedUid, bool expected)
    {
        Assert.Equal(expected, UpdateAccessPolicy.Allows(product, profile, uid, status, allowed, target, "test", expectedUid));
    }

    private static JObject Doc(string url, string size = "\"integerValue\":\"10\"", string product = "garbera", string sha = null) =>
        JObject.Parse("{\"fields\":{\"version\":{\"stringValue\":\"4.1.0\"},\"product\":{\"stringValue\":\"" + product +
            "\"},\"profile\":{\"stringValue\":\"test\"},\"downloadUrl\":{\"stringValue\":\"" + url +
            "\"},\"size\":{" + size + "},\"sha256\":{\"stringValue\":\"" + (sha ?? Sha.ToUpperInvariant()) + "\"}}}");

    [Fact]
    public void ParseMetadata_ReadsTypedFieldsAndResolveAcceptsTheBucket()
    {
        // The URL is padded with spaces, which are trimmed. The size is read from an integer
        // string here and from a doubleValue of 12 below. A document without fields throws.
        var meta = ResourcesBlobReader.ParseMetadata(Doc(" " + Bucket + "/o/core.dll?alt=media "));
        Assert.Equal(("4.1.0", 10L, Sha), (meta.Version, meta.SizeBytes, meta.Sha256));
        Assert.Equal(12L, ResourcesBlobReader.ParseMetadata(Doc("x", "\"doubleValue\":12")).SizeBytes);
        Assert.Equal(Bucket + "/o/core.dll?alt=media", ResourcesBlobReader.ResolveDownloadUrl(meta, "t"));
        Assert.Throws<InvalidOperationException>(() => ResourcesBlobReader.ParseMetadata(new JObject()));
    }

    /// <summary>
    /// Rows: plain http, user info, a fragment, a bucket name only starting with the configured
    /// one, another host, a relative path and an empty string.
    /// </summary>
    [Theory]
    [InlineData("http://firebasestorage.googleapis.com/v0/b/garbera-test-PROJECT_NUMBER-eu/o/a")]
    [InlineData("https://user@firebasestorage.googleapis.com/v0/b/garbera-test-PROJECT_NUMBER-eu/o/a")]
    [InlineData(Bucket + "/o/a#frag")]
    [InlineData(Bucket + "-evil/o/a")]
    [InlineData("https://example.com/v0/b/garbera-test-PROJECT_NUMBER-eu/o/a")]
    [InlineData("/o/a")]
    [InlineData("")]
    public void ResolveDownloadUrl_RejectsUrlsOutsideTheBucket(string url)
    {
        var meta = ResourcesBlobReader.ParseMetadata(Doc(url));
        Assert.Throws<InvalidOperationException>(() => ResourcesBlobReader.ResolveDownloadUrl(meta, "t"));
    }

    /// <summary>
    /// A size of 0 or 67108865 (one byte past 64 MiB), a product other than garbera, or the short
    /// hash "abc" each make resolution throw.
    /// </summary>
    [Theory]
    [InlineData("\"integerValue\":\"0\"", "garbera", null)]
    [InlineData("\"integerValue\":\"67108865\"", "garbera", null)]
    [InlineData("\"integerValue\":\"10\"", "other", null)]
    [InlineData("\"integerValue\":\"10\"", "garbera", "abc")]
    public void ResolveDownloadUrl_RejectsBadProductSizeOrHash(string size, string product, string sha)
    {
        var meta = ResourcesBlobReader.ParseMetadata(Doc(Bucket + "/o/a", size, product, sha));
        Assert.Throws<InvalidOperationException>(() => ResourcesBlobReader.ResolveDownloadUrl(meta, "t"));
    }
}
