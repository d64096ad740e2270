/*
 * These tests cover ArkUpdateTrafficGuardCleanup's ownership rules without any store. They check
 * path normalization, the byte layout MatchesOwnedProviderData accepts, and the two early refusals
 * of ClearOwned.
 */
using System;
using System.IO;
using Xunit;

public class OwnershipRulesTests {
    [Fact]
    public void NormalizeAcceptsALocalDirAndFoldsCase() {
        string canonical = ArkUpdateTrafficGuardCleanup.NormalizeLocalInstallDir("/srv/Games/Ark");
        Assert.NotNull(canonical);
        // Digests are compared instead of strings, so differently cased paths must normalize to
        // input that hashes the same.
        Assert.Equal(ArkUpdateTrafficGuardCleanup.ComputeExpectedTargetDigest(canonical),
            ArkUpdateTrafficGuardCleanup.ComputeExpectedTargetDigest(
                ArkUpdateTrafficGuardCleanup.NormalizeLocalInstallDir("/srv/games/ark")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("srv/games/ark")]
    [InlineData("/")]
    public void NormalizeRejectsEmptyRelativeAndBareRoot(string installDir) {
        // An empty string, a relative path and a bare root all normalize to null.
        Assert.Null(ArkUpdateTrafficGuardCleanup.NormalizeLocalInstallDir(installDir));
    }

    [Fact]
    public void ProviderDataMatchesOnlyWithTheExactDigestAndSid() {
        byte[] digest = ArkUpdateTrafficGuardCleanup.ComputeExpectedTargetDigest("/srv/games/ark");
        byte[] sid = { 1, 2, 3, 4 };
        // 44 is 40 plus the 4-byte SID, with the digest at 8 through 39 and the SID at 40 through
        // 43.
        byte[] data = new byte[44];
        Array.Copy(digest, 0, data, 8, 32);
        Array.Copy(sid, 0, data, 40, 4);
        Assert.True(ArkUpdateTrafficGuardCleanup.MatchesOwnedProviderData(data, digest, sid));
        // 45 bytes is one more than 40 plus the SID length, so it fails on length alone.
        Assert.False(ArkUpdateTrafficGuardCleanup.MatchesOwnedProviderData(new byte[45], digest, sid));
        // Byte 20 falls inside the digest, and the next flip restores it.
        data[20] ^= 1;
        Assert.False(ArkUpdateTrafficGuardCleanup.MatchesOwnedProviderData(data, digest, sid));
        data[20] ^= 1;
        // Byte 43 is the last SID byte.
        data[43] ^= 1;
        Assert.False(ArkUpdateTrafficGuardCleanup.MatchesOwnedProviderData(data, digest, sid));
    }

    [Fact]
    public void ClearOwnedRefusesABareRoot() {
        // /work holds no manifest, so returning BAD_TARGET shows the install directory is checked
        // before the manifest.
        Assert.Equal("BAD_TARGET", ArkUpdateTrafficGuardCleanup.ClearOwned("/code", "/work", "/"));
    }

    [Fact]
    public void ClearOwnedRefusesAMissingOrForeignManifest() {
        string workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(workDir);
        try {
            Assert.Equal("UNTRUSTED_MANIFEST", ArkUpdateTrafficGuardCleanup.ClearOwned("/opt/ark", workDir, "/srv/ark"));
            File.WriteAllText(Path.Combine(workDir, "manifest.txt"),
                "codeDir=/opt/other\nuserSid=S-1-5-21-1004336348-1177238915-682003330-1001\n");
            Assert.Equal("UNTRUSTED_MANIFEST", ArkUpdateTrafficGuardCleanup.ClearOwned("/opt/ark", workDir, "/srv/ark"));
        } finally {
            Directory.Delete(workDir, true);
        }
    }
}
