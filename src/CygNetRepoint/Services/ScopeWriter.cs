namespace CygNetRepoint;

/// <summary>What writing one scope of settings came to.</summary>
internal sealed record ScopeResult(bool Ok, string Reason);

/// <summary>
/// Writes one scope of the CygNet settings, and refuses to write if it could not
/// back that scope up.
///
/// The backup runs first, so no edit happens without a copy of what it replaced, and a
/// scope whose backup failed is not written at all.
/// </summary>
internal static class ScopeWriter
{
    /// <summary>
    /// The registry keys one scope backs up before it writes, relative to the CygNet
    /// registry root.
    /// </summary>
    public static IReadOnlyList<string> KeysToBackUp(bool machine)
    {
        return machine ? new[] { "Domains", "Net" } : ["Domains"];
    }

    public static ScopeResult Apply(
        Microsoft.Win32.RegistryKey cygNet,
        RepointInput input,
        bool machine,
        string cygNetRegistryPath,
        string backupDir,
        string filePrefix,
        RegExport export,
        Action<string> log)
    {
        var problems = new List<string>();

        foreach (var key in KeysToBackUp(machine))
        {
            var problem = BackUp(cygNet, key, cygNetRegistryPath, System.IO.Path.Combine(backupDir, filePrefix + "_" + key + ".reg"), export, log);
            if (problem != null)
            {
                problems.Add(problem);
            }
        }

        if (problems.Count > 0)
        {
            // This scope wrote nothing.
            return new ScopeResult(false, $"{string.Join(" ", problems)} Nothing was changed here.");
        }

        DomainKeys.Write(cygNet, input, machine);
        return new ScopeResult(true, "");
    }

    /// <summary>
    /// Exports one CygNet key to a file. Null when the key does not exist or the backup
    /// was written, otherwise the reason it was not.
    /// </summary>
    private static string? BackUp(
        Microsoft.Win32.RegistryKey cygNet,
        string key,
        string cygNetRegistryPath,
        string file,
        RegExport export,
        Action<string> log)
    {
        using (var existing = cygNet.OpenSubKey(key))
        {
            if (existing == null)
            {
                log($"No {key} key under {cygNetRegistryPath}, so no backup is needed.");
                return null;
            }
        }

        var keyPath = cygNetRegistryPath + "\\" + key;
        string? problem;

        try
        {
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
            }

            var exit = export(keyPath, file);
            problem = exit != 0
                ? $"reg export returned exit code {exit}"
                : !System.IO.File.Exists(file)
                    ? "the backup file is missing"
                    : new System.IO.FileInfo(file).Length == 0
                        ? "the backup file is empty"
                        : null;
        }
        catch (Exception ex)
        {
            problem = "reg export could not run: " + ex.Message;
        }

        if (problem != null)
        {
            log($"Backup of {keyPath} failed: {problem}.");
            return $"Could not back up \"{keyPath}\": {problem}.";
        }

        log("Backed up " + keyPath + " to " + file);
        return null;
    }
}
