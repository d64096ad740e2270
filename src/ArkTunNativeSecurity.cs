using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Reads the manifest that the install leaves in workDir: manifest.txt, one key=value a line, with
/// the keys codeDir and userSid.
/// </summary>
public static class ArkTunNativeSecurity {
    /// <summary>
    /// Returns userSid when the manifest's codeDir names the same folder as codeDir (full paths,
    /// case and a trailing separator aside). Throws when the manifest is missing or unreadable,
    /// lacks either key, or names another code dir.
    /// </summary>
    public static string ReadTrustedManifestUserSid(string codeDir, string workDir) {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(Path.Combine(workDir, "manifest.txt"))) {
            int eq = line.IndexOf('=');
            if (eq > 0) {
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        string manifestCodeDir;
        string sid;
        if (!values.TryGetValue("codeDir", out manifestCodeDir) || !values.TryGetValue("userSid", out sid)) {
            throw new InvalidDataException("The manifest lacks codeDir or userSid.");
        }
        if (!string.Equals(FullDir(manifestCodeDir), FullDir(codeDir), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("The manifest names another code dir.");
        }
        return sid;
    }

    private static string FullDir(string dir) {
        return Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
