namespace CygNetRepoint;

/// <summary>Where one step of a run stands.</summary>
internal enum StepState
{
    Pending,
    Running,
    Ok,
    Warning,
    Failed,
    Skipped,
}

/// <summary>What a finished run came to, as a whole.</summary>
internal enum OutcomeKind
{
    Done,
    DoneWithWarnings,
    NotCompleted,
}
