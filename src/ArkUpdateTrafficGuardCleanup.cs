/*
 * Removes a set of Windows Filtering Platform objects with fixed keys (one provider, one sublayer
 * and up to eight filters), but only after checking that each filter belongs to the same install
 * directory and user. ClearOwned canonicalizes the install path and reads the user SID through a
 * manifest reader. It then hashes the path into a digest and holds a named global mutex while
 * ClearOwnedWfp runs. ClearOwnedWfp inspects everything first and deletes afterwards, all inside
 * one WFP transaction, so any filter that fails the ownership check ends the run before anything
 * is deleted. Outcomes are returned as status strings rather than as exceptions.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

public static class ArkUpdateTrafficGuardCleanup {
    /// <summary>
    /// These are the WFP "not found" statuses for filters, providers and sublayers. Lookups and
    /// deletes treat them as normal absence, not as failure.
    /// </summary>
    private const uint FilterNotFound = 0x80320003u;
    private const uint ProviderNotFound = 0x80320005u;
    private const uint SublayerNotFound = 0x80320007u;
    private const string WfpDll = "fwpuclnt.dll";
    /// <summary>
    /// The name lives in the Global namespace, so it is shared across sessions. ClearOwned goes
    /// ahead only when its own call creates the mutex.
    /// </summary>
    private const string OwnerMutexName = "Global\\ArkProtectedUpdateTrafficGuard-v1";
    /// <summary>
    /// This prefix is mixed into the target digest, so the same directory gives a different digest
    /// under another brand value.
    /// </summary>
    private const string BrandId = "shadow";

    /// <summary>
    /// Each import returns a status in which 0 means success, and loading is limited to the
    /// System32 directory.
    /// </summary>
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmEngineOpen0(IntPtr server, uint auth, IntPtr identity, IntPtr session, out IntPtr engine);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmEngineClose0(IntPtr engine);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmTransactionCommit0(IntPtr engine);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmTransactionAbort0(IntPtr engine);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmProviderGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmSubLayerGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr value);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint FwpmProviderDeleteByKey0(IntPtr engine, ref Guid key);
    /// <summary>
    /// Every non-null value returned by the Get calls below is released through this call.
    /// </summary>
    [DllImport(WfpDll, ExactSpelling = true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void FwpmFreeMemory0(ref IntPtr value);

    /// <summary>
    /// All keys share their first fifteen bytes and differ only in the last one: 65 is the
    /// provider, 66 the sublayer and 67 to 74 the eight filters.
    /// </summary>
    private static Guid GuardKey(byte last) {
        return new Guid(0x5434dac1, 0x1dd1, 0x48bc, 0xbe, 0x9, 0xbe, 0xc4, 0xbe, 0x11, 0x20, last);
    }

    /// <summary>
    /// Returns null for any rejected input. Otherwise it returns a lowercase absolute path with no
    /// trailing backslash, e.g. "C:\Apps\Ark\" becomes "c:\apps\ark".
    /// </summary>
    public static string NormalizeLocalInstallDir(string installDir) {
        if (string.IsNullOrWhiteSpace(installDir) || installDir.IndexOf('\0') >= 0 || installDir.Length > 1024) {
            return null;
        }
        // Only rooted paths are accepted, and a leading "\\" is refused both here and again after
        // GetFullPath resolves the path.
        if (!System.IO.Path.IsPathRooted(installDir) || installDir.StartsWith(@"\\", StringComparison.Ordinal)) {
            return null;
        }
        string full;
        try {
            full = System.IO.Path.GetFullPath(installDir);
        } catch {
            return null;
        }
        // A length of three or less covers drive roots such as "C:\", so a bare drive can never
        // become the target.
        if (full.Length <= 3 || full.StartsWith(@"\\", StringComparison.Ordinal)) {
            return null;
        }
        // Trimming and lowercasing let differently cased or trailing-slashed spellings of one
        // directory produce the same digest.
        return full.TrimEnd('\\').ToLowerInvariant();
    }

    /// <summary>
    /// Produces the 32-byte SHA-256 of the UTF-8 text "shadow:" followed by the directory. The
    /// caller passes the normalized form so the value is stable.
    /// </summary>
    public static byte[] ComputeExpectedTargetDigest(string canonicalInstallDir) {
        using (SHA256 sha = SHA256.Create()) {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(BrandId + ":" + canonicalInstallDir));
        }
    }

    /// <summary>
    /// Expects bytes 8 to 39 to hold the digest and bytes 40 onward to hold exactly the SID, with
    /// nothing after it; bytes 0 to 7 are not examined. For example, a 28-byte SID requires a blob
    /// of exactly 68 bytes.
    /// </summary>
    public static bool MatchesOwnedProviderData(byte[] providerData, byte[] expectedDigest, byte[] expectedSid) {
        if (providerData == null || expectedDigest == null || expectedSid == null) {
            return false;
        }
        if (expectedDigest.Length != 32 || expectedSid.Length == 0) {
            return false;
        }
        if (providerData.Length != 40 + expectedSid.Length) {
            return false;
        }
        for (int i = 0; i < 32; i++) {
            if (providerData[8 + i] != expectedDigest[i]) {
                return false;
            }
        }
        for (int i = 0; i < expectedSid.Length; i++) {
            if (providerData[40 + i] != expectedSid[i]) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// All input validation happens before the mutex is taken. A bad path or an unreadable SID
    /// therefore returns without touching the mutex or WFP.
    /// </summary>
    public static string ClearOwned(string codeDir, string workDir, string installDir) {
        string canonicalDir = NormalizeLocalInstallDir(installDir);
        if (canonicalDir == null) {
            return "BAD_TARGET";
        }
        string sid;
        try {
            sid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(codeDir, workDir);
        } catch {
            return "UNTRUSTED_MANIFEST";
        }
        byte[] expectedSid;
        try {
            // Converting the SID string to binary form allows a byte-exact comparison with the
            // provider data. A malformed SID is reported the same way as an unreadable manifest.
            SecurityIdentifier identity = new SecurityIdentifier(sid);
            expectedSid = new byte[identity.BinaryLength];
            identity.GetBinaryForm(expectedSid, 0);
        } catch {
            return "UNTRUSTED_MANIFEST";
        }
        byte[] expectedDigest = ComputeExpectedTargetDigest(canonicalDir);
        bool ownerAcquired = false;
        Mutex owner = null;
        try {
            try {
                // Because initiallyOwned is false, ownerAcquired reflects only whether this call
                // created the mutex. An access-denied error on an existing mutex is also reported
                // as BUSY.
                owner = new Mutex(false, OwnerMutexName, out ownerAcquired);
            } catch (UnauthorizedAccessException) {
                return "BUSY";
            }
            if (!ownerAcquired) {
                return "BUSY";
            }
            return ClearOwnedWfp(expectedDigest, expectedSid);
        } finally {
            // Disposing the mutex closes this process's handle, so the name can be created again
            // by a later caller.
            if (owner != null) {
                owner.Dispose();
            }
        }
    }

    /// <summary>
    /// Inspection runs first: the provider, the sublayer and each of the eight filters are looked
    /// up. Deletion follows in a fixed order, filters first and then the sublayer and provider they
    /// reference. It returns ENGINE_FAILED, TXN_FAILED, INSPECT_FAILED, FOREIGN_OWNER, ABSENT,
    /// DELETE_FAILED, COMMIT_FAILED, FAILED or CLEARED with a count.
    /// </summary>
    private static string ClearOwnedWfp(byte[] expectedDigest, byte[] expectedSid) {
        IntPtr engine = IntPtr.Zero;
        // This flag stays true while the transaction is uncommitted. The finally block then aborts
        // it on every early return, which rolls back any deletes already made.
        bool writeOpen = false;
        try {
            if (FwpmEngineOpen0(IntPtr.Zero, 10, IntPtr.Zero, IntPtr.Zero, out engine) != 0 ||
                engine == IntPtr.Zero) {
                return "ENGINE_FAILED";
            }
            if (FwpmTransactionBegin0(engine, 0) != 0) {
                return "TXN_FAILED";
            }
            writeOpen = true;
            Guid provider = GuardKey(65);
            Guid sub = GuardKey(66);
            IntPtr providerValue;
            uint providerRes = FwpmProviderGetByKey0(engine, ref provider, out providerValue);
            bool providerPresent = false;
            // Presence is decided by the output pointer. A null pointer with any code other than
            // the not-found status counts as an inspection failure.
            if (providerValue != IntPtr.Zero) {
                FwpmFreeMemory0(ref providerValue);
                providerPresent = true;
            } else if (providerRes != ProviderNotFound) {
                return "INSPECT_FAILED";
            }
            IntPtr subValue;
            uint subRes = FwpmSubLayerGetByKey0(engine, ref sub, out subValue);
            bool subPresent = false;
            if (subValue != IntPtr.Zero) {
                FwpmFreeMemory0(ref subValue);
                subPresent = true;
            } else if (subRes != SublayerNotFound) {
                return "INSPECT_FAILED";
            }
            bool[] owned = new bool[8];
            int ownedCount = 0;
            // Filters that are missing are skipped. A filter that is present but fails any
            // ownership check stops the whole run.
            for (int i = 0; i < 8; i++) {
                Guid filter = GuardKey((byte)(67 + i));
                IntPtr filterValue;
                uint filterRes = FwpmFilterGetByKey0(engine, ref filter, out filterValue);
                if (filterValue == IntPtr.Zero) {
                    if (filterRes == FilterNotFound) {
                        continue;
                    }
                    return "INSPECT_FAILED";
                }
                try {
                    // Only the leading fields of the native filter record are read: the provider
                    // key pointer, the provider data blob and the sublayer key.
                    FwpmFilterHeader0 header = (FwpmFilterHeader0)Marshal.PtrToStructure(
                        filterValue, typeof(FwpmFilterHeader0));
                    if (header.providerKey == IntPtr.Zero || header.subLayerKey != sub) {
                        return "FOREIGN_OWNER";
                    }
                    Guid actual = (Guid)Marshal.PtrToStructure(header.providerKey, typeof(Guid));
                    if (actual != provider) {
                        return "FOREIGN_OWNER";
                    }
                    // The size is capped at 1024 before allocating, and an empty or oversized blob
                    // counts as foreign.
                    if (header.providerDataPtr == IntPtr.Zero || header.providerDataSize == 0 ||
                        header.providerDataSize > 1024) {
                        return "FOREIGN_OWNER";
                    }
                    byte[] data = new byte[(int)header.providerDataSize];
                    Marshal.Copy(header.providerDataPtr, data, 0, data.Length);
                    if (!MatchesOwnedProviderData(data, expectedDigest, expectedSid)) {
                        return "FOREIGN_OWNER";
                    }
                    owned[i] = true;
                    ownedCount++;
                } finally {
                    // The filter value is freed on every path, including the FOREIGN_OWNER
                    // returns, and always after its data has been copied.
                    FwpmFreeMemory0(ref filterValue);
                }
            }
            // When none of the objects exist, the empty transaction is committed and ABSENT is
            // reported.
            if (ownedCount == 0 && !providerPresent && !subPresent) {
                if (FwpmTransactionCommit0(engine) != 0) {
                    return "COMMIT_FAILED";
                }
                writeOpen = false;
                return "ABSENT";
            }
            // Only filters verified in the loop above are deleted, and a not-found result at this
            // point is tolerated.
            for (int i = 0; i < 8; i++) {
                if (owned[i]) {
                    Guid filter = GuardKey((byte)(67 + i));
                    uint res = FwpmFilterDeleteByKey0(engine, ref filter);
                    if (res != 0 && res != FilterNotFound) {
                        return "DELETE_FAILED";
                    }
                }
            }
            if (subPresent) {
                uint res = FwpmSubLayerDeleteByKey0(engine, ref sub);
                if (res != 0 && res != SublayerNotFound) {
                    return "DELETE_FAILED";
                }
            }
            if (providerPresent) {
                uint res = FwpmProviderDeleteByKey0(engine, ref provider);
                if (res != 0 && res != ProviderNotFound) {
                    return "DELETE_FAILED";
                }
            }
            if (FwpmTransactionCommit0(engine) != 0) {
                return "COMMIT_FAILED";
            }
            writeOpen = false;
            // Reports how many filters were removed, e.g. "CLEARED|3" for three filters.
            return "CLEARED|" + ownedCount.ToString(CultureInfo.InvariantCulture);
        } catch (Exception) {
            return "FAILED";
        } finally {
            if (writeOpen) {
                try { FwpmTransactionAbort0(engine); } catch { }
            }
            if (engine != IntPtr.Zero) {
                try { FwpmEngineClose0(engine); } catch { }
            }
        }
    }

    /// <summary>
    /// Mirrors only the leading part of the native filter record, up to and including the sublayer
    /// key. Sequential layout keeps the native field order and pointer alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FwpmFilterHeader0 {
        public Guid filterKey;
        public IntPtr displayName;
        public IntPtr displayDescription;
        public uint flags;
        public IntPtr providerKey;
        public uint providerDataSize;
        public IntPtr providerDataPtr;
        public Guid layerKey;
        public Guid subLayerKey;
    }
}
