/*
 * Opens WAV files, runs the local pitch analysis, drives playback, and routes keyboard and map
 * commands for the main window. A chosen file goes through ChooseDocumentAsync: a WAV goes to
 * OpenAudioAsync, which prepares the audio and its hash off the UI thread and then calls
 * AnalyzeAsync to install a new document in Session. The shared `operation` token marks a long
 * open or analysis as running. Both DocumentIdle and UpdateControls read it, and Cancel_Click
 * cancels through it. Each await is followed by a check of `closing`. RefreshPlayback keeps the
 * cursor of every timeline lane in step with the audio position.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CyroLix.Engine;
using CyroLix.Desktop;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the new audio into the `pending` locals and changes no window field until every async
    /// step has succeeded. A cancel or failure at any point therefore leaves the previous audio
    /// playing and usable.
    /// </summary>
    private async Task OpenAudioAsync(string path)
    {
        // Checks DocumentIdle before confirming, so no save or discard dialog appears while other
        // work is running. ConfirmReplacementAsync may save or discard the current analysis.
        if (!DocumentIdle || !await ConfirmReplacementAsync()) return;
        StopGridLoop();
        playback?.Pause();
        var cancellation = new CancellationTokenSource();
        // Setting `operation` makes UpdateControls treat the window as busy and lets Cancel_Click
        // cancel this open.
        operation = cancellation;
        PreparedWav? pending = null;
        IAudioPlayback? pendingAudio = null;
        var loaded = false;
        stageName = "Preparing audio";
        analysisWatch.Restart();
        UpdateControls();
        try
        {
            // The token goes both into the work and into Task.Run, so a cancel before the task
            // starts also skips it.
            pending = await Task.Run(() => PreparedWav.Open(path, cancellation.Token), cancellation.Token);
            var pendingHash = await Task.Run(() => AnalysisDocumentStore.HashAudio(path, cancellation.Token), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            string? audioError = null;
            // A failure to create audio output is not fatal: `playback` ends up null and analysis
            // still runs. The `when` filter lets cancellation through to the outer handler.
            try { pendingAudio = await Task.Run(() => this.PlaybackFactory(pending.OriginalPath), cancellation.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { audioError = "Audio output unavailable. Analysis is still available."; }
            // Checks cancellation and closing again after the last await. Returning here keeps the
            // new objects in the locals, so `finally` disposes them.
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing) return;

            // The old playback, synth source and prepared audio are released before the new ones
            // are installed.
            playback?.Dispose();
            ResetSynthSource();
            prepared?.Dispose();
            prepared = pending;
            // Nulling each local hands ownership to the field, so the `finally` block does not
            // dispose what was just installed.
            pending = null;
            playback = pendingAudio;
            pendingAudio = null;
            // Clears the session, the proposal and every map overlay, so notes from the previous
            // document are never drawn over the new audio.
            Session.Clear();
            proposal = null;
            originalAudioHash = pendingHash;
            ClearGestureState();
            MapView.Map = null;
            MapView.MeasuredPitchCurve = null;
            MapView.GhostMap = null;
            RefreshGuitarView();
            MapView.Duration = prepared.Info.DurationSeconds;
            MapView.CursorSeconds = 0;
            LoadWorkspace();
            MapView.InvalidateVisual();
            FileLabel.Text = Path.GetFileName(prepared.OriginalPath);
            ToolTip.SetTip(FileLabel, prepared.OriginalPath);
            playbackStart = 0; SelectionLabel.Text = "Click a note to inspect it; click a gap to seek.";
            // An audio output error takes the place of the usual description and notice text.
            StatusLabel.Text = (audioError ?? prepared.Description + ". " + prepared.Notice);
            RefreshPlayback();
            loaded = true;
        }
        catch (OperationCanceledException) { if (!closing) StatusLabel.Text = "Opening cancelled. Previous audio remains available."; }
        catch (InvalidDataException ex) { if (!closing) StatusLabel.Text = ex.Message; }
        catch (Exception) { if (!closing) StatusLabel.Text = "Could not open this WAV. Check the file and try again."; }
        finally
        {
            // Disposes only what was not handed over. After a successful load both locals are
            // null.
            pendingAudio?.Dispose();
            pending?.Dispose();
            operation = null; cancellation.Dispose(); analysisWatch.Stop(); UpdateControls();
        }
        // Runs only after `finally` has cleared `operation`, because AnalyzeAsync returns at once
        // while an operation is set.
        if (!closing && loaded) await AnalyzeAsync();
    }

    /// <summary>
    /// A confirmation appears only when a document already exists, because reanalysis throws away
    /// its edits.
    /// </summary>
    private async void Analyze_Click(object? sender, RoutedEventArgs e)
    {
        if (!DocumentIdle) return;
        if (Session.Document != null && await PromptDialog.Show(this, "Analyze again", "Replace this analysis and its edits with a new full analysis? Original WAV is unchanged.", "Analyze", "Cancel") != "Analyze") return;
        await AnalyzeAsync();
    }

    /// <summary>
    /// The 5-minute timeout and a user cancel raise the same OperationCanceledException, so both
    /// report "Analysis cancelled".
    /// </summary>
    private async Task AnalyzeAsync()
    {
        if (closing || operation != null || prepared is null) return;
        var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        operation = cancellation;
        stageName = "Preparing analysis";
        StatusLabel.Text = "Analyzing locally…";
        analysisWatch.Restart();
        UpdateControls();
        var progress = new Progress<AnalysisProgress>(stage =>
        {
            // Progress<T> reports arrive through the UI context. The ReferenceEquals check drops
            // late reports from a run that is no longer the current operation.
            if (!closing && ReferenceEquals(operation, cancellation)) stageName = $"Stage {stage.Index} of {stage.Total} — {stage.Name}";
        });
        try
        {
            var runtime = FindRuntime();
            var result = await new AudioAnalyzer(new PythonPitchWorker(runtime.PythonPath, runtime.ScriptPath)).AnalyzeAsync(prepared.AnalysisPath, cancellation.Token, progress);
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing) return;
            // Builds the document on the thread pool. It records the original path, sample rate,
            // analysis result, app version, script path and the hash taken when the audio was
            // opened.
            var document = await Task.Run(() => AnalysisDocumentStore.Create(
                prepared.OriginalPath, prepared.Info.SampleRate, result, AppVersion, runtime.ScriptPath, originalAudioHash), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing) return;
            // Installing the new document replaces every earlier edit, and any pending section
            // proposal is dropped as well.
            Session.Install(document, null, prepared.OriginalPath, true);
            proposal = null;
            DisplayAnalysis(result);
            RefreshDocumentView();
            SelectionLabel.Text = "Click a note to inspect it; click a gap to seek.";
            // The elapsed time is counted from the restart above, so it includes finding the
            // runtime and building the document.
            StatusLabel.Text = $"{result.Notes.Length} notes · {result.Bends.Length} probable bends · {result.Diagnostics.Length} uncertain regions · {analysisWatch.Elapsed.TotalSeconds:0.0}s analysis.";
        }
        catch (OperationCanceledException) { if (!closing) StatusLabel.Text = "Analysis cancelled. Audio remains available."; }
        catch (FileNotFoundException) { if (!closing) StatusLabel.Text = "The local analysis runtime is missing or incomplete. Extract the complete portable again."; }
        catch (Exception) { if (!closing) StatusLabel.Text = "Analysis failed. Check the WAV and local runtime, then try again."; }
        finally { analysisWatch.Stop(); operation = null; cancellation.Dispose(); if (!closing) { StageLabel.Text = "Local analysis idle"; UpdateControls(); } }
    }

    /// <summary>
    /// Resolves the Python runtime relative to the application directory and configures its cache
    /// before any worker is built from the paths.
    /// </summary>
    private static (string PythonPath, string ScriptPath) FindRuntime()
    {
        var runtime = AnalysisRuntime.Resolve(AppContext.BaseDirectory);
        AnalysisRuntime.ConfigureCache();
        return runtime;
    }

    /// <summary>
    /// One Cancel button stops whichever is running: an open, an analysis or a synth render.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) { operation?.Cancel(); synthCancellation?.Cancel(); }
    private void Play_Click(object? sender, RoutedEventArgs e) => TogglePlayback(false);
    /// <summary>
    /// Ignored during synth or MIDI drag. Resetting `playbackStart` and `spaceReturn` stops a later
    /// Space release or end of playback from jumping back to an older start.
    /// </summary>
    private void Stop_Click(object? sender, RoutedEventArgs e)
    {
        if (synthBusy || midiDragBusy) return;
        playback?.Pause();
        playbackStart = 0;
        spaceReturn = false;
        Seek(0);
    }

    /// <summary>
    /// With `returnOnStop` (used by Space), pausing seeks back to where playback began. For
    /// example, Space at 3.2 s and Space again at 7 s puts the cursor back at 3.2 s.
    /// </summary>
    private void TogglePlayback(bool returnOnStop)
    {
        if (playback is null || closing || synthBusy || midiDragBusy) return;
        try
        {
            StopGridLoop();
            // The null guard is repeated after StopGridLoop, so playback is never used once it is
            // null.
            if (playback is null) return;
            // A manual toggle cancels any pending stop at the end of a segment.
            segmentEnd = null;
            if (playback.IsPlaying) { playback.Pause(); if (returnOnStop) playback.Seek(playbackStart); spaceReturn = false; }
            else { playbackStart = playback.Play(); spaceReturn = returnOnStop; }
            RefreshPlayback();
        }
        catch (Exception) { DisablePlayback(); }
    }

    /// <summary>
    /// With audio, the new position reaches the cursors through RefreshPlayback reading
    /// `playback.Position`. Without audio, the three lanes are set directly, clamped to
    /// 0..viewport.Duration.
    /// </summary>
    private void Seek(double seconds)
    {
        if (closing || synthBusy) return;
        try
        {
            StopGridLoop();
            segmentEnd = null;
            if (playback is not null) playback.Seek(seconds);
            else
            {
                MapView.CursorSeconds = WaveView.CursorSeconds = AnnotationView.CursorSeconds = Math.Clamp(seconds, 0, viewport.Duration);
                MapView.InvalidateVisual(); WaveView.InvalidateVisual(); AnnotationView.InvalidateVisual();
            }
            viewport.Reveal(seconds, seconds);
            RefreshPlayback();
        }
        catch (Exception) { DisablePlayback(); }
    }

    /// <summary>
    /// Called again and again. `transportWasPlaying` carries the state of the previous call, which
    /// is how the end of playback is detected. During synth the map cursor is the position source,
    /// and duration falls back from prepared audio to the document to 0.
    /// </summary>
    internal void RefreshPlayback()
    {
        if (closing) return;
        try
        {
            var position = synthBusy ? MapView.CursorSeconds : playback?.Position ?? MapView.CursorSeconds;
            var duration = prepared?.Info.DurationSeconds ?? Session.Document?.Audio.DurationSeconds ?? 0;
            // Stops playback at a segment end. For example, with segmentEnd 4.0 and position 4.02,
            // playback pauses, seeks to 4.0 and the label shows 4.00.
            if (segmentEnd is double end && playback?.IsPlaying == true && position >= end)
            {
                playback.Pause(); playback.Seek(end); segmentEnd = null; position = end;
            }
            // Space-return at the natural end: playing on the last call, stopped now and within 5
            // ms of the end. For example, with a 10 s duration, position 9.997 ≥ 9.995 and a start
            // of 2.5, it seeks back to 2.5.
            if (!synthBusy && playback is not null && transportWasPlaying && !playback.IsPlaying && position >= playback.Duration - .005 && spaceReturn)
            { playback.Seek(playbackStart); position = playbackStart; spaceReturn = false; }
            // Synth activity is never counted as transport playing, so the end of a synth render
            // does not trigger the Space-return.
            transportWasPlaying = !synthBusy && playback?.IsPlaying == true;
            PositionLabel.Text = $"{position:0.00} / {duration:0.00} s";
            // Redraws a view only when its cursor moves more than 1e-6 s, which avoids needless
            // repaints on every refresh.
            if (Math.Abs(MapView.CursorSeconds - position) > .000001) { MapView.CursorSeconds = position; MapView.InvalidateVisual(); }
            foreach (var lane in new TimelineLane[] { WaveView, AnnotationView, GuitarView })
                if (Math.Abs(lane.CursorSeconds - position) > .000001) { lane.CursorSeconds = position; lane.InvalidateVisual(); }
            // Shows "Play" while the grid loop runs, even though the underlying playback is
            // active.
            PlayButton.Content = gridLoopPlaying || playback?.IsPlaying != true ? "Play" : "Pause";
            UpdateGridLoopButton();
        }
        catch (Exception) { DisablePlayback(); }
    }

    /// <summary>
    /// Any transport exception disposes the audio output and sets it to null. UpdateControls then
    /// disables Play and Stop, while the analysis stays usable.
    /// </summary>
    private void DisablePlayback()
    {
        gridLoopPlaying = false;
        playback?.Dispose(); playback = null;
        StatusLabel.Text = "Audio output failed. Analysis remains available. Reopen the WAV to retry audio.";
        UpdateControls();
    }

    /// <summary>
    /// `busy` covers open or analysis, document I/O, synth and MIDI drag. Analyze also needs
    /// prepared audio.
    /// </summary>
    private void UpdateControls()
    {
        if (closing) return;
        var busy = operation != null || documentBusy || synthBusy || midiDragBusy;
        OpenButton.IsEnabled = !busy;
        AnalyzeButton.IsEnabled = !busy && prepared != null;
        CancelButton.IsEnabled = operation != null || synthBusy;
        CancelButton.Content = synthBusy ? "Cancel synth" : "Cancel analysis";
        AnalysisProgress.IsVisible = StageLabel.IsVisible = (operation != null || synthBusy);
        AnalysisHint.IsVisible = operation != null;
        PlayButton.IsEnabled = StopButton.IsEnabled = playback != null && !synthBusy && !midiDragBusy;
        UpdateNavigation();
        UpdateDocumentControls();
        UpdateEditingControls();
        UpdateExportControls();
    }

    /// <summary>
    /// Command shortcuts use Cmd on macOS and Ctrl everywhere else.
    /// </summary>
    private KeyModifiers CommandModifier => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Order matters. Escape cancels a MIDI drag before anything else, annotation apply comes next,
    /// and Open or Save work even while typing. Plain Space and Home only act when no text, combo
    /// box or numeric box has focus.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && midiDragCancellation is { } midiCancel)
        {
            midiCancel.Cancel();
            e.Handled = true;
        }
        else if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None)
        {
            ShowKeyboardShortcuts();
            e.Handled = true;
        }
        else if (HandleAnnotationApply(e)) { }
        else if (e.Key == Key.O && e.KeyModifiers == CommandModifier) { e.Handled = true; await ChooseDocumentAsync(); }
        else if (e.Key == Key.S && e.KeyModifiers == CommandModifier) { e.Handled = true; await SaveDocumentAsync(false); }
        else if (e.Key == Key.Escape && IsGestureActive) { ClearGestureState(); e.Handled = true; UpdateReanalysisControls(false); }
        else if (!IsTextOrDropdownFocused() && HandleDocumentShortcut(e)) { }
        else if (!IsTextOrDropdownFocused() && e.KeyModifiers == KeyModifiers.None && e.Key == Key.Space)
        {
            // `spaceHeld` ignores key repeat while Space is held down. Space does nothing while
            // the grid loop plays.
            e.Handled = true; if (!spaceHeld) { spaceHeld = true; if (!gridLoopPlaying) TogglePlayback(true); }
        }
        else if (!IsTextOrDropdownFocused() && e.KeyModifiers == KeyModifiers.None && e.Key == Key.Home)
        {
            // Resetting `playbackStart` makes a later Space-return go back to 0.
            e.Handled = true; playbackStart = 0; Seek(0);
        }
    }

    /// <summary>
    /// Checks the visual ancestors too, so focus on an inner part of a templated TextBox, ComboBox
    /// or NumericUpDown still counts.
    /// </summary>
    private bool IsTextOrDropdownFocused() =>
        this.FocusManager?.GetFocusedElement() is TextBox or ComboBox or NumericUpDown ||
        (this.FocusManager?.GetFocusedElement() is Control focused && focused.GetVisualAncestors().Any(visual => visual is TextBox or ComboBox or NumericUpDown));
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && annotationEnterHeld) { annotationEnterHeld = false; e.Handled = true; }
        // Clears `spaceHeld` even if focus moved into a text box while Space was held, so the next
        // press is not ignored.
        if (e.Key == Key.Space && (spaceHeld || (e.KeyModifiers == KeyModifiers.None && !IsTextOrDropdownFocused()))) { spaceHeld = false; e.Handled = true; }
    }
    private void ShowShortcuts(object? sender, RoutedEventArgs e) => ShowKeyboardShortcuts();
    /// <summary>
    /// Keeps a single shortcuts window. A second request brings it forward, and the Closed handler
    /// clears the reference so a later request opens a new one.
    /// </summary>
    private void ShowKeyboardShortcuts()
    {
        if (shortcuts is not null) { shortcuts.Activate(); return; }
        shortcuts = new KeyboardShortcutsWindow();
        shortcuts.Closed += (_, _) => shortcuts = null;
        shortcuts.Show(this);
    }

    /// <summary>
    /// Runs map context commands by name. Undo and redo run before any selection change. Clicking a
    /// note that is not selected replaces the selection with it.
    /// </summary>
    private async Task HandleMapCommandAsync(string action, int index, int pitch, double start, double end)
    {
        if (action is "undo") { Undo_Click(this, new RoutedEventArgs()); return; }
        if (action is "redo") { Redo_Click(this, new RoutedEventArgs()); return; }
        if (index >= 0 && !SelectedNotes.Contains(index)) SelectNote(index, KeyModifiers.None, true);
        if (action is "reanalyze" or "rangeDialog")
        {
            if (!DocumentIdle || Session.Document is null || proposal != null) return;
            var suggestedStart = index >= 0 && SelectedNotes.Length > 0 ? SelectedNotes.Min(i => MapView.Map!.Notes[i].StartSeconds) : start;
            // With no selection the range starts at the click and lasts 1 s, cut at the end of the
            // audio. For example, a click at 12.3 s in 12.8 s of audio gives 12.3–12.8.
            var suggestedEnd = index >= 0 && SelectedNotes.Length > 0 ? SelectedNotes.Max(i => MapView.Map!.Notes[i].EndSeconds) : Math.Min(viewport.Duration, start + 1);
            if (action == "rangeDialog")
            {
                // The dialog starts from the current reanalysis fields, not from the suggested
                // range.
                var values = await PromptDialog.Numbers(this, "Reanalysis range",
                    ("Start (s)", (double)(ReanalysisStart.Value ?? 0)), ("End (s)", (double)(ReanalysisEnd.Value ?? 0)));
                if (values is null) return;
                suggestedStart = values[0];
                suggestedEnd = values[1];
            }
            try
            {
                // Scope validates the range and throws InvalidDataException if it is bad. The
                // catch resets `workspaceUpdating` as well, so the flag never stays set.
                SectionReanalysis.Scope(Session.Document.EffectiveMap, suggestedStart, suggestedEnd);
                workspaceUpdating = true;
                ReanalysisStart.Value = (decimal)suggestedStart;
                ReanalysisEnd.Value = (decimal)suggestedEnd;
                workspaceUpdating = false;
                if (!ToolsPane.IsVisible) Tools_Click(this, new RoutedEventArgs());
                ReanalysisPanel.IsExpanded = true;
                ReanalysisPanel.BringIntoView();
                UpdateReanalysisControls(true);
            }
            catch (InvalidDataException ex)
            {
                workspaceUpdating = false;
                StatusLabel.Text = ex.Message;
            }
            return;
        }
        // Every other action needs CanEditNotes. A rejection from any of them is reported as "Edit
        // rejected".
        if (!CanEditNotes) return;
        try
        {
            if (action == "pitchDrag")
            {
                SelectNote(index, KeyModifiers.None, false);
                // Transposes by the difference between the drag target and the current pitch. For
                // example, 62 dragged to 65 gives +3.
                await ExecuteEditAsync(_ => NoteEditor.Transpose(Session.Current!, [index], pitch - Session.Current!.Map.Notes[index].Pitch));
            }
            else if (action == "durationDialog")
            {
                var value = await PromptDialog.Numbers(this, "New note preferred length", ("Length (s)", MapView.NewNoteDurationSeconds));
                if (value is null) return;
                // The length must be in (0, 40] seconds, so 0 or 41 is rejected.
                if (value[0] is <= 0 or > 40) throw new InvalidDataException("Use a preferred length above 0 and no greater than 40 seconds.");
                MapView.NewNoteDurationSeconds = value[0];
                // The preferred length counts as a document change, so it marks the session dirty.
                Session.MarkDirty();
                UpdateDocumentControls();
            }
            else if (action == "bendTools")
            {
                if (!ToolsPane.IsVisible) Tools_Click(this, new RoutedEventArgs());
                ReanalysisPanel.IsExpanded = false;
                EditPanel.IsExpanded = true;
                EditPanel.BringIntoView();
                UpdateEditingControls();
                // Opens the edit panel and then starts the bend "set" action, as if its button had
                // been pressed.
                Bend_Click(new Button { Tag = "set" }, new RoutedEventArgs());
            }
            else if (action is "pitchDialog" or "mergeDialog")
            {
                var value = await PromptDialog.Numbers(this, action == "mergeDialog" ? "Join notes" : "Set note pitch",
                    ("MIDI pitch (C4 = 60)", (double)(editPitch ?? 60)));
                if (value is null) return;
                // Accepts whole numbers from 0 to 127 only, so 60.5 or 128 is rejected.
                if (value[0] != Math.Truncate(value[0]) || value[0] is < 0 or > 127)
                    throw new InvalidDataException("Enter an integer MIDI pitch from 0 to 127.");
                editPitch = (decimal)value[0];
                await EditAsync(action == "mergeDialog" ? "merge" : "pitch");
            }
            else if (action == "boundsDialog")
            {
                var value = await PromptDialog.Numbers(this, "Note boundaries",
                    ("Start (s)", (double)(editStart ?? 0)), ("End (s)", (double)(editEnd ?? 0.25m)));
                if (value is not null) await EditAsync("bounds", null, value[0], value[1]);
            }
            else if (action == "splitDialog")
            {
                var value = await PromptDialog.Numbers(this, "Split note",
                    ("Time (s)", (((double)(editStart ?? 0)) + (double)(editEnd ?? 0)) / 2));
                if (value is not null) await EditAsync("splitTime", null, value[0]);
            }
            else if (action == "restoreDialog")
            {
                var restoreStart = index >= 0 && SelectedNotes.Length > 0 ? SelectedNotes.Min(i => Session.Current!.Map.Notes[i].StartSeconds) : start;
                // With no selection, the range is almost a single point at the click.
                var restoreEnd = index >= 0 && SelectedNotes.Length > 0 ? SelectedNotes.Max(i => Session.Current!.Map.Notes[i].EndSeconds) : Math.Min(viewport.Duration, start + 1e-6);
                var before = Session.Current!;
                var candidate = NoteEditor.RestoreDetected(before, restoreStart, restoreEnd);
                // RestoreDetected returns the same instance when nothing would change.
                if (ReferenceEquals(before, candidate)) { StatusLabel.Text = "This range already matches detection."; return; }
                // The last edit gives the affected range for the prompt, falling back to the
                // requested range.
                var restored = candidate.Edits[^1];
                var range = $"{restored.AffectedStartSeconds ?? restoreStart:0.###}–{restored.AffectedEndSeconds ?? restoreEnd:0.###} s";
                if (await PromptDialog.Show(this, "Restore detection", $"Restore detected notes/bends in {range}? Current corrections there are replaced; one Undo restores them.", "Restore", "Cancel") == "Restore")
                    ApplyEdit(candidate, "Detected result restored.");
            }
            else await EditAsync(action, pitch, start, end);
        }
        catch (InvalidDataException ex) { StatusLabel.Text = "Edit rejected. " + ex.Message; }
    }

    internal DocumentSession Session { get; } = new();
    /// <summary>
    /// Drops everything from the first '+' in the informational version.
    /// </summary>
    private string AppVersion => typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
    /// <summary>
    /// False while any job, dialog, synth, MIDI drag or gesture is active. Open, analyze and map
    /// range commands all check it.
    /// </summary>
    private bool DocumentIdle => !closing && operation == null && !documentBusy && !openingDialog && !synthBusy && !midiDragBusy && !IsGestureActive;

    /// <summary>
    /// The pending proposal is settled first. CaptureDocumentMetadata runs before the Dirty check
    /// so that metadata changes count as unsaved. "Save" continues only if the save succeeds, and
    /// "Cancel" or a closed dialog stops.
    /// </summary>
    private async Task<bool> ConfirmReplacementAsync()
    {
        if (proposal != null)
        {
            if (await PromptDialog.Show(this, "Pending proposal", "Discard the pending section reanalysis proposal?", "Discard", "Cancel") != "Discard") return false;
            proposal = null; RefreshDocumentView(); UpdateControls();
        }
        CaptureDocumentMetadata();
        if (!Session.Dirty) return true;
        var choice = await PromptDialog.Show(this, "Unsaved analysis", "Save changes to the current analysis before continuing? The original WAV is unchanged.",
            "Save", "Discard", "Cancel");
        return choice is "Discard" || (choice == "Save" && await SaveDocumentAsync(false));
    }
    private async void OpenAnalysis_Click(object? sender, RoutedEventArgs e) => await ChooseDocumentAsync();

    /// <summary>
    /// `openingDialog` keeps DocumentIdle false while the picker is open, which blocks re-entry. A
    /// file without a local path gives null and nothing opens.
    /// </summary>
    private async Task ChooseDocumentAsync()
    {
        if (!DocumentIdle) return;
        openingDialog = true;
        string? path = null;
        try
        {
            var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open analysis or WAV", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("CYROLIX analysis or WAV") { Patterns = new[] { "*.zaltarix", "*.wav" } } }
            });
            path = selected.FirstOrDefault()?.TryGetLocalPath();
        }
        catch (Exception) { StatusLabel.Text = "The file picker could not be opened. Try again."; }
        finally { openingDialog = false; }
        if (path is null || closing) return;
        // A ".wav" extension in any letter case opens as audio. Anything else opens as an analysis
        // document.
        if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) await OpenAudioAsync(path);
        else await OpenDocumentAsync(path);
    }
}
