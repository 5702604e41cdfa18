/*
 * Each test opens a window, works one tool through its controls, mouse and keys, and checks the
 * result in the session's document, the views or the status text. Lane turns seconds into window
 * points on any timeline lane, and can take a row height for the guitar roll. Drag presses, moves
 * and releases, running dispatcher jobs in between, and offers a hook while the button is held.
 * Several tests also save and reopen, write a MIDI file and read its bytes, or drop a file on the
 * map, so results are checked where they end up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyroLix.Engine;

namespace CyroLix.Desktop.Tests;

/// <summary>
/// Annotations, grid, section reanalysis, MIDI export, guitar roll and the shortcuts window,
/// each through the real MainWindow on a rendered riff.
/// </summary>
public class ToolsTests
{
    /// <summary>
    /// Uses the same x mapping as the other lane tests: 56 plus the viewport fraction of the width
    /// less 72. A y below zero means the lane's vertical middle, and callers pass StringY to aim at
    /// a guitar string row.
    /// </summary>
    static Point Lane(MainWindow window, TimelineLane lane, double seconds, double y = -1)
    {
        var viewport = lane.Viewport;
        return lane.TranslatePoint(new Point(56 + (seconds - viewport.Start) / viewport.Span * (lane.Bounds.Width - 72), y < 0 ? lane.Bounds.Height / 2 : y), window)!.Value;
    }

    /// <summary>
    /// Jobs run after the move so the drag is under way before beforeRelease runs, which lets a
    /// test assert on it or press Esc while the button is still down.
    /// </summary>
    static void Drag(MainWindow window, Point from, Point to, Action? beforeRelease = null)
    {
        window.MouseDown(from, MouseButton.Left); window.MouseMove(to); Dispatcher.UIThread.RunJobs();
        beforeRelease?.Invoke();
        window.MouseUp(to, MouseButton.Left); Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task AnnotationTitleAndDescriptionApplyByKeysAndDeleteUndoRedoAndEscWork()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        var lane = window.AnnotationView;
        // The double click creates an annotation, opens its panel and puts focus in the title box.
        window.MouseClick(Lane(window, lane, .2)); window.MouseClick(Lane(window, lane, .2));
        Assert.True(window.AnnotationPanel.IsExpanded);
        Assert.Same(window.AnnotationTitle, window.FocusManager!.GetFocusedElement());
        window.AnnotationTitle.Text = " Intro ";
        // Enter applies the title trimmed, so " Intro " becomes "Intro"; the description below
        // applies with Ctrl+Enter instead.
        window.Key(Key.Enter);
        Assert.Equal("Intro", window.Session.Document!.Annotations[0].Title);
        window.AnnotationDescription.Focus(); window.AnnotationDescription.Text = "two bars";
        window.Key(Key.Enter, RawInputModifiers.Control);
        Assert.Equal(("Intro", "two bars"), (window.Session.Document.Annotations[0].Title, window.Session.Document.Annotations[0].Description));

        Thread.Sleep(600); // past the double-click time
        // Esc during the move cancels it, so the start stays at 0.2 s and focus goes back to the
        // lane, where Delete then acts on the selected annotation.
        Drag(window, Lane(window, lane, .6), Lane(window, lane, .9), () => { Assert.True(lane.IsDragging); window.Key(Key.Escape); });
        Assert.Equal(.2, window.Session.Document.Annotations[0].StartSeconds, .01);
        Assert.Same(lane, window.FocusManager.GetFocusedElement());
        window.Key(Key.Delete);
        Assert.Empty(window.Session.Document.Annotations);
        // Deleting the annotation leaves the notes alone; the annotation undo and redo buttons
        // bring it back with its description and take it away again.
        Assert.Equal([52, 57], window.Pitches());
        Desktop.Click(window.AnnotationUndo);
        Assert.Equal("two bars", window.Session.Document.Annotations.Single().Description);
        Desktop.Click(window.AnnotationRedo);
        Assert.Empty(window.Session.Document.Annotations);
    }

    [AvaloniaFact]
    public async Task GridSettingsReachTheDocumentAndADetectedLoopFitIsAppliedOrDiscarded()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        // The grid controls reach the document's grid; Set bar 1 at cursor puts the origin where
        // the map click at 0.1 s placed the cursor.
        window.GridBpm.Value = 120;
        window.GridNumerator.Value = 3;
        window.GridDenominator.SelectedItem = 8;
        window.GridResolution.SelectedItem = 2;
        Assert.True(window.ShowGrid.IsChecked);
        window.MouseClick(window.MapPoint(.1, 60));
        window.Click("Set bar 1 at cursor");
        var grid = window.Session.Document!.Grid;
        Assert.Equal((120, 3, 8, 2), (grid.Bpm, grid.Numerator, grid.Denominator, grid.Resolution));
        Assert.Equal(window.MapView.CursorSeconds, grid.OriginSeconds, 6);
        // Ruler and map hold the same grid object, not two copies.
        Assert.Same(window.RulerView.MusicalGrid, window.MapView.MusicalGrid);
        window.PitchLines.IsChecked = false;
        Assert.False(window.MapView.ShowPitchLines);

        window.GridPanel.IsExpanded = true; window.GridDrawLoop.IsChecked = true;
        // With Draw loop on, a waveform drag fills the loop start and end; the times are compared
        // to 0.1 because they come back from pixel positions.
        Drag(window, Lane(window, window.WaveView, .3), Lane(window, window.WaveView, 1.2));
        var (start, end) = ((double)window.GridLoopStart.Value!, (double)window.GridLoopEnd.Value!);
        Assert.Equal((.3, 1.2), (Math.Round(start, 1), Math.Round(end, 1)));
        Desktop.Click(window.GridPlayLoopButton);
        Assert.Equal("Stop loop", window.GridPlayLoopButton.Content);
        // Playing the loop moves the cursor past its start; a second click stops it and restores
        // the label.
        await Desktop.Until(() => window.MapView.CursorSeconds > start + .1);
        Desktop.Click(window.GridPlayLoopButton);
        Assert.Equal("Play loop", window.GridPlayLoopButton.Content);

        // In detect mode index 1 the proposal is previewed but not applied, and Discard hides its
        // actions and leaves the grid at 120 BPM.
        window.GridDetectMode.SelectedIndex = 1;
        window.Click("Detect");
        Assert.StartsWith("Proposed: ", window.GridDetectMessage.Text);
        Assert.NotNull(window.MapView.GridPreview);
        Desktop.Click(window.FindControl<Button>("GridDiscardButton")!);
        Assert.False(window.GridProposalActions.IsVisible);
        Assert.Equal(120, window.Session.Document.Grid.Bpm);
        window.Click("Detect");
        Desktop.Click(window.FindControl<Button>("GridApplyButton")!);
        grid = window.Session.Document.Grid;
        // Applying fits one bar of 3/8 to the loop, 240 × 3 / 8 divided by the loop length,
        // rounded to two places; a 0.3–1.2 s loop gives 90 / 0.9 = 100 BPM, and bar 1 moves to the
        // loop start.
        Assert.Equal(Math.Round(240 * 3 / 8d / (end - start), 2), grid.Bpm, 6);
        Assert.Equal(start, grid.OriginSeconds, 6);
        Assert.Null(window.MapView.GridPreview);
    }

    [AvaloniaFact]
    public async Task ASectionProposalCanBeComparedAndOnceAcceptedSurvivesSaveAndOpen()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        window.ReanalysisPanel.IsExpanded = true;
        // The 0.7–1.2 s range holds one detected note, which is the "replace 1" in the label.
        window.ReanalysisStart.Value = .7m; window.ReanalysisEnd.Value = 1.2m;
        window.ReanalysisProfile.SelectedItem = "Sensitive";
        Desktop.Click(window.ReanalyzeButton);
        // The Analyze button being enabled again is taken as the end of the reanalysis.
        await Desktop.Until(() => window.AnalyzeButton.IsEnabled, 60);
        Assert.Equal("Review Current/Proposal, then Accept or Discard. Original is preserved.", window.StatusLabel.Text);
        Assert.StartsWith("Sensitive: replace 1 with ", window.ProposalLabel.Text);
        // With the preview on, the note rows show the proposal; turning the preview off shows the
        // detected rows instead.
        Assert.All((NoteRow[])window.NotesGrid.ItemsSource!, row => Assert.StartsWith("Proposal", row.Review));
        window.ProposalPreview.IsChecked = false;
        Assert.All((NoteRow[])window.NotesGrid.ItemsSource!, row => Assert.StartsWith("Detected", row.Review));
        // A map click while the proposal is pending counts as one attention event and dims the
        // banner to 0.45.
        window.MouseClick(window.MapPoint(.1, 60));
        Assert.Equal(1, window.ProposalAttentionCount);
        Assert.Equal(.45, window.ProposalBanner.Opacity);

        // Accepting adds a second revision, and saving and reopening keep both revisions and the
        // accepted pitches.
        Desktop.Click(window.AcceptProposalButton);
        Assert.False(window.ProposalBanner.IsVisible);
        Assert.Equal(2, window.Session.Document!.Revisions.Length);
        var accepted = window.Pitches();
        var path = Path.ChangeExtension(window.Session.AudioPath!, ".zaltarix");
        Assert.True(await window.SaveToPathAsync(path));
        var reopened = Desktop.Open();
        await reopened.OpenDocumentAsync(path);
        Assert.Equal("Analysis opened with original WAV verification.", reopened.StatusLabel.Text);
        Assert.Equal(2, reopened.Session.Document!.Revisions.Length);
        Assert.Equal(accepted, reopened.Pitches());
    }

    [AvaloniaFact]
    public async Task ARangeSetAtTheCursorPlaysAndExportsOnlyItsNotesFromZero()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        window.ExportRangeEnabled.IsChecked = true;
        // Set In and Set Out take the cursor from map clicks at 0.7 s and 1.15 s; of the three
        // notes, only pitch 57 falls inside.
        window.MouseClick(window.MapPoint(.7, 60));
        Desktop.Click(window.SetInButton);
        window.MouseClick(window.MapPoint(1.15, 60));
        Desktop.Click(window.SetOutButton);
        var (start, end) = (window.MapView.CursorSeconds, double.Parse(window.ExportRangeEnd.Text!, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(window.MapView.CursorSeconds, end);
        // The hint shows both ends to at most three decimals, joined by an en dash, and says the
        // export starts at time 0.
        Assert.Equal($"{double.Parse(window.ExportRangeStart.Text!, System.Globalization.CultureInfo.InvariantCulture):0.###}–{end:0.###} s · exported from 0", window.ExportRangeHint.Text);
        Desktop.Click(window.PlayRangeButton);
        Assert.Equal("Pause", window.PlayButton.Content);
        // Range playback stops on its own at the out point, leaving the cursor there to three
        // decimal places.
        await Desktop.Until(() => (string?)window.PlayButton.Content == "Play");
        Assert.Equal(end, window.MapView.CursorSeconds, 3);

        var file = Path.Combine(Path.GetDirectoryName(window.Session.AudioPath)!, "range.mid");
        await window.SaveMidiToPathAsync(file);
        var bytes = File.ReadAllBytes(file);
        // A standard MIDI file begins with the MThd chunk tag.
        Assert.Equal("MThd"u8.ToArray(), bytes[..4]);
        // Looks for the note-on status 0x90 followed by a key byte and the exporter's velocity,
        // which makes a stray 0x90 elsewhere in the file unlikely to count; only key 57 is found.
        var noteOns = Enumerable.Range(0, bytes.Length - 2).Where(i => bytes[i] == 0x90 && bytes[i + 2] == MidiExporter.Velocity).Select(i => (int)bytes[i + 1]);
        Assert.Equal([57], noteOns);

        // Dragging the button stages the same MIDI and hands the file to the drop target (here the map).
        string? dropped = null;
        // The map becomes a drop target that accepts a copy and records the local path of the
        // dropped file.
        DragDrop.SetAllowDrop(window.MapView, true);
        window.MapView.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = DragDropEffects.Copy);
        window.MapView.AddHandler(DragDrop.DropEvent, (_, e) => { dropped = e.DataTransfer.TryGetFile()?.TryGetLocalPath(); e.DragEffects = DragDropEffects.Copy; });
        Desktop.Click(window.ToolsToggle); window.FindControl<Expander>("MidiPanel")!.IsExpanded = true;
        // The panel is opened and the button scrolled into view, so it has a real position before
        // the press.
        window.DragMidiButton.BringIntoView(); await Desktop.Wait(1);
        var button = window.DragMidiButton.TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(button, MouseButton.Left);
        // A 12 px move with the left button held starts the drag; the pointer then moves to the
        // map and releases there to drop.
        window.MouseMove(button + new Point(12, 0), RawInputModifiers.LeftMouseButton);
        await Desktop.Wait(1);
        window.MouseMove(window.MapPoint(1, 60), RawInputModifiers.LeftMouseButton);
        window.MouseUp(window.MapPoint(1, 60), MouseButton.Left);
        // The Open button being enabled again marks the drag as finished, and the dropped file
        // must hold the same bytes as the saved export.
        await Desktop.Until(() => window.OpenButton.IsEnabled);
        Assert.StartsWith("MIDI handed to the target", window.StatusLabel.Text);
        Assert.Equal(bytes, File.ReadAllBytes(dropped!));
    }

    [AvaloniaFact]
    public async Task GuitarRollChangesInstrumentSizeAndMovesANoteToAnotherString()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        // Instrument index 1 is stored in the document's fretboard as the six-string standard
        // guitar id.
        window.InstrumentChoice.SelectedIndex = 1;
        Assert.Equal("guitar-6-standard", window.Session.Document!.Fretboard.InstrumentId);
        window.GuitarSize.SelectedIndex = 1;
        // Size index 1 sets the roll row to 236 px; hiding the roll shrinks the row to 34 px, and
        // showing it again restores the height measured before, at least 164.
        Assert.Equal(236, window.TimelineGrid.RowDefinitions[3].Height.Value);
        var height = Math.Max(164, window.TimelineGrid.RowDefinitions[3].ActualHeight);
        Desktop.Click(window.GuitarToggle);
        Assert.False(window.GuitarView.IsVisible);
        Assert.Equal(34, window.TimelineGrid.RowDefinitions[3].Height.Value);
        Desktop.Click(window.GuitarToggle);
        Assert.Equal(("▼ Guitar roll", height), (window.GuitarToggle.Content, window.TimelineGrid.RowDefinitions[3].Height.Value));
        window.UpdateLayout();

        var roll = window.GuitarView; var note = window.MapView.Map!.Notes[0];
        // Reads note 0's string index from the fretboard assignment that matches its id in the
        // effective note ids.
        int String() => window.Session.Document!.Fretboard.Assignments.Single(a => a.NoteId == window.Session.Document.EffectiveNoteIds[0]).StringIndex!.Value;
        var from = String(); var mid = (note.StartSeconds + note.EndSeconds) / 2;
        // E3 cannot sound on the high E string: the drag is refused and says so.
        Drag(window, Lane(window, roll, mid, roll.StringY(from)), Lane(window, roll, mid, roll.StringY(0)));
        Assert.Equal(from, String());
        Assert.StartsWith("String change cancelled", window.StatusLabel.Text);
        // The pause keeps the next press from pairing with the last release as a double click.
        Thread.Sleep(600);
        // Aims at string index 4, or at 3 if the note is already on 4.
        var to = from == 4 ? 3 : 4;
        // The target is pointed at once the press has laid the window out again.
        window.MouseDown(Lane(window, roll, mid, roll.StringY(from)), MouseButton.Left); window.UpdateLayout();
        window.MouseMove(Lane(window, roll, mid, roll.StringY(to))); window.MouseUp(Lane(window, roll, mid, roll.StringY(to)), MouseButton.Left);
        Assert.Equal(to, String());
        Assert.Equal([52, 57], window.Pitches());
        Assert.StartsWith($"Note 1 · E3 · {note.StartSeconds:0.000}", window.SelectionLabel.Text);
        // The string number is one-based, and the fret is the pitch minus the target string's
        // table entry; for example, to = 4 gives 52 − 45 = 7.
        Assert.EndsWith($"String {to + 1} · Fret {52 - new[] { 64, 59, 55, 50, 45, 40 }[to]} · Assigned", window.SelectionLabel.Text);
        // A click on the roll away from a note moves the cursor to 1.5 s, within 20 ms.
        window.MouseClick(Lane(window, roll, 1.5, roll.StringY(2)));
        Assert.Equal(1.5, window.MapView.CursorSeconds, .02);
    }

    [AvaloniaFact]
    public void TheShortcutsWindowOpensOnceFromTheButtonOrF1AndEscClosesIt()
    {
        var window = Desktop.Open();
        // The ? button and F1 keep at most one shortcuts window open; once Esc closes it, F1 opens
        // a new instance.
        window.Click("?");
        var help = Assert.IsType<KeyboardShortcutsWindow>(Assert.Single(window.OwnedWindows));
        window.Key(Key.F1);
        Assert.Same(help, Assert.Single(window.OwnedWindows));
        help.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(window.OwnedWindows);
        window.Key(Key.F1);
        Assert.NotSame(help, Assert.IsType<KeyboardShortcutsWindow>(Assert.Single(window.OwnedWindows)));
    }

    [AvaloniaFact]
    public async Task GridDetectSaysWhatIsMissingAndAProposalGoesStaleWhenItsSettingsChange()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        window.GridPanel.IsExpanded = true;
        window.Click("Detect");
        Assert.Equal("Draw a loop or enter its start and end first.", window.GridDetectMessage.Text);
        window.GridDrawLoop.IsChecked = true;
        window.GridLoopStart.Value = .3m; window.GridLoopEnd.Value = 1.2m; // 3.6 sixteenths at 60 BPM
        window.Click("Detect");
        // A sixteenth at 60 BPM is 0.25 s, so the 0.9 s loop fits no whole count, while 1.0 s is
        // exactly four.
        Assert.Equal("No clear fit. The grid was kept as is.", window.GridDetectMessage.Text);
        window.GridLoopEnd.Value = 1.3m; // four sixteenths: one bar of 1/4, the notes off its grid
        window.Click("Detect");
        Assert.Equal("Proposed: 60 BPM · 1/4 · Bar 1 at 0.3 s · Resolution 1/4\nNote starts vary; resolution follows the proposed meter.", window.GridDetectMessage.Text);
        // Changing any setting after Detect makes the proposal stale: the message asks for a new
        // run, and both the actions and the preview go away.
        window.GridBpm.Value = 61;
        Assert.Equal("Loop or settings changed. Run Detect again.", window.GridDetectMessage.Text);
        Assert.False(window.GridProposalActions.IsVisible);
        Assert.Null(window.WaveView.GridPreview);
    }

    [AvaloniaFact]
    public async Task ReanalysisRefusesARangeWithManualEditsAndADiscardedProposalChangesNothing()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        window.SelectNote(0);
        // Raising note 0 makes it a manual change, so a reanalysis over 0.2–0.7 s is refused with
        // a status message and no proposal.
        window.Key(Key.Up);
        await Desktop.Until(() => window.Pitches()[0] == 53);
        window.ReanalysisPanel.IsExpanded = true;
        window.ReanalysisStart.Value = .2m; window.ReanalysisEnd.Value = .7m;
        Desktop.Click(window.ReanalyzeButton);
        Assert.StartsWith("This range has current manual changes: ", window.StatusLabel.Text);
        Assert.False(window.ProposalBanner.IsVisible);
        // The 1.15–1.6 s range holds no edited note, so it is reanalysed; undo stays disabled
        // while the proposal is pending.
        window.ReanalysisStart.Value = 1.15m; window.ReanalysisEnd.Value = 1.6m;
        Desktop.Click(window.ReanalyzeButton);
        await Desktop.Until(() => window.ProposalBanner.IsVisible, 60);
        Assert.False(window.UndoButton.IsEnabled);
        // Discarding keeps the edited pitches and the single revision.
        Desktop.Click(window.DiscardProposalButton);
        Assert.Equal("Proposal discarded. Current analysis unchanged.", window.StatusLabel.Text);
        Assert.Equal([53, 57, 64], window.Pitches());
        Assert.Single(window.Session.Document!.Revisions);
    }

    [AvaloniaFact]
    public async Task AShortClipReanalysesThePanelsWholeClipDefault()
    {
        // 3.7999773 s: a length that a decimal rounds past the clip's end.
        var path = Path.Combine(Directory.CreateTempSubdirectory("cyrolix-desktop-").FullName, "short.wav");
        // 167579 samples at 44100 per second give the clip length; the second note ends at 3.2 s,
        // leaving a quiet tail.
        SynthRenderer.Render(new PerformanceSequence(167579 / 44100.0, [new(52, .3, 1.4, []), new(57, 1.8, 3.2, [])]), path);
        var window = Desktop.Open();
        await window.OpenAudioAsync(path);
        window.ReanalysisPanel.IsExpanded = true;
        // The panel defaults to the whole clip, from 0 to its end, and reanalysing that default
        // must still produce a proposal.
        Assert.Equal(0m, window.ReanalysisStart.Value);
        Assert.True(window.ReanalysisEnd.Value > 3.79m);
        Desktop.Click(window.ReanalyzeButton);
        await Desktop.Until(() => window.ProposalBanner.IsVisible, 60);
    }

    [AvaloniaFact]
    public async Task AnExportRangeOutsideTheRecordingDisablesExportAndItsMarkers()
    {
        var window = await Desktop.AnalysedAsync(52);
        // Enabling the range starts it at 0 and shows its start marker on the waveform; an end at
        // 9 s is then rejected as outside the recording.
        window.ExportRangeEnabled.IsChecked = true;
        Assert.Equal(0, window.WaveView.ExportStart);
        window.ExportRangeEnd.Text = "9";
        Assert.Equal("Enter a valid range inside the recording", window.ExportRangeHint.Text);
        Assert.False(window.ExportButton.IsEnabled);
        Assert.False(window.PlayRangeButton.IsEnabled);
        Assert.Null(window.WaveView.ExportStart);
        // ExportMidiData throws for the invalid range, and turning the range off returns to
        // full-clip export.
        Assert.Throws<InvalidDataException>(() => window.ExportMidiData());
        window.ExportRangeEnabled.IsChecked = false;
        Assert.Equal("Full clip export", window.ExportRangeHint.Text);
        Assert.True(window.ExportButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task CtrlClickedNotesChangeStringsTogetherAndOneUnplayableDestinationStopsThemAll()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        var roll = window.GuitarView; var notes = window.MapView.Map!.Notes;
        // These helpers read a note's string, aim at the middle of a note on a given row, and drag
        // note 0 after waiting out the double-click time.
        int String(int i) => window.Session.Document!.Fretboard.Assignments.Single(a => a.NoteId == window.Session.Document.EffectiveNoteIds[i]).StringIndex!.Value;
        Point At(int i, int row) => Lane(window, roll, (notes[i].StartSeconds + notes[i].EndSeconds) / 2, roll.StringY(row));
        void DragNote0(int row)
        {
            Thread.Sleep(600);
            // Layout is refreshed after the press so the roll's rows are current before the move.
            window.MouseDown(At(0, String(0)), MouseButton.Left); window.UpdateLayout();
            window.MouseMove(At(0, row)); window.MouseUp(At(0, row), MouseButton.Left);
        }
        window.UpdateLayout();
        window.MouseClick(At(0, String(0)));
        // Ctrl+click adds note 1 to the selection, so both notes take part in the drags below.
        window.MouseClick(At(1, String(1)), MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal([0, 1], window.MapView.SelectedIndexes.Order());
        var (a, b) = (String(0), String(1));
        // Dragging note 0 one row down moves both selected notes one string over; a drag to row 0
        // is refused for both, because one of them cannot sound there.
        DragNote0(a + 1);
        Assert.Equal((a + 1, b + 1), (String(0), String(1)));
        DragNote0(0);
        Assert.Equal((a + 1, b + 1), (String(0), String(1)));
        Assert.StartsWith("String change cancelled", window.StatusLabel.Text);
    }
}
