/*
 * Runs the workspace side of the main window: timeline lanes that share one viewport, time and
 * pitch zoom and scroll controls, the detected-notes grid, musical-grid settings, and note
 * navigation and playback. Code that writes controls itself sets workspaceUpdating, so the
 * controls' change handlers skip pushing values back and no feedback loop starts. Selection lives
 * in selectedNoteIndexes and primarySelectedNote. SelectNote and SetNoteSelection change it and
 * mirror it into NotesGrid, then UpdateNoteSelection passes it to the lanes, the session and the
 * labels, and UpdateNavigation refreshes the buttons. LoadWorkspace resets everything for new
 * audio, and DisplayAnalysis fills in the notes from a NoteMap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MiniAudioExNET;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CyroLix.Engine;
using System.Text.Json;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    void InitializeWorkspace()
    {
        // The four lanes get the same viewport object, so one zoom or pan moves them together.
        foreach (var lane in new TimelineLane[] { MapView, WaveView, AnnotationView, RulerView })
            lane.Viewport = viewport;
        WaveView.SeekRequested += Seek;
        MapView.SeekRequested += Seek;
        WaveView.NoteSelected += i => SelectNote(i, WaveView.SelectionModifiers);
        // Map view clicks pass reveal false so the viewport does not jump, while wave view
        // selections use the default reveal.
        MapView.NoteSelected += i => SelectNote(i, MapView.SelectionModifiers, reveal: false);
        // Copies viewport state into TimeZoom and TimeScroll under workspaceUpdating, so their
        // handlers below do not call ZoomAt or Pan back. For example, duration 60 and span 15 give
        // maximum 45, where the last 15 seconds show.
        viewport.Changed += () =>
        {
            workspaceUpdating = true;
            TimeZoom.Value = viewport.Zoom;
            TimeScroll.Maximum = Math.Max(0, viewport.Duration - viewport.Span);
            TimeScroll.ViewportSize = viewport.Span;
            TimeScroll.Value = viewport.Start;
            TimeScroll.IsVisible = viewport.Zoom > 1;
            workspaceUpdating = false;
        };
        TimeZoom.PropertyChanged += (_, e) =>
        { if (!workspaceUpdating && e.Property == RangeBase.ValueProperty) viewport.ZoomAt(TimeZoom.Value); };
        TimeScroll.PropertyChanged += (_, e) =>
        { if (!workspaceUpdating && e.Property == RangeBase.ValueProperty) viewport.Pan(TimeScroll.Value); };
        PitchZoom.PropertyChanged += (_, e) =>
        {
            if (workspaceUpdating || e.Property != RangeBase.ValueProperty) return;
            // Finds the pitch coordinate at the centre of the visible height before the zoom
            // changes. With offset 100, visible 200 and 10 pixels, midpoint is 20; at 20 pixels
            // the new offset is 20*20-100 = 300, so the same pitch stays centred.
            var midpoint = (MapView.PitchOffset + Math.Max(1, MapView.Bounds.Height - 58) / 2) / MapView.PitchPixels;
            MapView.PitchPixels = PitchZoom.Value;
            // Runs first so PitchScroll.Maximum fits the new extent before the value is clamped to
            // it.
            UpdatePitchScroll();
            PitchScroll.Value = Math.Clamp(midpoint * MapView.PitchPixels - Math.Max(1, MapView.Bounds.Height - 58) / 2, 0, PitchScroll.Maximum);
        };
        PitchScroll.PropertyChanged += (_, e) =>
        {
            // There is no workspaceUpdating check, so values set by code also move
            // MapView.PitchOffset.
            if (e.Property != RangeBase.ValueProperty) return;
            MapView.PitchOffset = PitchScroll.Value;
            MapView.InvalidateVisual();
        };
        MapView.SizeChanged += (_, _) => UpdatePitchScroll();
        // Tunnel routing lets this handler see the press before the grid handles it itself.
        NotesGrid.AddHandler(PointerPressedEvent, OnNotesGridPointerPressed, RoutingStrategies.Tunnel);
        NotesGrid.SelectionChanged += (_, _) =>
        {
            if (workspaceUpdating) return;
            // Rebuilds the selection from the grid. The primary is the grid's SelectedItem, else a
            // member of the set, else -1 when empty.
            selectedNoteIndexes = NotesGrid.SelectedItems.OfType<NoteRow>().Select(r => r.Index).ToHashSet();
            primarySelectedNote = (NotesGrid.SelectedItem as NoteRow)?.Index
                                  ?? selectedNoteIndexes.FirstOrDefault(-1);
            UpdateNoteSelection();
        };
        GridDenominator.ItemsSource = new[] { 1, 2, 4, 8, 16, 32, 64 };
        GridDenominator.SelectedItem = 4;
        GridResolution.ItemsSource = new[] { 1, 2, 4, 8, 16 };
        GridResolution.SelectedItem = 4;
        // Editing a grid value passes true, so the grid is switched on once the values validate;
        // toggling ShowGrid passes false.
        foreach (var input in new[] { GridBpm, GridNumerator, GridOrigin })
            input.ValueChanged += (_, _) => UpdateGrid(true);
        GridDenominator.SelectionChanged += (_, _) => UpdateGrid(true);
        GridResolution.SelectionChanged += (_, _) => UpdateGrid(true);
        ShowGrid.IsCheckedChanged += (_, _) => UpdateGrid();
        PitchLines.IsCheckedChanged += (_, _) =>
        { MapView.ShowPitchLines = PitchLines.IsChecked == true; MapView.InvalidateVisual(); };
        ShowUncertain.IsCheckedChanged += (_, _) =>
        { MapView.ShowUncertainty = ShowUncertain.IsChecked == true; MapView.InvalidateVisual(); };
        UpdateNavigation();
    }

    void LoadWorkspace()
    {
        WaveView.Samples = prepared?.Samples ?? [];
        WaveView.Selection = null;
        WaveView.Notes = [];
        WaveView.OriginalAudioPath = prepared?.OriginalPath;
        AnnotationView.Annotations = [];
        // Resets grid and reanalysis controls under the flag so UpdateGrid does not fire for each
        // one; it runs once at the end.
        workspaceUpdating = true;
        ShowGrid.IsChecked = false;
        const int defaultBpm = 60, defaultNumerator = 4;
        GridBpm.Value = defaultBpm;
        GridNumerator.Value = defaultNumerator;
        GridDenominator.SelectedItem = 4;
        GridResolution.SelectedItem = 4;
        GridOrigin.Maximum = (decimal)viewport.Duration;
        GridOrigin.Value = 0m;
        ReanalysisStart.Value = 0;
        // Defaults to the first five seconds, or the whole clip if it is shorter, e.g. 3.2 for a
        // 3.2 s clip.
        ReanalysisEnd.Value = (decimal)Math.Min(5.0, viewport.Duration);
        workspaceUpdating = false;
        ResetExportRange();
        noteRows = [];
        NotesGrid.ItemsSource = noteRows;
        selectedNoteIndexes = [];
        primarySelectedNote = -1;
        DetailLabel.Text = "Select a note to inspect its analysis.";
        UpdateGrid();
        UpdateNavigation();
        WaveView.InvalidateVisual();
    }

    internal void DisplayAnalysis(NoteMap map)
    {
        MapView.Map = map;
        MapView.Duration = map.DurationSeconds;
        WaveView.Notes = map.Notes;
        WaveView.InvalidateVisual();
        // Each row keeps its note index, so grid selections map back to MapView.Map.Notes. The old
        // selection is dropped because its indexes referred to the previous map.
        noteRows = MapView.Map.Notes.Select((n, i) => new NoteRow(i, n.Name, n.StartSeconds, n.EndSeconds,
            n.Uncertain ? "Detected · Uncertain" : "Detected")).ToArray();
        NotesGrid.ItemsSource = noteRows;
        selectedNoteIndexes = [];
        primarySelectedNote = -1;
        // FitPitches changes the pitch extent, so the scrollbar is recomputed after it.
        MapView.FitPitches();
        UpdatePitchScroll();
        UpdateNavigation();
    }

    void UpdatePitchScroll()
    {
        // Scroll range is the extent minus the visible height, or 0 if all pitches fit. The value
        // is clamped down so the offset stays in range when the range shrinks, and the bar hides
        // when there is nothing to scroll.
        double visibleHeight = Math.Max(1, MapView.Bounds.Height - 58);
        PitchScroll.Maximum = Math.Max(0, MapView.PitchExtent - visibleHeight);
        PitchScroll.ViewportSize = visibleHeight;
        PitchScroll.Value = Math.Min(PitchScroll.Value, PitchScroll.Maximum);
        MapView.PitchOffset = PitchScroll.Value;
        PitchScroll.IsVisible = PitchScroll.Maximum > 0;
        MapView.InvalidateVisual();
    }

    void GridOrigin_Click(object? sender, RoutedEventArgs e)
    => GridOrigin.Value = (decimal)MapView.CursorSeconds;

    void UpdateGrid(bool enable = false)
    {
        if (workspaceUpdating) return;
        // Any grid proposal is dropped before validation, so it goes away even if the new values
        // are rejected.
        InvalidateGridProposal();
        try
        {
            var numerator = GridNumerator.Value;
            // The numerator must be present and whole; 3.5 or an empty field stops here. An
            // InvalidDataException thrown in the try is shown in GridError, and the lanes keep
            // their previous grid.
            if (numerator is not { } whole || whole != decimal.Truncate(whole))
                throw new InvalidDataException("Use a whole-number time signature numerator.");
            var grid = new MusicalGrid((double)(GridBpm.Value ?? 60),
                (int)(GridNumerator.Value ?? 4),
                GridDenominator.SelectedItem as int? ?? 4, (double)(GridOrigin.Value ?? 0),
                    GridResolution.SelectedItem as int? ?? 4);
            grid.Validate(viewport.Duration);
            if (enable) ShowGrid.IsChecked = true;
            // GuitarView gets the grid too, although it is not one of the viewport lanes.
            foreach (var lane in new TimelineLane[] { MapView, WaveView, AnnotationView, RulerView, GuitarView })
            {
                lane.MusicalGrid = ShowGrid.IsChecked == true ? grid : null;
                lane.InvalidateVisual();
            }
            GridError.Text = "";
            // The session is updated only when the grid really differs and no document is being
            // restored, so a restore does not write its own grid back.
            if (!restoringDocument && Session.Document is { } document && document.Grid != grid)
            {
                Session.UpdateMetadata(grid, document.View);
                UpdateDocumentControls();
            }
            UpdateExportControls();
        }
        catch (InvalidDataException error)
        {
            GridError.Text = error.Message;
        }
    }

    void NotesToggle_Click(object? sender, RoutedEventArgs e)
    {
        NotesGrid.IsVisible = !NotesGrid.IsVisible;
        NotesChevron.Text = NotesGrid.IsVisible ? "▼" : "▶";
        ToolTip.SetTip(NotesToggle, NotesGrid.IsVisible ? "Collapse detected notes" : "Expand detected notes");
    }

    void Tools_Click(object? sender, RoutedEventArgs e)
    {
        ToolsPane.IsVisible = !ToolsPane.IsVisible;
        ToolsToggle.Content = ToolsPane.IsVisible ? "▶" : "◀";
        ToolTip.SetTip(ToolsToggle, ToolsPane.IsVisible ? "Hide Tools" : "Show Tools");
    }

    internal void SelectNote(int index, KeyModifiers modifiers = KeyModifiers.None, bool reveal = true)
    {
        // An out-of-range index clears the selection.
        if (index < 0 || index >= noteRows.Length) { SetNoteSelection([], -1); return; }
        // Ctrl or Meta toggles one note on a copy of the set. With {2,5}, Ctrl on 5 leaves {2}
        // with primary 2; Ctrl on 7 gives {2,5,7} with primary 7.
        if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta))
        {
            var next = selectedNoteIndexes.ToHashSet();
            if (!next.Add(index)) next.Remove(index);
            SetNoteSelection(next, next.Contains(index) ? index : next.FirstOrDefault(-1), reveal);
        }
        else SetNoteSelection([index], index, reveal);
        // Scrolls to the clicked row even when that click removed it from the selection.
        if (NotesGrid.IsVisible) NotesGrid.ScrollIntoView(noteRows[index], null);
    }

    void SetNoteSelection(IEnumerable<int> indexes, int primary = -1, bool reveal = true)
    {
        // Drops out-of-range indexes. A primary outside the set falls back to a member, or -1.
        selectedNoteIndexes = indexes.Where(i => i >= 0 && i < noteRows.Length).ToHashSet();
        primarySelectedNote = selectedNoteIndexes.Contains(primary) ? primary
                              : selectedNoteIndexes.FirstOrDefault(-1);
        // The caller's flag value is restored afterwards, so a nested call keeps an outer guard.
        // While it is set, the grid's SelectionChanged handler ignores the changes made here.
        var updating = workspaceUpdating;
        workspaceUpdating = true;
        NotesGrid.SelectedItems.Clear();
        // Setting SelectedIndex first makes the primary the grid's SelectedItem, which is what the
        // SelectionChanged handler reads back.
        if (primarySelectedNote >= 0) NotesGrid.SelectedIndex = primarySelectedNote;
        foreach (var i in selectedNoteIndexes)
            if (!NotesGrid.SelectedItems.Contains(noteRows[i]))
                NotesGrid.SelectedItems.Add(noteRows[i]);
        workspaceUpdating = updating;
        UpdateNoteSelection(reveal);
    }

    void UpdateNoteSelection(bool reveal = true)
    {
        if (workspaceUpdating) return;
        int index = primarySelectedNote;
        MapView.SelectedIndex = index;
        MapView.SelectedIndexes = selectedNoteIndexes.ToHashSet();
        GuitarView.SelectedIndex = index;
        GuitarView.SelectedIndexes = MapView.SelectedIndexes;
        GuitarView.InvalidateVisual();
        // The session hears of the selection only when neither the original nor the proposal is in
        // the foreground. It gets null when the index has no entry in VisibleNoteIds.
        if (!OriginalForeground && !ProposalForeground)
            Session.SelectNote(index >= 0 && index < VisibleNoteIds.Length ? VisibleNoteIds[index] : null);
        WaveView.Selection = index >= 0 ? MapView.Map.Notes[index] : null;
        WaveView.InvalidateVisual();
        if (index < 0)
        {
            DetailLabel.Text = "Select a note to inspect its analysis.";
            SelectionLabel.Text = "Click a note to inspect it; click a gap to seek.";
        }
        else
        {
            var note = MapView.Map.Notes[index];
            editPitch = (decimal)note.Pitch; editStart = (decimal)note.StartSeconds; editEnd = (decimal)note.EndSeconds;
            // Only the first bend whose NoteIndex matches is shown.
            var bend = MapView.Map.Bends.FirstOrDefault(b => b.NoteIndex == index);
            DetailLabel.Text = $"{note.Name}\nStart: {note.StartSeconds:0.000}s\nEnd: {note.EndSeconds:0.000}s\nDuration: {note.EndSeconds-note.StartSeconds:0.000}s\n{(note.Uncertain ? "Uncertain: inspect against the recording." : "No uncertainty flag.")}{(bend == null ? "" : $"\nProbable bend: +{bend.ExcursionSemitones:0.00} semitones.\nMark: {bend.MarkerTimeSeconds:0.000}s")}";
            // Shown one-based, so index 0 reads "Note 1".
            SelectionLabel.Text = $"Note {index + 1} · {note.Name} · {note.StartSeconds:0.000}–{note.EndSeconds:0.000} s";
            SelectionLabel.Text += " · " + GuitarView.PositionDescription(index);
            if (reveal) viewport.Reveal(note.StartSeconds, note.EndSeconds);
        }
        UpdateNavigation();
    }

    void UpdateNavigation()
    {
        int i = primarySelectedNote;
        // With nothing selected (i = -1), Previous is off and Next is on if notes exist;
        // Navigate(1) then picks note 0.
        PreviousButton.IsEnabled = !synthBusy && !midiDragBusy && i > 0;
        NextButton.IsEnabled = !synthBusy && !midiDragBusy
                               && noteRows.Length > 0 && i < noteRows.Length - 1;
        FitNoteButton.IsEnabled = i >= 0;
        PlayNoteButton.IsEnabled = i >= 0 && playback != null && !synthBusy && !midiDragBusy;
        UpdateGuitarControls();
    }

    void Previous_Click(object? sender, RoutedEventArgs e) => Navigate(-1);
    void Next_Click(object? sender, RoutedEventArgs e) => Navigate(1);
    void Navigate(int direction)
    {
        // Stepping outside the rows does nothing; otherwise the next note is selected and then
        // played.
        int next = primarySelectedNote + direction;
        if (next < 0 || next >= noteRows.Length) return;
        SelectNote(next);
        PlayNote_Click(this, new RoutedEventArgs());
    }

    void PlayNote_Click(object? sender, RoutedEventArgs e)
    {
        if (playback == null || synthBusy || midiDragBusy || primarySelectedNote < 0 || primarySelectedNote >= noteRows.Length) return;
        var note = noteRows[primarySelectedNote];
        try
        {
            StopGridLoop();
            if (playback == null) return;
            playback.Pause();
            // Plays a window 0.1 s either side of the note, clamped to the clip. A note at
            // 2.00–2.50 seeks to 1.90 and ends at 2.60. Any exception switches playback off.
            playback.Seek(Math.Max(0, note.Start - 0.1));
            spaceReturn = false;
            playbackStart = playback.Play();
            segmentEnd = Math.Min(viewport.Duration, note.End + 0.1);
            RefreshPlayback();
        }
        catch (Exception)
        {
            DisablePlayback();
        }
    }
    void FitNote_Click(object? sender, RoutedEventArgs e)
    {
        if (primarySelectedNote < 0 || primarySelectedNote >= noteRows.Length) return;
        // Pads the note by 0.1 s and zooms so at least 0.5 s shows. A 10.0–10.2 note on a 60 s
        // clip gives 9.9–10.3 and zoom 60/0.5 = 120. The pan then centres the resulting span on
        // the padded range's midpoint.
        double start = Math.Max(0, noteRows[primarySelectedNote].Start - 0.1), end = Math.Min(viewport.Duration, noteRows[primarySelectedNote].End + 0.1);
        viewport.ZoomAt(viewport.Duration / Math.Max(0.5, end - start));
        viewport.Pan(((start + end) - viewport.Span) / 2);
    }
    void FullClip_Click(object? sender, RoutedEventArgs e)
    => viewport.ZoomAt(1);
    /// <summary>
    /// The offset is reset to 0 before the scroll range is recomputed for the fitted pitches.
    /// </summary>
    void FitPitches_Click(object? sender, RoutedEventArgs e) { MapView.FitPitches(); PitchScroll.Value = 0; UpdatePitchScroll(); }
}
