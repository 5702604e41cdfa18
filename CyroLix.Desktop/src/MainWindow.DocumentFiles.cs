/*
 * Opens, saves, relinks and closes analysis documents for the main window, and wires the event
 * handlers used while editing a document. Opening and relinking run the slow steps on background
 * threads: loading, hashing the WAV, and opening the prepared audio and playback. The new audio
 * objects replace the window's fields only after every check passes, and anything not handed over
 * is disposed in a finally block. Each long operation sets documentBusy and calls UpdateControls,
 * and checks the closing flag after its awaits so a window that started closing is not updated.
 * Saving first copies the live view and grid into the session through CaptureDocumentMetadata, and
 * RestoreDocumentView does the reverse while workspaceUpdating and restoringDocument hold back
 * change handlers.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using CyroLix.Engine;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads an analysis and its linked WAV, and installs both only after the hash and header
    /// checks pass. A missing WAV still opens the analysis, without original audio.
    /// </summary>
    internal async Task OpenDocumentAsync(string path)
    {
        // Does nothing while another document operation runs. ConfirmReplacementAsync is asked
        // only when a document is already loaded, and a refusal also ends the call.
        if (!DocumentIdle || (Session.Document != null && !await ConfirmReplacementAsync())) return;
        // The busy flag is set before the first await, and the finally block clears it on every
        // path, including early returns and exceptions.
        documentBusy = true;
        UpdateControls();
        string fullPath = Path.GetFullPath(path);
        // These locals own newly opened resources until they move into fields. They are nulled
        // after the move so the finally block disposes only what was never installed.
        IAudioPlayback? pendingPlayback = null;
        PreparedWav? pending = null;
        double seek = 0;
        try
        {
            // The window may have started closing during the background load, so the flag is
            // checked before any more work.
            AnalysisDocument document = await Task.Run(() => AnalysisDocumentStore.Load(fullPath));
            if (closing) return;
            // A moved WAV is looked for beside the analysis. When none is found, the analysis opens
            // without audio and asks for a relink.
            string audioPath = AnalysisDocumentStore.ResolveAudio(fullPath, document.Audio);
            string? hash = null;
            // When the file is absent, hash and pending stay null and the document opens without
            // audio.
            if (File.Exists(audioPath))
            {
                hash = await Task.Run(() => AnalysisDocumentStore.HashAudio(audioPath));
                // The stored hash is compared case-insensitively. A mismatch throws
                // InvalidDataException, which the catch below reports; nothing has been installed
                // at that point.
                if (!string.Equals(hash, document.Audio.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Original WAV changed since this analysis was saved.");
                pending = await Task.Run(() => PreparedWav.Open(audioPath));
                // Duration may differ by up to a millisecond, so a stored 12.3456 s and an opened
                // 12.3462 s pass. Sample rate, channels and sample count must match exactly. The
                // negated form also rejects a NaN duration, because that comparison is false.
                if (!(Math.Abs(pending.DurationSeconds - document.Audio.DurationSeconds) <= .001) ||
                    pending.SampleRate != document.Audio.SampleRate || pending.Channels != document.Audio.Channels ||
                    pending.SampleCount != document.Audio.SampleCount)
                    throw new InvalidDataException("The WAV header does not match the analysis.");
                // A playback failure is swallowed on purpose. The analysis still opens with
                // playback left null.
                try { pendingPlayback = await Task.Run(() => PlaybackFactory(audioPath)); }
                catch (Exception) { }
            }
            if (closing) return;
            // The saved cursor is clamped into the recording, so a saved 15 s on a 10 s WAV seeks
            // to 10 s.
            seek = Math.Clamp(document.View.CursorSeconds, 0, document.Audio.DurationSeconds);
            // The old playback, synth source and prepared audio are disposed before the new
            // objects replace them.
            playback?.Dispose();
            ResetSynthSource();
            prepared?.Dispose();
            prepared = pending;
            pending = null;
            playback = pendingPlayback;
            pendingPlayback = null;
            Session.Install(document, fullPath, audioPath);
            proposal = null;
            originalAudioHash = hash;
            ClearGestureState();
            RestoreDocumentView();
            Seek(seek);
            // The message depends only on whether prepared audio was installed, that is, whether
            // the WAV was found and verified.
            StatusLabel.Text = prepared != null ? "Analysis opened with original WAV verification." :
                "Original WAV not found. Relink WAV for original playback; saved notes can still use Synth and MIDI.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Only these exception types are reported here. Any other exception faults the
            // returned task.
            if (!closing) StatusLabel.Text = "Could not open analysis. " + ex.Message;
        }
        finally
        {
            // Runs even after the early returns on closing, so resources opened but not installed
            // are still released.
            pendingPlayback?.Dispose();
            pending?.Dispose();
            documentBusy = false;
            if (!closing) { UpdateControls(); RefreshPlayback(); RefreshDocumentView(); }
        }
    }

    /// <summary>
    /// Writes the session document's saved view and grid back into the controls. restoringDocument
    /// makes CaptureDocumentMetadata return early, so half-restored control values are never
    /// captured.
    /// </summary>
    void RestoreDocumentView()
    {
        AnalysisDocument document = Session.Document!;
        DocumentView view = document.View;
        // Falls back to the WAV name when the analysis has no file path.
        FileLabel.Text = Path.GetFileName(Session.FilePath ?? Session.AudioPath);
        ToolTip.SetTip(FileLabel, Session.FilePath + "\nOriginal WAV: " + Session.AudioPath);
        restoringDocument = workspaceUpdating = true;
        RestoreGuitarLayout(view);
        viewport.Reset(document.Audio.DurationSeconds);
        LoadWorkspace();
        // Set again after LoadWorkspace so the grid and view controls below are assigned with
        // their handlers held back.
        workspaceUpdating = true;
        GridBpm.Value = (decimal)document.Grid.Bpm;
        GridNumerator.Value = document.Grid.Numerator;
        GridDenominator.SelectedItem = document.Grid.Denominator;
        GridResolution.SelectedItem = document.Grid.Resolution;
        // The maximum is raised before the value is assigned, so the origin is not clamped to a
        // limit left over from the previous document.
        GridOrigin.Maximum = (decimal)document.Audio.DurationSeconds;
        GridOrigin.Value = (decimal)document.Grid.OriginSeconds;
        ShowGrid.IsChecked = view.GridVisible;
        PitchLines.IsChecked = view.PitchLinesVisible;
        ShowUncertain.IsChecked = view.UncertainRegionsVisible;
        MapView.NewNoteDurationSeconds = view.NewNoteDurationSeconds;
        PitchZoom.Value = view.PitchZoom;
        LayerChoice.SelectedIndex = view.OriginalForeground ? 1 : 0;
        GhostVisible.IsChecked = view.ShowGhost;
        workspaceUpdating = false;
        RefreshDocumentView();
        MapView.ShowPitchLines = view.PitchLinesVisible;
        MapView.ShowUncertainty = view.UncertainRegionsVisible;
        viewport.ZoomAt(view.Zoom, 0);
        // HorizontalOffset is stored in pixels and turned into seconds through the lane width
        // minus 72, times the span. For example, 300 px with a width of 672 (600 usable) and a 10
        // s span pans 5 s. Max(1, …) guards against a zero or narrow width.
        viewport.Pan(view.HorizontalOffset / Math.Max(1, MapView.Bounds.Width - 72) * viewport.Span);
        if (view.PitchManual)
        {
            // The saved pitch zoom is applied only in manual mode; otherwise the pitches are
            // fitted to the lane.
            PitchZoom.Value = view.PitchZoom;
            MapView.PitchPixels = view.PitchZoom;
            // The scroll range is updated for the new zoom before the saved offset is assigned
            // into it.
            UpdatePitchScroll();
            PitchScroll.Value = view.VerticalOffset;
        }
        else { MapView.FitPitches(); UpdatePitchScroll(); }
        Seek(view.CursorSeconds);
        // The note is restored only if its index is in range. A saved -1, written when the
        // proposal was in front, selects nothing.
        if (view.SelectedNote >= 0 && view.SelectedNote < noteRows.Length)
            SelectNote(view.SelectedNote, KeyModifiers.None, true);
        // The pan is applied again after seeking and selecting, so the saved offset is the last
        // one set even if those steps moved the viewport.
        viewport.Pan(view.HorizontalOffset / Math.Max(1, MapView.Bounds.Width - 72) * viewport.Span);
        workspaceUpdating = true;
        RestoreExportRange(view);
        workspaceUpdating = false;
        UpdateReanalysisControls(false);
        restoringDocument = false;
        UpdateGrid(false);
        UpdateDocumentControls();
        // Reports the restored document to the session as saved under its current file path, which
        // this method assumes is non-null.
        Session.Saved(document, Session.FilePath!);
    }

    /// <summary>
    /// Builds the document's grid and view from the live controls and hands them to the session. It
    /// is skipped while no document is loaded or a restore is in progress.
    /// </summary>
    void CaptureDocumentMetadata()
    {
        AnalysisDocument? document = Session.Document;
        if (document == null || restoringDocument) return;
        MusicalGrid grid;
        try
        {
            // Empty controls fall back to the stored grid values, except the origin, which falls
            // back to 0.
            grid = new MusicalGrid(
                (double?)GridBpm.Value ?? document.Grid.Bpm,
                (int?)GridNumerator.Value ?? document.Grid.Numerator,
                GridDenominator.SelectedItem is int denominator ? denominator : document.Grid.Denominator,
                (double)(GridOrigin.Value ?? 0),
                GridResolution.SelectedItem is int resolution ? resolution : document.Grid.Resolution);
            // If the grid built from the controls fails validation against the recording length,
            // the previously stored grid is kept.
            grid.Validate(document.Audio.DurationSeconds);
        }
        catch (InvalidDataException) { grid = document.Grid; }
        DocumentView view = document.View with
        {
            Zoom = viewport.Zoom,
            HorizontalOffset = viewport.Start / Math.Max(.001, viewport.Span) *
                Math.Max(1, MapView.Bounds.Width - 72),
            PitchManual = !MapView.IsPitchFit,
            PitchZoom = PitchZoom.Value,
            VerticalOffset = MapView.PitchOffset,
            SelectedNote = ProposalForeground ? -1 : primarySelectedNote,
            CursorSeconds = MapView.CursorSeconds,
            GridVisible = ShowGrid.IsChecked == true,
            PitchLinesVisible = PitchLines.IsChecked == true,
            UncertainRegionsVisible = ShowUncertain.IsChecked == true,
            OriginalForeground = LayerChoice.SelectedIndex == 1,
            ShowGhost = GhostVisible.IsChecked == true,
            RangeEnabled = ExportRangeEnabled.IsChecked == true && TryExportRange(out _, out _),
            RangeStart = TryExportRange(out double rangeStart, out _) ? rangeStart : 0,
            RangeEnd = TryExportRange(out _, out double rangeEnd) ? rangeEnd : viewport.Duration,
            NewNoteDurationSeconds = MapView.NewNoteDurationSeconds,
            GuitarRollVisible = GuitarView.IsVisible,
            GuitarRollHeight = GuitarView.IsVisible ?
                Math.Clamp(TimelineGrid.RowDefinitions[3].ActualHeight, 164, 2000) :
                expandedGuitarHeight,
            NotesTableVisible = NotesGrid.IsVisible
        };
        Session.UpdateMetadata(grid, view);
    }

    /// <summary>
    /// Both handlers await a method that catches its own exceptions, so nothing escapes the async
    /// void.
    /// </summary>
    async void Save_Click(object? sender, RoutedEventArgs e) => await SaveDocumentAsync(false);
    async void SaveAs_Click(object? sender, RoutedEventArgs e) => await SaveDocumentAsync(true);

    /// <summary>
    /// Refuses to save while any dialog, operation, synth, MIDI drag or pointer gesture is active.
    /// The live view is captured before choosing a path.
    /// </summary>
    async Task<bool> SaveDocumentAsync(bool saveAs)
    {
        if (Session.Document == null || operation != null || documentBusy || openingDialog || synthBusy ||
            midiDragBusy || IsGestureActive) return false;
        CaptureDocumentMetadata();
        // Save As, or a document never saved, leaves path null, which opens the picker.
        string? path = saveAs ? null : Session.FilePath;
        try
        {
            if (path == null)
            {
                // openingDialog is cleared in the finally block, even when the picker throws.
                openingDialog = true;
                IStorageFile? file;
                try
                {
                    file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save analysis",
                        DefaultExtension = "zaltarix",
                        SuggestedFileName = Path.GetFileNameWithoutExtension(Session.FilePath ?? Session.AudioPath!) + ".zaltarix",
                        FileTypeChoices = new[] { new FilePickerFileType("CYROLIX analysis") { Patterns = new[] { "*.zaltarix" } } },
                        ShowOverwritePrompt = true
                    });
                }
                finally { openingDialog = false; }
                // A cancelled picker or a non-local file gives null, and the save ends without a
                // message.
                path = file?.TryGetLocalPath();
                if (path == null) return false;
            }
            return await SaveToPathAsync(path);
        }
        catch (Exception ex)
        {
            // Catches every exception, including picker failures, so the click handlers never
            // throw.
            StatusLabel.Text = "Could not save analysis. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes a copy of the current document that carries this app's version. The WAV file itself
    /// is never written.
    /// </summary>
    internal async Task<bool> SaveToPathAsync(string path)
    {
        // The document is captured before the background write, so edits made during the save are
        // not part of this file.
        AnalysisDocument? snapshot = Session.Document;
        if (snapshot == null || Session.AudioPath == null) return false;
        snapshot = snapshot with { AppVersion = AppVersion };
        documentBusy = true;
        UpdateControls();
        try
        {
            AnalysisDocument saved = await Task.Run(() =>
                AnalysisDocumentStore.Save(path, snapshot, Session.AudioPath));
            if (closing) return false;
            // The document returned by Save, not the snapshot, becomes the session's saved state,
            // stored under the full path.
            Session.Saved(saved, Path.GetFullPath(path));
            StatusLabel.Text = "Analysis saved. Original WAV unchanged.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            if (!closing) StatusLabel.Text = "Could not save analysis. " + ex.Message;
            return false;
        }
        finally
        {
            documentBusy = false;
            if (!closing) UpdateControls();
        }
    }

    /// <summary>
    /// Lets the user pick one WAV, then relinks it. The picker's errors are reported without
    /// touching the document.
    /// </summary>
    async void Relink_Click(object? sender, RoutedEventArgs e)
    {
        if (!DocumentIdle || Session.Document == null) return;
        openingDialog = true;
        string? selected = null;
        try
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Relink original WAV",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("WAV recording") { Patterns = new[] { "*.wav" } } }
            });
            // Takes only the first choice. A cancel or a non-local file leaves selected null, and
            // nothing is relinked.
            selected = files.FirstOrDefault()?.TryGetLocalPath();
        }
        catch (Exception ex) { if (!closing) StatusLabel.Text = "Could not choose a WAV. " + ex.Message; }
        finally { openingDialog = false; }
        if (!closing && selected != null) await RelinkAsync(selected);
    }

    /// <summary>
    /// Points the open document at a WAV at a new location. Only the hash is checked, not the
    /// header, and the cursor position is kept.
    /// </summary>
    internal async Task<bool> RelinkAsync(string path)
    {
        AnalysisDocument? snapshot = Session.Document;
        if (snapshot == null || !DocumentIdle) return false;
        documentBusy = true;
        UpdateControls();
        PreparedWav? pending = null;
        IAudioPlayback? audio = null;
        try
        {
            string hash = await Task.Run(() => AnalysisDocumentStore.HashAudio(path));
            if (!string.Equals(hash, snapshot.Audio.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This WAV does not match the original recording.");
            pending = await Task.Run(() => PreparedWav.Open(path));
            // As when opening, a playback failure leaves playback null without failing the relink.
            try { audio = await Task.Run(() => PlaybackFactory(path)); } catch (Exception) { }
            if (closing) return false;
            double seek = MapView.CursorSeconds;
            playback?.Dispose();
            ResetSynthSource();
            prepared?.Dispose();
            prepared = pending;
            pending = null;
            playback = audio;
            audio = null;
            // The session stores the full path. The wave view is updated directly here because
            // RestoreDocumentView is not run.
            Session.Relink(Path.GetFullPath(path));
            ToolTip.SetTip(FileLabel, Session.FilePath + "\nOriginal WAV: " + Session.AudioPath);
            WaveView.Samples = prepared.Samples;
            WaveView.OriginalAudioPath = prepared.OriginalPath;
            Seek(seek);
            StatusLabel.Text = "Original WAV verified and relinked. Save to keep its new location.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            if (!closing) StatusLabel.Text = "Could not relink WAV. " + ex.Message;
            return false;
        }
        finally
        {
            // Releases whatever was opened but not installed, including after an early return on
            // closing.
            pending?.Dispose();
            audio?.Dispose();
            documentBusy = false;
            if (!closing) UpdateControls();
        }
    }

    /// <summary>
    /// Closes only when idle and after the user confirms replacing the current document.
    /// </summary>
    async void CloseAnalysis_Click(object? sender, RoutedEventArgs e) { if (DocumentIdle && await ConfirmReplacementAsync()) ClearAnalysis(); }

    /// <summary>
    /// Disposes the audio and clears the session, the selection, the lanes and the workspace back
    /// to an empty window.
    /// </summary>
    void ClearAnalysis()
    {
        playback?.Dispose(); playback = null;
        ResetSynthSource();
        prepared?.Dispose(); prepared = null;
        Session.Clear();
        proposal = null; originalAudioHash = null; ClearGestureState();
        viewport.Reset(0);
        MapView.Map = null; MapView.GhostMap = null; MapView.MeasuredPitchCurve = null;
        MapView.ConfirmedIndexes.Clear(); WaveView.ConfirmedIndexes.Clear();
        AnnotationView.SelectedId = null;
        MapView.CursorSeconds = WaveView.CursorSeconds = AnnotationView.CursorSeconds = 0;
        LoadWorkspace();
        FileLabel.Text = "No audio loaded";
        ToolTip.SetTip(FileLabel, null);
        StatusLabel.Text = "Analysis closed. Original WAV unchanged.";
        RefreshPlayback(); RefreshDocumentView(); UpdateControls();
    }

    /// <summary>
    /// Keeps the path label 44 px narrower than the status area, with a floor of 1 px.
    /// </summary>
    void StatusArea_SizeChanged(object? sender, SizeChangedEventArgs e) =>
        DocumentPathLabel.MaxWidth = Math.Max(1, e.NewSize.Width - 44);

    async void CopyPath_Click(object? sender, RoutedEventArgs e) => await CopyAnalysisPathAsync();

    /// <summary>
    /// Does nothing when there is no saved path or no clipboard. A copy failure only sets the
    /// status.
    /// </summary>
    internal async Task CopyAnalysisPathAsync()
    {
        string? path = Session.FilePath;
        if (path == null || Clipboard == null) return;
        try { await Clipboard.SetTextAsync(path); }
        catch (Exception ex) { StatusLabel.Text = "Could not copy analysis path. " + ex.Message; }
    }

    /// <summary>
    /// Refreshes the buttons, the path row and the title from the session state.
    /// </summary>
    void UpdateDocumentControls()
    {
        bool idle = DocumentIdle;
        bool loaded = Session.Document != null;
        OpenAnalysisButton.IsEnabled = idle;
        SaveButton.IsEnabled = SaveAsButton.IsEnabled = loaded && idle;
        RelinkButton.IsEnabled = CloseAnalysisButton.IsEnabled = loaded && idle;
        DocumentPathRow.IsVisible = Session.FilePath != null;
        CopyPathButton.IsEnabled = Session.FilePath != null;
        // The zoom and fit controls need a recording with a non-zero duration.
        FullClipButton.IsEnabled = TimeZoom.IsEnabled = PitchZoom.IsEnabled = FitPitchesButton.IsEnabled = viewport.Duration > 0;
        DocumentPathLabel.Text = Session.FilePath == null ? "" : "Analysis: " + Session.FilePath;
        ToolTip.SetTip(DocumentPathLabel, Session.FilePath);
        // The title shows the version, the analysis or WAV file name, and " *" while the session
        // is dirty.
        Title = "CYROLIX — v" + AppVersion + (Session.FilePath != null || Session.AudioPath != null ?
            " — " + Path.GetFileName(Session.FilePath ?? Session.AudioPath!) : "") + (Session.Dirty ? " *" : "");
    }

    bool OriginalForeground => LayerChoice.SelectedIndex == 1;

    /// <summary>
    /// Notes can be edited only when idle, with a document loaded, the notes layer in front, no
    /// proposal, the reanalysis panel collapsed, and grid range mode off.
    /// </summary>
    bool CanEditNotes => DocumentIdle && Session.Document != null && !OriginalForeground && proposal == null &&
        !ReanalysisPanel.IsExpanded && !GridRangeMode;

    bool CanAnnotate => DocumentIdle && Session.Document != null && proposal == null;

    /// <summary>
    /// Returns a new array of the selected indexes in ascending order.
    /// </summary>
    int[] SelectedNotes => selectedNoteIndexes.Order().ToArray();

    bool IsGestureActive => MapView.IsDragging || WaveView.IsDragging || AnnotationView.IsDragging || GuitarView.IsDragging;

    /// <summary>
    /// Subscribes the editing handlers to the map, annotation, reanalysis and timeline events. Most
    /// handlers ignore events raised while workspaceUpdating is set.
    /// </summary>
    void InitializeDocumentEditing()
    {
        ConfigureProposalAttention();
        LayerChoice.SelectionChanged += (_, _) => { if (!workspaceUpdating && !refreshingDocument) RefreshDocumentView(); };
        GhostVisible.IsCheckedChanged += (_, _) => { if (!workspaceUpdating) RefreshDocumentView(); };
        MapView.NoteEditRequested += async (action, index, pitch, start, end) =>
            await HandleMapCommandAsync(action, index, pitch, start, end);
        MapView.PitchGestureChanged += UpdateGestureControls;
        MapView.BendEditRequested += async (index, bend) =>
        {
            // Bends are ignored when editing is not allowed. Otherwise the note is selected first
            // and the bend goes through ExecuteEditAsync.
            if (!CanEditNotes) return;
            SelectNote(index, KeyModifiers.None, false);
            await ExecuteEditAsync(remove => NoteEditor.Bend(Session.Current, index, bend.ExcursionSemitones,
                bend.RiseStartSeconds, bend.HoldStartSeconds, bend.HoldEndSeconds, bend.ReturnEndSeconds, remove));
        };
        AnnotationView.CreateRequested += start => CreateAnnotation(start);
        AnnotationView.SelectionRequested += (id, editTitle) =>
        {
            AnnotationView.SelectedId = id;
            FillAnnotationFields();
            if (editTitle)
            {
                // Asking to edit a title opens the tools pane if it is hidden, then expands the
                // annotation panel and focuses the title.
                if (!ToolsPane.IsVisible) Tools_Click(this, new RoutedEventArgs());
                AnnotationPanel.IsExpanded = true;
                FocusAnnotationTitle();
            }
        };
        AnnotationView.ChangeRequested += items =>
        {
            if (CanAnnotate) ApplyEdit(Session.Current with { Annotations = items }, "Annotation updated.");
        };
        ReanalysisPanel.PropertyChanged += (_, e) =>
        {
            // Only expand and collapse changes matter to this handler.
            if (e.Property != Expander.IsExpandedProperty) return;
            if (ReanalysisPanel.IsExpanded) GridDrawLoop.IsChecked = false;
            // On expanding, an empty, reversed or out-of-range span resets to 0 through min(5 s,
            // duration). For example, a 3.2 s recording gives 0–3.2.
            if (ReanalysisPanel.IsExpanded && Session.Document != null &&
                (ReanalysisEnd.Value <= ReanalysisStart.Value || ReanalysisEnd.Value > (decimal)viewport.Duration))
            {
                workspaceUpdating = true;
                ReanalysisStart.Value = 0;
                ReanalysisEnd.Value = (decimal)Math.Min(5, viewport.Duration);
                workspaceUpdating = false;
            }
            UpdateEditingControls();
            UpdateReanalysisControls(ReanalysisPanel.IsExpanded);
            MapView.InvalidateVisual();
        };
        foreach (NumericUpDown box in new[] { ReanalysisStart, ReanalysisEnd })
            box.ValueChanged += (_, _) =>
            {
                if (workspaceUpdating) return;
                // Typing a bound by hand drops the span that came from the pointer or a region
                // choice.
                pointerRange = null;
                UpdateReanalysisControls(true);
            };
        ReanalysisRegion.SelectionChanged += (_, _) =>
        {
            // Choosing a region fills both bounds with handlers held back, then records the region
            // as the pointer range.
            if (workspaceUpdating || ReanalysisRegion.SelectedItem is not RegionChoice region) return;
            workspaceUpdating = true;
            ReanalysisStart.Value = (decimal)region.Start;
            ReanalysisEnd.Value = (decimal)region.End;
            workspaceUpdating = false;
            pointerRange = (region.Start, region.End);
            UpdateReanalysisControls(true);
        };
        ReanalysisProfile.ItemsSource = new[] { "Conservative", "Balanced", "Sensitive" };
        ReanalysisProfile.SelectedItem = "Balanced";
        foreach (TimelineLane lane in new TimelineLane[] { MapView, WaveView })
            lane.RangeEditStarted += () => { if (GridRangeMode) StopGridLoop(); };
        foreach (TimelineLane lane in new TimelineLane[] { MapView, WaveView })
            lane.RangeCommitted += (start, end) =>
            {
                // In grid range mode, a committed range sets the grid loop instead of the
                // reanalysis bounds.
                if (GridRangeMode) { SetGridLoop(start, end); return; }
                workspaceUpdating = true;
                ReanalysisStart.Value = (decimal)start;
                ReanalysisEnd.Value = (decimal)end;
                workspaceUpdating = false;
                pointerRange = (start, end);
                UpdateReanalysisControls(true);
            };
        UpdateEditingControls();
    }
}
