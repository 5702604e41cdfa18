/*
 * Shows a help window listing the application's shortcuts, built entirely in code from the static
 * ShortcutCatalog table. The constructor groups catalog rows by their Group value and adds a
 * heading per group, then one two-column row per shortcut, with the key text on the left and the
 * action text on the right. Everything sits in one vertical StackPanel inside a ScrollViewer,
 * followed by a Close button. A KeyDown handler closes the window on a bare Esc and absorbs F1.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyroLix.Desktop;

public sealed class KeyboardShortcutsWindow : Window
{
    /// <summary>
    /// Each tuple is (Group, Shortcut, Action). The OperatingSystem.IsMacOS() checks run once, when
    /// the static field is initialized, so macOS shows "Command" labels and every other platform
    /// shows "Ctrl". Row order in the array is display order.
    /// </summary>
    public static readonly (string Group, string Shortcut, string Action)[] ShortcutCatalog =
    [
        ("Files", OperatingSystem.IsMacOS() ? "Command+O" : "Ctrl+O", "Open an analysis or WAV"),
        ("Files", OperatingSystem.IsMacOS() ? "Command+S" : "Ctrl+S", "Save analysis; choose a name on first save"),
        ("Playback", "Space", "Play / stop and return to the starting cursor. Inactive while Play loop is running."),
        ("Playback", "Home", "Move the cursor to the beginning; Stop pauses and resets to zero"),
        ("Note editing", "↑ / ↓", "Raise / lower selected notes by one semitone (Edited only)"),
        ("Note editing", OperatingSystem.IsMacOS() ? "Command+↑ / ↓" : "Ctrl+↑ / ↓", "Raise / lower selected notes by one octave"),
        ("Note editing", "S / J / Delete", "Split middle / join selected notes / delete notes"),
        ("Editing", OperatingSystem.IsMacOS() ? "Command+Z / Y" : "Ctrl+Z / Y", "Undo / redo outside text fields and dropdowns; includes strings, pitch, instrument, annotations and accepted reanalysis"),
        ("Guitar roll", "Drag note vertically", "Change string while preserving pitch and timing. Drag a selected note to shift the whole selection by the same number of strings; any invalid destination cancels all. Dashed = suggested; solid = assigned."),
        ("Guitar roll", "Drag separator", "Resize guitar/piano rolls; Guitar roll header collapses its strings"),
        ("Piano roll", "Drag note body vertically", "Change pitch by semitones, keep timing and find a playable string automatically. Original and Proposal are read-only."),
        ("Annotations", "Double-click a lane gap", "Create a 1 s annotation fitted to the free interval"),
        ("Annotations", "Double-click an item", "Select and open its title for editing"),
        ("Annotations", "Drag body / edge", "Move / resize; touching annotation edges resize together"),
        ("Annotations", "Delete (lane focused)", "Delete selected annotation without deleting notes"),
        ("Annotations", "Enter (title)", "Apply annotation; Enter in description adds a new line"),
        ("Annotations", OperatingSystem.IsMacOS() ? "Command+Enter" : "Ctrl+Enter", "Apply annotation from title or description"),
        ("Bends", "Drag gold phase handles", "Adjust bend timing; release applies one Undo step; close Section reanalysis first"),
        ("Reanalysis", "Click and drag / drag edge", "Draw / resize range; pointer edges snap to nearby note boundaries (5 px)"),
        ("Mouse", "Right-click map / note", "Contextual editing, split/join, confirm and restore detection"),
        ("Mouse", "Double-click gap / note", "Create a note fitted to the gap / delete a note (Edited only)"),
        ("Mouse", "Drag note edge", "Resize its start or end (Edited only)"),
        ("Mouse", "Esc during a drag", "Cancel string, pitch, note-boundary, bend, annotation, reanalysis-range or MIDI export gesture"),
        ("Mouse", "Mouse wheel", "Zoom time around the pointer over the map or waveform"),
        ("Mouse", OperatingSystem.IsMacOS() ? "Command+click" : "Ctrl+click", "Toggle note selection in the map, waveform or table"),
        ("Help", "F1", "Open keyboard shortcuts"),
        ("Help", "Esc", "Close this help window")
    ];

    public KeyboardShortcutsWindow()
    {
        Title = "Keyboard shortcuts — CYROLIX";
        Width = 800;
        Height = 680;
        MinWidth = 440;
        MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // This single panel holds the title, intro text, every section and the Close button. It is
        // wrapped in a ScrollViewer further down.
        var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 18) };
        panel.Children.Add(new TextBlock { Text = "Keyboard shortcuts", FontSize = 23, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "Text fields and dropdowns keep their normal editing keys. File shortcuts and F1 remain available in text fields. Note editing requires Edited and Section reanalysis closed. Annotation Apply shortcuts work only in their title/description fields; Original notes and measured pitch remain unchanged.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 6),
            Foreground = Brushes.LightSteelBlue
        });

        // GroupBy keeps groups in order of their first appearance and rows in their original
        // order. For example, the six contiguous "Mouse" rows become one "Mouse" heading followed
        // by six rows. A group whose rows were split apart in the array would still be collected
        // under its first heading.
        foreach (var section in ShortcutCatalog.GroupBy(s => s.Group))
        {
            panel.Children.Add(new TextBlock
            {
                Text = section.Key,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.Turquoise,
                Margin = new Thickness(0, 17, 0, 7)
            });
            foreach (var row in section)
            {
                // The first column is fixed at 175 px for the shortcut text, and the star column
                // gives the action all remaining width. Long keys such as "Drag note body
                // vertically" wrap inside the 175 px, and the 12 px right margin keeps them clear
                // of the action text.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("175,*"), Margin = new Thickness(0, 4) };
                var key = new TextBlock { Text = row.Shortcut, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0) };
                var action = new TextBlock { Text = row.Action, TextWrapping = TextWrapping.Wrap };
                // The key TextBlock needs no column call because it defaults to column 0. Only the
                // action must be moved to column 1.
                Grid.SetColumn(action, 1);
                grid.Children.Add(key);
                grid.Children.Add(action);
                panel.Children.Add(grid);
            }
        }

        var closeButton = new Button { Content = "Close", Padding = new Thickness(20, 7), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        closeButton.Click += (_, _) => Close();
        panel.Children.Add(closeButton);
        // Disabling horizontal scrolling makes the panel take the viewport's width, so the
        // wrapping TextBlocks actually wrap instead of growing sideways. The vertical bar appears
        // automatically when the content exceeds the window height, which can be as small as 360.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        KeyDown += (_, e) =>
        {
            // Only an unmodified Esc closes the window, so Shift+Esc or Ctrl+Esc fall through.
            // Marking the event handled stops it from routing further once the window is closing.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            {
                Close();
                e.Handled = true;
                return;
            }

            // F1 with any modifiers is marked handled but does nothing else, so pressing it while
            // this window is focused leaves the window open.
            if (e.Key == Key.F1)
                e.Handled = true;
        };
    }
}
