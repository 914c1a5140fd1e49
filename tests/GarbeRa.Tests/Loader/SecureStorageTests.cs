/*
 * Checks that Encrypt gives different Base64 for the same text on each call, without the plain
 * text inside, and that Decrypt restores it.
 */
using GarbeRa;
using Xunit;

namespace GarbeRa.Tests.Loader;

public class SecureStorageTests
{
    [Fact]
    public void EncryptReturnsFreshBase64ThatDecryptsBack()
    {
        string a = SecureStorage.Encrypt("tok-é");
        string b = SecureStorage.Encrypt("tok-é");
        Assert.NotEqual(a, b);
        Assert.DoesNotContain("tok", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(a)));
        Assert.Equal("tok-é", SecureStorage.Decrypt(a));
    }
}
