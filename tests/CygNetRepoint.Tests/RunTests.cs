using CygNetRepoint;

namespace CygNetRepoint.Tests;

public class RunTests
{
    // Records every report as it is made, in order.
    private sealed class Recorder : IProgress<StepReport>
    {
        public List<StepReport> Reports { get; } = [];

        public void Report(StepReport value) => Reports.Add(value);
    }

    [Fact]
    public void CacheOnlyRunClearsTheCacheAndSkipsTheRest()
    {
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CygNet", "Cache");
        Directory.CreateDirectory(Path.Combine(cache, "Sub"));
        File.WriteAllText(Path.Combine(cache, "item.dat"), "x");
        File.WriteAllText(Path.Combine(cache, "Sub", "inner.dat"), "x");
        var recorder = new Recorder();
        var runner = new Repointer(new RepointInput(RunParts.Cache, "", [], false, [], ""), recorder);

        runner.Run();

        Assert.Equal(
            [
                (0, StepState.Running), (0, StepState.Ok),
                (1, StepState.Skipped), (2, StepState.Skipped), (3, StepState.Skipped),
                (4, StepState.Running), (4, StepState.Ok),
            ],
            recorder.Reports.Select(r => (r.Index, r.State)));
        Assert.All(recorder.Reports.Where(r => r.State == StepState.Skipped), r => Assert.Equal("Not selected.", r.Detail));
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
        Assert.True(File.Exists(Path.Combine(runner.BackupDir, "Repoint.log")));
        Directory.Delete(runner.BackupDir, true);
    }

    [Fact]
    public void NewAddressesComeFirstAndClearAllDropsTheSavedOnes()
    {
        string[] entered = ["srv2", "srv1"];
        string[] saved = ["SRV1", "old", "srv2"];

        Assert.Equal(["srv2", "srv1", "old"], DomainKeys.Addresses(entered, saved, clearAll: false));
        Assert.Equal(entered, DomainKeys.Addresses(entered, saved, clearAll: true));
    }

    [Theory]
    [InlineData((int)RunParts.Domain, true)]
    [InlineData((int)RunParts.Cache, true)]
    [InlineData((int)RunParts.Shortcuts, false)]
    public void CloseStepRunsForTheDomainOrTheCache(int chosen, bool closes)
    {
        // The parts come in as a number, since the enum is internal.
        var parts = (RunParts)chosen;
        var plan = RunPlan.For(parts);

        Assert.Equal(closes, plan[RunPlan.CloseProgramsStep].Runs);
        Assert.Equal("Not needed for this choice.", plan[RunPlan.CloseProgramsStep].SkipReason);
        Assert.Equal(parts.HasFlag(RunParts.Shortcuts), plan[RunPlan.ShortcutsStep].Runs);
        Assert.Equal("Not selected.", plan[RunPlan.ShortcutsStep].SkipReason);
    }

    [Fact]
    public void FailureOutranksWarningsAndOnlyStepsThatRanAreCounted()
    {
        var failed = RunOutcome.From([StepState.Warning, StepState.Failed, StepState.Ok]);
        var warned = RunOutcome.From([StepState.Ok, StepState.Skipped, StepState.Pending, StepState.Warning]);

        Assert.Equal(OutcomeKind.NotCompleted, failed.Kind);
        Assert.Equal(OutcomeKind.DoneWithWarnings, warned.Kind);
        Assert.Equal((2, 1), (warned.Ran, warned.Skipped));
    }

    [Theory]
    [InlineData(@"C:\Program Files\CygNet\Clients\BSSVM.exe", "\"Acme.Main\" /x", "Acme.Main")]
    [InlineData(@"C:\Program Files\Other\BSSVM.exe", "Acme.Main", null)]
    [InlineData(@"C:\CygNet\Clients\BSSVM.exe", "NotAnAppsName", null)]
    public void AppsNameOfKnowsOurShortcuts(string target, string arguments, string? expected)
    {
        Assert.Equal(expected, ShortcutRules.AppsNameOf(target, arguments));
    }

    [Theory]
    [InlineData("\"Acme.Main\" /x \"y z\"", "\"New.Name\" /x \"y z\"")]
    [InlineData(" Acme.Main /x", " New.Name /x")]
    public void ReplaceFirstArgumentKeepsQuotingAndTheRest(string arguments, string expected)
    {
        Assert.Equal(expected, ShortcutRules.ReplaceFirstArgument(arguments, "New.Name"));
    }

    [Fact]
    public void GroupCollapsesCaseUnderTheMostCommonSpelling()
    {
        var groups = ShortcutRules.Group(["acme.MAIN", "Acme.Main", "Acme.Main", "Zed.One"]);

        Assert.Equal([("Acme.Main", 3), ("Zed.One", 1)], groups.Select(g => (g.Name, g.Count)));
    }
}
