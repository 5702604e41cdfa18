/*
 * Runs local reanalysis of one time range of the open analysis. The range can come from selected
 * notes, a numeric dialog, a diagnostic region, or dragging on the map and waveform views.
 * SectionReanalysis.Scope widens the range to whole notes, and ReanalysisScope_Changed keeps the
 * highlights, the hint and the cursor in step with it. RunReanalysisAsync slices the audio,
 * analyzes the slice and stores the result in reanalysisProposal. Accept publishes that proposal
 * as one undoable edit, and Discard or navigation clears it. The changingReanalysis flag blocks
 * handlers from re-entering while the code sets fields or controls itself.
 */
using CyroLix.Engine;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace CyroLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a modal dialog with one text box per field, prefilled in invariant round-trip format
    /// so the value parses back exactly. Returns the values in field order, or null on Cancel or
    /// close. Callers pass at least one field, because Loaded focuses the first box.
    /// </summary>
    private double[]? AskNumbers(string title, params (string Label, double Value)[] fields)
    {
        Window dialog = new() { Owner = this, Title = title, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new() { Margin = new Thickness(18) };
        List<TextBox> boxes = [];
        foreach ((string label, double value) in fields)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 4) });
            TextBox box = new() { Text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), Width = 240 };
            boxes.Add(box);
            panel.Children.Add(box);
        }
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 240 };
        panel.Children.Add(error);
        StackPanel buttons = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        Button ok = new() { Content = "OK", IsDefault = true, MinWidth = 75 };
        Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 75 };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        // Stays null until OK validates every box. Setting DialogResult then closes the dialog.
        double[]? result = null;
        ok.Click += (_, _) =>
        {
            List<double> values = [];
            foreach (TextBox field in boxes)
            {
                // One bad box aborts the whole click and keeps the dialog open with the message,
                // so callers never get a partial array.
                if (!GridNumber(field.Text, out double value) || !double.IsFinite(value)) { error.Text = "Enter finite numeric values."; return; }
                values.Add(value);
            }
            result = [.. values];
            dialog.DialogResult = true;
        };
        dialog.Content = panel;
        dialog.Loaded += (_, _) => { boxes[0].Focus(); boxes[0].SelectAll(); };
        // Checks ShowDialog against true because closing the window or pressing Cancel yields
        // false or null, and result may still be unset.
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Asks the engine for a state with detection restored over the range and publishes it only
    /// after the user confirms. An InvalidDataException from the engine becomes a status message
    /// instead of an edit.
    /// </summary>
    private async void RestoreDetection(double start, double end)
    {
        if (!CanEdit) return;
        try
        {
            EditState before = CurrentEdit;
            EditState next = NoteEditor.RestoreDetected(before, start, end);
            // The engine returns the same instance when nothing would change, so the reference
            // test detects a no-op without comparing contents.
            if (ReferenceEquals(before, next)) { ShowStatus("This range already matches detection."); return; }
            // The new state's last edit is the one RestoreDetected appended. The prompt shows its
            // affected span, which can differ from the requested start and end.
            ManualEdit last = next.Edits[^1];
            if (MessageBox.Show(this, $"Restore detected notes/bends in {last.AffectedStartSeconds:0.###}–{last.AffectedEndSeconds:0.###} s? Current corrections there are replaced. One Undo restores them.", "Restore detection", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await PublishEditAsync(next, "Detected result restored.", recordUndo: true);
        }
        catch (InvalidDataException ex) { ShowStatus("Restore rejected. " + ex.Message, true); }
    }

    private bool ProposalForeground => reanalysisProposal is not null && ReanalysisPreview.IsChecked == true;
    /// <summary>
    /// Picks the comparison overlay: map when the proposal is in front, otherwise the proposal's
    /// map if one exists. Without a proposal it uses map when OriginalForeground is set, else the
    /// first revision's map.
    /// </summary>
    private NoteMap? ComparisonGhost => ProposalForeground ? map : reanalysisProposal?.Map ?? (OriginalForeground ? map : document?.Revisions[0].Map);
    /// <summary>
    /// While either view is mid-drag, scope refreshes and runs are skipped so they don't overwrite
    /// the live preview.
    /// </summary>
    private bool ReanalysisRangeDragging => MapView.IsReanalysisDragging || WaveView.IsReanalysisDragging;

    private void ConfigureReanalysisRangeGestures()
    {
        // Registered with handledEventsToo set to true, so even clicks that a child handles reach
        // it. Any press outside the banner while a proposal is pending draws attention to Accept
        // or Discard.
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (reanalysisProposal is null || e.OriginalSource is not DependencyObject source) return;
            if (ProposalBanner.IsAncestorOf(source) || source == ProposalBanner) return;
            // Fades opacity from 1 to 0.45 over 180 ms, reverses, and runs twice.
            // FillBehavior.Stop then returns opacity to its base value.
            DoubleAnimation animation = new(1, 0.45, TimeSpan.FromMilliseconds(180)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), FillBehavior = FillBehavior.Stop };
            ProposalBanner.BeginAnimation(UIElement.OpacityProperty, animation);
        }), true);
        // Both timelines feed the same preview, commit and cancel handlers, so a drag on either
        // view sets one shared range.
        foreach (TimelineView view in new TimelineView[] { MapView, WaveView })
        {
            view.ReanalysisResizePreview += PreviewReanalysisRange;
            view.ReanalysisResizeCommitted += CommitReanalysisRange;
            view.ReanalysisResizeCancelled += CancelReanalysisRange;
        }
    }
    private void CloseReanalysisMode_Click(object sender, RoutedEventArgs e) { ReanalysisPanel.IsExpanded = false; UpdateExpressionControls(); }
    /// <summary>Takes the range from the selected notes (or keeps the current one) and opens the panel.</summary>
    private void ReanalyzeSelection_Click(object sender, RoutedEventArgs e)
    {
        // Sets the range from the earliest start to the latest end of the selected notes. With no
        // map or no selection, the previous range is kept.
        if (ActiveMap is { } shown && SelectedNotes is { Length: > 0 } selection) { reanalysisStart = selection.Min(i => shown.Notes[i].StartSeconds); reanalysisEnd = selection.Max(i => shown.Notes[i].EndSeconds); }
        ShowReanalysisPanel();
    }
    private void ReanalysisRange_Click(object sender, RoutedEventArgs e)
    {
        if (AskNumbers("Reanalysis range", ("Start (s)", reanalysisStart), ("End (s)", reanalysisEnd)) is not { } values) return;
        // The dialog returns values in field order, so index 0 is the start and index 1 is the
        // end.
        reanalysisStart = values[0]; reanalysisEnd = values[1];
        ShowReanalysisPanel();
    }
    private void ShowReanalysisPanel()
    {
        // Tools_Click toggles visibility, so it is called only when the pane is hidden. Calling it
        // otherwise would close the pane.
        if (ToolsPane.Visibility != Visibility.Visible) Tools_Click(this, new RoutedEventArgs());
        ReanalysisPanel.IsExpanded = true; ReanalysisPanel.BringIntoView();
        ReanalysisScope_Changed(this, new RoutedEventArgs());
    }
    /// <summary>
    /// Runs on every drag move. It draws the raw dragged bounds on both views and shows the
    /// whole-note span that Scope would replace on release.
    /// </summary>
    private void PreviewReanalysisRange(double start, double end)
    {
        foreach (TimelineView view in new TimelineView[] { MapView, WaveView })
        {
            view.ReanalysisPreviewStart = start; view.ReanalysisPreviewEnd = end; view.InvalidateVisual();
        }
        if (map is not null)
        {
            ReanalysisScope scope = SectionReanalysis.Scope(map, start, end);
            ReanalysisHint.Text = $"Drag {start:0.###}–{end:0.###} s. On release replace {scope.Start:0.###}–{scope.End:0.###} s (whole notes). Esc cancels.";
        }
    }
    private void ClearRangePreview() { foreach (TimelineView view in new TimelineView[] { MapView, WaveView }) { view.ReanalysisPreviewEnd = view.ReanalysisPreviewStart = null; view.InvalidateVisual(); } }
    /// <summary>
    /// Clears the drag overlay and stores the final bounds. The flag suppresses scope refreshes
    /// until both bounds are set, and then one explicit refresh runs.
    /// </summary>
    private void CommitReanalysisRange(double start, double end)
    {
        ClearRangePreview();
        changingReanalysis = true; reanalysisStart = start; reanalysisEnd = end; changingReanalysis = false;
        ReanalysisScope_Changed(this, new RoutedEventArgs());
    }
    /// <summary>
    /// Cancelling keeps the previous bounds; the refresh only redraws the committed highlight.
    /// </summary>
    private void CancelReanalysisRange() { ClearRangePreview(); ReanalysisScope_Changed(this, new RoutedEventArgs()); }
    /// <summary>
    /// Drops any proposal and cached state, then defaults the range to the first 5 seconds. A 3.2 s
    /// file gives 0–3.2, and 0–0 when no audio info is loaded.
    /// </summary>
    private void ResetReanalysis()
    {
        changingReanalysis = true;
        reanalysisProposal = null; regionSource = null; cursorScope = null;
        ReanalysisPreview.IsChecked = false;
        reanalysisStart = 0; reanalysisEnd = Math.Min(5, info?.DurationSeconds ?? 0);
        changingReanalysis = false;
        UpdateReanalysisControls();
    }

    private ReanalysisScope SelectedReanalysisScope()
    {
        // Callers catch InvalidDataException, so a missing map becomes a hint or status text
        // instead of a crash.
        if (map is null) throw new InvalidDataException("Open an analysis and draw a range on the map or waveform.");
        return SectionReanalysis.Scope(map, reanalysisStart, reanalysisEnd);
    }

    private void UpdateReanalysisControls()
    {
        if (ReanalysisPanel is null) return;
        // Idle means no document save, open, analysis or synth work is running. Most controls
        // below require it.
        bool idle = !documentBusy && analysisCancellation is null && openCancellation is null && !synthBusy;
        bool hasProposal = reanalysisProposal is not null;
        ProposalBanner.Visibility = hasProposal ? Visibility.Visible : Visibility.Collapsed;
        AcceptProposalButton.IsEnabled = DiscardProposalButton.IsEnabled = idle && hasProposal;
        MapView.ReanalysisResizeEnabled = WaveView.ReanalysisResizeEnabled = idle && !hasProposal && document is not null && ReanalysisPanel.IsExpanded;
        ReanalysisPanel.IsEnabled = document is not null && !documentBusy;
        ReanalysisInputs.IsEnabled = idle && !hasProposal;
        // Fewer than 11 revisions matches the limit of 10 accepted reanalyses checked in
        // RunReanalysisAsync.
        ReanalysisRun.IsEnabled = idle && !hasProposal && document is not null && prepared is not null && document.Revisions.Length < 11;
        ReanalysisAccept.IsEnabled = ReanalysisDiscard.IsEnabled = ReanalysisPreview.IsEnabled = idle && hasProposal;
        // Rebuilds the diagnostic region list only when the map instance changes. The flag keeps
        // the ItemsSource swap from firing ReanalysisRegion_Changed and overwriting the range.
        if (!ReferenceEquals(regionSource, map))
        {
            regionSource = map;
            changingReanalysis = true;
            ReanalysisRegion.ItemsSource = map?.Diagnostics.Select(d => new RegionChoice(d.StartSeconds, d.EndSeconds, $"{d.StartSeconds:0.###}–{d.EndSeconds:0.###} s · {d.Reason}")).ToArray();
            changingReanalysis = false;
        }
        ReanalysisScope_Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Central refresh for the range: enables drag-resizing, sets the highlights and hint, and
    /// anchors the cursor. It returns early during drags and programmatic changes.
    /// </summary>
    private void ReanalysisScope_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || changingReanalysis || ReanalysisHint is null || ReanalysisRangeDragging) return;
        ReanalysisModeNotice.Visibility = document is not null && ReanalysisPanel.IsExpanded && reanalysisProposal is null ? Visibility.Visible : Visibility.Collapsed;
        bool rangeEdit = document is not null && !documentBusy && !synthBusy && analysisCancellation is null && openCancellation is null && reanalysisProposal is null && ReanalysisPanel.IsExpanded;
        MapView.ReanalysisResizeEnabled = WaveView.ReanalysisResizeEnabled = rangeEdit;
        try
        {
            // A pending proposal's own scope takes precedence, so the highlight shows what the
            // proposal replaces, not the editable range.
            ReanalysisScope scope = reanalysisProposal?.Scope ?? SelectedReanalysisScope();
            // The tuple remembers the last scope the cursor was anchored to, so repeated refreshes
            // don't keep seeking.
            var cursor = (scope.RequestedStart, scope.RequestedEnd, scope.Start, scope.End);
            bool keepProposal = ReanalysisPanel.IsExpanded || reanalysisProposal is not null;
            MapView.ReanalysisStartSeconds = WaveView.ReanalysisStartSeconds = keepProposal ? scope.Start : null;
            MapView.ReanalysisEndSeconds = WaveView.ReanalysisEndSeconds = keepProposal ? scope.End : null;
            ReanalysisHint.Text = reanalysisProposal?.Summary ?? $"Replace {scope.Start:0.###}–{scope.End:0.###} s (whole crossing notes). Context {scope.ContextStart:0.###}–{scope.ContextEnd:0.###} s. Click and drag on the waveform or map to draw a range; drag gold edges to resize. Esc cancels. No guaranteed improvement.";
            if (!keepProposal)
                cursorScope = null;
            else if (cursorScope != cursor && !documentBusy && !synthBusy && (mediaReady || prepared is null))
            {
                cursorScope = cursor;
                AnchorReanalysisCursor(scope);
            }
        }
        catch (InvalidDataException ex)
        {
            // On an invalid scope, all highlights are cleared so no stale range remains drawn.
            MapView.ReanalysisStartSeconds = WaveView.ReanalysisStartSeconds = MapView.ReanalysisEndSeconds = WaveView.ReanalysisEndSeconds = null;
            ReanalysisHint.Text = document is null ? "Open an analysis to reanalyze a section." : ex.Message;
            cursorScope = null;
        }
        MapView.InvalidateVisual();
        WaveView.InvalidateVisual();
    }

    /// <summary>
    /// Sets where playback restarts and moves the cursor to the scope start. Both the run and scope
    /// refreshes use it.
    /// </summary>
    private void AnchorReanalysisCursor(ReanalysisScope scope)
    {
        playbackStartSeconds = scope.Start;
        Seek(scope.Start);
    }

    private void ReanalysisRegion_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (changingReanalysis || ReanalysisRegion.SelectedItem is not RegionChoice item) return;
        // Copies the diagnostic region's bounds; Scope still widens them to whole notes.
        reanalysisStart = item.Start; reanalysisEnd = item.End;
        ReanalysisScope_Changed(this, new RoutedEventArgs());
    }

    private async void ReanalysisRun_Click(object sender, RoutedEventArgs e) => await RunReanalysisAsync();

    private async Task RunReanalysisAsync()
    {
        // Returns silently when anything is busy, a proposal is pending or a drag is active. These
        // match the disabled state set in UpdateReanalysisControls.
        if (document is null || prepared is null || analysisCancellation is not null || openCancellation is not null || documentBusy || synthBusy || reanalysisProposal is not null || ReanalysisRangeDragging) return;
        ReanalysisScope scope;
        SegmentationProfile profile;
        try
        {
            scope = SelectedReanalysisScope();
            SectionReanalysis.ProtectManualEdits(document, scope);
            // Counts revisions, with the original at index 0, so 11 entries means 10 accepted
            // reanalyses.
            if (document.Revisions.Length >= 11) throw new InvalidDataException("Limit of 10 accepted reanalysis revisions reached. Undo a revision or start a separate analysis.");
            profile = SegmentationProfile.FromName(((ComboBoxItem)ReanalysisProfile.SelectedItem).Content.ToString()!);
        }
        catch (InvalidDataException ex) { ShowStatus(ex.Message, true); return; }
        AnchorReanalysisCursor(scope);
        // Captured before any await so the end of the run can detect a document or map that
        // changed meanwhile.
        AnalysisDocument snapshot = document;
        PreparedWav audio = prepared;
        // Index 1 is synth playback; it switches to the original audio at the same position and
        // play state before analysis starts.
        if (PlaybackMode.SelectedIndex == 1)
        {
            double resumeAt = MapView.CursorSeconds; bool resumeAfterSwitch = playing;
            SetOriginalMode(); OpenPlayback(audio.AnalysisPath, resumeAt, resumeAfterSwitch);
        }
        // Sets the layer without running its change handler.
        changingLayers = true;
        LayerChoice.SelectedIndex = 0;
        changingLayers = false;
        using CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(5));
        // A non-null analysisCancellation marks analysis as running for every guard that checks
        // it.
        analysisCancellation = cancellation;
        analysisWatch.Restart();
        analysisStage = new AnalysisProgress(AnalysisStage.Preparing);
        AnalysisProgressPanel.Visibility = Visibility.Visible;
        UpdateAnalysisProgress(); RefreshEditingView(); ShowStatus("Reanalyzing the highlighted section locally…");
        Progress<AnalysisProgress> progress = new(stage =>
        {
            // Ignores reports from a run whose token source is no longer current, or after the
            // window starts closing.
            if (closing || analysisCancellation != cancellation) return;
            analysisStage = stage; UpdateAnalysisProgress();
        });
        try
        {
        (string root, string analyzer) = FindRuntime();
        // Hashes the original WAV off the UI thread and compares it case-insensitively with the
        // stored SHA-256, so a replaced file fails before analysis.
        if (!string.Equals(await Task.Run(() => AnalysisDocumentStore.HashAudio(audio.OriginalPath, cancellation.Token), cancellation.Token), snapshot.Audio.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The original WAV changed. Reopen the correct recording before reanalysis.");
        using ReanalysisAudioSlice slice = await Task.Run(() => ReanalysisAudioSlice.Create(audio.Samples, audio.Info.SampleRate, scope, cancellation.Token), cancellation.Token);
        // Replaces the context with the slice's real bounds, which can differ from the requested
        // context.
        ReanalysisScope actualScope = scope with { ContextStart = slice.StartSeconds, ContextEnd = slice.StartSeconds + slice.DurationSeconds };
        NoteMap slicedMap = await new AudioAnalyzer(new PythonPitchWorker(root, analyzer)).AnalyzeAsync(slice.Path, cancellation.Token, progress, profile);
        cancellation.Token.ThrowIfCancellationRequested();
        ReanalysisProposal proposal = await Task.Run(() =>
        {
            // The same hashing routine fingerprints the engine assembly and the analyzer. Those
            // hashes and the analyzer's config.json are passed into the proposal.
            string appHash = AnalysisDocumentStore.HashAudio(typeof(NoteMap).Assembly.Location);
            string runtimeHash = AnalysisDocumentStore.HashAudio(analyzer);
            JsonElement config = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(analyzer)!, "config.json")));
            return SectionReanalysis.Propose(snapshot, slicedMap, actualScope, profile, AppVersion, appHash, runtimeHash, config);
        }, cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        if (closing) return;
        // A different document id or map instance means the user changed the analysis during the
        // run, so the proposal is dropped as a failure.
        if (document?.Id != snapshot.Id || !ReferenceEquals(map, snapshot.EffectiveMap)) throw new InvalidDataException("The working analysis changed. Retry this range.");
        reanalysisProposal = proposal; ReanalysisPreview.IsChecked = true; RefreshEditingView(); ShowStatus("Proposal ready. Compare Current/Proposal, then Accept or Discard. MIDI still exports Current.");
        }
        catch (OperationCanceledException) { if (!closing) ShowStatus("Section reanalysis cancelled. Current analysis unchanged."); }
        catch (Exception ex) { if (!closing) ShowStatus("Section reanalysis failed. Current analysis unchanged. " + ex.Message, true); }
        finally
        {
            // Runs on success, cancel, failure and early return, clearing the busy state. UI
            // updates are skipped while closing.
            analysisWatch.Stop(); analysisCancellation = null; analysisStage = null;
            if (!closing) { AnalysisProgressPanel.Visibility = Visibility.Collapsed; AnalysisStageLabel.Text = ""; UpdateButtons(); }
        }
    }

    /// <summary>
    /// Synth audio is rendered from the shown notes, so switching between Current and Proposal
    /// deletes it and rebuilds it at the same position and play state.
    /// </summary>
    private async void ReanalysisPreview_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || changingReanalysis || document is null || synthBusy) return;
        double resumeAt = MapView.CursorSeconds; bool resumeAfterSwitch = playing;
        bool synthMode = PlaybackMode.SelectedIndex == 1;
        if (synthMode) { Pause(); media.Close(); mediaReady = false; DeleteSynth(); }
        RefreshEditingView();
        if (synthMode) await PreparePlaybackAsync(resumeAt, resumeAfterSwitch, segmentEnd);
    }

    private void ClearProposal()
    {
        reanalysisProposal = null;
        // The flag keeps the IsChecked change from running ReanalysisPreview_Changed. Callers
        // decide whether playback needs rebuilding.
        changingReanalysis = true;
        ReanalysisPreview.IsChecked = false;
        changingReanalysis = false;
    }

    /// <summary>
    /// Used before leaving the current view. It drops the proposal and falls back to the paused
    /// original audio at the same cursor position.
    /// </summary>
    private void DiscardProposalForNavigation()
    {
        double resumeAt = MapView.CursorSeconds;
        ClearProposal();
        Pause(); media.Close(); mediaReady = false; DeleteSynth(); SetOriginalMode();
        if (prepared is not null) OpenPlayback(prepared.AnalysisPath, resumeAt, false);
        RefreshEditingView();
    }

    private async void ReanalysisAccept_Click(object sender, RoutedEventArgs e)
    {
        if (document is null || reanalysisProposal is null || analysisCancellation is not null || synthBusy) return;
        try
        {
            // The engine validates the proposal against the document before anything changes; a
            // rejection leaves the proposal in place.
            EditState candidate = SectionReanalysis.Accept(document, reanalysisProposal);
            ClearProposal();
            await PublishEditAsync(candidate, "Local reanalysis accepted as one Undo. Outside range preserved.", recordUndo: true);
        }
        catch (InvalidDataException ex) { ShowStatus("Proposal not accepted. " + ex.Message, true); }
    }

    private void ReanalysisDiscard_Click(object sender, RoutedEventArgs e)
    {
        if (reanalysisProposal is null || synthBusy || analysisCancellation is not null) return;
        ClearProposal();
        // ClearProposal suppressed the preview handler, so it is called directly to rebuild synth
        // playback from the current map.
        ReanalysisPreview_Changed(sender, e);
        ShowStatus("Proposal discarded. Current analysis unchanged.");
    }

    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        // Records the viewport centre as a fraction of the map, offset by 52 over width minus 72.
        // With offset 448, viewport 200 and width 1072: (448+100−52)/1000 = 0.496.
        double anchor = (MapScroll.HorizontalOffset + MapScroll.ViewportWidth / 2 - 52) / Math.Max(1, MapView.ActualWidth - 72);
        bool visible = ToolsPane.Visibility != Visibility.Visible;
        ToolsPane.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; ToolsColumn.Width = new GridLength(visible ? 320 : 0);
        ToolsButton.Content = visible ? "▶" : "◀"; ToolsButton.ToolTip = visible ? "Hide tools" : "Show tools: grid, MIDI export and note details";
        AutomationProperties.SetName(ToolsButton, visible ? "Hide tools" : "Show tools");
        // Deferred so the new column width is laid out before the map resizes. The scroll then
        // returns the same fraction to the centre; at width 1372, 52+0.496·1300−100 = 596.8.
        Dispatcher.BeginInvoke(() => { ResizeMap(); MapScroll.UpdateLayout(); MapScroll.ScrollToHorizontalOffset(Math.Max(0, 52 + anchor * Math.Max(1, MapView.ActualWidth - 72) - MapScroll.ViewportWidth / 2)); Rulers.InvalidateVisual(); SyncPitchBar(); });
    }
}
