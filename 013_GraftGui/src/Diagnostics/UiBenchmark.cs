using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Graft.Modules.Agents;

namespace Graft.Gui.Diagnostics;

// GRAFT_UI_BENCH drives the real window through every section and keeps UI-thread
// frame intervals. GRAFT_UI_BENCH_AGENTS=1 also works an Agents section the way a
// person would, flyout and all: a task on the board, a session made from +,
// watched running, then stopped and removed. GRAFT_UI_SHOTS writes one frame per
// section. GRAFT_UI_BENCH_UPDATE drives the updater itself: check, and apply
// through Velopack's own downloader.
internal sealed class UiBenchmark
{
    public static string? RequestedOutput =>
        Environment.GetEnvironmentVariable(OutputVariable) is { Length: > 0 } path ? path : null;

    public UiBenchmark(MainWindow window, string outputPath)
    {
        _window = window;
        _outputPath = outputPath;
    }

    public async Task RunAsync()
    {
        using Process process = Process.GetCurrentProcess();

        // Both times run from process start, so they include runtime startup, not just window
        // creation.
        double openedMs = (DateTime.Now - process.StartTime).TotalMilliseconds;
        await NextFrameAsync();
        double firstFrameMs = (DateTime.Now - process.StartTime).TotalMilliseconds;

        Shot("start");

        // Nothing on the UI thread is ever late: no busy-waiting, no synchronous
        // git, no file watcher waking the window.
        List<string> pauses = [];
        List<double> settle = await WatchUiThreadAsync(TimeSpan.FromSeconds(6), pauses);

        _json.Append('{');
        Number("openedMs", openedMs);
        Number("firstFrameMs", firstFrameMs);

        Frames("settle", settle);
        // Pause strings come only from WatchUiThreadAsync's fixed time and ms format, so they
        // carry no quotes needing escape.
        _json.Append("\"settlePauses\":[")
            .AppendJoin(',', pauses.Select(p => $"\"{p}\"")).Append("],");

        string[] names = [.. _sectionNames, .. _window.Shell.ModuleSections.Select(s => s.Id)];

        _json.Append("\"sections\":{");
        for (int i = 0; i < names.Length; i++)
        {
            // Each switch waits for binding and one frame, then sleeps 400 ms outside the timed
            // span, so every number here is selection-to-first-drawn-frame for that section alone.
            double ms = await SwitchSectionAsync(i);
            Number(names[i], ms, last: i == names.Length - 1);
        }
        _json.Append("},");

        // A second pass: the first one activates every section cold, so a section
        // that stalled on UI-thread git then would pass a warmed walk here.
        _json.Append("\"sectionsAgain\":{");
        for (int i = 0; i < names.Length; i++)
        {
            double ms = await SwitchSectionAsync(i);
            Number(names[i], ms, last: i == names.Length - 1);
        }
        _json.Append("},");

        Frames("scrollChanges", await ScrollSectionAsync(ShellViewModel.ChangesIndex));
        Frames("scrollHistory", await ScrollSectionAsync(ShellViewModel.HistoryIndex));

        await ShootHistoryAsync();

        _json.Append("\"terminal\":\"").Append(await CheckTerminalAsync()).Append("\",");

        if (Environment.GetEnvironmentVariable(AgentsVariable) == "1")
            _json.Append("\"agents\":\"").Append(await CheckAgentsAsync()).Append("\",");

        string? update = Environment.GetEnvironmentVariable(UpdateVariable);
        UpdatesViewModel? updates = (_window.DataContext as MainWindowViewModel)?.Updates;
        if ((update is "check" or "apply") && updates is not null)
        {
            // The real check: the same call the menu item makes, against the real
            // feed. Proving it through the seam would prove a fake. A published,
            // signed release supplies the answer; before one exists the feed has
            // no package and the check reports that as an error.
            await updates.CheckAsync();
            _json.Append("\"update\":\"")
                .Append(updates.State).Append(' ')
                .Append(updates.ReadyVersion).Append(' ')
                .Append(updates.InstalledVersion).Append("\",");
        }

        // Last, after what an update can keep: resident memory at the end of the run.
        process.Refresh();
        // Measured after every check and the update step, so it reflects what the whole run leaves
        // resident.
        Number("workingSetMb", process.WorkingSet64 / 1_048_576.0);
        // GetTotalMemory(false) does not force a collection, so this is the heap as it stands,
        // garbage included.
        Number("managedHeapMb", GC.GetTotalMemory(false) / 1_048_576.0);
        Number("gen2Collections", GC.CollectionCount(2), last: true);

        _json.Append('}');
        // The file is written before Exit or Restart, since either can end the process.
        await File.WriteAllTextAsync(_outputPath, _json.ToString());
        // "apply" leaves the process running once the package is installed;
        // the restart re-execs into it. The other modes close first.
        if (update == "apply" && updates is not null && updates.IsReady)
            updates.RestartCommand.Execute(null);
        else
            _window.Exit();
    }

