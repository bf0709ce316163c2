using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;
using AvaDevTools.Variants;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// Start-up wiring of the capture button, the structure selector and the
/// command-line scenarios, plus the predicates the self-checks search with.
/// </summary>
public sealed partial class DevToolsWindow : Window
{
    // ---- start-up wiring ----------------------------------------------------------

    /// <summary>
    /// Hooks the capture button and the structure selector, and runs each
    /// start-up option that was given once the window has opened.
    /// </summary>
    private void WireStartupActions(Button captureButton, ComboBox modeCombo,
        string? scenarioDir, string? treeScenarioDir, string? trackScenarioDir, string? replayPath,
        string? timelineStoryDir, string? holdStoryDir, string? treeStoryDir, string? trackStoryDir,
        string? explainStoryDir, string? liveStoryDir, string? agentStoryDir, string? reproStoryDir,
        string? variantsStoryDir, string? orbitDir, string? docsShotsDir, string? a11yStoryDir,
        string? inputStoryDir, string? startTab, string? selectType, string? treeUi,
        string? elementShotPath)
    {
        captureButton.Click += (_, _) => ShowCaptureMenu(captureButton);

        modeCombo.SelectionChanged += (_, _) => SelectMode((Mode)modeCombo.SelectedIndex);

        if (scenarioDir != null)
            Opened += (_, _) => StartDemoScene(scenarioDir);
        if (treeScenarioDir != null)
            Opened += (_, _) => _ = RunTreeSceneAsync(treeScenarioDir);
        if (trackScenarioDir != null)
            Opened += (_, _) => RunTrackTabScene(trackScenarioDir);
        // Posting at Background priority defers each run until the Opened handler has returned and
        // higher-priority layout and render work has been done. The three scenarios above run
        // directly inside the Opened handler instead.
        if (replayPath != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => SessionRunner.RunAsync(replayPath), DispatcherPriority.Background);
        if (timelineStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTimelineStoryScenario(timelineStoryDir), DispatcherPriority.Background);
        if (holdStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => StartHoldStory(holdStoryDir), DispatcherPriority.Background);
        if (treeStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTreeStoryScenario(treeStoryDir), DispatcherPriority.Background);
        if (trackStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTrackStoryScenario(trackStoryDir), DispatcherPriority.Background);
        if (explainStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => ExplainStory(explainStoryDir), DispatcherPriority.Background);
        if (liveStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunLiveStory(liveStoryDir), DispatcherPriority.Background);
#if false // its story has no body anywhere (see README)
        if (agentStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunAgentStoryScenario(agentStoryDir), DispatcherPriority.Background);
#endif
#if false // its story has no body anywhere (see README)
        if (reproStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunReproStoryScenario(reproStoryDir), DispatcherPriority.Background);
#endif
#if false // its story has no body anywhere (see README)
        if (variantsStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunVariantsStoryScenario(variantsStoryDir), DispatcherPriority.Background);
#endif
        if (orbitDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunView3DOrbitScenario(orbitDir), DispatcherPriority.Background);
        if (docsShotsDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => _ = DocsAssets(docsShotsDir), DispatcherPriority.Background);
#if false // its story has no body anywhere (see README)
        if (a11yStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunA11yStoryScenario(a11yStoryDir), DispatcherPriority.Background);
#endif
        if (inputStoryDir != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => StartInputStory(inputStoryDir), DispatcherPriority.Background);
        if (startTab != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => SelectTab(startTab), DispatcherPriority.Background);

        // Opened handlers run in the order they were added, and posts at the same priority keep
        // that order. This selection is therefore queued before the treeUi steps, which act on the
        // selected line.
        if (selectType != null)
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => SelectByType(selectType), DispatcherPriority.Background);
        }

        if (treeUi != null)
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTreeUiSteps(treeUi), DispatcherPriority.Background);

        if (elementShotPath != null)
        {
            Opened += (_, _) =>
            {
                // The shot is taken 1200 ms after opening so that the start-up steps posted at
                // Background priority, such as the type selection, have already run.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                timer.Tick += (_, _) =>
                {
                    // The timer is stopped first so the tick runs only once, even though the
                    // process is about to exit.
                    timer.Stop();
                    try
                    {
                        if (_viewModel.SelectedElement is Visual element
                            && BugReport.RenderElement(element) is { } shot)
                            shot.Save(elementShotPath);
                    }
                    finally
                    {
                        // The process ends here even when rendering or saving throws, and even
                        // when nothing is selected, so this option always closes the tool after
                        // one attempt.
                        Environment.Exit(0);
                    }
                };
                timer.Start();
            };
        }
    }

    /// <summary>
    /// Selects the first element of the given type in any open window: "Type" or "Type#Name".
    /// </summary>
    private void SelectByType(string selectType)
    {
        // "Type" or "Type#Name": the first element of that type (and name) in any open window.
        var parts = selectType.Split('#', 2);
        var match = _scope.TopLevels
            .SelectMany(top => top.GetVisualDescendants())
            .FirstOrDefault(v => v.GetType().Name == parts[0]
                && (parts.Length < 2 || v?.Name == parts[1]));
        if (match != null)
            SelectVisual(match);
    }

    /// <summary>
    /// Runs the comma-separated tree steps (focus, scope, compact, track, trackfold, pickchip,
    /// menu, hold) on the selected line, for the tree screenshots.
    /// </summary>
    private void RunTreeUiSteps(string treeUi)
    {
        foreach (var step in treeUi.Split(','))
        {
            // The selection is read again for each step because an earlier step may change
            // it.
            var line = _treeView.SelectedLine;
            // This returns rather than skipping, so once no line is selected none of the
            // remaining steps run.
            if (line == null) return;

            if (step == "focus")
                FocusOnLine(line);
            else if (step == "scope")
                ScopeToLine(line);
            else if (step == "compact" && _viewModel.SelectedElement is Visual selected)
                SelectVisualCompact(selected);
            else if (step is "track" or "trackfold")
            {
                StartTracking(new PropertyEntryViewModel(_inspectedRoot, StyledElement.DataContextProperty));
                if (step == "trackfold")
                    CollapseToValueChanges();
            }
            else if (step == "pickchip")
            {
                // Only the first placeholder line in the document is opened.
                var placeholder = _treeDoc.Lines.FirstOrDefault(l => l.Kind == TreeLineKind.Placeholder);
                if (placeholder != null)
                    ShowPlaceholderPicker(placeholder);
            }
            else if (step == "menu")
                _treeView.InputTarget.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = InputElement.ContextRequestedEvent });
            else if (step == "hold")
                StageHoldForScreenshot();
        }
    }

    /// <summary>The capture button's chooser: a screenshot or a full report of the selection.</summary>
    private void ShowCaptureMenu(Button captureButton)
    {
        // The flyout is created once and reused, but its content is rebuilt on every click so
        // the chooser reflects the current state.
        _captureFlyout ??= new Flyout { Placement = PlacementMode.Bottom };
        _captureFlyout.Content = BuildCaptureChooser();
        _captureFlyout.ShowAt(captureButton);
    }

    /// <summary>The tree's structures, in the order of the structure selector's items.</summary>
    private enum Mode { Visual, Logical, Accessibility }

    private void SelectMode(Mode mode)
    {
        // The adorner is removed before the structure changes and put back after a line is
        // selected again.
        RemoveAdorner();
        // An unselected combo (-1) and any unknown value fall back to the visual structure.
        _treeDoc.SetMode(mode switch
        {
            Mode.Logical => TreeStructureMode.Logical,
            Mode.Accessibility => TreeStructureMode.Automation,
            _ => TreeStructureMode.Visual,
        });
        ApplyModeColumns();
        // Switching structure can leave nothing selected. Falling back to the root keeps the
        // adorner and the columns tied to some element.
        if (_treeView?.SelectedLine == null)
            SelectRootNode();
        UpdateAdorner();
    }

    // ---- what the self-checks search with -------------------------------------------

    private static bool IsCardByQuery(AvaloniaObject e) => MatchesQuery(e, ".card");

    /// <summary>
    /// This is a substring match that ignores case, so "Cards" and "discard" match too.
    /// IsCardByQuery instead goes through the ".card" selector.
    /// </summary>
    private static bool HasCardClass(AvaloniaObject e) =>
        e is StyledElement styled
        && styled.Classes.Any(c => c.Contains("card", StringComparison.OrdinalIgnoreCase));

    private static bool IsBuildFilter(TextBox t) => t.Name == "BuildFilter";

    private static bool IsThrottle(Slider slider) => slider.Name == "Throttle";

    /// <summary>
    /// The call waits at most 500 ms and counts as shown only if the reply contains "There after".
    /// </summary>
    private static async Task<bool> DeployButtonShowsUpInTime() =>
        (await McpCall("wait_for", "{\"query\":\"DeployButton\",\"timeoutMs\":500}")).Contains("There after");

    private static bool IsClickInputEntry(TimelineEntry e) =>
        e.Lane == TimelineLane.Input && e.Title.StartsWith("⌁ click", StringComparison.Ordinal);

    /// <summary>
    /// Only a string header can match. "MCP" and "MCP Server" are separate exact matches.
    /// </summary>
    private static bool IsMcpTab(TabItem t) => t.Header as string == "MCP";

    private static bool IsEditable(TextBox t) => !t.IsReadOnly;

    private static bool IsMcpServerTab(TabItem t) => t.Header as string == "MCP Server";

    private static bool McpServerIsRunning() => McpServer.IsRunning;

    private static bool ToolHasNoStats(McpTools.ToolSpec t) => !McpServer.ToolStats().ContainsKey(t.Name);

    private static bool IsDeployButton(Button b) => b.Name == "DeployButton";

    private static bool IsA11yNameColumn(ITreeColumn c) => c is A11yNameColumn;

    private static bool IsA11yRoleColumn(ITreeColumn c) => c is A11yRoleColumn;

    private static bool IsA11yColumn(ITreeColumn c) => c is A11yNameColumn or A11yRoleColumn;

    private static string? TextOf(TextBlock t) => t.Text;

    private static bool IsNameHeader(TextBlock t) => t.Text == "Name";

    /// <summary>
    /// Item2 is the fill. An unset (NaN) width fails the check, because every comparison with NaN
    /// is false.
    /// </summary>
    private static bool HasVisibleFill((Border, Border) pair) =>
        pair.Item2.Background != null && pair.Item2.Width >= 1;

    /// <summary>
    /// This compares references, so a different brush of the same colour counts as not the accent.
    /// </summary>
    private static bool IsNotAccentSoft((Border, Border) pair) =>
        !ReferenceEquals(pair.Item2.Background, Palette.AccentSoft);

    private static bool IsMissingNameError(A11yFinding f) =>
        f.Key.StartsWith("a11y|noname|", StringComparison.Ordinal) && f.Severity == ProblemSeverity.Error;

    private static bool IsMissingName(A11yFinding f) => f.Key.StartsWith("a11y|noname|", StringComparison.Ordinal);

    private static bool IsTwiceDuplicateId(A11yFinding f) => f.Key == "a11y|dupid|twice";

    /// <summary>
    /// This is true for every finding whose key is not a template-part duplicate id, including
    /// findings that are not about duplicate ids at all.
    /// </summary>
    private static bool IsNotTemplatePartDuplicateId(A11yFinding f) =>
        !f.Key.StartsWith("a11y|dupid|PART_", StringComparison.Ordinal);

    private static bool IsHeadingFinding(A11yFinding f) => f.Key.StartsWith("a11y|heading|", StringComparison.Ordinal);

    private static bool IsTabTrapFinding(A11yFinding f) => f.Key.StartsWith("a11y|tabtrap|", StringComparison.Ordinal);

    private static bool IsNoTabStopFinding(A11yFinding f) => f.Key.StartsWith("a11y|notabstop|", StringComparison.Ordinal);

    /// <summary>A named template part whose role needs a name and that has none.</summary>
    private static bool IsUnnamedTemplatePart(Control c) =>
        c.TemplatedParent != null
        && !string.IsNullOrEmpty(c.Name)
        && AutomationInspector.RoleOf(c) is { } role
        && AutomationInspector.NeedsName(role)
        && AutomationInspector.NameOf(c).Length == 0;

    private static bool IsAccessibilityError(Problem p) =>
        p.Category == "Accessibility" && p.Severity == ProblemSeverity.Error;

    /// <summary>
    /// This is true for every problem outside the Accessibility category, whatever its origin.
    /// </summary>
    private static bool IsScannedOrNotAccessibility(Problem p) =>
        p.Category != "Accessibility" || p.Origin == ProblemOrigin.Scan;

    private static bool IsVariantsProblem(Problem p) => p.Category == "Variants";

    private static bool IsAtTextScale200(Problem p) =>
        p.Reason.StartsWith("at Text scale · 200%:", StringComparison.Ordinal);

    private static int NumberOf(TabStop s) => s.Number;

    /// <summary>
    /// A stop with no element is unreachable, as is one whose element is hidden or disabled through
    /// an ancestor.
    /// </summary>
    private static bool IsReachableStop(TabStop s) =>
        s.Element is { } element && element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled;

    private static bool IsListBoxItemStop(TabStop s) => s.Element is ListBoxItem;

    private static Control? ElementOf(TabStop s) => s.Element;

    /// <summary>
    /// An adorner counts as mounted only while its direct visual parent is the adorner layer.
    /// </summary>
    private static bool IsMountedTabOrderAdorner(TabOrderAdorner a) => a.GetVisualParent() is AdornerLayer;

    /// <summary>
    /// This leaves out the tool's own highlight and tab-order overlays.
    /// </summary>
    private static bool IsNotOverlay(Visual v) => v is not HighlightAdorner and not TabOrderAdorner;

    private static bool IsNotContentPresenter(Visual v) => v is not ContentPresenter;

    private static bool IsResetViewButton(Button b) => b.Content as string == "Reset view";

    /// <summary>
    /// The 1e-9 slack lets distances that are equal up to rounding pass. For example, near 5.0 and
    /// far 4.9999999999 still counts as not nearer.
    /// </summary>
    private static bool IsNotNearer(double near, double far) => far >= near - 1e-9;

    private static bool IsTrue(bool value) => value;

    private static bool IsMiss(bool hit) => !hit;

    /// <summary>
    /// The block covers x from 20.5 to 59.5 and y from 15.5 to 44.5.
    /// </summary>
    private static bool MissesCenterBlock(Rect part) => !part.Intersects(new Rect(20.5, 15.5, 39, 29));

    private static double AreaOf(Rect part) => part.Width * part.Height;

    private static bool IsOwnPaintBox(CheckBox c) => c.Content as string == "Own paint";

    private static bool HasMenuFlyout(Button b) => b.Flyout is MenuFlyout;

    private static bool IsLayersLabItem(MenuItem m) => m.Header as string == "Layers lab…";

    private static bool IsLayersLabWindow(Window w) => w.Title == "Orbit — layers lab";

    /// <summary>
    /// This is strictly wider, so exactly 1000 does not count.
    /// </summary>
    private static bool IsWiderThan1000(Control c) => c.Bounds.Width > 1000;

    /// <summary>
    /// A control with no name never matches.
    /// </summary>
    private static bool IsRowBorder(Border b) => b.Name?.StartsWith("Row", StringComparison.Ordinal) ?? false;

    private static bool IsTypeTextStep(SessionStep step) => step.Kind == "type_text";

    private static string DescribeStep(SessionStep step) => step.Describe();

    private static bool IsNotCheckStep(SessionStep step) => step.Kind != "check";

    /// <summary>
    /// A null timestamp fails, as does a negative one.
    /// </summary>
    private static bool HasTimestamp(SessionStep step) => step.AtMs is >= 0;

    /// <summary>
    /// If either timestamp is null, the lifted comparison is false.
    /// </summary>
    private static bool IsInTimeOrder(SessionStep earlier, SessionStep later) => later.AtMs >= earlier.AtMs;

    private static int? TimestampOf(SessionStep step) => step.AtMs;

    private static bool IsAgentLine(AvaloniaObject e) =>
        e is TextBlock { Text: { } text } && text.StartsWith("⌁ agent:", StringComparison.Ordinal);

    private static bool StepPassed(StepOutcome step) => step.Passed;

    private static bool IsDeployStatus(TextBlock t) => t.Name == "DeployStatus";

    private static bool IsFleetChurn(CheckBox c) => c.Name == "FleetChurn";

    private static bool IsSessionTool(McpTools.ToolSpec tool) =>
        tool.Name is "record_session" or "check_that" or "replay_session";

    private static async Task<bool> RecordsWhileInputIsOn()
    {
        // This starts a recording and then stops it. The check passes only if the start was
        // acknowledged and the stop reply does not mention input being off.
        var reply = await McpCall("record_session", "{\"name\":\"off\"}");
        var stopped = await McpCall("record_session", "{\"stop\":true}");
        return reply.Contains("Recording") && !stopped.Contains("Input is off");
    }

    private static bool IsCondClips(TextBlock t) => t.Name == "CondClips";

    private static bool IsCondAlreadyTrimmed(TextBlock t) => t.Name == "CondAlreadyTrimmed";

    private static bool IsCondPinned(TextBlock t) => t.Name == "CondPinned";

    private static bool IsCondScales(TextBlock t) => t.Name == "CondScales";

    private static bool IsCondOverflows(TextBlock t) => t.Name == "CondOverflows";

    private static bool IsPinnedFinding(VariantFinding f) => f.Key.EndsWith("|pinned", StringComparison.Ordinal);

    private static bool IsPinnedThatDidNotGrow(VariantFinding f) =>
        f.Key.EndsWith("|pinned", StringComparison.Ordinal)
        && f.Title.Contains("did not get bigger", StringComparison.Ordinal);

    /// <summary>
    /// The id and the display name must both match.
    /// </summary>
    private static bool IsTextScale200Finding(VariantFinding f) =>
        f.VariantId == "text-scale:200" && f.VariantName == "Text scale · 200%";

    private static bool HasShortTitleAndLongerReason(VariantFinding f)
    {
        var length = f.Title.Length;
        // The title must be 1 to 39 characters long, and the reason strictly longer than the
        // title.
        return length > 0 && length < 40 && f.Reason.Length > f.Title.Length;
    }

    private static bool IsTextCutOff(VariantFinding f) => f.Title == "Text cut off";

    private static bool IsTextCutOffInContext(VariantFinding f) => f.Title == "Text cut off" && f.ShotInContext;

    private static bool HasShotOutOfContext(VariantFinding f) => !f.ShotInContext && f.Shot != null;

    private static bool StayedAtOneSize(VariantFinding f) => f.Reason.Contains("one piece of text stayed at");

    private static (string, string, string) SummaryOf(VariantFinding f) => (f.VariantName, f.Title, f.Reason);

    /// <summary>
    /// A variant counts if it was applied, or if it was refused with a non-empty reason.
    /// </summary>
    private static bool IsAppliedOrRefused(VariantResult v) => v.Applied || !string.IsNullOrEmpty(v.Refusal);

    private static bool IsAppliedTheme(VariantResult v) =>
        v.VariantId.StartsWith("theme:", StringComparison.Ordinal) && v.Applied;

    private static bool IsAppliedTextScale(VariantResult v) =>
        v.VariantId.StartsWith("text-scale:", StringComparison.Ordinal) && v.Applied;

    private static bool IsAppliedWindowSize(VariantResult v) =>
        v.VariantId.StartsWith("window-size:", StringComparison.Ordinal) && v.Applied;

    private static bool IsAppliedTextDirection(VariantResult v) =>
        v.VariantId.StartsWith("text-direction:", StringComparison.Ordinal) && v.Applied;

    private static bool IsApplied(VariantResult v) => v.Applied;

    private static bool IsTextScale150(VariantResult v) => v.VariantName == "Text scale · 150%";

    private static bool IsTextScale200(VariantResult v) => v.VariantName == "Text scale · 200%";

    private static bool RefusedBecauseItThrew(VariantResult v) =>
        !v.Applied && v.Refusal is { } refusal && refusal.Contains("threw");

    /// <summary>
    /// This always throws, standing in for a restore step that fails.
    /// </summary>
    private static void FailingRestore() => throw new InvalidOperationException("UITEST: a restore that fails");

    private static bool IsRunVariantsTool(McpTools.ToolSpec t) => t.Name == "run_variants";

    private static bool IsArabicSaudi(VariantChoice c) => c.Token == "ar-SA";

    private static bool IsJapanese(VariantChoice c) => c.Token == "ja-JP";

    private static bool IsGerman(VariantChoice c) => c.Token == "de-DE";

    /// <summary>
    /// The row is split on '|' and the third field is parsed with the invariant culture, so
    /// "a|b|12" gives 12. A row with fewer than three fields, or a third field that is not an
    /// integer, throws.
    /// </summary>
    private static int ThirdFieldOf(string row) => int.Parse(row.Split('|')[2], CultureInfo.InvariantCulture);

    /// <summary>
    /// Split always returns at least one element, so this never throws. An empty row, or one that
    /// starts with '|', is false.
    /// </summary>
    private static bool HasFirstField(string row) => row.Split('|')[0].Length > 0;

    /// <summary>
    /// This applies the same "Type" or "Type#Name" rule as the start-up selection, after the caller
    /// has split the string.
    /// </summary>
    private static bool IsTypeAndName(string[] parts, Visual v) =>
        v.GetType().Name == parts[0] && (parts.Length < 2 || v?.Name == parts[1]);

    /// <summary>A bare text box template: one presenter bound to the box's text.</summary>
    private static Control BuildTextBoxPresenter(TextBox parent, INameScope scope)
    {
        var presenter = new TextPresenter { Name = "PART_TextPresenter" };
        // The presenter's text is bound to the box's text, so edits to the box show in the
        // presenter.
        presenter[!TextPresenter.TextProperty] = parent[!TextBox.TextProperty];
        // Registering the part under its template name lets a name-scope lookup for
        // PART_TextPresenter find this presenter.
        scope.Register("PART_TextPresenter", presenter);
        return presenter;
    }
}
