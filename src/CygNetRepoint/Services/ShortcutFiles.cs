using System.IO;
using System.Runtime.InteropServices;

namespace CygNetRepoint;

/// <summary>
/// The .lnk plumbing for the background pass — everything Windows-facing lives here. Every
/// write copies the old shortcut into the backup folder first.
/// </summary>
internal static class ShortcutFiles
{
    /// <summary>
    /// The common CygNet Start Menu folder and the public Desktop, then for every profile its
    /// Desktop, the Desktop inside each <c>OneDrive*</c> folder, its Start Menu programs and its
    /// pinned taskbar items. Start Menu folders are searched with their subfolders.
    /// </summary>
    public static IReadOnlyList<ShortcutFolder> Folders(IEnumerable<string> profileDirs)
    {
        var folders = new List<ShortcutFolder>
        {
            new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "CygNet"), true),
            new(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), false)
        };
        foreach (var profile in profileDirs)
        {
            folders.Add(new ShortcutFolder(Path.Combine(profile, "Desktop"), false));
            try
            {
                foreach (var onedrive in Directory.GetDirectories(profile, "OneDrive*"))
                    folders.Add(new ShortcutFolder(Path.Combine(onedrive, "Desktop"), false));
            }
            catch
            {
                // An unreadable profile only costs us its redirected Desktop.
            }
            folders.Add(new ShortcutFolder(
                Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs"), true));
            folders.Add(new ShortcutFolder(
                Path.Combine(profile, @"AppData\Roaming\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), false));
        }
        return folders;
    }

    public static IReadOnlyList<CygNetShortcut> Find(IEnumerable<ShortcutFolder> folders)
    {
        var found = new List<CygNetShortcut>();
        WithShell(shell =>
        {
            foreach (var lnk in EnumerateShortcuts(folders))
            {
                try
                {
                    dynamic shortcut = shell.CreateShortcut(lnk);
                    string? name = ShortcutRules.AppsNameOf((string)shortcut.TargetPath, (string)shortcut.Arguments);
                    if (name != null) found.Add(new CygNetShortcut(lnk, name));
                }
                catch
                {
                    // An unreadable shortcut is not ours, and not worth stopping over.
                }
            }
        });
        return found;
    }

    public static ShortcutUpdateResult Update(
        IEnumerable<ShortcutFolder> folders, ISet<string> nameKeys, string newName, string backupDir, Action<string> log)
    {
        int changed = 0, failed = 0;
        WithShell(shell =>
        {
            foreach (var lnk in EnumerateShortcuts(folders))
            {
                try
                {
                    dynamic shortcut = shell.CreateShortcut(lnk);
                    string current = (string?)shortcut.Arguments ?? "";
                    string? name = ShortcutRules.AppsNameOf((string?)shortcut.TargetPath, current);
                    // nameKeys must hold upper-invariant keys, as FoundName.Key gives; a key in
                    // any other case never matches.
                    if (name == null || !nameKeys.Contains(name.ToUpperInvariant())) continue;
                    // A shortcut already on the new name, in any case, is left untouched, with no
                    // backup and no count.
                    if (ShortcutRules.SameName(name, newName))
                        continue;

                    string arguments = ShortcutRules.ReplaceFirstArgument(current, newName);
                    // This runs only once a shortcut is about to change, so a pass that changes
                    // nothing leaves no backup folder.
                    Directory.CreateDirectory(backupDir);
                    // The backup is copied before the save, so a failed copy leaves the shortcut
                    // unchanged. The counter prefix keeps same-named shortcuts from different
                    // folders apart: the third change of CygNet.lnk is backed up as
                    // 003_CygNet.lnk. A backup already there under that name is overwritten.
                    File.Copy(lnk, Path.Combine(backupDir, $"{changed + 1:000}_{Path.GetFileName(lnk)}"), true);
                    shortcut.Arguments = arguments;
                    shortcut.Save();
                    changed++;
                    log($"Updated {lnk}: {arguments}");
                }
                catch (Exception ex)
                {
                    failed++;
                    log($"Failed on {lnk}: {ex.Message}");
                }
            }
        });
        return new ShortcutUpdateResult(changed, failed);
    }

    private static IEnumerable<string> EnumerateShortcuts(IEnumerable<ShortcutFolder> folders)
    {
        // Paths are compared ignoring case, so a folder listed twice or inside another searched
        // folder never yields the same shortcut twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, recurse) in folders)
        {
            // A profile without one of these folders is normal and costs nothing.
            if (!Directory.Exists(dir))
                continue;

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recurse,
                IgnoreInaccessible = true
            };

            List<string> files;
            try
            {
                // The list is built inside the try because a yield return cannot sit in a try that
                // has a catch. A folder that fails to list is skipped whole.
                files = Directory.EnumerateFiles(dir, "*.lnk", options).ToList();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
                if (seen.Add(file))
                    yield return file;
        }
    }

    /// <summary>WshShell is holding a Win32 COM object, and has to be let go of.</summary>
    private static void WithShell(Action<dynamic> work)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
                   ?? throw new InvalidOperationException("Windows Script Host is not available on this PC.");
        var shell = Activator.CreateInstance(type)!;
        try
        {
            work(shell);
        }
        finally
        {
            // This runs even when the work throws, so the COM object is released on every path.
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
