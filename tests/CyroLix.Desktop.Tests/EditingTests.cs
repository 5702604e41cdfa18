/*
 * Exercises note editing in the map view: transposes by key and button, split, join, delete, undo
 * and redo, context-menu dialogs, edge and handle drags, double-click note creation,
 * confirmations, and bends, including the prompt that a cutting edit raises. Each step sends input
 * through the window's helpers. It then awaits the resulting pitches, note count or bend list
 * before asserting, and the checks read the pitch list, selected indexes and bend records the map
 * view exposes.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CyroLix.Desktop.Tests;

public class EditingTests
{
    /// <summary>
    /// Finds the menu item by its header in the menu's item source (First throws if none matches)
    /// and fails if the item is disabled. It then raises Click directly, closes the menu and runs
    /// pending dispatcher jobs, so the handler's work and any dialog it opens are in place before
    /// the caller answers it.
    /// </summary>
    static void Menu(MainWindow window, string header)
    {
        var item = ((IEnumerable<MenuItem>)window.MapView.ContextMenu!.ItemsSource!).First(i => i.Header as string == header);
        Assert.True(item.IsEnabled, header + " is disabled.");
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.MapView.ContextMenu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task KeysAndButtonsTransposeSplitJoinDeleteUndoAndRedo()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        window.SelectNote(0);
        window.Key(Key.Up);
        await Desktop.Until(() => window.Pitches()[0] == 53);
        // Ctrl+Down moves by an octave, 53 − 12 = 41; the +12 and −1 buttons then bring the note
        // to 41 + 12 − 1 = 52.
        window.Key(Key.Down, RawInputModifiers.Control);
        await Desktop.Until(() => window.Pitches()[0] == 41);
        window.Click("+12");
        window.Click("−1");
        await Desktop.Until(() => window.Pitches()[0] == 52);
        // S splits the selected note in two and leaves both halves selected, which is what lets J
        // join exactly those two back.
        window.Key(Key.S);
        await Desktop.Until(() => window.Pitches().Length == 4);
        Assert.Equal([0, 1], window.MapView.SelectedIndexes.Order());
        window.Key(Key.J);
        // Join asks first; answering Join merges the halves back, so the list is the three
        // starting pitches again.
        await window.Answer("Join");
        await Desktop.Until(() => window.Pitches().Length == 3);
        Assert.Equal([52, 57, 64], window.Pitches());
        window.SelectNote(1);
        window.Key(Key.Delete);
        await Desktop.Until(() => window.Pitches().Length == 2);
        // Undo and redo by key are checked without waiting, unlike the edits above.
        window.Key(Key.Z, RawInputModifiers.Control);
        Assert.Equal([52, 57, 64], window.Pitches());
        window.Key(Key.Y, RawInputModifiers.Control);
        Assert.Equal([52, 64], window.Pitches());
        // The history buttons walk the same stack: two undos go back past the delete and the join
        // to the four-note split, and one redo rejoins it.
        Desktop.Click(window.HistoryUndoButton);
        Desktop.Click(window.HistoryUndoButton);
        Assert.Equal(4, window.Pitches().Length);
        Desktop.Click(window.HistoryRedoButton);
        Assert.Equal([52, 57, 64], window.Pitches());
    }

    [AvaloniaFact]
    public async Task ContextMenuDialogsDragsAndDoubleClicksEditTheMap()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        var notes = window.MapView.Map!.Notes;
        // MapPoint takes seconds and pitch, so a right click at 0.45 s on pitch 52 opens the menu
        // over note 0.
        window.MouseClick(window.MapPoint(.45, 52), MouseButton.Right);
        Menu(window, "Set pitch…");
        await window.Answer("OK", "60");
        await Desktop.Until(() => window.Pitches()[0] == 60);
        window.MouseClick(window.MapPoint(.45, 60), MouseButton.Right);
        Menu(window, "Set boundaries…");
        // The end is kept at the note's present end, written with the invariant culture so the
        // dialog gets a '.' decimal separator whatever the machine's locale.
        await window.Answer("OK", "0.2", notes[0].EndSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Desktop.Until(() => window.MapView.Map.Notes[0].StartSeconds == .2);
        window.MouseClick(window.MapPoint(.45, 60), MouseButton.Right);
        Menu(window, "Split at time…");
        // Splitting at 0.4 s cuts the note that now starts at 0.2 s, so its second half starts at
        // 0.4 and the last note moves to index 2.
        await window.Answer("OK", "0.4");
        await Desktop.Until(() => window.Pitches().Length == 3);
        Assert.Equal(.4, window.MapView.Map.Notes[1].StartSeconds);

        // The right edge of the last note dragged to 1.3 s.
        var last = window.MapView.Map.Notes[2];
        // The press lands on the note's end edge, so the drag resizes rather than moves; the 10 ms
        // tolerance allows for the end being derived from a pixel position.
        window.MouseDown(window.MapPoint(last.EndSeconds, 57), MouseButton.Left);
        window.MouseMove(window.MapPoint(1.3, 57));
        window.MouseUp(window.MapPoint(1.3, 57), MouseButton.Left);
        await Desktop.Until(() => Math.Abs(window.MapView.Map.Notes[2].EndSeconds - 1.3) < .01);

        window.MouseClick(window.MapPoint(.7, 62), MouseButton.Right);
        // Sets the length of notes created from here on to 0.05 s.
        Menu(window, "New note length…");
        await window.Answer("OK", "0.05");
        Assert.Equal(.05, window.MapView.NewNoteDurationSeconds);
        window.MouseClick(window.MapPoint(.7, 62), MouseButton.Right);
        // The new note takes the pitch under the point where the menu was opened, 62.
        Menu(window, "Create note here");
        await Desktop.Until(() => window.Pitches().Length == 4);
        Assert.Equal(62, window.Pitches()[2]);
        // Two clicks at the same point form a double click, creating a note at 1.4 s on pitch 65
        // that comes after all the others.
        window.MouseClick(window.MapPoint(1.4, 65));
        window.MouseClick(window.MapPoint(1.4, 65));
        await Desktop.Until(() => window.Pitches().Length == 5);
        Assert.Equal(65, window.Pitches()[4]);

        // Only an uncertain note takes a confirmation; clean synth notes are never uncertain.
        var map = window.Session.Current.Map;
        // ApplyEdit replaces the current state; a with-expression marks note 0 Uncertain and
        // spreads the rest unchanged, so Confirm notes has a note it acts on.
        window.ApplyEdit(window.Session.Current with { Map = map with { Notes = [map.Notes[0] with { Uncertain = true }, .. map.Notes[1..]] } }, "");
        window.SelectNote(0);
        window.Click("Confirm notes");
        Assert.Contains(0, window.MapView.ConfirmedIndexes);
        window.Click("Remove confirmation");
        Assert.Empty(window.MapView.ConfirmedIndexes);

        // An index of −1 clears the selection before the menu opens; Restore then brings note 0
        // back to the detected 52.
        window.SelectNote(-1);
        window.MouseClick(window.MapPoint(.45, 70), MouseButton.Right);
        Menu(window, "Restore detected result…");
        await window.Answer("Restore");
        await Desktop.Until(() => window.Pitches()[0] == 52);
    }

    [AvaloniaFact]
    public async Task BendsAreSetResizedDraggedAndRemovedAfterAskingForACuttingEdit()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        window.SelectNote(0);
        // Choosing a height only stages it, as the status says; Set then creates a manual bend of
        // +2 on note 0.
        window.Click("Whole tone");
        Assert.Equal("New bend height: +2 semitones. Use Set to create it.", window.StatusLabel.Text);
        window.Click("Set");
        await Desktop.Until(() => window.MapView.Map!.Bends.Length == 1);
        var bend = window.MapView.Map!.Bends[0];
        Assert.Equal((0, 2.0, true), (bend.NoteIndex, bend.ExcursionSemitones, bend.IsManual));
        // Changing the height of an existing bend keeps its hold start.
        window.Click("½ semitone");
        await Desktop.Until(() => window.MapView.Map.Bends[0].ExcursionSemitones == .5);
        Assert.Equal(bend.HoldStartSeconds, window.MapView.Map.Bends[0].HoldStartSeconds);

        // The hold-start handle dragged 50 ms later.
        window.MouseDown(window.MapPoint(bend.HoldStartSeconds, 52.5), MouseButton.Left);
        window.MouseMove(window.MapPoint(bend.HoldStartSeconds + .05, 52.5));
        window.MouseUp(window.MapPoint(bend.HoldStartSeconds + .05, 52.5), MouseButton.Left);
        // The check allows 20 ms short of the full 50 ms, since the end of the drag comes from a
        // pixel position.
        await Desktop.Until(() => window.MapView.Map.Bends[0].HoldStartSeconds > bend.HoldStartSeconds + .03);

        // Splitting through the bend asks; Cancel keeps both, then removing the bend goes ahead.
        window.Key(Key.S);
        await window.Answer("Cancel");
        Assert.Equal(2, window.Pitches().Length);
        window.Key(Key.S);
        await window.Answer("Remove affected bends");
        await Desktop.Until(() => window.Pitches().Length == 3);
        Assert.Empty(window.MapView.Map.Bends);

        // After the split the third note is index 2; a new bend there is removed by Delete bend
        // without a prompt.
        window.SelectNote(2);
        window.Click("Set");
        await Desktop.Until(() => window.MapView.Map.Bends.Length == 1);
        window.Click("Delete bend");
        await Desktop.Until(() => window.MapView.Map.Bends.Length == 0);
    }
}
