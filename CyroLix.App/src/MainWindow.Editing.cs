/*
 * Loads a saved analysis into the window, relinks or closes its audio, and runs all note edits
 * through one shared path. ApplyDocument stops playback, takes ownership of the prepared WAV, and
 * copies the document's map, grid and view settings into the controls. Edits from buttons,
 * keyboard shortcuts, map gestures, undo and redo each produce an EditState and go through
 * PublishEditAsync. That method records undo snapshots, rebuilds the immutable document record and
 * refreshes the view. The layer choice (Edited, Original or a reanalysis proposal) decides which
 * map is shown and whether editing is allowed. Synth playback is torn down before any map change
 * and rebuilt afterwards at the same cursor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyroLix.Engine;
using Microsoft.Win32;

namespace CyroLix.App;

public partial class MainWindow
{
    /// <summary>
    /// Replaces the whole window state with a loaded analysis; input may be null, in which case
    /// there are no samples and no playback, and only the time label shows the cursor. Both flags
    /// stay set for the whole method and are cleared in finally even if a step throws.
    /// </summary>
    void ApplyDocument(AnalysisDocument loaded, string? path, string? wav, PreparedWav? input)
    {
        restoringDocument = true;
        resettingGrid = true;
        try
        {
            // Playback and any synth are stopped before the old prepared WAV is disposed; from
            // here on the window owns input.
            Pause(); media.Close(); mediaReady = false; DeleteSynth(); SetOriginalMode();
            prepared?.Dispose(); prepared = input; document = loaded; documentPath = path; originalWavPath = wav;
            documentDirty = false; originalAudioHash = loaded.Audio.Sha256; audioPath = input?.AnalysisPath;
            // The shown map is the document's EffectiveMap (the edited map), not the original
            // revision.
            info = new WavInfo(loaded.Audio.SampleRate, loaded.Audio.DurationSeconds); map = loaded.EffectiveMap;
            MapView.Map = WaveView.Map = map;
            WaveView.Samples = input?.Samples ?? Array.Empty<float>();
            MapView.Duration = WaveView.Duration = map.DurationSeconds;
            WaveView.SelectedIndex = MapView.SelectedIndex = -1;
            // These rows are temporary: ResetEditing below calls RefreshEditingView, which
            // rebuilds them with layer and confirmation status.
            NotesGrid.ItemsSource = map.Notes.Select((n, i) => new NoteRow(i, n.Name, n.StartSeconds, n.EndSeconds, n.Uncertain ? "Uncertain" : "—")).ToArray();
            musicalGrid = loaded.Grid;
            GridBpm.Text = musicalGrid.Bpm.ToString(CultureInfo.InvariantCulture);
            GridNumerator.Text = musicalGrid.Numerator.ToString();
            // The denominator is matched by item Content text and the resolution by item Tag; if
            // nothing matches, the previous selection stays.
            foreach (ComboBoxItem item in GridDenominator.Items)
                if (item.Content.ToString() == musicalGrid.Denominator.ToString()) GridDenominator.SelectedItem = item;
            foreach (ComboBoxItem item in GridResolution.Items)
                if (item.Tag.ToString() == musicalGrid.Resolution.ToString()) GridResolution.SelectedItem = item;
            GridOrigin.Text = musicalGrid.OriginSeconds.ToString(CultureInfo.InvariantCulture);
            var view = loaded.View; GridVisible.IsChecked = view.GridVisible; PitchLinesVisible.IsChecked = view.PitchLinesVisible; UncertainRegionsVisible.IsChecked = view.UncertainRegionsVisible;
            MapView.ShowPitchLines = view.PitchLinesVisible; MapView.ShowUncertainRegions = view.UncertainRegionsVisible;
            ZoomSlider.Value = view.Zoom; PitchZoom.Value = view.PitchZoom; pitchManual = view.PitchManual;
            // The range checkbox is cleared before the bounds are written and set from the view
            // only afterwards, so it is turned on only once the saved bounds are in place.
            RangeEnabled.IsChecked = false; RangeStart.Text = view.RangeStart.ToString(CultureInfo.InvariantCulture);
            RangeEnd.Text = view.RangeEnd.ToString(CultureInfo.InvariantCulture); RangeEnabled.IsChecked = view.RangeEnabled;
            MapView.CursorSeconds = WaveView.CursorSeconds = AnnotationView.CursorSeconds = view.CursorSeconds;
            FileLabel.Text = Path.GetFileName(path); FileLabel.ToolTip = path + "\nOriginal WAV: " + wav;
            DetailLabel.Text = "Saved analysis. Original audio is unchanged.";
            ResizeMap(); ResizePitch(); RefreshGrid(); GridHint.Text = "Saved grid settings · no quantization"; GridHint.Foreground = Brushes.LightSlateGray;
            // Without prepared audio, only the media position and time label are set, and no
            // playback is opened.
            if (input != null) OpenPlayback(input.AnalysisPath, view.CursorSeconds); else { media.Position = TimeSpan.FromSeconds(view.CursorSeconds); TimeLabel.Text = $"{view.CursorSeconds:0.000} / {map.DurationSeconds:0.000} s"; }
            ResetEditing();
            // Selection is restored after ResetEditing, because RefreshEditingView clears the
            // selection with SelectNote(-1).
            if (view.SelectedNote >= 0) SelectNote(view.SelectedNote);
            // Scroll offsets are deferred to the dispatcher so they land after the resize calls
            // above have taken effect. The ReferenceEquals check drops them if another document
            // was applied in the meantime.
            Dispatcher.BeginInvoke(new Action(() => { if (!ReferenceEquals(document, loaded)) return; MapScroll.ScrollToHorizontalOffset(view.HorizontalOffset); PitchScroll.ScrollToVerticalOffset(view.VerticalOffset); }));
        }
        finally { resettingGrid = false; restoringDocument = false; }
    }
    /// <summary>
    /// Accepts a new WAV only if its SHA-256 matches the recorded hash (compared
    /// case-insensitively); hashing and opening run on the thread pool.
    /// </summary>
    async void RelinkAudio_Click(object sender, RoutedEventArgs e)
    {
        if (document == null || documentBusy) return;
        var dialog = new OpenFileDialog { Filter = "Original WAV (*.wav)|*.wav", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        documentBusy = true; UpdateButtons(); PreparedWav? input = null;
        try
        {
            // The document is captured so the background lambda compares against the document that
            // was current when the dialog closed.
            var snapshot = document;
            input = await Task.Run(() =>
            {
                if (!AnalysisDocumentStore.HashAudio(dialog.FileName).Equals(snapshot.Audio.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This WAV does not match the original recording. Open it as a new WAV analysis instead.");
                return PreparedWav.Open(dialog.FileName);
            });
            // input is nulled once prepared owns it so finally does not dispose it; if hashing or
            // opening fails, finally disposes whatever was opened.
            double position = MapView.CursorSeconds; Pause(); media.Close(); DeleteSynth(); SetOriginalMode(); prepared?.Dispose(); prepared = input; input = null;
            originalWavPath = dialog.FileName; audioPath = prepared.AnalysisPath; WaveView.Samples = prepared.Samples;
            // Only Audio.Path changes; the document is marked dirty, so the new location persists
            // only after a save.
            document = document with { Audio = document.Audio with { Path = originalWavPath } };
            OpenPlayback(audioPath, position); MarkDocumentDirty(); ShowStatus("Original WAV relinked and verified. Save the analysis to keep its new location.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { ShowStatus("WAV could not be relinked. " + ex.Message, true); }
        finally { input?.Dispose(); documentBusy = false; UpdateButtons(); }
    }
    /// <summary>
    /// Clears every document, audio and view field back to the empty state, after the replacement
    /// confirmation succeeds.
    /// </summary>
    async void CloseAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmDocumentReplacementAsync()) return;
        Pause(); media.Close(); mediaReady = false; DeleteSynth(); prepared?.Dispose(); prepared = null; document = null; documentPath = originalWavPath = audioPath = originalAudioHash = null; documentDirty = false; info = null; map = null;
        MapView.Map = WaveView.Map = null; WaveView.Samples = Array.Empty<float>(); NotesGrid.ItemsSource = null; MapView.Duration = WaveView.Duration = 0; MapView.SelectedIndex = WaveView.SelectedIndex = -1; MapView.CursorSeconds = WaveView.CursorSeconds = 0;
        FileLabel.Text = "No audio loaded"; FileLabel.ToolTip = null; TimeLabel.Text = "0.000 / 0.000 s"; RangeEnabled.IsChecked = false; RangeStart.Text = RangeEnd.Text = "0"; DetailLabel.Text = "Select a note after analysis to inspect its timing and bend estimate.";
        ResetGrid(); ResetEditing(); UpdateButtons(); ShowStatus("Analysis closed. Original WAV unchanged.", false);
    }
    /// <summary>
    /// Layer index 1 is the Original layer; a null LayerChoice counts as not Original.
    /// </summary>
    bool OriginalForeground => LayerChoice?.SelectedIndex == 1;
    /// <summary>
    /// Priority: proposal first, then the first revision's map when Original is in front, otherwise
    /// the edited map.
    /// </summary>
    NoteMap? ActiveMap => ProposalForeground ? reanalysisProposal!.Map : OriginalForeground ? document?.Revisions[0].Map : map;
    /// <summary>
    /// Snapshot of the current edit state used as input to NoteEditor and as an undo/redo entry; it
    /// requires both map and document to be non-null.
    /// </summary>
    EditState CurrentEdit => new(map!, document!.EffectiveNoteIds, document.ManualEdits) { Annotations = document.Annotations, Revisions = document.Revisions, Confirmations = document.Confirmations };
    /// <summary>
    /// With Original in front, undo is allowed only if the top entry keeps the current map, i.e. a
    /// map-preserving step such as an annotation or confirmation change.
    /// </summary>
    bool CanUndo => CanAnnotate && undoEdits.Count > 0 && (!OriginalForeground || ReferenceEquals(undoEdits[^1].Map, map));
    bool CanRedo => CanAnnotate && redoEdits.Count > 0 && (!OriginalForeground || ReferenceEquals(redoEdits[^1].Map, map));
    /// <summary>
    /// Editing needs an Edited layer with no proposal and no running document, analysis, open or
    /// synth work.
    /// </summary>
    bool CanEdit => reanalysisProposal == null && document != null && !OriginalForeground && !documentBusy && analysisCancellation == null && openCancellation == null && !synthBusy;
    /// <summary>
    /// Indexes are sorted ascending regardless of the order in which rows were selected.
    /// </summary>
    int[] SelectedNotes => NotesGrid.SelectedItems.OfType<NoteRow>().Select(n => n.Index).Order().ToArray();
    void ResetEditing()
    {
        ResetReanalysis();
        // changingLayers is held while LayerChoice is set so Layer_Changed returns early instead
        // of rebuilding playback.
        undoEdits.Clear(); redoEdits.Clear(); changingLayers = true;
        LayerChoice.SelectedIndex = document?.View.OriginalForeground == true ? 1 : 0;
        // Without a document, ghost defaults to visible and the new-note duration to 0.25 s.
        GhostVisible.IsChecked = document?.View.ShowGhost ?? true; newNoteDuration = document?.View.NewNoteDurationSeconds ?? .25; AnnotationView.SelectedId = null; changingLayers = false;
        RefreshEditingView();
    }
    void RefreshEditingView()
    {
        MapView.FinishBendDrag(false); MapView.DraftBend = null;
        var active = ActiveMap; MapView.Map = WaveView.Map = active;
        // The measured pitch curve follows the layer in front: proposal, original revision, or the
        // detected baseline of the document.
        MapView.MeasuredPitchCurve = ProposalForeground ? reanalysisProposal!.Map.PitchCurve : OriginalForeground ? document?.Revisions[0].Map.PitchCurve : document == null ? null : DetectedBaseline.From(document).Map.PitchCurve;
        MapView.GhostMap = GhostVisible.IsChecked == true && document != null ? ComparisonGhost : null;
        // Confirmations are stored by note id; each id is mapped to its index in EffectiveNoteIds,
        // and ids no longer present (index -1) are dropped. They are shown only on the Edited
        // layer.
        MapView.ConfirmedIndexes = document != null && !OriginalForeground && !ProposalForeground ? document.Confirmations.Select(c => Array.IndexOf(document.EffectiveNoteIds, c.NoteId)).Where(i => i >= 0).ToArray() : Array.Empty<int>();
        WaveView.ConfirmedIndexes = MapView.ConfirmedIndexes;
        var baseline = document == null ? null : DetectedBaseline.From(document);
        MapView.SelectedIndexes = Array.Empty<int>(); SelectNote(-1);
        // The status text combines layer state with a suffix, e.g. "Edited · Manually confirmed";
        // a confirmation suffix takes precedence over Uncertain.
        NotesGrid.ItemsSource = active?.Notes.Select((n, i) => new NoteRow(i, n.Name, n.StartSeconds, n.EndSeconds, (ProposalForeground ? "Proposal" : OriginalForeground ? "Original" : document != null && baseline!.IsEdited(map!, document.EffectiveNoteIds, i) ? "Edited" : "Detected") + (MapView.ConfirmedIndexes.Contains(i) ? " · Manually confirmed" : n.Uncertain ? " · Uncertain" : ""))).ToArray();
        LayerHint.Text = ProposalForeground ? "Proposal preview · read-only · MIDI: Current" : reanalysisProposal != null ? "Current preview · read-only · MIDI: Current" : OriginalForeground ? "Original is read-only · Synth: Original · MIDI: Edited" : "Edited is active · Synth and MIDI: Edited";
        RefreshAnnotations(); ResizePitch(); MapView.InvalidateVisual(); Rulers?.InvalidateVisual(); WaveView.InvalidateVisual(); UpdateButtons();
    }
    async void Layer_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || changingLayers || document == null) return;
        // If the displayed map is unchanged (for example only the ghost toggle moved), only
        // redraws happen and playback is left running.
        if (ReferenceEquals(MapView.Map, ActiveMap))
        {
            MapView.GhostMap = GhostVisible.IsChecked == true ? ComparisonGhost : null;
            ResizePitch(); MapView.InvalidateVisual(); Rulers.InvalidateVisual();
            return;
        }
        double position = MapView.CursorSeconds;
        double horizontal = MapScroll.HorizontalOffset;
        bool wasPlaying = playing; bool synthMode = PlaybackMode.SelectedIndex == 1; double? target = segmentEnd;
        // Synth playback is torn down before the layer switch and rebuilt afterwards at the same
        // cursor, play state and segment end.
        if (synthMode) { Pause(); media.Close(); mediaReady = false; DeleteSynth(); }
        // RefreshEditingView resets the scroll content, so the horizontal offset saved above is
        // reapplied next.
        RefreshEditingView();
        MapScroll.ScrollToHorizontalOffset(horizontal);
        if (synthMode) await PreparePlaybackAsync(position, wasPlaying, target);
    }
    void UpdateEditButtons()
    {
        if (EditPanel == null) return;
        EditPanel.IsEnabled = CanEdit; MapView.ResizeNotesEnabled = CanEdit;
        UpdateExpressionControls();
        // idle mirrors the background-work part of CanEdit; layer switching is also blocked while
        // a proposal exists.
        bool idle = !documentBusy && analysisCancellation == null && openCancellation == null && !synthBusy;
        LayerChoice.IsEnabled = document != null && idle && reanalysisProposal == null;
        GhostVisible.IsEnabled = document != null && idle;
        UndoButton.IsEnabled = CanUndo; RedoButton.IsEnabled = CanRedo;
        AnnotationUndo.IsEnabled = CanUndo; AnnotationRedo.IsEnabled = CanRedo;
        if (AnnotationView != null) { AnnotationView.CanEdit = CanAnnotate; AnnotationPanel.IsEnabled = CanAnnotate; }
    }
    void FillEditFields(NoteInterval n)
    {
        // The split time defaults to the note midpoint, e.g. 1.0–2.0 s gives 1.5 s.
        editPitch = n.Pitch; editStart = n.StartSeconds; editEnd = n.EndSeconds; editSplitTime = (n.StartSeconds + n.EndSeconds) / 2;
    }
    /// <summary>
    /// Single entry point for every edit; recordUndo is false only for undo and redo, which manage
    /// both stacks themselves.
    /// </summary>
    async Task PublishEditAsync(EditState result, string message, bool recordUndo = true)
    {
        if (document == null) return;
        // Selected ids are read before the document changes, because the grid indexes still refer
        // to the old ids of the layer in front: Revisions[0] with Original in front, else
        // EffectiveNoteIds. Undo, redo and map-preserving edits keep the current
        // selection. A map-changing edit selects the last edit's result notes, or nothing if there
        // are no edits.
        string[] selectedIds = !recordUndo || ReferenceEquals(result.Map, map) ? SelectedNotes.Select(i => (OriginalForeground ? document!.Revisions[0].NoteIds : document!.EffectiveNoteIds)[i]).ToArray() : result.Edits.LastOrDefault()?.ResultNoteIds ?? Array.Empty<string>();
        if (recordUndo)
        {
            // The pre-edit snapshot is pushed, the stack is capped at 100 by dropping the oldest
            // entry, and any new edit clears redo.
            undoEdits.Add(CurrentEdit);
            if (undoEdits.Count > 100) undoEdits.RemoveAt(0);
            redoEdits.Clear();
        }
        // Map-preserving path: only annotations, revisions and confirmations change, and playback
        // is not touched.
        if (ReferenceEquals(result.Map, map))
        {
            // Confirmations are compared element by element; only a change needs a full view
            // refresh, which clears the selection, so the rows are reselected by id.
            bool confirmationsChanged = !document!.Confirmations.AsSpan().SequenceEqual(result.Confirmations);
            document = document with { Annotations = result.Annotations, Revisions = result.Revisions ?? document.Revisions, Confirmations = result.Confirmations };
            if (confirmationsChanged)
            {
                RefreshEditingView();
                if (NotesGrid.ItemsSource is NoteRow[] restoredRows)
                    foreach (NoteRow row in restoredRows.Where(r => selectedIds.AsSpan().Contains((OriginalForeground ? document.Revisions[0].NoteIds : document.EffectiveNoteIds)[r.Index]))) NotesGrid.SelectedItems.Add(row);
            }
            else { RefreshAnnotations(); }
            MarkDocumentDirty(); UpdateButtons(); ShowStatus(message, false); return;
        }
        double position = MapView.CursorSeconds; bool wasPlaying = playing; bool synthMode = PlaybackMode.SelectedIndex == 1; double? target = segmentEnd;
        if (synthMode) { Pause(); media.Close(); mediaReady = false; DeleteSynth(); }
        map = result.Map;
        // The fretboard is reconciled against the new map and note ids so it stays consistent with
        // the edited notes.
        document = document! with { EffectiveMap = result.Map, EffectiveNoteIds = result.NoteIds, ManualEdits = result.Edits, Confirmations = result.Confirmations, Annotations = result.Annotations, Revisions = result.Revisions ?? document.Revisions, Fretboard = FretboardEditor.Reconcile(document.Fretboard, result.Map, result.NoteIds) };
        RefreshEditingView();
        MarkDocumentDirty();
        // Rows are reselected by matching their new note id against the ids chosen before the
        // change.
        if (NotesGrid.ItemsSource is NoteRow[] rows)
            foreach (NoteRow row in rows.Where(row => selectedIds.AsSpan().Contains(result.NoteIds[row.Index]))) NotesGrid.SelectedItems.Add(row);
        if (synthMode) await PreparePlaybackAsync(position, wasPlaying, target);
        ShowStatus(message + " Original and WAV unchanged. MIDI exports Edited.", false);
    }
    async void EditCommand_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit || sender is not Button button) return;
        try
        {
            var selection = SelectedNotes; string action = button.Tag?.ToString() ?? "";
            // Apply builds a fresh command for each attempt, so the retry with removeBends does
            // not reuse a command modified through ref.
            EditState Apply(bool removeBends) { EditCommand command = new(action, selection); return ApplyEditCommand(removeBends, ref command); }
            if (action == "merge")
            {
                // A merge needs at least two notes. The included gaps are summed between
                // neighbours, e.g. notes 0–1, 1.2–2 and 2.1–3 s give 0.2 + 0.1 = 0.3 s.
                if (selection.Length < 2) throw new InvalidDataException("Select consecutive notes with Ctrl/Shift in the table.");
                var selectedNotes = selection.Select(i => map!.Notes[i]).ToArray();
                double gaps = selectedNotes.Zip(selectedNotes.Skip(1), (a, b) => b.StartSeconds - a.EndSeconds).Sum();
                if (MessageBox.Show(this, $"Merge {selection.Length} notes to MIDI {RequireEditPitch()}?\nInterval: {selectedNotes[0].StartSeconds:0.###}–{selectedNotes[^1].EndSeconds:0.###} s.\nIncluded gaps: {gaps:0.###} s. One Undo restores all notes.", "Merge Edited notes", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            }
            EditState result;
            // The first try keeps bend estimates; if the editor requires confirmation, the user is
            // asked and the edit is retried with bends removed.
            try { result = Apply(false); }
            catch (BendConfirmationRequiredException ex)
            {
                if (MessageBox.Show(this, ex.Message, "Edited bend estimates", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                result = Apply(true);
            }
            await PublishEditAsync(result, action + " applied.");
        }
        catch (InvalidDataException ex) { ShowStatus("Edit rejected. " + ex.Message, true); }
    }
    /// <summary>
    /// Sets the split point for later split commands to the current cursor.
    /// </summary>
    void SplitCursor_Click(object sender, RoutedEventArgs e) => editSplitTime = MapView.CursorSeconds;
    bool HandleEditShortcut(Key key, ModifierKeys modifiers)
    {
        if (!CanEdit) return false;
        string? action = (key, modifiers) switch
        {
            (Key.Up, ModifierKeys.None) => "up",
            (Key.Down, ModifierKeys.None) => "down",
            (Key.Up, ModifierKeys.Control) => "octaveUp",
            (Key.Down, ModifierKeys.Control) => "octaveDown",
            (Key.S, ModifierKeys.None) => "splitMiddle",
            (Key.J, ModifierKeys.None) => "merge",
            (Key.Delete, ModifierKeys.None) => "delete",
            _ => null
        };
        if (action == null) return false;
        // Shortcuts reuse the click handler through a throwaway button carrying the action tag.
        // The key counts as handled as soon as the edit is started, not when it finishes.
        EditCommand_Click(new Button { Tag = action }, new RoutedEventArgs());
        return true;
    }
    async void ResizeNoteBoundary(int index, double start, double end)
    {
        if (!CanEdit) return;
        try
        {
            EditState result;
            // Same confirm-and-retry pattern as EditCommand_Click; CurrentEdit is read again for
            // the retry.
            try { result = NoteEditor.Bounds(CurrentEdit, index, start, end); }
            catch (BendConfirmationRequiredException needsConfirm)
            {
                if (MessageBox.Show(this, needsConfirm.Message, "Edited bend estimates", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                result = NoteEditor.Bounds(CurrentEdit, index, start, end, true);
            }
            await PublishEditAsync(result, "Note edge resized.");
        }
        catch (InvalidDataException ex) { ShowStatus("Resize rejected. " + ex.Message, true); }
    }
    async void CreateNoteAt(int pitch, double start)
    {
        if (!CanEdit) return;
        try
        {
            // The duration must be finite, above 0 and at most 40 seconds.
            if (!double.IsFinite(newNoteDuration) || newNoteDuration <= 0 || newNoteDuration > 40) throw new InvalidDataException("Choose a new-note duration above0 and no greater than40 seconds from the map context menu.");
            await PublishEditAsync(NoteEditor.CreateInGap(CurrentEdit, pitch, start, newNoteDuration), "Note created by double-click.");
        }
        catch (InvalidDataException ex) { ShowStatus("Create rejected. " + ex.Message, true); }
    }
    async void DeleteNoteAt(int index)
    {
        if (!CanEdit) return;
        try
        {
            // Deletes only the double-clicked note, ignoring any table selection.
            await PublishEditAsync(NoteEditor.Delete(CurrentEdit, new[] { index }), "Note deleted by double-click.");
        }
        catch (InvalidDataException ex) { ShowStatus("Delete rejected. " + ex.Message, true); }
    }
    async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUndo) return;
        // Pops the last snapshot, pushes the present state onto redo, and publishes without
        // recording a new undo entry.
        var previous = undoEdits[^1];
        undoEdits.RemoveAt(undoEdits.Count - 1);
        redoEdits.Add(CurrentEdit);
        await PublishEditAsync(previous, "Undo applied.", false);
    }
    async void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (!CanRedo) return;
        // Mirror of undo: pops redo, pushes the present state onto undo, and publishes without
        // clearing redo.
        var next = redoEdits[^1];
        redoEdits.RemoveAt(redoEdits.Count - 1);
        undoEdits.Add(CurrentEdit);
        await PublishEditAsync(next, "Redo applied.", false);
    }
}
