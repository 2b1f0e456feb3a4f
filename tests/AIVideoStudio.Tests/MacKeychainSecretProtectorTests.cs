/*
 * Tests that MacKeychainSecretProtector reads back what it protected, and that it throws a
 * dedicated exception once its master key is gone from the keychain.
 */
using AIVideoStudio.Mac.Platform;
using Security;
using Xunit;

namespace AIVideoStudio.Tests;

public class MacKeychainSecretProtectorTests
{
    [Fact]
    public void ProtectedValueReadsBackAndLostMasterKeyIsReported()
    {
        // The keychain store gets a path under a new GUID folder, so this run does not share one
        // with other runs.
        SecKeyChain.StorePath = Path.Combine(Path.GetTempPath(), "aivideo-tests-" + Guid.NewGuid().ToString("N"), "keychain-standin.json");
        var service = "cn.dalvilix.aivideo.mac.settings.test";

        // Protecting and unprotecting use two separate instances, so the round trip depends only
        // on what the keychain holds for the service. The result carries a "mac1:" prefix.
        var protectedValue = new MacKeychainSecretProtector(service).Protect("cloud-token-123");
        Assert.StartsWith("mac1:", protectedValue);
        Assert.Equal("cloud-token-123", new MacKeychainSecretProtector(service).Unprotect(protectedValue));

        // The master key is deleted from the keychain, as when the login keychain is reset.
        SecKeyChain.RemoveGenericPassword(service, "master-key");
        var afterLoss = new MacKeychainSecretProtector(service);
        Assert.False(afterLoss.MasterKeyExists());
        // Once the key is gone, Unprotect throws MacKeychainKeyLostException instead of returning
        // a value.
        Assert.Throws<MacKeychainKeyLostException>(() => afterLoss.Unprotect(protectedValue));
    }
}
