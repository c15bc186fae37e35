namespace CygNetRepoint;

/// <summary>The state one step of a run reached, with a line of detail.</summary>
internal sealed record StepReport(int Index, StepState State, string Detail);
