/*
 * Handles the timeline side of the main window: it mirrors grid selection into the map and wave
 * views, zooms and scrolls the timeline, edits a single note's bend, and builds the map's
 * right-click menu. Time maps to x as 52 + seconds × (Width − 72) / duration, and every reveal,
 * zoom and hit test uses that same margin pair. Bend editing keeps its draft in workingBend:
 * WriteBendFields sets it, ReadBendFields checks it against a copy of the map, and CommitBendAsync
 * turns it into an EditState through NoteEditor and publishes it. Menu commands set the pending
 * edit fields, sometimes after a number dialog, then pass a command tag through Run into
 * EditCommand_Click.
 */
using CyroLix.Engine;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyroLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ignores an index outside the grid's NoteRow array. With Ctrl held it toggles the row in the
    /// multi-selection; otherwise it replaces the selection. It then scrolls the row into view.
    /// </summary>
    private void SelectNote(int index)
    {
        if (NotesGrid.ItemsSource is not NoteRow[] rows || index < 0 || index >= rows.Length) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (NotesGrid.SelectedItems.Contains(rows[index])) NotesGrid.SelectedItems.Remove(rows[index]);
            else NotesGrid.SelectedItems.Add(rows[index]);
        }
        else
        {
            // Clearing first drops any earlier multi-selection, so only this row stays selected.
            NotesGrid.SelectedItems.Clear();
            NotesGrid.SelectedItem = rows[index];
        }
        NotesGrid.ScrollIntoView(rows[index]);
    }

    /// <summary>
    /// Pushes the selected indexes to MapView even when nothing is selected. Without a map or a
    /// current row, it clears both highlights, ends any bend drag without committing (false) and
    /// drops the draft bend.
    /// </summary>
    private void Note_Changed(object sender, SelectionChangedEventArgs e)
    {
        MapView.SelectedIndexes = SelectedNotes;
        var activeMap = ActiveMap;
        if (activeMap == null || NotesGrid.SelectedItem is not NoteRow row)
        {
            MapView.SelectedIndex = WaveView.SelectedIndex = -1;
            MapView.FinishBendDrag(false);
            MapView.DraftBend = null;
            MapView.InvalidateVisual();
            WaveView.InvalidateVisual();
            UpdateButtons();
            return;
        }
        MapView.SelectedIndex = WaveView.SelectedIndex = row.Index;
        MapView.InvalidateVisual();
        WaveView.InvalidateVisual();
        // row.Index indexes ActiveMap.Notes, so the grid rows must come from the active map.
        var note = activeMap.Notes[row.Index];
        FillEditFields(note);
        FillBendFields();
        // Skipped during a boundary drag so the view does not scroll under the pointer.
        if (!MapView.IsBoundaryDragging) RevealTime(note.StartSeconds, note.EndSeconds);
        // Only the first bend recorded for this note is described.
        var bend = activeMap.Bends.FirstOrDefault(b => b.NoteIndex == row.Index);
        // A manual confirmation takes precedence over the uncertainty flag in the text, and the
        // bend lines appear only when a bend exists.
        DetailLabel.Text = $"{note.Name}\nStart: {note.StartSeconds:0.000}s\nEnd: {note.EndSeconds:0.000}s\nDuration: {note.EndSeconds - note.StartSeconds:0.000}s\n" +
            (MapView.ConfirmedIndexes.Contains(row.Index) ? "Manually confirmed; original uncertainty evidence retained." :
             note.Uncertain ? "Uncertain: inspect against the recording." : "No uncertainty flag.") +
            (bend is null ? "" : $"\n{(bend.IsManual ? "Manual bend" : "Probable bend")}: +{bend.ExcursionSemitones:0.00} semitones.\nMark: {bend.MarkerTimeSeconds:0.000}s");
        UpdateButtons();
    }

    private void Previous_Click(object sender,RoutedEventArgs e) => Navigate(-1, sender, e);
    private void Next_Click(object sender,RoutedEventArgs e) => Navigate(1, sender, e);

    /// <summary>
    /// With nothing selected current is −1, so Next selects note 0 and Previous does nothing.
    /// Stepping past either end returns without wrapping; otherwise it plays the newly selected
    /// note.
    /// </summary>
    private void Navigate(int direction, object sender, RoutedEventArgs e)
    {
        var activeMap = ActiveMap;
        if (activeMap == null || activeMap.Notes.Length == 0) return;
        var current = NotesGrid.SelectedItem is NoteRow row ? row.Index : -1;
        var next = current + direction;
        if (next < 0 || next >= activeMap.Notes.Length) return;
        SelectNote(next);
        PlayNote_Click(sender, e);
    }

    private void Fit_Click(object sender,RoutedEventArgs e)
    {
        var activeMap = ActiveMap;
        if (activeMap == null || info == null || NotesGrid.SelectedItem is not NoteRow row) return;
        var note = activeMap.Notes[row.Index];
        // Pads the note by 0.1 s on each side, clamped to the recording.
        var start = Math.Max(0, note.StartSeconds - 0.1); var end = Math.Min(info.DurationSeconds, note.EndSeconds + 0.1);
        // Zoom is duration / span, with the span floored at 0.5 s and the result clamped to 1..8.
        // For a 60 s recording, a 10.0–10.3 s note gives 60/0.5 = 120, clamped to 8; a 10–20 s
        // note gives 60/10.2 ≈ 5.88.
        ZoomSlider.Value = Math.Clamp(info.DurationSeconds / Math.Max(.5, end - start), 1, 8);
        ResizeMap();
        // Deferred through the dispatcher so RevealTime runs after layout has applied the widths
        // ResizeMap just set.
        Dispatcher.BeginInvoke(new Action(() => RevealTime(start, end)));
    }

    private void Full_Click(object sender,RoutedEventArgs e) { ZoomSlider.Value = 1; MapScroll.ScrollToHorizontalOffset(0); }
    private void UpdateCursor()
    {
        // The media position is clamped to [0, duration], which is 0 when no recording info
        // exists. The same value then goes to all three views.
        var seconds = Math.Clamp(media.Position.TotalSeconds, 0, info?.DurationSeconds ?? 0);
        MapView.CursorSeconds = WaveView.CursorSeconds = AnnotationView.CursorSeconds = seconds;
        TimeLabel.Text = $"{seconds:0.000} / {info?.DurationSeconds ?? 0:0.000} s";
        // The playhead is followed only during playback and not while a reanalysis range or bend
        // is being dragged.
        if (playing && !ReanalysisRangeDragging && !MapView.IsBendDragging) RevealTime(seconds, seconds);
    }

    /// <summary>
    /// Uses the timeline mapping: with a 10 s recording and Width 1072, that is 100 px/s, so 2 s
    /// lands at x = 252. It scrolls only when the left edge is within 20 px of either viewport edge
    /// or outside it, or the right edge passes the right margin. The left edge is then placed 40 px
    /// from the viewport's left, clamped to the scrollable range.
    /// </summary>
    private void RevealTime(double start, double end)
    {
        if (info == null || MapScroll.ViewportWidth <= 0) return;
        var pixelsPerSecond = Math.Max(1, MapView.Width - 72) / info.DurationSeconds;
        var left = 52 + start * pixelsPerSecond;
        var right = 52 + end * pixelsPerSecond;
        var offset = MapScroll.HorizontalOffset;
        var viewport = MapScroll.ViewportWidth;
        if (left < offset + 20 || left > offset + viewport - 20 || right > offset + viewport - 20)
            MapScroll.ScrollToHorizontalOffset(Math.Clamp(left - 40, 0, Math.Max(0, MapView.Width - viewport)));
    }

    private void Timeline_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel input is swallowed during drags, so it neither zooms nor scrolls the timeline.
        if (MapView.IsBendDragging) { e.Handled = true; return; }
        if (ReanalysisRangeDragging) { e.Handled = true; return; }
        if (info == null || e.Delta == 0) return;
        e.Handled = true;
        // One notch (Delta 120) multiplies zoom by 1.2 and −120 divides it by 1.2; smaller deltas
        // give fractional powers.
        ZoomAt(e.GetPosition(MapScroll).X, Math.Pow(1.2, e.Delta / 120.0));
    }

    private void ZoomAt(double mouseX, double factor)
    {
        if (info == null) return;
        // Fraction 0..1 of the recording under the mouse before zooming, so that point can be held
        // still.
        var time = Math.Clamp((MapScroll.HorizontalOffset + mouseX - 52) / Math.Max(1, MapView.Width - 72), 0, 1);
        // Returns when clamping leaves zoom unchanged, such as at 1 or 8, so the view does not
        // shift.
        var next = Math.Clamp(ZoomSlider.Value * factor, 1, 8); if (Math.Abs(next - ZoomSlider.Value) < .0001) return;
        ZoomSlider.Value = next;
        ResizeMap();
        // Forces layout so ScrollableWidth reflects the new width before scrolling. Then it
        // scrolls so the same fraction lands back at mouseX; for example, zooming 2 → 2.4 keeps
        // the note under the cursor in place.
        MapScroll.UpdateLayout();
        var target = 52 + time * (MapView.Width - 72) - mouseX;
        MapScroll.ScrollToHorizontalOffset(Math.Clamp(target, 0, MapScroll.ScrollableWidth));
        MapScroll.UpdateLayout();
    }

    private void Zoom_Changed(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        // While the slider thumb is being dragged, the resize is only marked pending; FlushZoom
        // applies it later.
        if (zoomDragging) { zoomPending = true; return; }
        ResizeMap();
    }

    private void FlushZoom()
    {
        // Clears the pending flag and restarts the frame stopwatch before resizing.
        zoomPending = false;
        zoomFrameWatch.Restart();
        ResizeMap();
    }

    private void Map_ViewportChanged(object sender,ScrollChangedEventArgs e) {
        // ScrollChanged also bubbles up from nested scrollers, so only MapScroll's own
        // viewport-width changes trigger a resize. Rulers redraw on any scroll.
        if (ReferenceEquals(e.OriginalSource, MapScroll) && e.ViewportWidthChange != 0) ResizeMap();
        Rulers?.InvalidateVisual();
    }

    private void ResizeMap()
    {
        // The null check lets it return when called before the named controls are assigned.
        if (MapView == null || MapScroll == null || ZoomSlider == null) return;
        var viewport = Math.Max(400, MapScroll.ViewportWidth);
        if (double.IsNaN(viewport) || double.IsInfinity(viewport)) return;
        // Panel width = viewport (at least 400) × zoom. A 1000 px viewport at zoom 2 gives 2000.
        // The three views then take that width minus the vertical scrollbar width, never below 1.
        TimelinePanel.Width = viewport * ZoomSlider.Value;
        MapView.Width = WaveView.Width = AnnotationView.Width = Math.Max(1, TimelinePanel.Width - SystemParameters.VerticalScrollBarWidth);
        Rulers?.InvalidateVisual();
        MapView.InvalidateVisual();
        WaveView.InvalidateVisual();
    }

    private void UpdateButtons()
    {
        // Busy covers document work, analysis, opening and synthesis. Cancel ignores documentBusy
        // alone, since there is nothing of its own to cancel.
        bool busy = documentBusy || analysisCancellation != null || openCancellation != null || synthBusy;
        OpenButton.IsEnabled = !busy;
        AnalyzeButton.IsEnabled = audioPath != null && !busy;
        CancelButton.IsEnabled = analysisCancellation != null || openCancellation != null || synthBusy;
        PlayButton.IsEnabled = StopButton.IsEnabled = mediaReady && !synthBusy;
        PlayNoteButton.IsEnabled = mediaReady && !synthBusy && NotesGrid.SelectedItem is NoteRow;
        var row = NotesGrid.SelectedItem as NoteRow;
        var index = row?.Index ?? -1;
        PreviousButton.IsEnabled = !synthBusy && ActiveMap is { Notes.Length: > 0 } && index > 0;
        // With no selection the index is −1, so Next stays enabled and selects the first note,
        // matching Navigate.
        NextButton.IsEnabled = !synthBusy && ActiveMap is { Notes.Length: > 0 } && index < (ActiveMap?.Notes.Length ?? 0) - 1;
        FitButton.IsEnabled = ActiveMap != null && index >= 0;
        FullButton.IsEnabled = info != null;
        CancelButton.Content = synthBusy ? "Cancel synth" : "Cancel analysis";
        // After its own buttons, it refreshes the export, caption, edit and reanalysis state, so
        // one call brings the whole toolbar up to date.
        AnalysisReviewPanel.IsEnabled = GridPanel.IsEnabled = !documentBusy;
        UpdateExportButtons();
        UpdateDocumentCaption();
        UpdateEditButtons();
        UpdateReanalysisControls();
    }

    private void ShowStatus(string text,bool error=false)
    {
        StatusLabel.Text=text;
        // Errors are shown in salmon; other messages use a fixed grey-blue brush built on each
        // call.
        StatusLabel.Foreground=error?Brushes.Salmon:new SolidColorBrush(Color.FromRgb(166,179,198));
    }

    private void ConfigureExpression()
    {
        // Draft drags only update workingBend and the hint. A completed drag also commits the bend
        // as a non-delete edit.
        MapView.BendDraftChanged += WriteBendFields;
        MapView.BendChangeCommitted += async bend => { WriteBendFields(bend); await CommitBendAsync(false); };
    }

    private void UpdateExpressionControls()
    {
        if (ExpressionPanel == null) return;
        ExpressionPanel.IsEnabled = CanEdit;
        // Bend dragging on the map needs an editable state, an expanded edit panel and a collapsed
        // reanalysis panel. Losing any of these cancels the drag and drops the draft.
        MapView.BendEditingEnabled = CanEdit && EditPanel.IsExpanded && !ReanalysisPanel.IsExpanded;
        if (!MapView.BendEditingEnabled) { MapView.FinishBendDrag(false); MapView.DraftBend = null; }
    }

    private void ExpressionPanel_Changed(object sender,RoutedEventArgs e)
    {
        // uiReady keeps expander events raised during startup from touching controls.
        if (!uiReady) return;
        UpdateExpressionControls();
        if (EditPanel.IsExpanded) FillBendFields();
        MapView.InvalidateVisual();
    }

    private void WriteBendFields(ProbableBend bend)
    {
        // workingBend is the single source ReadBendFields reads, so every draft or preset passes
        // through here.
        workingBend = bend;
        BendHint.Text = $"Height: +{bend.ExcursionSemitones:0.###} semitones. Drag gold phase handles; release applies.";
    }

    /// <summary>
    /// Resets the draft and working bend. Then, for exactly one selected note in an editable state,
    /// it loads the note's bend or builds a default manual shape.
    /// </summary>
    private void FillBendFields()
    {
        MapView.DraftBend = null;
        workingBend = null;
        BendEditButton.Content = "Set";
        if (ActiveMap == null || SelectedNotes.Length != 1 || !CanEdit) { MapView.InvalidateVisual(); return; }
        int index = SelectedNotes[0];
        var note = ActiveMap.Notes[index];
        var bend = ActiveMap.Bends.FirstOrDefault(x => x.NoteIndex == index);
        BendEditButton.Content = bend is null ? "Set" : "Edit";
        double duration = note.EndSeconds - note.StartSeconds;
        // Default shape: 1 semitone high, centre at the note's middle, rise at 10%, hold 40–60%
        // and return at 90% of the duration. A 2.0–3.0 s note gives rise 2.1, hold 2.4–2.6 and
        // return 2.9.
        var shape = bend ?? new(index, note.StartSeconds + duration * .5, 1, note.StartSeconds + duration * .1,
            note.StartSeconds + duration * .4, note.StartSeconds + duration * .6, note.StartSeconds + duration * .9)
            { IsManual = true };
        WriteBendFields(shape);
        BendHint.Text = bend is null ? "No bend. Choose a height, then Set and adjust its phases."
            : bend.IsManual ? $"Manual bend: +{bend.ExcursionSemitones:0.###} semitones. Edit phases; release applies."
            : $"Detected bend: +{bend.ExcursionSemitones:0.###} semitones. Edit retains this height unless you choose a preset.";
        MapView.InvalidateVisual();
    }

    private int OneBendNote()
    {
        // Callers catch this InvalidDataException and show its message as status.
        if (!CanEdit || SelectedNotes.Length != 1)
            throw new InvalidDataException("Select exactly one note in Edited.");
        return SelectedNotes[0];
    }

    private ProbableBend ReadBendFields(bool preview = false)
    {
        int index = OneBendNote();
        // The draft must belong to the currently selected note; a draft left from another note is
        // rejected.
        if (workingBend is null || workingBend.NoteIndex != index)
            throw new InvalidDataException("Select a note, then Set/Edit its bend.");
        double rise = workingBend.RiseStartSeconds;
        double start = workingBend.HoldStartSeconds;
        double end = workingBend.HoldEndSeconds;
        double fall = workingBend.ReturnEndSeconds;
        double amount = workingBend.ExcursionSemitones;
        // In preview, a detected (non-manual) bend of the same height keeps its phases as given,
        // with the centre at the hold midpoint. Every other case goes through
        // NoteEditor.ManualBendShape.
        var shape = preview && map.Bends.Any(x => x.NoteIndex == index && !x.IsManual && x.ExcursionSemitones == amount)
            ? new ProbableBend(index, (start + end) / 2, amount, rise, start, end, fall)
            : NoteEditor.ManualBendShape(map, index, amount, rise, start, end, fall);
        // Validates a copy of the map with this note's bends replaced by the shape; the stored map
        // is not replaced here.
        ResultValidator.Validate(map with { Bends = map.Bends.Where(x => x.NoteIndex != index).Append(shape).ToArray() });
        return shape;
    }

    private async void ConfirmNotes_Click(object sender,RoutedEventArgs e)
    {
        if (!CanEdit || sender is not Button button) return;
        try
        {
            var oldState = CurrentEdit;
            // The Tag "confirm" confirms; any other tag removes confirmation. An unchanged state
            // reference means no eligible note changed.
            var state = NoteEditor.Confirm(oldState, SelectedNotes, button.Tag?.ToString() == "confirm");
            if (ReferenceEquals(oldState, state)) { ShowStatus("No eligible notes changed."); return; }
            // Reports the change in confirmation count; with 3 confirmed, confirming 2 more gives
            // 5 − 3 = 2.
            int changed = Math.Abs(state.Confirmations.Length - oldState.Confirmations.Length);
            await PublishEditAsync(state, $"Manual confirmation updated for {changed} note(s). Engine evidence unchanged.", recordUndo: true);
        }
        catch (InvalidDataException ex) { ShowStatus(ex.Message, true); }
    }

    private async void BendPreset_Click(object sender,RoutedEventArgs e)
    {
        if (!CanEdit || sender is not Button { Tag: { } raw } || workingBend is null) return;
        // Invariant culture reads "0.5" the same under any locale. A tag that is not a number is
        // ignored.
        if (!double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double height)) return;
        WriteBendFields(workingBend with { ExcursionSemitones = height, PreservedDetectedExcursion = null, IsManual = true });
        // Commits at once only when the note already has a bend; otherwise the new height waits
        // for Set.
        if (map.Bends.Any(x => x.NoteIndex == workingBend.NoteIndex)) await CommitBendAsync(false);
        else ShowStatus($"New bend height: +{height:0.###} semitones. Use Set to create it.");
    }

    private void ShowBendHandles()
    {
        if (!CanEdit || !EditPanel.IsExpanded || SelectedNotes.Length != 1) return;
        // The preview read can throw InvalidDataException, which the caller handles.
        MapView.DraftBend = ReadBendFields(true); MapView.InvalidateVisual();
        BendHint.Text = $"Height: +{MapView.DraftBend.ExcursionSemitones:0.###} semitones. Drag phase handles; release applies. Esc cancels.";
    }

    private async Task CommitBendAsync(bool delete)
    {
        if (!CanEdit) return;
        try
        {
            int index = OneBendNote();
            var shape = delete ? null : ReadBendFields();
            var old = map.Bends.Where(x => x.NoteIndex == index).ToArray();
            // An identical single manual bend (exact double comparison of all five values) only
            // refreshes the handles, so no undo entry or publish happens.
            if (!delete && old.Length == 1 && old[0].IsManual &&
                old[0].ExcursionSemitones == shape!.ExcursionSemitones &&
                old[0].RiseStartSeconds == shape.RiseStartSeconds &&
                old[0].HoldStartSeconds == shape.HoldStartSeconds &&
                old[0].HoldEndSeconds == shape.HoldEndSeconds &&
                old[0].ReturnEndSeconds == shape.ReturnEndSeconds) { ShowBendHandles(); return; }
            // Wrapped in a function so the same edit can be retried with confirmed = true after
            // the user approves replacing detected bends.
            Func<bool, EditState> edit = confirmed => delete
                ? NoteEditor.RemoveBend(CurrentEdit, index, confirmed)
                : NoteEditor.Bend(CurrentEdit, index, shape!.ExcursionSemitones, shape.RiseStartSeconds, shape.HoldStartSeconds, shape.HoldEndSeconds, shape.ReturnEndSeconds, confirmed);
            EditState state;
            try { state = edit(false); }
            catch (BendConfirmationRequiredException)
            {
                if (MessageBox.Show(this,"Replace/remove the detected bend(s) on this Edited note? Original evidence is preserved.",
                    "Manual bend",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
                {
                    // On refusal, the fields are reloaded from the map and the handles restored,
                    // discarding the draft.
                    FillBendFields(); ShowBendHandles(); return;
                }
                state = edit(true);
            }
            // A delete that returns the same map changed nothing, so nothing is published.
            if (delete && ReferenceEquals(state.Map, map)) return;
            // Cleared before publishing so the old draft is not drawn over the new map.
            MapView.DraftBend = null;
            await PublishEditAsync(state, delete ? "Bend removed." : "Manual bend applied.", recordUndo: true);
            // After applying, handles are shown again so phases can be adjusted further.
            if (!delete) ShowBendHandles();
        }
        catch (InvalidDataException ex) { FillBendFields(); ShowStatus($"Bend rejected. {ex.Message}", true); }
    }

    private async void BendCommand_Click(object sender,RoutedEventArgs e)
    {
        if (!CanEdit || sender is not Button { Tag: { } command }) return;
        try
        {
            // "delete" removes the bend. Any other command creates a bend when the note has none;
            // otherwise it shows handles to edit the existing one.
            int index = OneBendNote();
            if (command.ToString()=="delete") { await CommitBendAsync(true); return; }
            if (!map.Bends.Any(b => b.NoteIndex == index)) await CommitBendAsync(false);
            else ShowBendHandles();
        }
        catch (InvalidDataException ex) { ShowStatus($"Bend rejected. {ex.Message}", true); }
    }

    private void ConfigureMapContextMenu()
    {
        MapView.MouseRightButtonUp += (_, e) =>
        {
            // No menu opens during boundary, bend or reanalysis-range drags. Each click builds a
            // new menu at the pointer.
            if (MapView.IsBoundaryDragging || MapView.IsBendDragging || ReanalysisRangeDragging) return;
            var point = e.GetPosition(MapView);
            var menu = BuildMapContextMenu(point);
            menu.PlacementTarget = MapView;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
            e.Handled = true;
        };
    }

    private ContextMenu BuildMapContextMenu(Point point)
    {
        var menu = new ContextMenu();
        if (map == null) return menu;
        var visible = ActiveMap ?? map;
        // Time under the pointer, from the same x mapping, clamped to the recording.
        double time = Math.Clamp((point.X - 52) / Math.Max(1, MapView.ActualWidth - 72) * map.DurationSeconds, 0, map.DurationSeconds);
        int hit = -1;
        if (ActiveMap != null)
            for (int i = 0; i < ActiveMap.Notes.Length; i++)
            {
                var n = ActiveMap.Notes[i];
                double x1 = 52 + n.StartSeconds / ActiveMap.DurationSeconds * Math.Max(1, MapView.ActualWidth - 72);
                double x2 = 52 + n.EndSeconds / ActiveMap.DurationSeconds * Math.Max(1, MapView.ActualWidth - 72);
                // A note is hit when x is within its span ±3 px and y is within max(5, half its
                // height) of its pitch line. The first match wins.
                if (point.X>=x1-3&&point.X<=x2+3&&Math.Abs(point.Y-MapView.PitchY(n.Pitch))<=Math.Max(5,MapView.NoteHeight(n.Pitch)/2))
                {
                    hit = i;
                    break;
                }
            }
        // Right-clicking an unselected note makes it the only selection; right-clicking inside the
        // selection keeps a multi-selection intact.
        if (hit >= 0 && !SelectedNotes.Contains(hit) && NotesGrid.ItemsSource is NoteRow[] rightRows)
        {
            NotesGrid.SelectedItems.Clear();
            NotesGrid.SelectedItem = rightRows[hit];
        }
        if (hit >= 0)
        {
            bool one=SelectedNotes.Length==1;
            Add(menu,"Raise semitone",() => _=NudgeSelection(new PitchStep(0,1)),CanEdit);
            Add(menu,"Lower semitone",() => _=NudgeSelection(new PitchStep(0,-1)),CanEdit);
            Add(menu,"Raise octave",() => _=NudgeSelection(new PitchStep(1,0)),CanEdit);
            Add(menu,"Lower octave",() => _=NudgeSelection(new PitchStep(-1,0)),CanEdit);
            Add(menu,"Set pitch…",() => _=SetSelectedPitchAsync(),CanEdit&&one);
            Add(menu,"Set boundaries…",() => _=SetSelectedBoundaryAsync(),CanEdit&&one);
            Add(menu,"Delete selected notes",() => _=DeleteSelectedAsync(),CanEdit);
            Add(menu,"Split at middle",() => _=SplitSelected(null),CanEdit&&one);
            Add(menu,"Split at cursor",() => _=SplitSelected(time),CanEdit&&one);
            Add(menu,"Split at time…",() => _=SplitSelected(null,true),CanEdit&&one);
            Add(menu,"Join selected notes…",() => _=JoinSelectedAsync(),CanEdit&&SelectedNotes.Length>1);
            Add(menu,"Confirm notes",() => ConfirmNotes_Click(new Button{Tag="confirm"},new RoutedEventArgs()),CanEdit);
            Add(menu,"Remove confirmation",() => ConfirmNotes_Click(new Button{Tag="unconfirm"},new RoutedEventArgs()),CanEdit);
            Add(menu,"Edit bend",() => _=EditSelectedBendAsync(),CanEdit&&one);
        }
        else
        {
            // Free means no note covers the time (start ≤ time < end). Creating a note also needs
            // a location from MapView.
            var location=MapView.CreationLocation(point);bool free=!map.Notes.Any(n=>n.StartSeconds<=time&&n.EndSeconds>time);
            Add(menu,"Create note here",() => _=location is {} loc?CreateAsync(loc.Start,loc.End):Task.CompletedTask,CanEdit&&free&&location.HasValue);
            Add(menu,"New note length…",() => _=CreateCustomLengthAsync(),CanEdit);
        }
        // The restore range is the selected notes' span, or on empty space a 1 µs range at the
        // pointer time; a pointer at the recording's end gives a == b and the item is disabled.
        double a=hit>=0&&SelectedNotes.Length>0?SelectedNotes.Min(i=>visible.Notes[i].StartSeconds):time;
        double b=hit>=0&&SelectedNotes.Length>0?SelectedNotes.Max(i=>visible.Notes[i].EndSeconds):Math.Min(map.DurationSeconds,time+1e-6);
        Add(menu,"Restore detected result…",() => _=RestoreRangeAsync(a,b),CanEdit&&a<b);
        // The handlers get null sender and args and are called here as plain methods.
        Add(menu,"Reanalyze selection",() => ReanalyzeSelection_Click(null!,null!),DocumentCommandIdle&&document!=null&&reanalysisProposal==null);
        Add(menu,"Set reanalysis range…",() => ReanalysisRange_Click(null!,null!),DocumentCommandIdle&&reanalysisProposal==null);
        menu.Items.Add(new Separator());
        Add(menu,"Undo",() => Undo_Click(null!,null!),CanUndo);
        Add(menu,"Redo",() => Redo_Click(null!,null!),CanRedo);
        return menu;
    }

    private static void Add(ContextMenu menu,string title,Action action,bool enabled)
    { var item=new MenuItem{Header=title,IsEnabled=enabled};item.Click+=(_,_)=>action();menu.Items.Add(item); }

    /// <summary>
    /// Menu commands reuse the click path through a throwaway Button whose Tag carries the action,
    /// after any dialog has set the pending edit fields.
    /// </summary>
    private Task Run(string action) { EditCommand_Click(new Button { Tag = action }, new RoutedEventArgs()); return Task.CompletedTask; }
    /// <summary>
    /// Zero octaves with positive semitones gives "up", other zero-octave steps give "down",
    /// positive octaves give "octaveUp", and anything else "octaveDown".
    /// </summary>
    private Task NudgeSelection(PitchStep step) => Run(step switch { { Octaves: 0, Semitones: > 0 } => "up", { Octaves: 0 } => "down", { Octaves: > 0 } => "octaveUp", _ => "octaveDown" });
    private Task SplitSelected(double? time, bool ask = false)
    {
        // With ask set, cancelling the dialog aborts; otherwise the entered time replaces the
        // argument.
        if (ask) { if (AskNumbers("Split at time", ("Time (s)", editSplitTime)) is not { } values) return Task.CompletedTask; time = values[0]; }
        if (time is { } at) editSplitTime = at;
        // A time is stored in editSplitTime and runs "split"; no time runs "splitMiddle".
        return Run(time is null ? "splitMiddle" : "split");
    }
    private bool AskPitch(string title)
    {
        if (AskNumbers(title, ("MIDI pitch (C4 = 60)", editPitch)) is not { } values) return false;
        // The pitch is truncated to an integer, so 60.7 becomes 60.
        editPitch = (int)values[0];
        return true;
    }
    private Task SetSelectedPitchAsync() => AskPitch("Set note pitch") ? Run("pitch") : Task.CompletedTask;
    private Task JoinSelectedAsync() => AskPitch("Join notes") ? Run("merge") : Task.CompletedTask;
    private Task SetSelectedBoundaryAsync()
    {
        if (AskNumbers("Set boundaries", ("Start (s)", editStart), ("End (s)", editEnd)) is not { } values) return Task.CompletedTask;
        // Both values are stored before Run so the "bounds" command reads them.
        editStart = values[0]; editEnd = values[1];
        return Run("bounds");
    }
    private Task DeleteSelectedAsync() => Run("delete");
    /// <summary>Creates a note at the pending pitch that fills the gap from start to end.</summary>
    private Task CreateAsync(double start, double end) { editStart = start; editEnd = end; return Run("create"); }
    /// <summary>Double-click creation checks the length, so any value is kept here.</summary>
    private Task CreateCustomLengthAsync()
    {
        // Only stores the length for later creation and reports it; cancelling leaves it
        // unchanged.
        if (AskNumbers("New note length", ("Length (s)", newNoteDuration)) is { } values) { newNoteDuration = values[0]; ShowStatus($"New notes: {newNoteDuration:0.###} s."); }
        return Task.CompletedTask;
    }
    private Task RestoreRangeAsync(double start, double end) { RestoreDetection(start, end); return Task.CompletedTask; }
    /// <summary>Opens Edit notes with bend handles for the one selected note, creating its bend when it has none.</summary>
    private Task EditSelectedBendAsync()
    {
        // Opens the tools pane if hidden and collapses reanalysis, since bend editing is disabled
        // while that panel is expanded.
        if (ToolsPane.Visibility != Visibility.Visible) Tools_Click(this, new RoutedEventArgs());
        ReanalysisPanel.IsExpanded = false; EditPanel.IsExpanded = true; EditPanel.BringIntoView();
        BendCommand_Click(new Button { Tag = "set" }, new RoutedEventArgs());
        return Task.CompletedTask;
    }
}
