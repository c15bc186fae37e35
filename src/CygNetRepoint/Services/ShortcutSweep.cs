namespace CygNetRepoint;

/// <summary>One folder to search for CygNet shortcuts, and whether to search it recursively.</summary>
internal sealed record ShortcutFolder(string Dir, bool Recurse);

/// <summary>
/// One shortcut that points at CygNet, with its AppsName.
/// </summary>
internal sealed record CygNetShortcut(string Path, string AppsName);

/// <summary>What a shortcut update pass changed, and what it could not.</summary>
internal sealed record ShortcutUpdateResult(int Changed, int Failed);
