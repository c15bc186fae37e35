using System.Diagnostics;

namespace CygNetRepoint;

/// <summary>Exports one registry key to a .reg file and gives reg.exe's exit code.</summary>
internal delegate int RegExport(string keyPath, string file);

/// <summary>
/// reg.exe, for what the registry API cannot do: export a key to a .reg file, and load or
/// unload another user's hive.
/// </summary>
internal static class RegExe
{
    /// <summary>The real <see cref="RegExport"/>.</summary>
    public static int Export(string keyPath, string file) => Run($"export \"{keyPath}\" \"{file}\" /y");

    /// <summary>Loads a hive file under HKEY_USERS\<paramref name="hive"/>.</summary>
    public static int Load(string hive, string file) => Run($"load \"HKU\\{hive}\" \"{file}\"");

    /// <summary>Unloads a hive that <see cref="Load"/> loaded.</summary>
    public static int Unload(string hive) => Run($"unload \"HKU\\{hive}\"");

    private static int Run(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("reg.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("reg.exe did not start.");
        process.WaitForExit();
        return process.ExitCode;
    }
}
