/*
 * These tests run ArkUpdateTrafficGuardCleanup.ClearOwned end to end against a text store file
 * named by the FWPUCLNT_STORE environment variable. Each test instance gets its own temporary root
 * holding a work directory with a manifest. WriteStore then fills the store with one provider, one
 * sublayer and filters whose data carries an install-directory digest and a SID. Each test checks
 * the status string ClearOwned returns and, where it matters, what is left in the store.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Xunit;

/// <summary>
/// ClearOwned through the fwpuclnt stand-in, whose store FWPUCLNT_STORE names.
/// </summary>
public class ClearOwnedStandInTests : IDisposable {
    /// <summary>
    /// The manifest and every filter's data carry this SID, so filters count as owned only when
    /// both agree.
    /// </summary>
    private const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    /// <summary>
    /// Each test instance gets a fresh unique root, and Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string codeDir;
    private readonly string workDir;
    private readonly string installDir;
    private readonly string store;

    public ClearOwnedStandInTests() {
        codeDir = Path.Combine(root, "code");
        workDir = Path.Combine(root, "work");
        installDir = Path.Combine(root, "Ark");
        store = Path.Combine(root, "store.txt");
        Directory.CreateDirectory(workDir);
        // codeDir here must equal the codeDir that Clear passes, because a mismatched manifest
        // yields UNTRUSTED_MANIFEST.
        File.WriteAllText(Path.Combine(workDir, "manifest.txt"), "codeDir=" + codeDir + "\nuserSid=" + Sid + "\n");
        // The variable is process-wide, so Dispose resets it to null.
        Environment.SetEnvironmentVariable("FWPUCLNT_STORE", store);
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("FWPUCLNT_STORE", null);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// The keys differ only in their last byte: 65 is the provider, 66 the sublayer and other
    /// values are filters. All of them share the 5434dac1 prefix that the first test searches for.
    /// </summary>
    private static string Key(byte last) {
        return new Guid(0x5434dac1, 0x1dd1, 0x48bc, 0xbe, 0x9, 0xbe, 0xc4, 0xbe, 0x11, 0x20, last).ToString();
    }

    private void WriteStore(string filterInstallDir, params byte[] filterKeys) {
        SecurityIdentifier identity = new SecurityIdentifier(Sid);
        // The first 8 bytes stay zero, the 32-byte digest sits at offset 8 and the binary SID
        // starts at 40. MatchesOwnedProviderData requires exactly this total length.
        byte[] data = new byte[40 + identity.BinaryLength];
        ArkUpdateTrafficGuardCleanup.ComputeExpectedTargetDigest(
            ArkUpdateTrafficGuardCleanup.NormalizeLocalInstallDir(filterInstallDir)).CopyTo(data, 8);
        identity.GetBinaryForm(data, 40);
        string dataHex = BitConverter.ToString(data).Replace("-", "");
        string text = "provider " + Key(65) + "\nsublayer " + Key(66) + "\n";
        foreach (byte key in filterKeys) {
            // Every filter line references the same provider and sublayer keys.
            text += "filter " + Key(key) + " " + Key(65) + " " + Key(66) + " " + dataHex + "\n";
        }
        File.WriteAllText(store, text);
    }

    private string Clear() {
        return ArkUpdateTrafficGuardCleanup.ClearOwned(codeDir, workDir, installDir);
    }

    [Fact]
    public void ClearsOwnedObjectsThenReportsAbsent() {
        WriteStore(installDir, 67, 70, 74);
        // All three filters carry the installDir digest, so all three are counted.
        Assert.Equal("CLEARED|3", Clear());
        Assert.DoesNotContain("5434dac1", File.ReadAllText(store));
        // A second run finds nothing left to remove.
        Assert.Equal("ABSENT", Clear());
    }

    [Fact]
    public void AForeignFilterStopsTheClearAndLeavesTheStore() {
        // The digest comes from a different directory, so the filter fails the owner check.
        WriteStore(Path.Combine(root, "Other"), 68);
        string before = File.ReadAllText(store);
        Assert.Equal("FOREIGN_OWNER", Clear());
        Assert.Equal(before, File.ReadAllText(store));
    }

    [Fact]
    public void AHeldOwnerMutexReportsBusy() {
        WriteStore(installDir, 67);
        bool created;
        // The named mutex stays open only for the duration of the call.
        using (Mutex held = new Mutex(false, "Global\\ArkProtectedUpdateTrafficGuard-v1", out created)) {
            Assert.Equal("BUSY", Clear());
        }
    }

    [Fact]
    public void AMissingStoreReportsEngineFailed() {
        // WriteStore is never called, so the store file does not exist.
        Assert.Equal("ENGINE_FAILED", Clear());
    }
}
