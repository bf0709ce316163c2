using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// The Session panel: records what the application receives as a list of steps, lets checks be added
/// about the element selected in the tree, saves and opens session files, and replays a session
/// through real input at a selectable pace, stopping at the first divergence.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// <b>Pacing</b> is a selector — Immediate, As recorded, 4x, Step by step — not a single checkbox,
/// because "how fast" has four useful answers and only one of them is a boolean. Starts as immediate.
/// </description></item>
/// <item><description>
/// <b>Checks</b> state what is true about the selected element right now, saved as an expectation
/// that says when it no longer is.
/// </description></item>
/// </list>
/// </remarks>
internal sealed class SessionTab : DockPanel, IDisposable
{
    private readonly StackPanel _steps = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(10, 6) };
    readonly Func<Avalonia.AvaloniaObject?> _selected;
    readonly Action<Avalonia.AvaloniaObject?> _revealInTree;
    readonly Avalonia.Controls.TextBlock _status;
    readonly Avalonia.Controls.TextBox _pathBox;
    readonly Button _recordButton, _checkButton, _replayButton;
    /// <summary>
    /// Outcomes apply only to the current script, so the map is cleared wherever the script
    /// changes.
    /// </summary>
    readonly Dictionary<SessionStep, StepOutcome> _outcomes = new();
    private readonly ComboBox _paceBox;
    private readonly Button _nextButton;
    SessionScript? _script;
    bool _replaying;
    // The file name last offered in the path box; a new one is offered only while the box still shows it.
    string _suggestedPath = "";
    TaskCompletionSource<bool>? _stepGate;
    MenuFlyout? _checkMenu;

    // The colour of the record button while recording, and of recorded input steps.
    static readonly IBrush s_recordingBrush = new SolidColorBrush(Color.FromRgb(180, 124, 255));
    static readonly IBrush s_passBrush = new SolidColorBrush(Color.FromRgb(127, 199, 138));

    /// <summary>The properties an EXPECTATION can be stated about. A deliberately small list — the ones an ordinary interactive element has, whose value is a string or a bool.</summary>
    static readonly string[] CheckableProperties = { "Text", "Content", "Header", "IsEnabled", "IsVisible",
                                                     "IsChecked", "SelectedIndex", "SelectedItem", "Value", "ItemCount", "IsExpanded" };

    /// <param name="selected">What the tree has selected, read when a check is being made.</param>
    /// <param name="revealInTree">Called with a failed step's element, so the place a replay STOPPED is where the developer's answer already is.</param>
    public SessionTab(Func<Avalonia.AvaloniaObject?> selected, Action<Avalonia.AvaloniaObject?> revealInTree)
    {
        _selected = selected;
        _revealInTree = revealInTree;
        _recordButton = Small("●  Record");
        _recordButton.Click += (_, _) => ToggleRecording();
        ToolTip.SetTip(_recordButton, "Write down everything the application receives — yours and an agent's alike");

        _checkButton = Small("✓  Check…");
        _checkButton.Click += (_, _) => OfferChecks();
        ToolTip.SetTip(_checkButton, "Freeze what is true about the selected element right now, as an expectation");

        _replayButton = Small("▶  Replay");
        _replayButton.Click += async (_, _) => await ReplayAsync();
        ToolTip.SetTip(_replayButton, "Run the session again through real input, and stop at the first divergence");

        _paceBox = new ComboBox
        {
            ItemsSource = new[] { "Immediate", "As recorded", "4× faster", "Step by step" },
            SelectedIndex = 0,
            FontSize = 11,
            MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_paceBox, "How fast to replay: flat out, at the speed it was recorded, four times that, or one step per press of Next");

        _nextButton = Small("Next  ⏭");
        ToolTip.SetTip(_nextButton, "Run the next step");
        _nextButton.IsVisible = false;
        // The gate is null except while a step-by-step replay waits. TrySetResult makes a second
        // press on a completed gate do nothing.
        _nextButton.Click += (_, _) => _stepGate?.TrySetResult(true);

        _pathBox = new TextBox { FontSize = 11, FontFamily = Palette.Mono, Padding = new Avalonia.Thickness(6, 2), Margin = new Avalonia.Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _suggestedPath = SuggestPath();
        // The suggestion is kept so ToggleRecording can tell whether the box still holds it or a
        // name typed by hand.
        _pathBox.Text = _suggestedPath;
        ToolTip.SetTip(_pathBox, "Where the session file is read from and written to. Each recording suggests a new name, so one session never quietly replaces another");

        var save = Small("Save");
        save.Click += (_, _) => Save();
        var open = Small("Open");
        open.Click += (_, _) => Open();

        var toolbar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(10, 8, 10, 4) };
        toolbar.Children.Add(_recordButton);
        toolbar.Children.Add(_checkButton);
        toolbar.Children.Add(_replayButton);
        toolbar.Children.Add(_paceBox);
        toolbar.Children.Add(_nextButton);

        // The path box is added last so LastChildFill stretches it. Open is docked first, so it
        // sits rightmost.
        var file = new DockPanel { Margin = new Avalonia.Thickness(10, 0, 10, 4), LastChildFill = true };
        DockPanel.SetDock(open, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        file.Children.Add(open);
        file.Children.Add(save);
        file.Children.Add(_pathBox);

        _status = new Avalonia.Controls.TextBlock
        {
            FontSize = 11, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(10, 0, 10, 6)
        };

        // Top docks stack in the order they are added: toolbar, then file row, then status. The
        // scroller added last fills the rest.
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(file, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        Children.Add(toolbar);
        Children.Add(file);
        Children.Add(_status);
        // The horizontal scrollbar is disabled so long step descriptions wrap instead of widening
        // the panel.
        Children.Add(new ScrollViewer { Content = _steps, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        SessionRecorder.ActiveChanged += OnActiveChanged;
        // Pick up a recorder that was already running when this tab was created, because
        // ActiveChanged will not fire for it.
        Attach(SessionRecorder.Active);
        Refresh();
    }

    public void Dispose()
    {
        SessionRecorder.ActiveChanged -= OnActiveChanged;
        // Only the recorder active at disposal is detached. Any recorder attached earlier is left
        // as it is.
        if (SessionRecorder.Active is { } recorder) recorder.Changed -= OnRecorderChanged;
    }

    void ToggleRecording()
    {
        if (SessionRecorder.Active is not null)
        {
            // Stopping turns the recording into the current script. Outcomes from any earlier
            // replay no longer belong to it.
            _script = SessionRecorder.Stop();
            _outcomes.Clear();
            Refresh();
            return;
        }

        _outcomes.Clear();
        // A new recording drops the previous script, so Replay stays disabled until this one is
        // stopped.
        _script = null;
        // The name on offer, too — but only while it is still the one WE suggested. Once someone has
        // put a name of their own in the box it stops being the second-take default, and is kept.
        if (_pathBox.Text == _suggestedPath)
        {
            _suggestedPath = SuggestPath();
            _pathBox.Text = _suggestedPath;
        }

        SessionRecorder.Start(null);
        Refresh();
    }

    /// <summary>
    /// A fresh file in the current directory, named after the application being recorded, so one
    /// take's file is not quietly the next one's.
    /// </summary>
    static string SuggestPath()
    {
        return Path.Combine(Directory.GetCurrentDirectory(), SessionScript.SuggestFileName(SessionRecorder.AppName()));
    }

    /// <summary>Offer an expectation about whatever the tree has selected, without asking the developer to describe one.</summary>
    void OfferChecks()
    {
        // Checks are only added to a running recording. The button is disabled otherwise, and this
        // guards the other callers.
        if (SessionRecorder.Active is not { } recorder) return;
        if (_selected() is not { } element) { Say("Select an element in the tree first — a check is about something."); return; }

        var selector = ElementSelector.For(element);
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        menu.Items.Add(CheckItem(recorder, $"{selector.Describe()} exists", new SessionStep { Kind = "check", Check = "exists", Target = selector }));
        menu.Items.Add(CheckItem(recorder, $"{selector.Describe()} is gone", new SessionStep { Kind = "check", Check = "gone", Target = selector }));

        var anyState = false;
        foreach (var name in CheckableProperties)
        {
            // Properties that cannot be read or read as empty are not offered, so no check can
            // expect an empty value.
            if (!SessionPlayer.TryRead(element, name, out var value) || value.Length == 0) continue;
            // The separator is added once, before the first property item, and left out when no
            // property qualifies.
            if (!anyState) { menu.Items.Add(new Separator()); anyState = true; }
            menu.Items.Add(CheckItem(recorder, $"{name} is {DetailUi.Truncate(value)}",
                new SessionStep { Kind = "check", Check = "property", Target = selector, Property = name, Expect = value }));
        }

        _checkMenu = menu;
        menu.ShowAt(_checkButton);
    }

    /// <summary>The most recent check menu, held as a field rather than a local so it can be found without a pointer to open it by.</summary>
    internal MenuFlyout? CheckMenuForTest => _checkMenu;

    MenuItem CheckItem(SessionRecorder recorder, string label, SessionStep step)
    {
        var item = new MenuItem { Header = "✓  " + label, FontSize = 12 };
        // The step is built when the menu opens, so it records the value the property had then,
        // not at the time of the click.
        item.Click += (_, _) => { recorder.Add(step); Refresh(); };
        return item;
    }

    async Task ReplayAsync()
    {
        if (_script is not { } script) { Say("Nothing to replay yet — record a session, or open one."); return; }

        _replaying = true;
        _outcomes.Clear();
        Refresh();
        Say("Replaying…");
        // The pace is read once here. The callbacks below use this value, not the selector's
        // current one.
        var pace = _paceBox.SelectedIndex;
        var previousAt = 0;
        var report = await SessionPlayer.ReplayAsync(
            script,
            outcome =>
            {
                _outcomes[outcome.Step] = outcome;
                // Refresh is posted rather than called, so the redraw runs on the UI thread
                // through the dispatcher at Background priority.
                Avalonia.Threading.Dispatcher.UIThread.Post(Refresh, DispatcherPriority.Background);
            },
            // The folder the session file is in.
            Path.GetDirectoryName(_pathBox.Text),
            async outcome =>
            {
                if (pace == 3)
                {
                    // RunContinuationsAsynchronously keeps the replay from resuming inside the
                    // Next click handler when TrySetResult is called there. The next step then
                    // runs after the click has finished.
                    _stepGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _nextButton.IsVisible = true;
                    _nextButton.IsEnabled = true;
                    Say($"Step {outcome.Index + 1} of {script.Steps.Count}: {outcome.Step.Describe()} — press Next");
                    await _stepGate.Task;
                    _nextButton.IsEnabled = false;
                    // Let the dispatcher settle before the next step runs.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
                }
                else if (pace != 0 && outcome.Step.AtMs is { } at)
                {
                    // The wait is the gap from the previous timed step, limited to 0–10 s. A gap
                    // longer than 10 s shrinks to 10 s, and steps out of order wait nothing. For
                    // example, steps at 1200 and 4200 ms wait 3000 ms, or 750 ms at 4×. The first
                    // timed step waits its own AtMs, because previousAt starts at 0.
                    var wait = Math.Clamp(at - previousAt, 0, 10000);
                    previousAt = at;
                    await Task.Delay(pace == 2 ? wait / 4 : wait);
                }
            });
        // Clear the step-by-step state whatever pace ran, so Next is hidden and no stale gate is
        // left over.
        _stepGate = null;
        _nextButton.IsVisible = false;
        _nextButton.IsEnabled = true;
        _replaying = false;
        Refresh();
        Say(report.Summary());
        // Reveal the element only if the failed step's target still resolves to a live element.
        // Otherwise the summary is all that is shown.
        if (report.Failure?.Step.Target is { } failed && failed.TryResolve(out var element, out _, out _))
            _revealInTree(element);
    }

    void Save()
    {
        if (_script is not { } script) { Say("Nothing to save yet — record a session first."); return; }
        try
        {
            // A null path falls back to a relative name, which resolves against the current
            // directory.
            var path = _pathBox.Text ?? "session.json";
            script.Save(path);
            Say($"Saved {script.Steps.Count} step(s) to {path}");
        }
        catch (Exception ex) { Say("Could not save: " + ex.GetBaseException().Message); }
    }

    void Open()
    {
        var path = _pathBox.Text ?? "";
        var loaded = SessionScript.Load(path, out var problem);
        // Load explains its own failure. The current script and outcomes are kept when loading
        // fails.
        if (loaded is null) { Say(problem); return; }
        _script = loaded;
        _outcomes.Clear();
        Refresh();
        Say($"Opened {loaded.Steps.Count} step(s) from {path}");
    }

    void OnActiveChanged()
    {
        Attach(SessionRecorder.Active);
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    /// <summary>
    /// Wire a recorder's CHANGES to a refresh, so the steps list is redrawn as steps are added.
    /// </summary>
    void Attach(SessionRecorder? recorder)
    {
        if (recorder is null) return;
        // Remove before adding, so attaching the same recorder twice (from the constructor and
        // again from ActiveChanged) subscribes only once.
        recorder.Changed -= OnRecorderChanged;
        recorder.Changed += OnRecorderChanged;
    }

    void OnRecorderChanged()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh, DispatcherPriority.Background);
    }

    void Refresh()
    {
        var recording = SessionRecorder.Active;
        _recordButton.Content = recording is null ? "●  Record" : "■  Stop";
        _recordButton.Foreground = recording is null ? Palette.TextPrimary : s_recordingBrush;
        _checkButton.IsEnabled = recording is not null;
        _replayButton.IsEnabled = _script is not null && !_replaying;

        // While recording, the list shows the recorder's live steps. Otherwise it shows the loaded
        // or last recorded script.
        var steps = recording?.Steps ?? _script?.Steps ?? (IReadOnlyList<SessionStep>)Array.Empty<SessionStep>();
        // During a replay the pace selector is locked, except when the chosen pace is Step by
        // step.
        _paceBox.IsEnabled = !_replaying || _paceBox.SelectedIndex == 3;

        _steps.Children.Clear();
        // The summary line describes a script at rest, so it is hidden while recording or
        // replaying.
        if (recording is null && !_replaying && _script is { } loaded)
        {
            var recorded = string.IsNullOrEmpty(loaded.Recorded) ? "" : " · recorded " + loaded.Recorded;
            var subject = string.IsNullOrEmpty(loaded.App) ? "" : " · " + loaded.App;
            _steps.Children.Add(DetailUi.Note($"{loaded.Steps.Count} step(s){subject}{recorded}"));
        }
        for (var i = 0; i < steps.Count; i++) _steps.Children.Add(Row(i, steps[i]));
        if (steps.Count == 0 && recording is null)
            _steps.Children.Add(DetailUi.Note("Press Record and use the application. Everything it receives becomes a step — yours and an agent's alike. Press Check on the elements whose state is the point of the session, and it can be replayed here, or in CI with AVA_DEVTOOLS_REPLAY."));
        else if (steps.Count == 0)
            _steps.Children.Add(DetailUi.Note("Recording. Use the application."));
    }

    Control Row(int index, SessionStep step)
    {
        // With no outcome yet, the mark depends on the step's kind. After a replay it shows pass
        // or fail.
        var outcome = _outcomes.TryGetValue(step, out var found) ? found : null;
        var mark = outcome is null ? (step.Kind == "check" ? "✓" : "⌁") : (outcome.Passed ? "✓" : "✗");
        var markBrush = outcome is null ? (step.Kind == "check" ? Palette.TextSecondary : s_recordingBrush)
                      : (outcome.Passed ? s_passBrush : DetailUi.ErrorBrush);

        var header = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new Avalonia.Controls.TextBlock { Text = mark, Foreground = markBrush, FontSize = 12, Width = 14, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new Avalonia.Controls.TextBlock { Text = $"{index + 1}.", Foreground = Palette.TextSecondary, FontSize = 11, Width = 24, TextAlignment = Avalonia.Media.TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new Avalonia.Controls.TextBlock { Text = Elapsed(step.AtMs), Foreground = Palette.TextSecondary, FontFamily = Palette.Mono, FontSize = 10, Width = 46, TextAlignment = Avalonia.Media.TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = step.Describe(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Foreground = outcome is { Passed: false } ? DetailUi.ErrorBrush : Palette.TextPrimary, TextWrapping = TextWrapping.Wrap
        });
        // Matches by x:Name are not labelled. Any other match is named, since it is the less
        // obvious way the element was found.
        if (outcome?.MatchedBy is { Length: > 0 } by and not "x:Name")
            header.Children.Add(new Avalonia.Controls.TextBlock { Text = "by " + by, FontSize = 10, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center });

        if (outcome is { Passed: false } && !string.IsNullOrEmpty(outcome.Detail))
        {
            // The left margin is 46, which lines the detail up under the description column rather
            // than under the mark and number.
            var detail = new Avalonia.Controls.TextBlock
            {
                Text = outcome.Detail, FontSize = 11, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(46, 2, 0, 6)
            };
            return new StackPanel { Children = { header, detail } };
        }
        return header;
    }

    /// <summary>ms → "0.0s" / "12.3s" / "1:04.0" — short enough to stay readable down a narrow panel.</summary>
    static string Elapsed(int? atMs) =>
        atMs is null ? "" : atMs.Value < 60000 ? $"{atMs.Value / 1000.0:0.0}s" : $"{atMs.Value / 60000}:{(atMs.Value % 60000) / 1000.0:00.0}";

    internal Avalonia.Controls.ComboBox PaceBoxForTest => _paceBox;
    internal Button NextButtonForTest => _nextButton;
    internal Button ReplayButtonForTest => _replayButton;
    internal Button RecordButtonForTest => _recordButton;
    internal Button CheckButtonForTest => _checkButton;
    internal bool ReplayingForTest => _replaying;
    internal string StatusForTest => _status.Text;
    internal TextBox PathBoxForTest => _pathBox;

    internal void LoadForTest(SessionScript script)
    {
        _script = script;
        _outcomes.Clear();
        Refresh();
    }

    void Say(string text) => _status.Text = text;

    static Button Small(string content) => new() { Content = content, FontSize = 12, Padding = new Avalonia.Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
}
