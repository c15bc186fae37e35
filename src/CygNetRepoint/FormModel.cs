namespace CygNetRepoint;

/// <summary>A box on the form that can show an error.</summary>
internal enum InputField
{
    DomainId,
    Addresses,
    FoundNames,
    NewName,
}

/// <summary>An error to show under one box.</summary>
internal sealed record FieldError(InputField Field, string Message);

/// <summary>Where the saved shortcut names scan stands.</summary>
internal enum ScanStatus
{
    Scanning,
    Done,
    Failed,
}

/// <summary>The parts of a run the person chose.</summary>
[Flags]
internal enum RunParts
{
    None = 0,
    Domain = 1,
    Shortcuts = 2,
    Cache = 4,
}

/// <summary>Everything the form holds, as the window reads it.</summary>
internal sealed record FormState(
    bool Domain,
    string DomainIdText,
    string AddressesText,
    bool ClearAll,
    bool Shortcuts,
    ScanStatus Scan,
    IReadOnlyList<FoundName> Found,
    string NewNameText,
    bool Cache);

/// <summary>What one run does. <c>Names</c> are the found names to rename.</summary>
internal sealed record RepointInput(
    RunParts Parts,
    string DomainId,
    IReadOnlyList<string> Addresses,
    bool ClearAll,
    IReadOnlyList<string> Names,
    string NewName);

/// <summary>What the form shows, and the run it asks for once nothing is wrong.</summary>
internal sealed record FormEvaluation(IReadOnlyList<FieldError> Errors, string Summary, bool CanApply, RepointInput? Input);

/// <summary>Whether the shortcuts part can be chosen, and why not.</summary>
internal sealed record ShortcutsPartState(bool CanCheck, string Message);

/// <summary>
/// The form's rules, free of Windows: what is wrong with it, what Apply will do, and the
/// words the window shows.
/// </summary>
internal static class FormModel
{
    private static readonly char[] AddressSeparators = ['\r', '\n', ',', ';', ' ', '\t'];

    /// <summary>Checks the chosen parts and, when nothing is wrong, gives the run to do.</summary>
    public static FormEvaluation Evaluate(FormState state)
    {
        var parts = (state.Domain ? RunParts.Domain : RunParts.None)
            | (state.Shortcuts ? RunParts.Shortcuts : RunParts.None)
            | (state.Cache ? RunParts.Cache : RunParts.None);
        if (parts == RunParts.None)
            return new FormEvaluation([], "Choose at least one thing to change.", false, null);

        var errors = new List<FieldError>();
        var domainId = state.DomainIdText.Trim();
        var addresses = state.AddressesText
            .Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (state.Domain)
        {
            if (domainId.Length == 0)
                errors.Add(new FieldError(InputField.DomainId, "Enter the domain ID."));
            else if (!domainId.All(char.IsAsciiDigit))
                errors.Add(new FieldError(InputField.DomainId, "The domain ID is a number, such as 5410."));

            var unknown = addresses.Where(a => Uri.CheckHostName(a) == UriHostNameType.Unknown).ToList();
            if (addresses.Count == 0)
                errors.Add(new FieldError(InputField.Addresses, "Enter at least one server address."));
            else if (unknown.Count > 0)
                errors.Add(new FieldError(InputField.Addresses,
                    "Not a server name or IP address: " + string.Join(", ", unknown) + "."));
        }

        // A name that already is the new name has nothing to change.
        var names = state.Found
            .Where(f => f.IsChecked && !IsAlreadySet(f, state.NewNameText))
            .Select(f => f.Name)
            .ToList();
        var newName = state.NewNameText.Trim();
        if (state.Shortcuts)
        {
            if (names.Count == 0)
                errors.Add(new FieldError(InputField.FoundNames, "Choose at least one name to rename."));
            if (newName.Length == 0)
                errors.Add(new FieldError(InputField.NewName, "Enter the new name."));
            else if (!ShortcutRules.IsAppsName(newName))
                errors.Add(new FieldError(InputField.NewName, "Enter the name as Company.Server, such as Larkspur.Main."));
        }

        var input = errors.Count == 0
            ? new RepointInput(parts, domainId, addresses, state.ClearAll, names, newName)
            : null;
        return new FormEvaluation(errors, Summary(parts), true, input);
    }

    // What Apply will do with the parts chosen.
    private static string Summary(RunParts parts)
    {
        var doing = new List<string>();
        if (parts.HasFlag(RunParts.Domain))
            doing.Add("point CygNet at the new domain and servers for this PC and each user");
        if (parts.HasFlag(RunParts.Shortcuts))
            doing.Add("rename the chosen shortcut names");
        if (parts.HasFlag(RunParts.Cache))
            doing.Add("clear the local CygNet cache");
        var summary = doing.Count == 1
            ? $"Apply will {doing[0]}."
            : $"Apply will {string.Join(", ", doing.SkipLast(1))} and {doing[^1]}.";
        return RunPlan.ClosesPrograms(parts)
            ? summary + " Open CygNet programs are closed first, so save your work in them."
            : summary;
    }

    /// <summary>The note under "Clear all other addresses".</summary>
    public static string ClearAllHelp(bool clearAll) => clearAll
        ? "Only the new addresses stay. Addresses already saved for this domain, and other domains, are removed."
        : "Addresses already saved for this domain stay after the new ones, and other domains stay as they are.";

    /// <summary>Whether the shortcuts part can be chosen while the scan stands as it does.</summary>
    public static ShortcutsPartState ShortcutsPart(ScanStatus scan, IReadOnlyList<FoundName> found) => scan switch
    {
        ScanStatus.Scanning => new ShortcutsPartState(false, "Looking for saved CygNet shortcuts."),
        ScanStatus.Failed => new ShortcutsPartState(false, "The saved CygNet shortcuts could not be read."),
        _ when found.Count == 0 => new ShortcutsPartState(false, "No saved CygNet shortcuts were found."),
        _ => new ShortcutsPartState(true, ""),
    };

    /// <summary>True when the row already has the new name.</summary>
    public static bool IsAlreadySet(FoundName found, string newNameText)
    {
        var newName = newNameText.Trim();
        return newName.Length > 0 && ShortcutRules.SameName(found.Name, newName);
    }

    /// <summary>"1 shortcut" or "N shortcuts".</summary>
    public static string ShortcutCountText(int count) => count == 1 ? "1 shortcut" : $"{count} shortcuts";

    /// <summary>The line under a found name: its count, and whether it is already set.</summary>
    public static string RowText(FoundName found, string newNameText) => IsAlreadySet(found, newNameText)
        ? ShortcutCountText(found.Count) + ", already set"
        : ShortcutCountText(found.Count);

    /// <summary>The line shown above the steps while they run, naming what was chosen.</summary>
    public static string Choice(RepointInput input)
    {
        var chosen = new List<string>();
        if (input.Parts.HasFlag(RunParts.Domain))
            chosen.Add("domain ID " + input.DomainId);
        if (input.Parts.HasFlag(RunParts.Shortcuts))
            chosen.Add("new shortcut name " + input.NewName);
        if (input.Parts.HasFlag(RunParts.Cache))
            chosen.Add("clear the cache");
        return "Chosen: " + string.Join(", ", chosen) + ".";
    }
}
