using System.Text.RegularExpressions;

namespace CygNetRepoint;

/// <summary>One distinct AppsName found on (or wanted for) the machine's shortcuts.</summary>
internal sealed record FoundName(string Name, int Count, bool IsChecked = true)
{
    /// <summary>
    /// Upper-invariant, the same form Update expects in its nameKeys.
    /// </summary>
    public string Key => Name.ToUpperInvariant();
}

/// <summary>
/// The background pass's judgement calls, free of Windows. A shortcut is ours when its target
/// is BSSVM.exe under a CygNet Clients tree and its first argument is a Company.Server AppsName.
/// </summary>
internal static class ShortcutRules
{
    /// <summary>AppsName, end to end — not merely at the front.</summary>
    public const string AppsNamePattern = @"^[A-Za-z0-9_][A-Za-z0-9_\-]*\.[A-Za-z0-9_\-]+$";

    /// <summary>
    /// Exactly one dot: Acme.SRV1 matches, while Acme and Acme.SRV.X do not.
    /// </summary>
    private static readonly Regex AppsName = new(AppsNamePattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// BSSVM.exe at any depth below a CygNet\Clients folder, in any case, and only at the very end
    /// of the path.
    /// </summary>
    private static readonly Regex ClientTarget = new(
        @"\\CygNet\\Clients\\(?:.*\\)?BSSVM\.EXE$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The quotes sit outside the quoted group, so its Index points at the name itself. An empty or
    /// all-blank argument string does not match.
    /// </summary>
    private static readonly Regex FirstArgument = new(
        @"^(?<lead>\s*)(?:""(?<quoted>[^""]*)""|(?<bare>\S+))", RegexOptions.CultureInvariant);

    public static bool IsAppsName(string? text) => text != null && AppsName.IsMatch(text);

    public static bool IsClientTarget(string? targetPath) => targetPath != null && ClientTarget.IsMatch(targetPath);

    public static bool SameName(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The AppsName this shortcut opens, or null when it is not one of ours.</summary>
    public static string? AppsNameOf(string? targetPath, string? arguments)
    {
        if (!IsClientTarget(targetPath))
            return null;
        var match = FirstArgument.Match(arguments ?? "");
        if (!match.Success)
            return null;
        string value = match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["bare"].Value;
        // An empty quoted argument, or an unclosed quote captured bare with its quote mark, fails
        // the pattern here.
        return IsAppsName(value) ? value : null;
    }

    /// <summary>
    /// <paramref name="arguments"/> with its first argument swapped for <paramref name="newName"/>.
    /// Quoting is kept as it was, and anything after the first argument is left alone.
    /// </summary>
    public static string ReplaceFirstArgument(string arguments, string newName)
    {
        var match = FirstArgument.Match(arguments);
        if (!match.Success)
            return arguments;
        var old = match.Groups["quoted"].Success ? match.Groups["quoted"] : match.Groups["bare"];
        // Splicing by index keeps the leading blanks and any quotes. "Acme.Old" /x with Acme.New
        // becomes "Acme.New" /x.
        return arguments[..old.Index] + newName + arguments[(old.Index + old.Length)..];
    }

    /// <summary>
    /// Distinct AppsNames, case collapsed, each under its most common spelling and with its
    /// shortcut count. Every name starts out checked.
    /// </summary>
    public static IReadOnlyList<FoundName> Group(IEnumerable<string> names)
        => names
            .GroupBy(n => n.ToUpperInvariant())
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new FoundName(
                g.GroupBy(n => n).OrderByDescending(c => c.Count()).ThenBy(c => c.Key, StringComparer.Ordinal)
                    .First().Key,
                g.Count()))
            .ToList();
}