    // The terminal's real path, not the seam: it must open on the selected
    // repository, run a real shell, and take typed input.
    private async Task<string> CheckTerminalAsync()
    {
        if (_window.DataContext is not MainWindowViewModel model
            || model.Terminal?.Directory is null)
            return "no repository";

        TerminalViewModel terminal = model.Terminal;
        string proof = Path.Combine(Path.GetDirectoryName(_outputPath)!, "terminal-proof.txt");
        File.Delete(proof);

        terminal.IsOpen = true;
        TerminalPanel panel = _window.TerminalPanel;
        if (!await WaitAsync(() => panel.IsShellLive, TimeSpan.FromSeconds(10)))
            return "the shell did not start";

        // Let the shell paint its prompt, then type something real.
        await Task.Delay(1500);
        // Forward slashes keep the path usable in shells that treat backslashes as escapes; \r is
        // the Enter keypress.
        await panel.SendInputAsync($"git --version > \"{proof.Replace('\\', '/')}\"\r", CancellationToken.None);
        // Length above zero waits for output; the file may exist empty for a moment while the
        // shell redirection opens it.
        if (!await WaitAsync(() => File.Exists(proof) && new FileInfo(proof).Length > 0, TimeSpan.FromSeconds(10)))
            return "the typed command left no output";

        string output = await File.ReadAllTextAsync(proof);
        Shot("terminal");

        terminal.IsOpen = false;
        return output.StartsWith("git version", StringComparison.Ordinal) ? "ok" : "unexpected output";
    }

