/*
 * Handles the main window's keyboard input, lists its shortcuts in a help window and turns named
 * note-edit commands into new edit states. Window_KeyDown routes each key in order: F1 and Esc,
 * then playback, undo and redo, annotation deletion, and last HandleEditShortcut. ApplyEditCommand
 * takes an EditCommand whose selection holds indices into map.Notes. It calls the matching
 * NoteEditor operation on CurrentEdit, reading values from the editPitch, editStart, editEnd and
 * editSplitTime fields. Bad input surfaces as an InvalidDataException carrying a user-facing
 * message.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CyroLix.Engine;

namespace CyroLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows shown by the help grid as area, keys and action. The key handling below never reads
    /// this text, so changing a binding means editing both places.
    /// </summary>
    internal static readonly (string Area, string Keys, string Action)[] ShortcutCatalog = [
        ("Files", "Ctrl+O", "Open an analysis or WAV"),
        ("Files", "Ctrl+S", "Save analysis; choose a name on first save"),
        ("Playback", "Space", "Play / stop and return to the starting cursor"),
        ("Playback", "Home", "Move the cursor to the beginning"),
        ("Note editing", "↑ / ↓", "Raise / lower selected notes by one semitone"),
        ("Note editing", "Ctrl+↑ / Ctrl+↓", "Raise / lower selected notes by one octave"),
        ("Note editing", "S", "Split one selected note at its midpoint"),
        ("Note editing", "J", "Join selected consecutive notes; confirm pitch and gaps"),
        ("Note editing", "Delete", "Delete selected notes"),
        ("Editing", "Ctrl+Z / Ctrl+Y", "Undo / redo note edits, confirmations, bends, annotations and accepted reanalysis (outside text fields)"),
        ("Annotations", "Double-click a lane gap", "Create a 1 s annotation, clipped to the free interval"),
        ("Annotations", "Double-click an item", "Open annotation details and select its title for editing"),
        ("Annotations", "Drag body / edge", "Move until contact / resize; touching edges resize together"),
        ("Annotations", "Delete (lane focused)", "Delete selected annotation; does not delete notes"),
        ("Annotations", "Esc (during drag)", "Cancel annotation movement or resizing"),
        ("Annotations", "Enter (title)", "Apply the selected annotation"),
        ("Annotations", "Enter (description)", "Insert a new line; keep editing"),
        ("Annotations", "Ctrl+Enter (text fields)", "Apply annotation from its title or description"),
        ("Bends", "Drag gold phase handles", "After Set/Edit, drag bend phases; release applies one Undo step, Esc cancels"),
        ("Reanalysis", "Click and drag", "Draw a range on waveform/map while Section reanalysis is open; Esc cancels."),
        ("Reanalysis", "Drag a gold range edge", "Adjust active section on waveform/map; Esc cancels. Release includes whole crossing notes."),
        ("Mouse", "Right-click map / note", "Contextual edit, split/join, restore detection and reanalysis commands"),
        ("Mouse", "Double-click a gap", "Create a note on that pitch row, fitted to the available gap"),
        ("Mouse", "Double-click a note", "Delete that note"),
        ("Mouse", "Drag a note edge", "Change its start or end; Esc cancels the drag"),
        ("Mouse", "Mouse wheel", "Zoom time around the pointer over the map or waveform"),
        ("Help", "F1", "Open keyboard shortcuts"),
        ("Help", "Esc", "Close this help window")];

    bool IsSelectedAnnotation(TimeAnnotation x) => x.Id == AnnotationView.SelectedId;
    int RequireEditPitch()
    {
        // Accepts the whole MIDI range, so 0 and 127 pass while -1 or 128 throw before any edit is
        // attempted.
        if (editPitch is < 0 or > 127)
            throw new InvalidDataException("Enter a MIDI pitch from 0 to 127 (C4 = 60).");
        return editPitch;
    }
    static int RequireSingleSelection(ref EditCommand command)
    {
        // An empty or multi-note selection throws; the returned value is an index into map.Notes,
        // not a pitch.
        if (command.selection.Length != 1)
            throw new InvalidDataException("Select exactly one note in Edited.");
        return command.selection[0];
    }
    /// <summary>
    /// Each arm builds its result from CurrentEdit through NoteEditor. For pitch, the offset is the
    /// target minus the note's pitch: a target of 64 on a note at 60 transposes by +4. Create
    /// passes a duration, so a start of 1.5 and an end of 2.0 give 0.5 s. SplitMiddle cuts at the
    /// average of start and end, so 2.0 and 3.0 split at 2.5. removeBends reaches only bounds,
    /// split, splitMiddle and merge.
    /// </summary>
    EditState ApplyEditCommand(bool removeBends, ref EditCommand command) => command.action switch
    {
        "up" => NoteEditor.Transpose(CurrentEdit, command.selection, 1),
        "down" => NoteEditor.Transpose(CurrentEdit, command.selection, -1),
        "octaveUp" => NoteEditor.Transpose(CurrentEdit, command.selection, 12),
        "octaveDown" => NoteEditor.Transpose(CurrentEdit, command.selection, -12),
        "pitch" => NoteEditor.Transpose(CurrentEdit, command.selection, RequireEditPitch() - map.Notes[RequireSingleSelection(ref command)].Pitch),
        "bounds" => NoteEditor.Bounds(CurrentEdit, RequireSingleSelection(ref command), editStart, editEnd, removeBends),
        "create" => NoteEditor.CreateInGap(CurrentEdit, RequireEditPitch(), editStart, editEnd - editStart),
        "delete" => NoteEditor.Delete(CurrentEdit, command.selection),
        "split" => NoteEditor.Split(CurrentEdit, RequireSingleSelection(ref command), editSplitTime, removeBends),
        "splitMiddle" => NoteEditor.Split(CurrentEdit, RequireSingleSelection(ref command), (map.Notes[RequireSingleSelection(ref command)].StartSeconds + map.Notes[RequireSingleSelection(ref command)].EndSeconds) / 2d, removeBends),
        "merge" => NoteEditor.Merge(CurrentEdit, command.selection, RequireEditPitch(), removeBends),
        _ => throw new InvalidDataException("Unknown edit command.")
    };
    // Accepts either the invariant culture or the user's current culture.
    internal static bool TryParseNumber(string text, out double value) => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
    /// <summary>
    /// action picks the ApplyEditCommand arm; selection lists indices into map.Notes.
    /// </summary>
    private record struct EditCommand(string action, int[] selection);

    /// <summary>
    /// F1 and Esc work everywhere; the other keys only outside text fields. Esc ends any capture,
    /// which cancels the range, edge, bend or annotation drag that holds it.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F1 and Esc are tested before the text-field check, so they work while typing. Space
        // ignores auto-repeat, so a held key toggles only once. Home also resets
        // playbackStartSeconds, so a later stop returns to the beginning. Delete acts only when
        // the annotation lane has focus. A key that HandleEditShortcut rejects leaves the event
        // unhandled.
        if (e.Key == Key.F1) ShowKeyboardShortcuts();
        else if (e.Key == Key.Escape) Mouse.Capture(null);
        // A focused ComboBox or its open dropdown keeps its own keys.
        else if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem) return;
        else if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None) { if (!e.IsRepeat) TogglePlayback(true); }
        else if (e.Key == Key.Home && Keyboard.Modifiers == ModifierKeys.None) { playbackStartSeconds = 0; Seek(0); }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo_Click(this, e);
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) Redo_Click(this, e);
        else if (e.Key == Key.Delete && Keyboard.FocusedElement == AnnotationView) AnnotationDelete_Click(this, e);
        else if (!HandleEditShortcut(e.Key, Keyboard.Modifiers)) return;
        // Reached only for keys that were acted on; every other path returns above.
        e.Handled = true;
    }

    private void ShowKeyboardShortcuts()
    {
        // Only one help window exists; a second request brings it forward.
        if (shortcutsWindow is not null) { shortcutsWindow.Activate(); return; }
        // Owner keeps the help window above the main window and gives CenterOwner a window to
        // center on.
        Window help = new() { Owner = this, Title = "Keyboard shortcuts", Width = 760, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Tuple element names exist only at compile time over fields, and DataGrid builds columns
        // from properties. Each row is therefore projected to an anonymous object with Area, Keys
        // and Action properties.
        help.Content = new DataGrid { ItemsSource = ShortcutCatalog.Select(s => new { s.Area, s.Keys, s.Action }).ToArray(), IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        // The help window gets its own Esc handler because Window_KeyDown only receives keys for
        // the main window.
        help.KeyDown += (_, e) => { if (e.Key == Key.Escape) help.Close(); };
        // Clearing the field lets the next F1 build a fresh window instead of activating a closed
        // one.
        help.Closed += (_, _) => shortcutsWindow = null;
        shortcutsWindow = help;
        // Show is modeless, so the main window stays usable while the list is open.
        help.Show();
    }
}
