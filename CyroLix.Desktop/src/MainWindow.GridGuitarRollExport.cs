/*
 * Manages three parts of the main window: a loop range that grid detection fits against, the
 * guitar roll panel, and the export range that MIDI export reads. Detect checks the loop and the
 * manual grid settings, then asks GridDetection.FitLoop for a fit. The result is stored as
 * gridProposal and previewed on both lanes, and Apply copies it into the grid controls. The flags
 * workspaceUpdating, exportUpdating and updatingGuitar are set around code-driven writes to
 * controls so that their change handlers skip user-edit side effects. MIDI export turns the
 * effective map inside the validated range into bytes and writes them to a temporary file that is
 * then moved over the target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyroLix.Engine;
using System;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MiniAudioEx;
using MiniAudioEx.Core.StandardAPI;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    private void InitializeGridDetection()
    {
        // Collapsing the grid panel unchecks the draw-loop toggle, which runs the IsCheckedChanged
        // handler registered below.
        GridPanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == Expander.IsExpandedProperty && !GridPanel.IsExpanded)
                GridDrawLoop.IsChecked = false;
        };
        // Index 0 means fixed BPM; GridDetect_Click and GridProposalIsCurrent both test
        // SelectedIndex == 0 to get the fixedBpm flag.
        GridDetectMode.ItemsSource = new[] { "Fixed BPM", "Fixed time signature" };
        GridDetectMode.SelectedIndex = 0;
        GridDetectMode.SelectionChanged += (_, _) => ClearGridProposal();
        // In range mode the reanalysis panel is collapsed; otherwise any playing grid loop is
        // stopped. Either way a pending proposal is dropped, because the loop it was fitted to no
        // longer applies.
        GridDrawLoop.IsCheckedChanged += (_, _) =>
        {
            if (GridRangeMode) ReanalysisPanel.IsExpanded = false;
            else StopGridLoop();
            ClearGridProposal();
            UpdateEditingControls();
        };
        foreach (var item in new[] { GridLoopStart, GridLoopEnd })
            item.ValueChanged += (_, _) => { if (!workspaceUpdating) { StopGridLoop(); ClearGridProposal(); UpdateReanalysisControls(); } };
    }

    private bool TryGridLoop(out double start, out double end)
    {
        // An empty spin box becomes -1, which fails start >= 0. For example, start 2 and end 1.5
        // is rejected, while an end exactly equal to viewport.Duration is accepted.
        start = (double)(GridLoopStart.Value ?? -1M);
        end = (double)(GridLoopEnd.Value ?? -1M);
        return start >= 0 && end > start && end <= viewport.Duration;
    }

    private void SetGridLoop(double start, double end)
    {
        // The flag keeps the ValueChanged handlers above from running; the proposal is cleared and
        // the controls are refreshed explicitly afterwards instead.
        workspaceUpdating = true;
        GridLoopStart.Value = (decimal)start;
        GridLoopEnd.Value = (decimal)end;
        workspaceUpdating = false;
        ClearGridProposal();
        UpdateReanalysisControls();
    }

    private void RefreshGridLoop()
    {
        var id = Session.Document?.Id;
        // The loop is reset only when the document id changes, including to or from no document.
        // The same document keeps its loop, and only the maximums are refreshed.
        if (gridRangeDocumentId != id)
        {
            StopGridLoop();
            gridRangeDocumentId = id;
            workspaceUpdating = true;
            GridLoopStart.Value = GridLoopEnd.Value = null;
            workspaceUpdating = false;
            ClearGridProposal();
        }
        GridLoopStart.Maximum = GridLoopEnd.Maximum = (decimal)viewport.Duration;
        // Drops a pending proposal if the refresh left it out of date, for example after the map
        // instance was replaced.
        InvalidateGridProposal();
        UpdateGridLoopButton();
    }

    private MusicalGrid? GridDetectionInput()
    {
        // Returns null for a fractional numerator such as 3.5 or for any empty control. The manual
        // grid always has origin 0, because detection supplies the origin.
        if (GridNumerator.Value is not { } numerator || numerator != decimal.Truncate(numerator)
            || GridDenominator.SelectedItem is not int denominator
            || GridBpm.Value is not { } bpm
            || GridResolution.SelectedItem is not int resolution)
            return null;
        return new MusicalGrid((double)bpm, (int)numerator, denominator, 0, resolution);
    }

    /// <summary>
    /// A proposal counts only while every input that produced it is unchanged. The map is compared
    /// by reference, so any replacement of the map invalidates it. The loop start is compared with
    /// the fitted grid's origin, because the proposal keeps no separate start, and both bounds must
    /// match exactly.
    /// </summary>
    private bool GridProposalIsCurrent(GridProposal pending) =>
        GridRangeMode
        && DocumentIdle
        && Session.Document?.Id == pending.DocumentId
        && ReferenceEquals(pending.Map, MapView.Map)
        && pending.Manual == GridDetectionInput()
        && pending.FixedBpm == (GridDetectMode.SelectedIndex == 0)
        && TryGridLoop(out var start, out var end)
        && start == pending.Fit.OriginSeconds
        && end == pending.End;

    private void ClearGridProposal(string? message = null)
    {
        // Clearing also removes the preview grid from both lanes and repaints them, so no stale
        // overlay remains.
        gridProposal = null;
        GridDetectMessage.Text = message ?? "";
        GridProposalActions.IsVisible = false;
        foreach (var lane in new TimelineLane[] { MapView, WaveView })
        {
            lane.GridPreview = null;
            lane.InvalidateVisual();
        }
    }

    private void InvalidateGridProposal()
    {
        // Called from RefreshGridLoop, so a proposal disappears with a message as soon as its
        // inputs drift.
        if (gridProposal is { } pending && !GridProposalIsCurrent(pending))
            ClearGridProposal("Loop or settings changed. Run Detect again.");
    }

    private void GridDetect_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing first means a failed attempt never leaves the previous proposal's preview on
        // screen. Detection is also refused while another proposal is pending.
        ClearGridProposal();
        if (!GridRangeMode || !DocumentIdle || proposal is not null
            || Session.Document is not { } document || MapView.Map is not { } map
            || !TryGridLoop(out var start, out var end))
        { ClearGridProposal("Draw a loop or enter its start and end first."); return; }
        var manual = GridDetectionInput();
        if (manual is null) { ClearGridProposal("Set a valid BPM and time signature first."); return; }
        var fixedBpm = GridDetectMode.SelectedIndex == 0;
        // FitLoop returns null when no fit is found; the current grid settings are not touched in
        // that case.
        if (GridDetection.FitLoop(start, end, manual, fixedBpm, map.Notes) is not { } fit)
        { ClearGridProposal("No clear fit. The grid was kept as is."); return; }
        var grid = fit.Grid;
        // Only the loop end is stored; the start is carried as the fitted grid's OriginSeconds,
        // which GridProposalIsCurrent relies on.
        gridProposal = new GridProposal(document.Id, map, end, manual, fixedBpm, grid);
        GridDetectMessage.Text = $"Proposed: {grid.Bpm:0.##} BPM · {grid.Numerator}/{grid.Denominator} · " +
            $"Bar 1 at {grid.OriginSeconds:0.###} s · Resolution 1/{grid.Resolution}";
        // When fit.Aligned is false, a second line explains that the resolution follows the
        // proposed meter.
        if (!fit.Aligned) GridDetectMessage.Text += "\nNote starts vary; resolution follows the proposed meter.";
        GridProposalActions.IsVisible = true;
        foreach (var lane in new TimelineLane[] { MapView, WaveView }) { lane.GridPreview = grid; lane.InvalidateVisual(); }
    }

    private void GridApply_Click(object? sender, RoutedEventArgs e)
    {
        // Apply re-checks currency, so a proposal made stale by edits since Detect is never
        // written.
        if (gridProposal is not { } pending || !GridProposalIsCurrent(pending))
        { ClearGridProposal("Run Detect again before applying."); return; }
        var grid = pending.Fit;
        // All grid controls are written under workspaceUpdating, with finally resetting the flag
        // even if a setter throws. UpdateGrid then runs once with the complete new values.
        workspaceUpdating = true;
        try
        {
            GridBpm.Value = (decimal)grid.Bpm;
            GridNumerator.Value = grid.Numerator;
            GridDenominator.SelectedItem = grid.Denominator;
            GridResolution.SelectedItem = grid.Resolution;
            GridOrigin.Value = (decimal)grid.OriginSeconds;
            ShowGrid.IsChecked = true;
        }
        finally { workspaceUpdating = false; }
        ClearGridProposal();
        UpdateGrid();
    }

    private void GridDiscard_Click(object? sender, RoutedEventArgs e) => ClearGridProposal();

    /// <summary>
    /// Needs at least 1 ms of playable audio, with the end clamped to the playback length. Example:
    /// a loop of 10–12 s on a 10.0005 s track gives min(12, 10.0005) − 10 = 0.0005, so it cannot
    /// play.
    /// </summary>
    private bool CanPlayGridLoop(out double start, out double end)
    {
        if (TryGridLoop(out start, out end) && GridRangeMode && DocumentIdle
            && playback is { } current)
            return Math.Min(end, current.Duration) - start >= .001;
        return false;
    }

    private void UpdateGridLoopButton()
    {
        // The button stays enabled while the loop plays, so it can always stop it even after the
        // loop conditions stop holding.
        GridPlayLoopButton.IsEnabled = gridLoopPlaying || CanPlayGridLoop(out _, out _);
        GridPlayLoopButton.Content = gridLoopPlaying ? "Stop loop" : "Play loop";
    }

    private void StopGridLoop()
    {
        // Does nothing when no grid loop is playing; otherwise it pauses, clears the loop and
        // refreshes. Any exception turns playback off through DisablePlayback.
        if (!gridLoopPlaying) return;
        gridLoopPlaying = false;
        try
        {
            playback?.Pause();
            playback?.ClearLoop();
            RefreshPlayback();
        }
        catch (Exception) { DisablePlayback(); }
    }

    private void GridPlayLoop_Click(object? sender, RoutedEventArgs e)
    {
        if (gridLoopPlaying) { StopGridLoop(); return; }
        if (!CanPlayGridLoop(out var start, out var end) || playback is not { } current) return;
        try
        {
            // Clears range-play state (segmentEnd) and spaceReturn before starting the loop.
            segmentEnd = null;
            spaceReturn = false;
            current.PlayLoop(start, end);
            gridLoopPlaying = true;
            RefreshPlayback();
        }
        catch (Exception) { DisablePlayback(); }
    }
    /// <summary>
    /// Chooses the note id list of the layer in the foreground: the proposal's ids, revision 0 for
    /// the original, or the effective ids. It is empty when no document is open.
    /// </summary>
    private string[] VisibleNoteIds => Session.Document is { } d
        ? ProposalForeground ? proposal!.NoteIds : OriginalForeground ? d.Revisions[0].NoteIds : d.EffectiveNoteIds
        : [];

    private void InitializeGuitarRoll()
    {
        GuitarView.Viewport = viewport;
        InstrumentChoice.ItemsSource = FretboardEditor.Presets.Select(p => p.Name).ToArray();
        // updatingGuitar suppresses the SelectionChanged handler, so the initial selection does
        // not call ChangeInstrument.
        updatingGuitar = true; InstrumentChoice.SelectedIndex = 0; updatingGuitar = false;
        GuitarView.NoteSelected += index =>
        {
            // A plain click on a note that is already selected keeps the whole selection and makes
            // that note the focus; any other click selects normally with the modifiers.
            if (GuitarView.SelectionModifiers == 0 && selectedNoteIndexes.Contains(index)) SetNoteSelection(selectedNoteIndexes, index);
            else SelectNote(index, GuitarView.SelectionModifiers);
        };
        GuitarView.SeekRequested += Seek;
        GuitarView.Feedback += text => StatusLabel.Text = text;
        GuitarView.GestureChanged += UpdateGestureControls;
        // FretboardEditor reports edits it refuses with InvalidDataException; the message goes to
        // the status bar and no edit is applied.
        GuitarView.StringChangeRequested += (index,target) => { if (!CanEditNotes) return; try { ApplyEdit(FretboardEditor.MoveStrings(Session.Current,SelectedNotes,index,target),"Strings assigned; pitch and timing unchanged."); }
            catch (InvalidDataException ex) { StatusLabel.Text = ex.Message; } };
        InstrumentChoice.SelectionChanged += (_, _) => { if (updatingGuitar || !CanEditNotes || InstrumentChoice.SelectedIndex < 0) return;
            try { ApplyEdit(FretboardEditor.ChangeInstrument(Session.Current,FretboardEditor.Presets[InstrumentChoice.SelectedIndex].Id),"Instrument changed."); }
            catch (InvalidDataException ex) { StatusLabel.Text = ex.Message; UpdateGuitarControls(); } };
        // The sizes are 176 or 236 px. A hidden roll only remembers the height, and
        // ApplyGuitarVisibility uses it when the roll is shown.
        GuitarSize.SelectionChanged += (_, _) => { if (updatingGuitar) return; expandedGuitarHeight = GuitarSize.SelectedIndex == 0 ? 176 : 236;
            if (GuitarView.IsVisible) TimelineGrid.RowDefinitions[3].Height = new GridLength(expandedGuitarHeight); };
        GuitarPanel.SizeChanged += (_, _) => GuitarHint.IsVisible = GuitarPanel.Bounds.Width > 950;
        // Subtracts 334 px of other rows and spacing, with a floor of 164. Example: a 600 px grid
        // gives 266; a 400 px grid gives 66, which is raised to 164.
        TimelineGrid.SizeChanged += (_, _) => TimelineGrid.RowDefinitions[3].MaxHeight = Math.Max(164,TimelineGrid.Bounds.Height-34-70-30-10-190);
        // Example: a client height of 950 gives 100; anything below 898 gives 48 and anything
        // above 1000 gives 150.
        SizeChanged += (_, _) => NotesGrid.Height = Math.Clamp(ClientSize.Height - 850, 48, 150);
        TimelineGrid.RowDefinitions[3].MinHeight = 164;
        ToolTip.SetTip(NotesToggle, "Expand detected notes");
    }

    private void RefreshGuitarView()
    {
        var document = Session.Document;
        if (document is null) { GuitarView.SetDocument(null, null, []); return; }
        var map = MapView.Map;
        var ids = VisibleNoteIds;
        // Original and proposal layers have note ids that the stored fretboard does not describe.
        // Their board is rebuilt by Reconcile from empty assignments, keeping only the instrument.
        var board = OriginalForeground || ProposalForeground ? FretboardEditor.Reconcile(new FretboardState(document.Fretboard.InstrumentId, []), map, ids) : document.Fretboard;
        GuitarView.SetDocument(map,board,ids);
        UpdateGuitarControls();
    }

    private void UpdateGuitarControls()
    {
        // CanEdit is left unchanged during a drag so that an ongoing drag is not cut off.
        if (!GuitarView.IsDragging) GuitarView.CanEdit = CanEditNotes;
        InstrumentChoice.IsEnabled = CanEditNotes && !IsGestureActive; OctaveDownButton.IsEnabled = OctaveUpButton.IsEnabled = CanEditNotes && SelectedNotes.Length != 0 && !IsGestureActive;
        HistoryUndoButton.IsEnabled = UndoButton.IsEnabled; HistoryRedoButton.IsEnabled = RedoButton.IsEnabled;
        // FindIndex gives −1 for an instrument that is not a preset, which clears the combo; the
        // handler returns on a negative index, and updatingGuitar suppresses it in any case.
        if (Session.Document?.Fretboard is { } board) { updatingGuitar = true; InstrumentChoice.SelectedIndex = FretboardEditor.Presets.ToList().FindIndex(p => p.Id == board.InstrumentId); updatingGuitar = false; }
    }

    private void UpdateGestureControls()
    {
        // Outside a gesture the full UpdateControls runs. During a gesture, history, instrument
        // and octave controls are disabled so the document cannot change under it.
        if (!IsGestureActive) { UpdateControls(); return; }
        HistoryUndoButton.IsEnabled = HistoryRedoButton.IsEnabled = UndoButton.IsEnabled = RedoButton.IsEnabled = false;
        InstrumentChoice.IsEnabled = OctaveDownButton.IsEnabled = OctaveUpButton.IsEnabled = false;
        UpdateDocumentControls();
    }

    private void GuitarToggle_Click(object? sender, RoutedEventArgs e)
    {
        // Stores the current height before collapsing, never below 164, so that expanding restores
        // it.
        if (GuitarView.IsVisible) expandedGuitarHeight = Math.Max(164,TimelineGrid.RowDefinitions[3].ActualHeight);
        GuitarView.IsVisible = !GuitarView.IsVisible;
        ApplyGuitarVisibility();
    }

    private void ApplyGuitarVisibility()
    {
        // A collapsed row is 34 px and the splitter is disabled, so it cannot be dragged open.
        TimelineGrid.RowDefinitions[3].MinHeight = GuitarView.IsVisible ? 164 : 34;
        TimelineGrid.RowDefinitions[3].Height = new GridLength(GuitarView.IsVisible ? expandedGuitarHeight : 34);
        GuitarToggle.Content = GuitarView.IsVisible ? "▼ Guitar roll" : "▶ Guitar roll";
        RollSplitter.IsEnabled = GuitarView.IsVisible;
    }

    private void RestoreGuitarLayout(DocumentView view)
    {
        expandedGuitarHeight = view.GuitarRollHeight;
        GuitarView.IsVisible = view.GuitarRollVisible;
        ApplyGuitarVisibility();
        NotesGrid.IsVisible = view.NotesTableVisible;
        NotesChevron.Text = NotesGrid.IsVisible ? "▼" : "▶";
        ToolTip.SetTip(NotesToggle, NotesGrid.IsVisible ? "Collapse detected notes" : "Expand detected notes");
    }

    private void RestoreHistorySelection(string[] ids)
    {
        // Keeps the focused note id and the viewport start across the refresh. Ids are mapped to
        // indexes in the new visible list (−1 if missing), the focused index is appended, and the
        // view pans back to where it was.
        var id = Session.SelectedNoteId; var start = viewport.Start; RefreshDocumentView(); var current = id is null ? -1 : Array.IndexOf(VisibleNoteIds,id); SetNoteSelection(ids.Select(id => Array.IndexOf(VisibleNoteIds,id)).Append(current),current,true); viewport.Pan(start);
    }
    internal Func<string, CancellationToken, Task<DragDropEffects>>? WindowsMidiDragRunner { get; set; }

    /// <summary>
    /// With the range disabled, this returns the full 0–Duration span. Otherwise both texts are
    /// parsed in invariant culture, and the range must be finite with 0 &lt;= start &lt; end &lt;=
    /// Duration. Example: "1.5" and "3" on a 10 s clip pass, and "3" and "3" fail. A clip with zero
    /// duration always fails.
    /// </summary>
    internal bool TryExportRange(out double start, out double end)
    {
        start = 0; end = viewport.Duration;
        if (end <= 0) return false;
        var ranged = ExportRangeEnabled.IsChecked == true;
        return !ranged || double.TryParse(ExportRangeStart.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out start)
            && double.TryParse(ExportRangeEnd.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out end)
            && double.IsFinite(start) && double.IsFinite(end)
            && start >= 0 && start < end && end <= viewport.Duration;
    }

    private void ResetExportRange()
    {
        exportUpdating = true;
        ExportRangeEnabled.IsChecked = false;
        ExportRangeStart.Text = "0";
        // The "R" format round-trips, so the default end parses back to exactly Duration and
        // passes end <= Duration.
        ExportRangeEnd.Text = viewport.Duration.ToString("R", CultureInfo.InvariantCulture);
        exportUpdating = false;
        UpdateExportControls();
    }

    private void RestoreExportRange(DocumentView view)
    {
        exportUpdating = true;
        ExportRangeStart.Text = view.RangeStart.ToString("R", CultureInfo.InvariantCulture);
        ExportRangeEnd.Text = view.RangeEnd.ToString("R", CultureInfo.InvariantCulture);
        ExportRangeEnabled.IsChecked = view.RangeEnabled;
        exportUpdating = false;
        UpdateExportControls();
    }

    private void ExportRangeChanged()
    {
        if (exportUpdating) return;
        UpdateExportControls();
        // Metadata is captured only for valid ranges, and not while a document is being restored
        // or the workspace is updating.
        if (!restoringDocument && !workspaceUpdating && Session.Document is not null && TryExportRange(out _,out _))
        { CaptureDocumentMetadata(); UpdateDocumentControls(); }
    }

    private void UpdateExportControls()
    {
        // Returns early while ExportButton is still null.
        if (ExportButton is null) return;
        var valid = TryExportRange(out var start,out var end);
        var ranged = ExportRangeEnabled.IsChecked == true;
        var hasDoc = Session.Document is not null;
        var idle = DocumentIdle;
        ExportButton.IsEnabled = hasDoc && Session.Document!.EffectiveMap.Notes.Length>0 && valid && idle;
        // The drag button stays enabled while a MIDI drag is busy.
        DragMidiButton.IsEnabled = midiDragBusy || ExportButton.IsEnabled;
        var preparedMode = prepared is not null || AudibleMap is { Notes.Length: > 0 };
        PlaybackMode.IsEnabled = hasDoc && preparedMode && idle;
        ExportRangeEnabled.IsEnabled = hasDoc && idle;
        SetInButton.IsEnabled = SetOutButton.IsEnabled = hasDoc && ranged && idle;
        ExportRangeStart.IsEnabled = ExportRangeEnd.IsEnabled = hasDoc && ranged && idle;
        PlayRangeButton.IsEnabled = ranged && valid && playback is not null && !synthBusy && !midiDragBusy;
        ExportRangeHint.Text = !ranged ? "Full clip export"
            : valid ? $"{start:0.###}–{end:0.###} s · exported from 0" : "Enter a valid range inside the recording";
        ExportRangeHint.Foreground = !valid && ranged ? Brushes.Salmon : new SolidColorBrush(Color.Parse("#A6B3C6"));
        // With no document, the label shows a 60 BPM 4/4 default grid.
        var grid = (Session.Document?.Grid ?? new MusicalGrid(60, 4, 4, 0, 4));
        MidiTempoLabel.Text = $"MIDI: {grid.Bpm:0.###} BPM · {grid.Numerator}/{grid.Denominator} · 960 PPQ · not quantized";
        LayerHint.Text = ProposalForeground ? "Proposal preview · read-only · MIDI: Current"
            : proposal is not null ? "Current preview · read-only · MIDI: Current"
            : OriginalForeground ? "Original is read-only · Synth: Original · MIDI: Edited" : "Edited is active · Synth and MIDI: Edited";
        foreach (var lane in new TimelineLane[] { MapView, WaveView })
        {
            // Lanes draw the export bounds only while a range is enabled and valid.
            lane.ExportStart = ranged && valid ? start : null;
            lane.ExportEnd = ranged && valid ? end : null;
            lane.InvalidateVisual();
        }
    }

    private void SetIn_Click(object? sender, RoutedEventArgs e)
    { ExportRangeStart.Text = MapView.CursorSeconds.ToString("R", CultureInfo.InvariantCulture); ExportRangeEnabled.IsChecked = true; }
    private void SetOut_Click(object? sender, RoutedEventArgs e)
    { ExportRangeEnd.Text = MapView.CursorSeconds.ToString("R", CultureInfo.InvariantCulture); ExportRangeEnabled.IsChecked = true; }

    private void PlayRange_Click(object? sender, RoutedEventArgs e)
    {
        // Requires an enabled, valid range. The grid loop is stopped first, and playback is
        // checked again because StopGridLoop's failure path calls DisablePlayback.
        if (playback is null || synthBusy || midiDragBusy || ExportRangeEnabled.IsChecked != true
            || !TryExportRange(out var start, out var end)) return;
        try
        {
            StopGridLoop();
            if (playback is null) return;
            playback.Pause();
            playback.Seek(start);
            spaceReturn = false;
            playbackStart = playback.Play();
            // Stores the range end as segmentEnd; GridPlayLoop_Click clears it when a loop starts.
            segmentEnd = end;
            RefreshPlayback();
        }
        catch (Exception) { DisablePlayback(); }
    }

    internal byte[] ExportMidiData()
    {
        // Throws InvalidDataException without a document or with an invalid range. It exports
        // EffectiveMap whichever layer is in the foreground.
        if (Session.Document is not { } document || !TryExportRange(out var start,out var end)) throw new InvalidDataException("Select a valid export range.");
        var sequence = PerformanceSequence.Create(document.EffectiveMap, start, end);
        return MidiExporter.Generate(sequence, document.Grid);
    }

    internal async Task SaveMidiToPathAsync(string path)
    {
        var bytes = ExportMidiData();
        var target = Path.GetFullPath(path);
        // The temporary file sits in the target's directory with a unique name. The bytes are
        // written there and then moved over the target, and finally DeleteLocalFile is called on
        // the temporary path.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, ".CyroLix-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { await File.WriteAllBytesAsync(temporary, bytes); File.Move(temporary, target, true); }
        finally { DeleteLocalFile(temporary); }
    }
}
