namespace CygNetRepoint;

/// <summary>
/// The words the window reports once a run has finished, and whether they are good news.
/// </summary>
internal sealed record RunOutcome(OutcomeKind Kind, string Text, int Ran, int Skipped, int Warnings, int Failed)
{
    /// <summary>
    /// What a finished run's step states add up to. Skipped steps are counted apart from
    /// the ones that ran, and pending steps are not counted at all.
    /// </summary>
    public static RunOutcome From(IEnumerable<StepState> states)
    {
        var ran = 0;
        var skipped = 0;
        var warning = 0;
        var failed = 0;

        foreach (var state in states)
        {
            switch (state)
            {
                case StepState.Skipped:
                    skipped++;
                    break;
                // Warning and failed steps still count as ran, so neither count can exceed ran.
                case StepState.Warning:
                    ran++;
                    warning++;
                    break;
                case StepState.Failed:
                    ran++;
                    failed++;
                    break;
                case StepState.Pending:
                    break;
                // Any state not named above counts as a step that ran with no warning or failure.
                default:
                    ran++;
                    break;
            }
        }

        // The failure message below leaves this out and states its own counts.
        var counts = Counts(ran, skipped);

        // A failed step outranks a warning.
        if (failed > 0)
        {
            return new RunOutcome(
                OutcomeKind.NotCompleted,
                $"Not everything could be completed. {failed} of {ran} {Steps(ran)} that ran failed. Send the log folder to Fenvalio support.",
                ran,
                skipped,
                warning,
                failed);
        }

        if (warning > 0)
        {
            // One warning reads "one warning", and three read "3 warnings".
            var noun = warning == 1 ? "one warning" : $"{warning} warnings";
            return new RunOutcome(
                OutcomeKind.DoneWithWarnings,
                $"Done, with {noun}. {counts} Open CygNet to check it. If it does not connect, send the log folder to Fenvalio support.",
                ran,
                skipped,
                warning,
                failed);
        }

        return new RunOutcome(OutcomeKind.Done, "Done. " + counts + " You can open CygNet now.", ran, skipped, warning, failed);
    }

    private static string Steps(int n) => n == 1 ? "step" : "steps";

    /// <summary>
    /// With 3 ran and 1 skipped this gives "3 steps ran, 1 skipped."; with none skipped, the skip
    /// part is left off.
    /// </summary>
    private static string Counts(int ran, int skipped)
    {
        return skipped == 0
            ? $"{ran} {Steps(ran)} ran."
            : $"{ran} {Steps(ran)} ran, {skipped} skipped.";
    }
}