    // An agent in a pseudo terminal, through the same Agents section and the same
    // flyout people use. Starting it goes through the panel, which is the wiring
    // under test: a broken one shows as a timeout, not a pass.
    private async Task<string> CheckAgentsAsync()
    {
        IReadOnlyList<ModuleSectionItem> sections = _window.Shell.ModuleSections;
        // FirstOrDefault with -1 as the default, since 0 is a valid index and cannot mean "not
        // found".
        int index = Enumerable.Range(0, sections.Count).FirstOrDefault(i => sections[i].Id == "agents/sessions", -1);
        if (index < 0)
            return "no agents section";

        // Module sections follow the built-in names, so a module's index in ModuleSections
        // is offset by BuiltInSectionCount; adding a built-in section means changing it and
        // _sectionNames together.
        await SwitchSectionAsync(ShellViewModel.BuiltInSectionCount + index);
        AgentsViewModel? agents = _window.GetVisualDescendants().OfType<AgentsView>().FirstOrDefault()?.DataContext as AgentsViewModel;
        if (agents is null)
            return "the section has no view";

        // The task board's check, made while its view is shown.
        agents.IsTasksTab = true;
        agents.Tasks.SetupCommand.Execute(null);
        int before = agents.Tasks.TaskCount;
        agents.Tasks.NewTitle = "Benchmark task";
        agents.Tasks.CreateCommand.Execute(null);
        // ContextIdle lets the new task's bindings update before the count is checked.
        await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.ContextIdle);
        await NextFrameAsync();
        if (agents.Tasks.TaskCount != before + 1)
            return $"the task board has no new task: {agents.Tasks.Message}";
        Shot("agents-tasks");
        agents.IsTasksTab = false;
        await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.ContextIdle);

        // The + button the way people press it: the flyout's shell entry,
        // reported once the session runs.
        Button? button = _window.GetVisualDescendants().OfType<AgentsView>().First()
            .FindControl<Button>("NewButton");
        if (button?.Flyout is not Flyout flyout || flyout.Content is not Control plus)
            return "no + button";
        // The 400 ms wait lets the flyout open and lay out its entries before they are searched.
        flyout.ShowAt(button);
        await Task.Delay(400);
        Button? run = plus.GetVisualDescendants().OfType<Button>().FirstOrDefault(
            b => (b.Tag as AgentProfile)?.Id == "shell");
        if (run is null)
            return "the + list has no agents";
        Shot("agents-plus");
        // Raising ClickEvent goes through the button's handlers the same way a pointer click does.
        run.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Creating one is git and a worktree first, and that takes the time it takes.
        if (!await WaitAsync(() => agents.Selected?.IsRunning == true, TimeSpan.FromSeconds(15)))
            return $"the + button did not start a session: {agents.Message}";

        // Let the session paint before its frame.
        await Task.Delay(1500);
        Shot("agents-session");
        AgentSessionItem clicked = agents.Selected!;

        // The busy case: a second session created and started while the first one
        // is there and running. Starting, stopping, and removing must not hold the
        // UI thread waiting out a session's process.
        AgentProfile longRunning = new(
            "bench-long", "Bench long", Environment.GetEnvironmentVariable(AgentCommandVariable) ?? "sleep 300");
        // The profile is registered before CreateAsync, which looks it up by its id.
        AgentProfiles.Register(longRunning);

        Stopwatch creating = Stopwatch.StartNew();
        await agents.CreateAsync(longRunning);
        AgentSessionItem? busy = agents.Selected;
        if (busy is null || !await WaitAsync(() => busy!.IsRunning, TimeSpan.FromSeconds(10)))
            return $"the second session did not start: {agents.Message}";
        double creatingAsyncMs = creating.Elapsed.TotalMilliseconds;

        // The times reported: until the session runs, and until it has stopped
        // starting.
        await WaitAsync(() => !busy.IsStarting, TimeSpan.FromSeconds(40));
        double startedMs = creating.Elapsed.TotalMilliseconds;
        _agentTimes = string.Create(CultureInfo.InvariantCulture,
            $" (session {creatingAsyncMs:0} ms, first output {startedMs:0} ms)");
        await Task.Delay(1500);
        Shot("agents-second");

        // Stopping the busy one, then the first: each Stop must return within a
        // second, not wait out the session's process.
        Stopwatch returning = Stopwatch.StartNew();
        // Execute is timed on its own: a Stop that waits for the process to exit shows here as
        // blocked time over 1000 ms.
        busy.StopCommand.Execute(null);
        double blockedMs = returning.Elapsed.TotalMilliseconds;
        bool stopped = await WaitAsync(() => !busy.IsRunning, TimeSpan.FromSeconds(10));
        // The first session must still be running, so stopping one session cannot take the other
        // down.
        if (!stopped || blockedMs > 1000 || !clicked.IsRunning)
            return string.Create(CultureInfo.InvariantCulture,
                $"stopping the second session: stopped {stopped}, window blocked {blockedMs:0} ms, first still running {clicked.IsRunning}");
        // Selecting it first matches what a person does before pressing Stop.
        agents.Selected = clicked;
        Stopwatch stopping = Stopwatch.StartNew();
        clicked.StopCommand.Execute(null);
        blockedMs = stopping.Elapsed.TotalMilliseconds;
        if (!await WaitAsync(() => !clicked.IsRunning, TimeSpan.FromSeconds(10)) || blockedMs > 1000)
            return string.Create(CultureInfo.InvariantCulture,
                $"stopping the first session: window blocked {blockedMs:0} ms, running {clicked.IsRunning}");

        // Removal goes through each session's own ask and confirm commands,
        // the busy session first.
        busy.AskRemoveCommand.Execute(null);
        busy.ConfirmRemoveCommand.Execute(null);
        // Removal finishes asynchronously, so Execute returning does not mean the session is gone.
        if (!await WaitAsync(() => !agents.Sessions.Contains(busy), TimeSpan.FromSeconds(15)))
            return $"the second session was not removed: {agents.Message}";
        agents.Selected = clicked;
        clicked.AskRemoveCommand.Execute(null);
        clicked.ConfirmRemoveCommand.Execute(null);
        if (!await WaitAsync(() => !agents.Sessions.Contains(clicked), TimeSpan.FromSeconds(15)))
            return $"the session of the + button was not removed: {agents.Message}";

        // Then the lifecycle around an actual command: a session that runs one
        // and is removed with the worktree gone.
        string proof = Path.Combine(Path.GetDirectoryName(_outputPath)!, "agent-proof.txt").Replace('\\', '/');
        File.Delete(proof);
        AgentProfile fake = new(
            "bench", "Bench",
            $"git --version > '{proof}'");
        AgentProfiles.Register(fake);
        await agents.CreateAsync(fake);
        AgentSessionItem? session = agents.Selected;
        if (session is null)
            return $"the session was not created: {agents.Message}";
        if (!Directory.Exists(session.WorktreePath))
            return "the work tree is missing";
        if (!await WaitAsync(() => session.IsRunning, TimeSpan.FromSeconds(10)))
            return "the terminal did not start";
        if (!await WaitAsync(() => File.Exists(proof) && new FileInfo(proof).Length > 0, TimeSpan.FromSeconds(15)))
            return "the agent command did not run";

        session.AskRemoveCommand.Execute(null);
        session.ConfirmRemoveCommand.Execute(null);
        if (!await WaitAsync(() => !agents.Sessions.Contains(session), TimeSpan.FromSeconds(15)))
            return $"the session was not removed: {agents.Message}";
        // The worktree must be gone after removal, which proves removal also deletes it.
        return Directory.Exists(session.WorktreePath) ? "the work tree was left behind" : "ok" + _agentTimes;
    }

    private static async Task<bool> WaitAsync(Func<bool> condition, TimeSpan timeout)
    {
        long started = Stopwatch.GetTimestamp();
        while (!condition())
        {
            // A condition that is true immediately returns true without any wait; otherwise it is
            // polled every 100 ms until the timeout.
            if (Stopwatch.GetElapsedTime(started) > timeout)
                return false;
            await Task.Delay(100);
        }
        return true;
    }

    private async Task<double> SwitchSectionAsync(int index)
    {
        long started = Stopwatch.GetTimestamp();
        _window.Shell.SelectedSectionIndex = index;
        // ContextIdle runs after data binding, so the view is what a frame draws.
        await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.ContextIdle);
        await NextFrameAsync();
        double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // The pause after the switch is not what the switch cost measures.
        await Task.Delay(400);
        return elapsed;
    }

    // Scrolls the section's largest scrollable view one step a frame, turning
    // at either end; each step waits for its frame before the next.
    private async Task<List<double>> ScrollSectionAsync(int index)
    {
        _window.Shell.SelectedSectionIndex = index;
        ScrollViewer? viewer = null;
        // The section's view may take a while to load; this polls up to 100 times at 100 ms, about
        // 10 s, before giving up with an empty interval list.
        for (int attempt = 0; attempt < 100 && viewer is null; attempt++)
        {
            await Task.Delay(100);
            viewer = LargestScrollable();
        }
        List<double> intervals = new(ScrollFrames);
        if (viewer is null)
            return intervals;

        long last = Stopwatch.GetTimestamp();
        double direction = 1;
        for (int frame = 0; frame < ScrollFrames; frame++)
        {
            // The range is recomputed each frame because the extent can change while items realize
            // during the scroll.
            double max = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
            double top = viewer.Offset.Y + direction * ScrollStep;
            // On reaching either end the direction flips and the offset is clamped, so the scroll
            // turns rather than sticking at the edge for the remaining frames.
            if (top >= max || top <= 0)
            {
                direction = -direction;
                top = Math.Clamp(top, 0, max);
            }
            viewer.Offset = new Avalonia.Vector(viewer.Offset.X, top);
            await NextFrameAsync();
            long now = Stopwatch.GetTimestamp();
            intervals.Add(Stopwatch.GetElapsedTime(last, now).TotalMilliseconds);
            last = now;
        }
        return intervals;
    }

    private ScrollViewer? LargestScrollable() =>
        _window.GetVisualDescendants().OfType<ScrollViewer>()
            .Where(v => v.IsEffectivelyVisible && v.Extent.Height > v.Viewport.Height + ScrollStep)
            .MaxBy(v => v.Bounds.Width * v.Bounds.Height);

    // A task that counts what runs on the UI thread, and for how long each turn.
    // The ticks are posted at background priority so they only run when the UI
    // thread has nothing of its own to do; a late interval is a busy-wait or a
    // synchronous git or file read, and goes in the report with the time it ended.
    private static async Task<List<double>> WatchUiThreadAsync(TimeSpan duration, List<string> pauses)
    {
        List<double> intervals = [];
        long started = Stopwatch.GetTimestamp();
        long last = started;
        while (Stopwatch.GetElapsedTime(started) < duration)
        {
            // ConfigureAwait(false) keeps the timing loop itself off the UI thread; only the empty
            // Background-priority post runs there, so the gap measures how long the UI thread kept
            // that post waiting.
            await Task.Delay(4).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            long now = Stopwatch.GetTimestamp();
            // A gap includes the 4 ms delay, so an idle UI thread shows roughly 4 to 20 ms per
            // turn depending on timer resolution; 34 ms or more means something held the thread.
            double gap = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds;
            intervals.Add(gap);
            if (gap > LateFrameMs)
                pauses.Add(string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:HH:mm:ss.fff} {gap:0}ms"));
            last = now;
        }
        return intervals;
    }

    // TopLevel.RequestAnimationFrame runs once, on the next real composition pulse,
    // so awaiting it is the next frame.
    private Task NextFrameAsync()
    {
        TaskCompletionSource done = new();
        // TrySetResult tolerates the callback firing more than once without throwing.
        _window.RequestAnimationFrame(_ => done.TrySetResult());
        return done.Task;
    }

    // Set GRAFT_UI_SHOTS to a directory for one PNG per section, a selected diff,
    // the selected-changes and history states, and a window narrow enough to
    // stack the columns.
    private void Shot(string name, TopLevel? target = null)
    {
        target ??= _window;
        string? directory = Environment.GetEnvironmentVariable(ShotsVariable);
        if (directory is not { Length: > 0 })
            return;
        try
        {
            Directory.CreateDirectory(directory);
            using RenderTargetBitmap frame = new(
                new PixelSize(Math.Max(1, (int)target.Bounds.Width), Math.Max(1, (int)target.Bounds.Height)),
                new Avalonia.Vector(96, 96));
            frame.Render(target);
            // The counter prefix keeps files in capture order and makes a repeated name, like a
            // section shot twice, write a new file rather than overwrite.
            frame.Save(Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"{++_shots:00}-{name}.png")),
                new PngBitmapEncoderOptions());
        }
        // A missed frame should not end a benchmark whose numbers are still good.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    private async Task ShootHistoryAsync()
    {
        string? directory = Environment.GetEnvironmentVariable(ShotsVariable);
        if (directory is not { Length: > 0 })
            return;
        // Every section a scrub could stop on, including a module's, so there is
        // a PNG of each.
        string[] names = [.. _sectionNames, .. _window.Shell.ModuleSections.Select(s => s.Id)];
        for (int i = 0; i < names.Length; i++)
        {
            // Indexes 0 and 1 are changes and history in _sectionNames.
            if (i is 0 or 1)
                continue;  // changes and history are shot below, with their states
            await SwitchSectionAsync(i);
            await Task.Delay(400);
            Shot(names[i].Replace('/', '-'));
        }

        await SwitchSectionAsync(ShellViewModel.ChangesIndex);
        Shot("changes");

        await SelectAndShootAsync("tree", 1, "changes-selected");  // opens the diff

        await SwitchSectionAsync(ShellViewModel.HistoryIndex);
        Shot("history");
        await SelectAndShootAsync("commits", 2, "history-selected");  // loads the diff

        // Stacked columns: below the split controller's own minimums, as a
        // window can be once its title buttons and gaps are paid for.
        double restore = _window.Width;
        // 1000 pixels is set below the history split's minimums so the columns stack; the width is
        // restored afterwards.
        _window.Width = 1000;
        await Task.Delay(600);
        Shot("history-narrow");
        _window.Width = restore;
        await Task.Delay(300);

        await ShootSettingsAsync();
    }

    private async Task SelectAndShootAsync(string listClass, int row, string name)
    {
        ListBox? list = _window.GetVisualDescendants().OfType<ListBox>()
            .FirstOrDefault(l => l.Classes.Contains(listClass) && l.IsEffectivelyVisible && l.ItemCount > row);
        if (list is null)
            return;
        list.SelectedIndex = row;
        list.Focus();
        await Task.Delay(900);
        Shot(name);
    }

    // The About page is the build's one line of provenance, reachable only
    // through the panel, so it gets a frame of its own.
    private async Task ShootSettingsAsync()
    {
        _window.Shell.OpenSettingsCommand.Execute(null);
        await Task.Delay(800);
        // The settings window is owned by the main window.
        SettingsWindow? settings = _window.OwnedWindows.OfType<SettingsWindow>().FirstOrDefault();
        if (settings is null)
            return;
        Shot("settings", settings);

        // The About page.
        if (settings.DataContext is SettingsViewModel panel)
        {
            panel.SectionIndex = SettingsViewModel.AboutSection;
            await Task.Delay(600);
            Shot("settings-about", settings);
        }

        settings.Close();
        await Task.Delay(200);
    }

    // An interval over two 60 Hz frames counts as late.
    private const double LateFrameMs = 34;
    private const int ScrollFrames = 240;
    private const double ScrollStep = 60;

    private void Frames(string name, List<double> intervals)
    {
        var sorted = intervals.Order().ToList();
        _json.Append('"').Append(name).Append("\":{");
        Number("frames", sorted.Count);
        // Median and p95 are picked by index from the sorted list without interpolation: with 240
        // frames, median is sorted[120] and p95 is sorted[228].
        Number("medianMs", sorted.Count == 0 ? 0 : sorted[sorted.Count / 2]);
        // For any non-empty count, (int)(Count * 0.95) stays below Count, so the index cannot
        // overflow; one frame gives sorted[0].
        Number("p95Ms", sorted.Count == 0 ? 0 : sorted[(int)(sorted.Count * 0.95)]);
        Number("maxMs", sorted.Count == 0 ? 0 : sorted[^1]);
        // Late frames use the same 34 ms threshold as the settle pauses, so the two reports agree
        // on what counts as late.
        Number("lateFrames", sorted.Count(ms => ms > LateFrameMs));
        Number("lateTotalMs", sorted.Where(ms => ms > LateFrameMs).Sum(), last: true);
        _json.Append("},");
    }

    private void Number(string name, double value, bool last = false)
    {
        // Invariant culture keeps the decimal point a dot in every locale, which the JSON needs;
        // "0.#" rounds to one decimal and drops a trailing zero.
        _json.Append('"').Append(name).Append("\":").Append(value.ToString("0.#", CultureInfo.InvariantCulture));
        // Commas are written after each value, so the final member of each object must pass last:
        // true or the JSON gets a trailing comma.
        if (!last)
            _json.Append(',');
    }

    public const string AgentsVariable = "GRAFT_UI_BENCH_AGENTS";
    public const string AgentCommandVariable = "GRAFT_UI_BENCH_AGENT";
    public const string ShotsVariable = "GRAFT_UI_SHOTS";

    // "check" reports what the update check found; "apply" goes on to install
    // it: the same call the menu item makes, through Velopack's own downloader.
    public const string UpdateVariable = "GRAFT_UI_BENCH_UPDATE";
    public const string OutputVariable = "GRAFT_UI_BENCH";
    /// <summary>
    /// Their order must match the shell's section indexes; SwitchSectionAsync(i) selects names[i].
    /// </summary>
    private static readonly string[] _sectionNames =  ["changes", "history", "branches", "stash", "pullRequests", "pipelines", "locks"];

    private readonly MainWindow _window;
    private readonly string _outputPath;
    private int _shots;
    private readonly StringBuilder _json = new();
    private string _agentTimes = string.Empty;
}
