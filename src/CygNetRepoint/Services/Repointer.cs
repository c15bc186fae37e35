/*
 * Carries out one run in the order that RunPlan.For gives. The constructor names a folder for the
 * run from the current time, and Run creates that folder before anything is logged. Each step is
 * reported to both the log file and the progress sink: Skipped, or Running and then its final
 * state. Each running step is sent by its index to one step method, which returns a state and a
 * detail. An exception inside a step only marks that step Failed. The registry steps pass the run
 * folder, RegExe.Export and Log to ScopeWriter.Apply.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CygNetRepoint;

/// <summary>
/// One run: follows the plan for the chosen parts, reports each step by its index, and
/// keeps its backups and log in <see cref="BackupDir"/>.
/// </summary>
internal sealed class Repointer
{
    // The CygNet client the saved shortcuts open.
    private const string ClientProcessName = "BSSVM";

    /// <summary>
    /// Used twice: as one deadline shared by all windows asked to close, and again as the wait
    /// after each Kill.
    /// </summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(10);

    private readonly RepointInput _input;
    private readonly IProgress<StepReport> _progress;
    private readonly string _logFile;

    public Repointer(RepointInput input, IProgress<StepReport> progress)
    {
        _input = input;
        _progress = progress;
        // The name is precise only to the second, so two runs started within the same second share
        // one folder and one log.
        BackupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Larkspur Labs", "Repoint", "Runs", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        _logFile = Path.Combine(BackupDir, "Repoint.log");
    }

    /// <summary>This run's folder, for its backups and its log.</summary>
    public string BackupDir { get; }

    /// <summary>
    /// Runs every step of the plan in order. A step that throws fails with the message,
    /// and the run goes on.
    /// </summary>
    public void Run()
    {
        // This must come before the first Log call, because File.AppendAllText does not create a
        // missing folder.
        Directory.CreateDirectory(BackupDir);
        Log(FormModel.Choice(_input));

        foreach (var step in RunPlan.For(_input.Parts))
        {
            if (!step.Runs)
            {
                // A skipped step is still logged and reported, with the reason the plan gives.
                Report(step.Index, StepState.Skipped, step.SkipReason);
                continue;
            }

            Report(step.Index, StepState.Running, "");
            (StepState State, string Detail) result;
            try
            {
                // Any index other than the four named ones goes to ClearCache.
                result = step.Index switch
                {
                    RunPlan.CloseProgramsStep => ClosePrograms(),
                    RunPlan.MachineDomainStep => WriteMachine(),
                    RunPlan.UserDomainStep => WriteUsers(),
                    RunPlan.ShortcutsStep => UpdateShortcuts(),
                    _ => ClearCache(),
                };
            }
            catch (Exception ex)
            {
                // Only the message is kept, and the loop goes on to the next step.
                result = (StepState.Failed, ex.Message);
            }
            Report(step.Index, result.State, result.Detail);
        }
    }

    private void Report(int index, StepState state, string detail)
    {
        // The step index also selects the step's name, so a line reads like "name: Warning.
        // detail".
        Log($"{RunPlan.StepNames[index]}: {state}. {detail}");
        _progress.Report(new StepReport(index, state, detail));
    }

    private void Log(string line) =>
        File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");

    // Asks each CygNet client to close its window, then ends what is left after the wait.
    private (StepState, string) ClosePrograms()
    {
        var open = Process.GetProcessesByName(ClientProcessName);
        if (open.Length == 0)
            return (StepState.Ok, "No CygNet program was open.");

        foreach (var process in open)
            process.CloseMainWindow();

        // With three clients where the first takes 7 seconds to close, the second can wait only
        // the 3 seconds left. Later ones get zero, which only checks whether they have exited.
        var deadline = DateTime.UtcNow + CloseWait;
        var stillRunning = 0;
        foreach (var process in open)
        {
            var left = deadline - DateTime.UtcNow;
            if (!process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero))
            {
                Log($"{ClientProcessName} ({process.Id}) did not close, so it is ended.");
                process.Kill();
                if (!process.WaitForExit(CloseWait))
                    stillRunning++;
            }
            process.Dispose();
        }

        // Any client that outlives both its wait and the wait after Kill turns the step into a
        // Warning.
        return stillRunning == 0
            ? (StepState.Ok, $"Closed {open.Length} CygNet {(open.Length == 1 ? "program" : "programs")}.")
            : (StepState.Warning, $"{stillRunning} of {open.Length} CygNet programs are still running.");
    }

    private (StepState, string) WriteMachine()
    {
        // CreateSubKey opens the key, or creates it when it is missing, so the machine scope is
        // written even without earlier CygNet settings.
        using var cygNet = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CygNet", true);
        var result = ScopeWriter.Apply(cygNet, _input, machine: true, @"HKLM\SOFTWARE\CygNet", BackupDir, "machine",
            RegExe.Export, Log);
        return result.Ok ? (StepState.Ok, "Set for this PC.") : (StepState.Failed, result.Reason);
    }

    // Every user with CygNet settings. A hive that is not loaded is loaded for the write.
    private (StepState, string) WriteUsers()
    {
        var written = 0;
        var failed = new List<string>();
        // The try inside the loop keeps one user's error from stopping the rest, and that user is
        // recorded as failed.
        foreach (var profile in UserProfiles.Get())
        {
            var user = Path.GetFileName(profile.Dir);
            try
            {
                var ok = WriteUser(profile, user);
                // A null result, meaning no CygNet settings, counts neither as written nor as
                // failed.
                if (ok == true)
                    written++;
                else if (ok == false)
                    failed.Add(user);
            }
            catch (Exception ex)
            {
                Log($"Could not update {user}: {ex.Message}");
                failed.Add(user);
            }
        }

        // No failures gives Ok. Failures with no writes give Failed. A mix gives Warning; for
        // example, 2 written and bob failed reads "Updated 2; could not update bob."
        if (failed.Count == 0)
            return written == 0
                ? (StepState.Ok, "No user has CygNet settings.")
                : (StepState.Ok, $"Updated {written} {(written == 1 ? "user" : "users")}.");
        var names = string.Join(", ", failed);
        return written == 0
            ? (StepState.Failed, "Could not update " + names + ".")
            : (StepState.Warning, $"Updated {written}; could not update {names}.");
    }

    // True when written, false when not, null when the user has no CygNet settings.
    private bool? WriteUser(UserProfile profile, string user)
    {
        // A user who is signed in already has a hive under their SID. Otherwise the profile's
        // NTUSER.DAT is loaded under "Repoint_" plus the profile folder name.
        var hive = profile.Sid;
        var loaded = false;
        using (var present = Registry.Users.OpenSubKey(hive))
        {
            if (present == null)
            {
                hive = "Repoint_" + user;
                var exit = RegExe.Load(hive, Path.Combine(profile.Dir, "NTUSER.DAT"));
                // The throw is caught in WriteUsers, which counts this user as failed. Because
                // loaded is still false, nothing is unloaded.
                if (exit != 0)
                    throw new InvalidOperationException($"reg load returned exit code {exit}.");
                loaded = true;
            }
        }

        try
        {
            // Every handle into the hive is closed before it is unloaded.
            using var cygNet = Registry.Users.OpenSubKey(hive + @"\Software\CygNet", true);
            if (cygNet == null)
            {
                Log($"{user} has no CygNet settings, so they are left alone.");
                return null;
            }
            var result = ScopeWriter.Apply(cygNet, _input, machine: false, $@"HKU\{hive}\Software\CygNet", BackupDir,
                "user_" + user, RegExe.Export, Log);
            if (!result.Ok)
                Log($"Could not update {user}: {result.Reason}");
            return result.Ok;
        }
        finally
        {
            // Only a hive this method loaded is unloaded, so a signed-in user's hive stays loaded.
            if (loaded)
                RegExe.Unload(hive);
        }
    }

    private (StepState, string) UpdateShortcuts()
    {
        // The chosen names are upper-cased into a set, so ShortcutFiles.Update receives its name
        // keys in upper case.
        var nameKeys = _input.Names.Select(n => n.ToUpperInvariant()).ToHashSet();
        // Shortcut folders come from every user profile, and the backups go to a Shortcuts folder
        // inside this run's folder.
        var result = ShortcutFiles.Update(ShortcutFiles.Folders(UserProfiles.Get().Select(p => p.Dir)), nameKeys,
            _input.NewName, Path.Combine(BackupDir, "Shortcuts"), Log);
        if (result.Failed == 0)
            return (StepState.Ok, $"Updated {FormModel.ShortcutCountText(result.Changed)}.");
        return result.Changed == 0
            ? (StepState.Failed, $"Could not update {FormModel.ShortcutCountText(result.Failed)}.")
            : (StepState.Warning,
                $"Updated {FormModel.ShortcutCountText(result.Changed)}; could not update {result.Failed}.");
    }

    // Everything inside the cache folder goes; the folder itself stays.
    private (StepState, string) ClearCache()
    {
        var cache = new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CygNet", "Cache"));
        if (!cache.Exists)
            return (StepState.Ok, "There was no cache to clear.");

        var left = 0;
        // Each top-level entry is deleted on its own, and folders are deleted with everything in
        // them. A folder that fails counts as one item, however many files inside it stay.
        foreach (var entry in cache.GetFileSystemInfos())
        {
            try
            {
                if (entry is DirectoryInfo folder)
                    folder.Delete(true);
                else
                    entry.Delete();
            }
            catch (Exception ex)
            {
                left++;
                Log($"Could not remove {entry.FullName}: {ex.Message}");
            }
        }

        return left == 0
            ? (StepState.Ok, "The cache is clear.")
            : (StepState.Warning, $"{left} {(left == 1 ? "item" : "items")} could not be removed.");
    }
}
