/*
 * Collects a form describing what to change, re-evaluates it through FormModel after each edit,
 * and then turns into a progress view while a Repointer runs on a background STA thread. On load
 * it scans the profiles' shortcut files off the UI thread and fills the found-names list. The
 * shortcuts part is enabled or disabled from the scan status through FormModel.ShortcutsPart.
 * Refresh is the one place that reads the form and updates errors, the summary and the apply
 * button. StepVm and FoundVm are the bound rows of the two lists.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CygNetRepoint;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound to StepList and filled only by ShowProgressView; each StepReport.Index from the runner
    /// addresses a row here by position.
    /// </summary>
    private readonly ObservableCollection<StepVm> _steps = [];
    /// <summary>
    /// One row per scanned name, in the order ApplyScan received them; ReadState builds state.Found
    /// from this list, so both keep the same index order.
    /// </summary>
    private readonly ObservableCollection<FoundVm> _found = [];
    /// <summary>
    /// Fields whose errors Refresh may display. Entries are added but never removed.
    /// </summary>
    private readonly HashSet<InputField> _touched = [];

    // The runs folder for this run, set when it starts. The log button opens it.
    private string? _backupDir;

    /// <summary>
    /// Refresh returns early while this is false, so change events raised before the constructor
    /// has bound the lists do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True from ShowProgressView until ApplyButton_Click finishes; it blocks closing, Escape and a
    /// second apply.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Never cleared once set, so after a run the form is not shown or re-evaluated again; the
    /// window can only be closed.
    /// </summary>
    private bool _progressView;

    // The state of the saved shortcut names scan. Until it is done there is nothing
    // to remove, and "Remove shortcuts" cannot be done.
    private ScanStatus _scan;

    // ----------------------------------------------------------------- setup

    public MainWindow()
    {
        InitializeComponent();

        StepList.ItemsSource = _steps;
        FoundList.ItemsSource = _found;

        // Keep the window no taller than the screen's work area.
        MaxHeight = SystemParameters.WorkArea.Height;

        // ToString(3) keeps major.minor.build, e.g. 1.2.3; an assembly without a version gives an
        // empty string.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        Footer.Text = ("Larkspur Labs · " + version).ToUpperInvariant();

        // Keep a focused box inside the scroll view. A text box asks for 44 pixels
        // more below it.
        MiddleScroll.GotKeyboardFocus += (_, e) =>
        {
            // Focus landing on something that is not a FrameworkElement is ignored.
            if (e.OriginalSource is not FrameworkElement el)
                return;
            double below = el is TextBox ? 44 : 0;
            // The rectangle is in the element's own coordinates, so adding 44 to its height makes
            // the scroll view also show that much space under a text box.
            el.BringIntoView(new Rect(0, 0, el.ActualWidth, el.ActualHeight + below));
        };

        _ready = true;
        Refresh();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var area = SystemParameters.WorkArea;
        // Centers by hand, and Math.Max keeps the edge inside the work area when the window is
        // larger; e.g. width 1000 in an 800-wide area gives Left = area.Left.
        Left = area.Left + Math.Max(0, (area.Width - ActualWidth) / 2);
        Top = area.Top + Math.Max(0, (area.Height - ActualHeight) / 2);

        // The scan only reads, so running it here changes nothing. Until this ends
        // there is nothing to remove.
        DomainBox.Focus();
        try
        {
            // Awaiting resumes on the UI thread, so ApplyScan can touch the controls and
            // collections.
            var found = await RunOnStaThread(ScanShortcuts);
            ApplyScan(ScanStatus.Done, found);
        }
        catch
        {
            // Any exception from the scan leaves no rows and the Failed status.
            ApplyScan(ScanStatus.Failed, []);
        }
    }

    // Reads the user profiles and the shortcut files. Runs on an STA thread.
    private static IReadOnlyList<FoundName> ScanShortcuts()
    {
        List<UserProfile> profiles;
        // A failed profile read is swallowed here, so it does not make the whole scan fail; the
        // search just gets no profile folders.
        try { profiles = UserProfiles.Get(); }
        catch { profiles = []; }
        // Profile folders lead to shortcut folders, then shortcut files, then each file's
        // AppsName, which Group combines into names with counts.
        return ShortcutRules.Group(
            ShortcutFiles.Find(ShortcutFiles.Folders(profiles.Select(p => p.Dir)))
                .Select(s => s.AppsName));
    }

    // Called from `Window_Loaded` once the scan is done.
    internal void ApplyScan(ScanStatus status, IReadOnlyList<FoundName> found)
    {
        // The status is stored before Refresh so that RefreshShortcutsCard sees the new scan
        // state.
        _scan = status;
        _found.Clear();
        for (int i = 0; i < found.Count; i++)
        {
            // Every row but the last draws a bottom border; with three names, rows 0 and 1 get
            // one.
            var row = new FoundVm(found[i].Name, found[i].Count, i < found.Count - 1);
            // Checking or unchecking a row marks the found-names field as touched and re-evaluates
            // the form.
            row.PropertyChanged += FoundRow_Changed;
            _found.Add(row);
        }
        Refresh();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is refused while a run is in progress, including from CloseButton or Escape.
        if (_running)
            e.Cancel = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_running)
        {
            e.Handled = true;
            Close();
        }
    }

    // ------------------------------------------------------------- form state

    private FormState ReadState() => new(
        PartDomain.IsChecked == true,
        DomainBox.Text,
        AddressBox.Text,
        ClearAllBox.IsChecked == true,
        PartShortcuts.IsChecked == true,
        _scan,
        _found.Select(f => new FoundName(f.Name, f.Count, f.IsChecked)).ToList(),
        NewNameBox.Text,
        PartCache.IsChecked == true);

    private void Refresh()
    {
        if (!_ready || _progressView)
            return;

        var state = ReadState();
        var evaluation = FormModel.Evaluate(state);

        // No red text the instant a window opens. An error shows once the person has
        // left the box or has tried to go on.
        ClearAllNote.Text = FormModel.ClearAllHelp(state.ClearAll);
        RefreshShortcutsCard(state);
        // Only errors for fields in _touched are passed on; the rest stay hidden even though
        // evaluation still counts them.
        var shown = evaluation.Errors.Where(e => _touched.Contains(e.Field)).ToList();
        ShowError(DomainError, shown, InputField.DomainId);
        ShowError(AddressError, shown, InputField.Addresses);
        ShowError(FoundError, shown, InputField.FoundNames);
        ShowError(NewNameError, shown, InputField.NewName);

        Summary.Text = evaluation.Summary;
        ApplyButton.IsEnabled = evaluation.CanApply;
    }

    // The shortcut card.
    private void RefreshShortcutsCard(FormState state)
    {
        // A null Found list is treated as empty.
        var found = state.Found ?? Array.Empty<FoundName>();
        var fix = FormModel.ShortcutsPart(_scan, found);
        PartShortcuts.IsEnabled = fix.CanCheck;
        // A part that has become unavailable is unchecked as well as disabled.
        if (!fix.CanCheck && PartShortcuts.IsChecked == true)
            PartShortcuts.IsChecked = false;
        ScanNote.Text = fix.Message;
        ScanNote.Visibility = fix.CanCheck ? Visibility.Collapsed : Visibility.Visible;
        FoundBox.Visibility = fix.CanCheck ? Visibility.Visible : Visibility.Collapsed;
        FoundHelp.Visibility = FoundBox.Visibility;

        // Only update a row whose text changed, so a keystroke does not repaint the
        // rest of the box.
        for (int i = 0; i < found.Count && i < _found.Count; i++)
            _found[i].Show(FormModel.IsAlreadySet(found[i], state.NewNameText),
                FormModel.RowText(found[i], state.NewNameText));
    }

    private void FoundRow_Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes, such as CanCheck or CountText raised by Show, must not trigger
        // another Refresh.
        if (e.PropertyName != nameof(FoundVm.IsChecked))
            return;
        _touched.Add(InputField.FoundNames);
        Refresh();
    }

    private static void ShowError(ContentControl box, IReadOnlyList<FieldError> errors,
        InputField field)
    {
        // Only the first error for a field is shown.
        var error = errors.FirstOrDefault(e => e.Field == field);
        if (error is null)
        {
            box.Content = null;
            box.Visibility = Visibility.Collapsed;
        }
        else
        {
            box.Content = error.Message;
            box.Visibility = Visibility.Visible;
        }
    }

    // Looks up a brush from the window's resources.
    private Brush Token(string key) => (Brush)FindResource(key);

    private void Input_Changed(object sender, RoutedEventArgs e) => Refresh();

    // Leaving a named box is the first real attempt to use it.
    private void Field_LostFocus(object sender, RoutedEventArgs e)
    {
        var fieldBoxes = new Dictionary<object, InputField>
        {
            [DomainBox] = InputField.DomainId,
            [AddressBox] = InputField.Addresses,
            [NewNameBox] = InputField.NewName,
        };
        // A sender that is not one of the three boxes leaves _touched unchanged.
        if (!fieldBoxes.TryGetValue(sender, out var field))
            return;
        _touched.Add(field);
        Refresh();
    }

    // ---------------------------------------------------------------- apply

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _progressView)
            return;

        var evaluation = FormModel.Evaluate(ReadState());
        // A null Input means the form is invalid; every field with an error is marked touched so
        // all its errors show at once instead of waiting for each box to lose focus.
        if (evaluation.Input is null)
        {
            foreach (var fieldError in evaluation.Errors)
                _touched.Add(fieldError.Field);
            Refresh();
            return;
        }
        var input = evaluation.Input;

        // The view is switched before the runner is built, so _steps already holds one row per
        // planned step when reports start to arrive.
        ShowProgressView(input);

        // Progress is created on the UI thread, so its callback runs there and may update the
        // bound rows.
        var progress = new Progress<StepReport>(r => _steps[r.Index].Update(r.State, r.Detail));
        var runner = new Repointer(input, progress);
        // Kept before the run so the log button can open the folder even if Run throws.
        _backupDir = runner.BackupDir;

        string? error = null;
        try
        {
            // Run happens on its own STA thread; an exception it throws is rethrown by this await
            // and caught below.
            await RunOnStaThread(runner.Run);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        if (error is not null)
        {
            Result.Text = "Something went wrong: " + error;
            Result.Foreground = Token("DestructiveBrush");
        }
        else
        {
            // When Run returned normally, the result text comes from the final states of all
            // steps.
            var outcome = RunOutcome.From(_steps.Select(s => s.State));
            Result.Text = outcome.Text;
            Result.Foreground = outcome.Kind == OutcomeKind.NotCompleted
                ? Token("DestructiveBrush")
                : Token("ForegroundBrush");
        }

        // _progressView stays true, so the form stays hidden and only Log and Close remain.
        _running = false;
        LogButton.IsEnabled = true;
        CloseButton.IsEnabled = true;
        CloseButton.Focus();
    }

    // Swaps the parts list for the step list, keeping the window's size.
    private void ShowProgressView(RepointInput input)
    {
        double width = ActualWidth;
        double height = ActualHeight;

        // With SizeToContent on, the window would resize to fit the step list; fixing the measured
        // size keeps it steady.
        SizeToContent = SizeToContent.Manual;
        Width = width;
        Height = height;
        _progressView = true;
        _running = true;

        var plan = RunPlan.For(input.Parts);
        // One row per planned step, and every row but the last gets a separator.
        for (int i = 0; i < plan.Count; i++)
            _steps.Add(new StepVm(plan[i].Name, i < plan.Count - 1));

        Intro.Text = FormModel.Choice(input);

        FormPanel.Visibility = Visibility.Collapsed;
        StepCard.Visibility = Visibility.Visible;
        MiddleScroll.ScrollToTop();

        SummaryBox.Visibility = Visibility.Collapsed;
        Result.Text = "Working. Keep this window open.";
        Result.Foreground = Token("ForegroundBrush");
        Result.Visibility = Visibility.Visible;

        // Enter now goes to Close, which stays disabled until the run ends.
        ApplyButton.IsDefault = false;
        ApplyButton.Visibility = Visibility.Collapsed;
        LogButton.Visibility = Visibility.Visible;
        LogButton.IsEnabled = false;
        CloseButton.Visibility = Visibility.Visible;
        CloseButton.IsEnabled = false;
        CloseButton.IsDefault = true;

        // Focus may sit in a form box that is about to be hidden, so it is moved to the window
        // itself.
        Keyboard.ClearFocus();
        Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void LogButton_Click(object sender, RoutedEventArgs e)
    {
        // Null only before any run has started.
        if (_backupDir is null)
            return;
        try
        {
            // The path is quoted so a folder name with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _backupDir + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // If explorer cannot be started, the folder path is shown so it can be opened by hand.
            MessageBox.Show(this, _backupDir, "Log folder");
        }
    }

    // Run on a background STA thread.
    private static Task RunOnStaThread(Action work) =>
        RunOnStaThread<object?>(() => { work(); return null; });

    private static Task<T> RunOnStaThread<T>(Func<T> work)
    {
        // The task completes from the worker thread with the work's result or its exception.
        var tcs = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive after the window closes.
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }
}

/// The line for one step in the window.
internal sealed class StepVm : INotifyPropertyChanged
{
    private readonly bool _separator;

    public StepVm(string name, bool separator)
    {
        Name = name;
        _separator = separator;
    }

    public string Name { get; }
    public StepState State { get; private set; }
    public string Detail { get; private set; } = "";

    public Thickness SeparatorThickness =>
        _separator ? new Thickness(0, 0, 0, 1) : new Thickness(0);

    /// <summary>
    /// Each known state puts a word before Detail, e.g. Ok with detail "3 files" gives "Done. 3
    /// files".
    /// </summary>
    public string StatusText => State switch
    {
        StepState.Pending => "Waiting.",
        StepState.Running => "Running.",
        StepState.Ok => "Done. " + Detail,
        StepState.Warning => "Warning. " + Detail,
        StepState.Failed => "Failed. " + Detail,
        StepState.Skipped => "Skipped. " + Detail,
        _ => Detail,
    };

    /// <summary>
    /// Only the default branch can give an empty text, when Detail is also empty.
    /// </summary>
    public Visibility StatusVisibility =>
        StatusText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(StepState state, string detail)
    {
        State = state;
        Detail = detail;
        // An empty property name tells bindings that every property may have changed, so
        // StatusText and StatusVisibility refresh too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// A name the shortcut scan found, with its check box.
internal sealed class FoundVm : INotifyPropertyChanged
{
    private readonly bool _separator;
    private bool _isChecked = true;
    private bool _alreadySet;
    private string _countText;

    public FoundVm(string name, int count, bool separator)
    {
        Name = name;
        Count = count;
        _separator = separator;
        // The first count text comes from the count alone; Show replaces it when the new name
        // changes.
        _countText = FormModel.ShortcutCountText(count);
    }

    public string Name { get; }
    public int Count { get; }

    public Thickness SeparatorThickness =>
        _separator ? new Thickness(0, 0, 0, 1) : new Thickness(0);

    /// On by default.
    public bool IsChecked
    {
        get => _isChecked;
        // Setting the same value raises nothing, so FoundRow_Changed runs only on a real change.
        set { if (_isChecked == value) return; _isChecked = value; Raise(nameof(IsChecked)); }
    }

    /// Off while the name is already set.
    public bool CanCheck => !_alreadySet;

    public string CountText => _countText;

    /// The name and its count as one phrase.
    public string Description => Name + ", " + _countText;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// Run on each refresh, so the rows keep up with the new name.
    public void Show(bool alreadySet, string countText)
    {
        // Nothing is raised when neither value changed, so a keystroke leaves such a row alone.
        if (_alreadySet == alreadySet && _countText == countText)
            return;
        _alreadySet = alreadySet;
        _countText = countText;
        Raise(nameof(CanCheck));
        Raise(nameof(CountText));
        Raise(nameof(Description));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
