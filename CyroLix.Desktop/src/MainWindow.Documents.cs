/*
 * Keeps the window's views and controls in step with the editing session's document, and routes
 * every note, bend and annotation change through one path. RefreshDocumentView rebuilds the map,
 * note grid, annotations and guitar view from whichever layer is in front (a proposal, the
 * original revision, or the effective edited map), keeping viewport and pitch scroll. Buttons and
 * shortcuts reach EditAsync, which picks a NoteEditor call. ExecuteEditAsync handles the
 * bend-removal prompt, and ApplyEdit hands the resulting EditState to Session.Apply, refreshes,
 * and restores the selection by note id. Annotation changes build a new annotation list and take
 * the same ApplyEdit path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CyroLix.Engine;
using System.Globalization;

namespace CyroLix.Desktop;

public partial class MainWindow
{
    internal void RefreshDocumentView()
    {
        // The flag makes a nested call that arrives while a refresh is running return at once; the
        // finally clears it and refreshes the synth even on the no-document early return.
        if (refreshingDocument) return;
        refreshingDocument = true;
        try
        {
            var document = Session.Document;
            // With no document only annotations, guitar view and controls are reset; viewport and
            // grid are left as they are.
            if (document is null)
            {
                AnnotationView.Annotations = [];
                AnnotationView.InvalidateVisual();
                RefreshGuitarView();
                UpdateEditingControls();
                return;
            }
            // Viewport position, zoom and pitch scroll are captured so they can be put back after
            // the views are rebuilt.
            var oldStart = viewport.Start; var oldZoom = viewport.Zoom; var oldPitch = MapView.PitchOffset;
            var fitPitch = MapView.IsPitchFit; var pitchPixels = MapView.PitchPixels;
            // A proposal in front wins over the original, which wins over the effective map;
            // proposal! relies on ProposalForeground only being true while a proposal exists.
            var foreground = ProposalForeground ? proposal!.Map :
                OriginalForeground ? document.Revisions[0].Map : document.EffectiveMap;
            DisplayAnalysis(foreground);
            var baseline = DetectedBaseline.From(document);
            // In the default layer the measured curve comes from the detected baseline, not the
            // effective map, so note edits leave the measured curve shown unchanged.
            MapView.MeasuredPitchCurve = ProposalForeground ? proposal!.Map.PitchCurve :
                OriginalForeground ? document.Revisions[0].Map.PitchCurve : baseline.Map.PitchCurve;
            // The ghost shows the alternative to the foreground: the effective map behind a
            // proposal, else the proposal if one exists, else the effective map behind the
            // original or the original behind the effective map.
            MapView.GhostMap = GhostVisible.IsChecked == true
                ? (ProposalForeground ? document.EffectiveMap :
                    proposal?.Map ?? (OriginalForeground ? document.EffectiveMap : document.Revisions[0].Map))
                : null;
            // Confirmations are stored by note id and mapped to current indexes; ids absent from
            // the effective map give -1 and are dropped.
            MapView.ConfirmedIndexes = OriginalForeground || ProposalForeground ? [] :
                document.Confirmations.Select(c => Array.IndexOf(document.EffectiveNoteIds, c.NoteId))
                .Where(i => i >= 0).ToHashSet();
            // The status text is the layer or edit state plus one suffix, where confirmation
            // outranks Uncertain: an unedited, confirmed, uncertain note reads "Detected ·
            // Manually confirmed".
            noteRows = foreground.Notes.Select((n, index) => new NoteRow(index, n.Name, n.StartSeconds,
                n.EndSeconds, (ProposalForeground ? "Proposal" : (OriginalForeground ? "Original" :
                baseline.IsEdited(document.EffectiveMap, document.EffectiveNoteIds, index) ? "Edited" : "Detected")) +
                (MapView.ConfirmedIndexes.Contains(index) ? " · Manually confirmed" : n.Uncertain ? " · Uncertain" : ""))).ToArray();
            NotesGrid.ItemsSource = noteRows;
            RefreshGuitarView();
            WaveView.ConfirmedIndexes = MapView.ConfirmedIndexes;
            AnnotationView.Annotations = document.Annotations;
            AnnotationView.InvalidateVisual();
            // Zoom is restored about the centre first and the start is panned afterwards, so the
            // old start wins over the shift the zoom causes.
            viewport.ZoomAt(oldZoom, 0.5); viewport.Pan(oldStart);
            // In pitch-fit mode the range is left to fit; otherwise the scroll range is updated
            // before the old value is set so that value fits inside it.
            if (!fitPitch) { MapView.PitchPixels = pitchPixels; UpdatePitchScroll(); PitchScroll.Value = oldPitch; }
            FillAnnotationFields();
            UpdateGrid(false);
            UpdateEditingControls();
            UpdateDocumentControls();
        }
        finally { refreshingDocument = false; RefreshSynthForVisibleMap(); }
    }

    private void UpdateEditingControls()
    {
        bool canEdit = CanEditNotes;
        bool canAnnotate = CanAnnotate;
        EditPanel.IsEnabled = canEdit;
        AnnotationPanel.IsEnabled = canAnnotate;
        MapView.CanEdit = canEdit;
        AnnotationView.CanEdit = canAnnotate;
        MapView.CanChooseRange = DocumentIdle && Session.Document is not null && proposal is null;
        MapView.UndoAvailable = UndoButton.IsEnabled; MapView.RedoAvailable = RedoButton.IsEnabled;
        // Bend handles are hidden while the reanalysis panel is expanded.
        MapView.ShowBendHandles = canEdit && !ReanalysisPanel.IsExpanded;
        bool historyAvailable = DocumentIdle && Session.Document is not null
            && proposal is null && !IsGestureActive;
        // The toolbar and annotation-panel history buttons share one state; with the original
        // layer in front only annotation-only history counts.
        UndoButton.IsEnabled = AnnotationUndo.IsEnabled = historyAvailable
            && (OriginalForeground ? Session.CanUndoAnnotationsOnly : Session.CanUndo);
        RedoButton.IsEnabled = AnnotationRedo.IsEnabled = historyAvailable
            && (OriginalForeground ? Session.CanRedoAnnotationsOnly : Session.CanRedo);
        MapView.UndoAvailable = UndoButton.IsEnabled; MapView.RedoAvailable = RedoButton.IsEnabled;
        LayerChoice.IsEnabled = Session.Document is not null && DocumentIdle && proposal is null;
        GhostVisible.IsEnabled = Session.Document is not null && DocumentIdle;
        FillAnnotationFields(); UpdateReanalysisControls(false); UpdateExportControls();
        UpdateGuitarControls();
    }

    internal void ApplyEdit(EditState state, string message)
    {
        if (Session.Document is null) return;
        var oldCursor = MapView.CursorSeconds; var oldStart = viewport.Start;
        var previousIds = Session.Document!.EffectiveNoteIds;
        var previousPrimary = primarySelectedNote;
        // The primary note and the other selected notes are gathered, out-of-range and duplicate
        // indexes dropped, and turned into note ids, because indexes shift when notes are added or
        // removed.
        var previousSelectionIds = new[] { previousPrimary }.Concat(SelectedNotes)
            .Where(i => i >= 0 && i < previousIds.Length).Distinct()
            .Select(i => previousIds[i]).ToArray();
        // When the new state ends with an edit that differs from the current state's last edit and
        // has result ids, those ids become the selection; annotation edits built with `with` keep
        // the same Edits, so they keep the previous selection.
        var latestEdit = state.Edits.LastOrDefault();
        var resultIds = latestEdit is not null && latestEdit != Session.Current.Edits.LastOrDefault()
            && latestEdit.ResultNoteIds.Length > 0 ? latestEdit.ResultNoteIds : previousSelectionIds;
        Session.Apply(state); RefreshDocumentView();
        // The primary note is found again by id; -1 when that note no longer exists, as IndexOf
        // also gives for other vanished ids.
        int restoredPrimary = previousPrimary >= 0 && previousPrimary < previousIds.Length
            ? Array.IndexOf(state.NoteIds, previousIds[previousPrimary]) : -1;
        SetNoteSelection(resultIds.Select(id => Array.IndexOf(state.NoteIds, id)), restoredPrimary, false);
        // Cursor and viewport start are put back after the refresh.
        Seek(oldCursor); viewport.Pan(oldStart);
        StatusLabel.Text = message + " Original recording is unchanged.";
        UpdateControls();
    }

    /// <summary>
    /// The action is first run without bend removal; if NoteEditor asks for confirmation, the user
    /// is prompted and only the "Remove affected bends" answer reruns it with removal, any other
    /// answer or a closed dialog leaves the document unchanged. InvalidDataException from either
    /// run or from ApplyEdit is shown in the status bar.
    /// </summary>
    private async Task ExecuteEditAsync(Func<bool, EditState> action)
    {
        try
        {
            EditState state;
            try { state = action(false); }
            catch (BendConfirmationRequiredException confirmation)
            {
                string? answer = await PromptDialog.Show(this, "Bend confirmation", confirmation.Message,
                    ["Remove affected bends", "Cancel"]);
                if (answer != "Remove affected bends") return;
                state = action(true);
            }
            ApplyEdit(state, "Edit applied.");
        }
        catch (InvalidDataException error) { StatusLabel.Text = "Edit rejected. " + error.Message; }
    }

    /// <summary>
    /// The button's Tag carries the command; a missing Tag gives an empty command, which reaches
    /// the unsupported-command branch.
    /// </summary>
    private async void Edit_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && CanEditNotes)
            await EditAsync(b.Tag?.ToString() ?? "");
    }

    /// <summary>
    /// Pitch, start and end passed in by gestures override the edit fields; the fields themselves
    /// default to MIDI 60, start 0 and a 0.25 s span.
    /// </summary>
    private async Task EditAsync(string command, int? pitch = null, double? start = null, double? end = null)
    {
        if (!CanEditNotes) return;
        var selected = SelectedNotes;
        // Single-note commands get -1 unless exactly one note is selected; "pitch" rejects that
        // case itself.
        int index = selected.Length == 1 ? selected[0] : -1;
        // Only a merge of two or more notes asks first; the && stops the dialog for every other
        // command.
        bool joinDeclined = command == "merge" && selected.Length >= 2
            && await PromptDialog.Show(this, "Join notes",
                $"Join {selected.Length} selected notes to MIDI {(int)(editPitch ?? 60)}? Gaps inside the selection are included; one Undo restores all notes.",
                ["Join", "Cancel"]) != "Join";
        if (joinDeclined) return;
        // "pitch" transposes by target minus current pitch (target 64 on a 60 note gives +4).
        // "create" length is end minus start when end is given, else the field span (1.0 to 1.5
        // gives 0.5), else 0.25. "split" cuts at the midpoint (2.0–3.0 at 2.5). "restore" covers
        // the selection's span or, with nothing selected, cursor to cursor+0.25 capped at duration
        // (cursor 10, duration 10.1 gives 10–10.1).
        await ExecuteEditAsync(remove => command switch
        {
            "up" => NoteEditor.Transpose(Session.Current, selected, 1),
            "down" => NoteEditor.Transpose(Session.Current, selected, -1),
            "octaveUp" => NoteEditor.Transpose(Session.Current, selected, 12),
            "octaveDown" => NoteEditor.Transpose(Session.Current, selected, -12),
            "pitch" => NoteEditor.Transpose(Session.Current, selected, (int)(editPitch ?? 60)
                - (index >= 0 ? Session.Document!.EffectiveMap.Notes[index].Pitch
                    : throw new InvalidDataException("Select one note."))),
            "delete" => NoteEditor.Delete(Session.Current, selected),
            "create" => NoteEditor.CreateInGap(Session.Current, pitch ?? (int)(editPitch ?? 60),
                start ?? (double)(editStart ?? 0), end.HasValue ? end.Value - start!.Value
                : (double)((editEnd - editStart) ?? 0.25m)),
            "boundsFields" => NoteEditor.Bounds(Session.Current, index, (double)(editStart ?? 0),
                (double)(editEnd ?? 0.25m), remove),
            "bounds" => NoteEditor.Bounds(Session.Current, index, start ?? (double)(editStart ?? 0),
                end ?? (double)(editEnd ?? 0.25m), remove),
            "split" => NoteEditor.Split(Session.Current, index,
                index >= 0 ? (Session.Current.Map.Notes[index].StartSeconds
                    + Session.Current.Map.Notes[index].EndSeconds) / 2.0 : 0, remove),
            "splitTime" => NoteEditor.Split(Session.Current, index, start ?? MapView.CursorSeconds, remove),
            "splitCursor" => NoteEditor.Split(Session.Current, index, MapView.CursorSeconds, remove),
            "merge" => NoteEditor.Merge(Session.Current, selected, (int)(editPitch ?? 60), remove),
            "restore" => NoteEditor.RestoreDetected(Session.Current, start
                ?? (selected.Select(i => Session.Current.Map.Notes[i].StartSeconds).DefaultIfEmpty(MapView.CursorSeconds).Min()),
                end ?? (selected.Select(i => Session.Current.Map.Notes[i].EndSeconds)
                    .DefaultIfEmpty(Math.Min(viewport.Duration, MapView.CursorSeconds + .25)).Max())),
            "confirm" => NoteEditor.Confirm(Session.Current, selected, true),
            "unconfirm" => NoteEditor.Confirm(Session.Current, selected, false),
            _ => throw new InvalidDataException("Choose a supported note command.")
        });
    }

    private void Undo_Click(object? sender, RoutedEventArgs e)
    {
        // The enabled state is checked again because the keyboard shortcut calls this handler
        // directly.
        if (!DocumentIdle || !UndoButton.IsEnabled || IsGestureActive) return;
        // Selection is kept as ids of visible notes, skipping indexes past the visible list, so it
        // can be found again in the state undo returns.
        var selected = SelectedNotes.Where(i => i < VisibleNoteIds.Length).Select(i => VisibleNoteIds[i]).ToArray();
        Session.Undo(); RestoreHistorySelection(selected); StatusLabel.Text = "Undo applied."; UpdateControls();
    }

    private void Redo_Click(object? sender, RoutedEventArgs e)
    {
        if (!DocumentIdle || !RedoButton.IsEnabled || IsGestureActive) return;
        var selected = SelectedNotes.Where(i => i < VisibleNoteIds.Length).Select(i => VisibleNoteIds[i]).ToArray();
        Session.Redo(); RestoreHistorySelection(selected); StatusLabel.Text = "Redo applied."; UpdateControls();
    }

    private async void Bend_Click(object? sender, RoutedEventArgs e)
    {
        // A numeric Tag records a bend height, "delete" removes the bend, and any other Tag sets
        // the bend.
        if (!CanEditNotes || SelectedNotes.Length != 1 || sender is not Button b) return;
        int index = SelectedNotes[0];
        var note = Session.Current.Map.Notes[index];
        string mode = b.Tag?.ToString() ?? "set";
        if (mode == "delete")
        {
            await ExecuteEditAsync(remove => NoteEditor.RemoveBend(Session.Current, index, remove));
            return;
        }
        var existing = Session.Current.Map.Bends.FirstOrDefault(candidate => candidate.NoteIndex == index);
        // A height choice applies at once only to a note that already has a bend, keeping its
        // timing; otherwise it waits for Set.
        if (double.TryParse(mode, CultureInfo.InvariantCulture, out double selectedHeight))
        {
            bendHeight = (decimal)selectedHeight;
            if (existing is null)
            {
                StatusLabel.Text = $"New bend height: +{selectedHeight:0.###} semitones. Use Set to create it.";
                return;
            }
        }
        else if (existing is not null)
        {
            MapView.InvalidateVisual();
            return;
        }
        // A new bend defaults to one semitone, rising from the note start, holding from 25% to 75%
        // and returning at the end: a 1.0–2.0 s note holds 1.25–1.75 s.
        await ExecuteEditAsync(remove => NoteEditor.Bend(Session.Current, index, (double)(bendHeight ?? 1),
            existing?.RiseStartSeconds ?? note.StartSeconds,
            existing?.HoldStartSeconds ?? note.StartSeconds + (note.EndSeconds - note.StartSeconds) * 0.25,
            existing?.HoldEndSeconds ?? note.StartSeconds + (note.EndSeconds - note.StartSeconds) * 0.75,
            existing?.ReturnEndSeconds ?? note.EndSeconds, remove));
    }

    private void CreateAnnotation(double start)
    {
        if (!CanAnnotate) return;
        try
        {
            var old = Session.Document!.Annotations;
            var updated = AnnotationEditor.Create(old, start, viewport.Duration);
            // The new annotation is the single id not in the old list; it is selected before
            // ApplyEdit so the refresh fills the fields for it.
            AnnotationView.SelectedId = updated.Single(a => !old.Any(b => b.Id == a.Id)).Id;
            ApplyEdit(Session.Current with { Annotations = updated }, "Annotation created.");
            if (!ToolsPane.IsVisible) Tools_Click(this, new RoutedEventArgs());
            AnnotationPanel.IsExpanded = true;
            FocusAnnotationTitle();
        }
        catch (InvalidDataException error) { StatusLabel.Text = error.Message; }
    }

    private void FocusAnnotationTitle()
    {
        // Focus only on the next layout pass, so the caret remains visible.
        Dispatcher.UIThread.Post(() =>
        {
            // The window may be closing or the panel collapsed by the time the posted callback
            // runs.
            if (closing || !AnnotationPanel.IsExpanded) return;
            // Layout is forced so BringIntoView scrolls to the title's arranged position.
            UpdateLayout();
            AnnotationTitle.BringIntoView();
            AnnotationTitle.Focus(); AnnotationTitle.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void FillAnnotationFields()
    {
        var document = Session.Document;
        var selected = document?.Annotations.FirstOrDefault(candidate => candidate.Id == AnnotationView.SelectedId);
        // Returns while the title control has not been created.
        if (AnnotationTitle is null) return;
        // A focused field is not overwritten, so a refresh during typing keeps the user's text;
        // with no selection both fields are cleared anyway.
        if (selected is null || !AnnotationTitle.IsFocused) AnnotationTitle.Text = selected?.Title ?? "";
        if (selected is null || !AnnotationDescription.IsFocused) AnnotationDescription.Text = selected?.Description ?? "";
        AnnotationApply.IsEnabled = AnnotationDelete.IsEnabled = selected is not null && CanAnnotate;
    }

    private void AnnotationApply_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanAnnotate) return;
        var selected = Session.Document!.Annotations.FirstOrDefault(candidate => candidate.Id == AnnotationView.SelectedId);
        if (selected is null) return;
        try
        {
            // The title is trimmed; the description is kept as typed.
            var updated = AnnotationEditor.Update(Session.Document.Annotations,
                selected with { Title = AnnotationTitle.Text?.Trim() ?? "", Description = AnnotationDescription.Text ?? "" }, viewport.Duration);
            ApplyEdit(Session.Current with { Annotations = updated }, "Annotation applied.");
        }
        catch (InvalidDataException error) { StatusLabel.Text = error.Message; }
    }

    private void AnnotationDelete_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens when no annotation has the selected id, including when none is selected.
        if (!CanAnnotate || Session.Document!.Annotations.All(a => a.Id != AnnotationView.SelectedId)) return;
        ApplyEdit(Session.Current with { Annotations = [.. Session.Document.Annotations
            .Where(annotation => annotation.Id != AnnotationView.SelectedId)] }, "Annotation deleted.");
        AnnotationView.SelectedId = null; FillAnnotationFields();
    }

    private bool HandleAnnotationApply(KeyEventArgs e)
    {
        var focused = FocusManager?.GetFocusedElement();
        bool inTitle = ReferenceEquals(focused, AnnotationTitle);
        bool inDescription = ReferenceEquals(focused, AnnotationDescription);
        // Enter with the command modifier applies from either field; plain Enter applies only from
        // the title.
        if (e.Key != Key.Enter || !(inTitle || inDescription)
            || (e.KeyModifiers != CommandModifier && !(inTitle && e.KeyModifiers == KeyModifiers.None)))
            return false;
        e.Handled = true;
        // After the first apply the flag stays set, so repeats of a held Enter do not apply again
        // while it remains set.
        if (!annotationEnterHeld) { annotationEnterHeld = true; AnnotationApply_Click(this, new RoutedEventArgs()); }
        return true;
    }

    private bool HandleDocumentShortcut(KeyEventArgs e)
    {
        if (e.KeyModifiers == CommandModifier
            && e.Key is Key.Y or Key.Z)
        {
            if (e.Key == Key.Z) Undo_Click(this, new RoutedEventArgs());
            else Redo_Click(this, new RoutedEventArgs());
            e.Handled = true; return true;
        }
        // Delete inside the annotation view deletes the annotation and is checked before the note
        // Delete shortcut.
        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None
            && AnnotationView.IsKeyboardFocusWithin)
        {
            AnnotationDelete_Click(this, new RoutedEventArgs()); e.Handled = true; return true;
        }
        if (!CanEditNotes) return false;
        string? command = (e.Key, e.KeyModifiers) switch
        {
            (Key.Up, KeyModifiers.None) => "up",
            (Key.Up, var m) when m == CommandModifier => "octaveUp",
            (Key.Down, KeyModifiers.None) => "down",
            (Key.Down, var m) when m == CommandModifier => "octaveDown",
            (Key.S, KeyModifiers.None) => "split",
            (Key.J, KeyModifiers.None) => "merge",
            (Key.Delete, KeyModifiers.None) => "delete",
            _ => null,
        };
        if (command is null) return false;
        // The edit runs without being awaited; the key is marked handled at once.
        e.Handled = true; _ = EditAsync(command);
        return true;
    }

    /// <summary>
    /// Cancels any drag or gesture in progress in every view.
    /// </summary>
    private void ClearGestureState() { MapView.CancelGesture(); WaveView.CancelGesture();
        AnnotationView.CancelGesture(); GuitarView.CancelGesture(); }

    private bool GridRangeMode => GridDrawLoop.IsChecked == true;
}
