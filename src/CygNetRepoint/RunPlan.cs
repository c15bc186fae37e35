namespace CygNetRepoint;

/// <summary>
/// One line of the plan the window shows before anything runs.
/// </summary>
internal sealed record PlannedStep(int Index, string Name, bool Runs, string SkipReason);

/// <summary>
/// The ordered list of what a run does, and why a step that will not happen will not
/// happen.
/// </summary>
internal static class RunPlan
{
    /// <summary>
    /// Each step number is both an index into StepNames and a position in the list For returns, so
    /// the three must stay in the same order.
    /// </summary>
    public const int CloseProgramsStep = 0;

    public const int MachineDomainStep = 1;

    public const int UserDomainStep = 2;

    public const int ShortcutsStep = 3;

    public const int CacheStep = 4;

    private const string NotSelected = "Not selected.";

    /// <summary>
    /// Used only for the close-programs step, which depends on the other steps chosen.
    /// </summary>
    private const string NoProgramNeedsToClose = "Not needed for this choice.";

    /// <summary>True when a run of this shape will close CygNet itself.</summary>
    public static bool ClosesPrograms(RunParts parts)
    {
        // Either flag alone is enough, so a shortcuts-only run leaves programs open.
        return (parts & (RunParts.Domain | RunParts.Cache)) != 0;
    }

    /// <summary>
    /// The plan a run of this shape will follow, in the order it runs.
    ///
    /// A step that will not run says why. Close programs is reported running when either
    /// the domain or the cache step is chosen, because both close CygNet.
    /// </summary>
    public static IReadOnlyList<PlannedStep> For(RunParts parts)
    {
        var domain = parts.HasFlag(RunParts.Domain);
        var shortcuts = parts.HasFlag(RunParts.Shortcuts);
        var cache = parts.HasFlag(RunParts.Cache);
        var closes = ClosesPrograms(parts);

        // Every step carries a skip reason even when it runs, and the reason only matters when
        // Runs is false. Both domain steps follow the one Domain flag.
        return new[]
        {
            new PlannedStep(CloseProgramsStep, StepNames[CloseProgramsStep], closes, NoProgramNeedsToClose),
            new PlannedStep(MachineDomainStep, StepNames[MachineDomainStep], domain, NotSelected),
            new PlannedStep(UserDomainStep, StepNames[UserDomainStep], domain, NotSelected),
            new PlannedStep(ShortcutsStep, StepNames[ShortcutsStep], shortcuts, NotSelected),
            new PlannedStep(CacheStep, StepNames[CacheStep], cache, NotSelected),
        };
    }

    /// <summary>The step names, indexed by the step number the runner uses.</summary>
    public static readonly string[] StepNames =
    {
        "Close open CygNet programs",
        "Set the CygNet connection for this PC",
        "Update each user's CygNet settings",
        "Update CygNet shortcuts",
        "Clear the CygNet cache",
    };
}
