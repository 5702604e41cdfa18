/*
 * Drives the desktop window headlessly through its controls and mouse input and checks that they
 * reach the views. The time zoom, scroll and fit controls all move one viewport shared by the map
 * and wave views, and the pitch controls set the map's pitch scale and offset. The layer choice
 * puts the detected notes in front, with the edit drawn as a ghost, and the notes table and
 * Ctrl-click selection stay in step with the map's selection. Each test starts from a window whose
 * notes carry the listed MIDI pitches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace CyroLix.Desktop.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public async Task ZoomScrollAndFitControlsMoveTheSharedViewport()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64, 59, 62, 55);
        var viewport = window.MapView.Viewport;
        // Zooming in to 4 leaves room to scroll, so the time scrollbar appears and its value
        // becomes the viewport's start in seconds.
        window.TimeZoom.Value = 4;
        Assert.Equal(4, viewport.Zoom);
        Assert.True(window.TimeScroll.IsVisible);
        window.TimeScroll.Value = 1;
        Assert.Equal(1, viewport.Start, 6);
        Assert.Same(viewport, window.WaveView.Viewport);
        window.Click("Full clip");
        Assert.Equal(1, viewport.Zoom);
        // One wheel notch over 1.5 s and pitch 60 takes the zoom from 1 to 1.2, and the zoom
        // slider follows the viewport.
        window.MouseWheel(window.MapPoint(1.5, 60), new Vector(0, 1));
        Assert.Equal(1.2, viewport.Zoom, 6);
        Assert.Equal(1.2, window.TimeZoom.Value, 6);
        window.SelectNote(2);
        window.Click("Fit note");
        var note = window.MapView.Map!.Notes[2];
        // Fitting a note pads its span by 0.2 s in all and centres it, so the zoom is the clip
        // duration over that padded length.
        Assert.Equal(viewport.Duration / (note.EndSeconds - note.StartSeconds + .2), viewport.Zoom, 6);
        Assert.Equal((note.StartSeconds + note.EndSeconds) / 2, (viewport.Start + viewport.End) / 2, 6);

        // A fixed pitch scale of 60 turns pitch fit off and lets the pitch scrollbar set the
        // offset; Fit pitches turns fit back on and resets the offset to 0.
        window.PitchZoom.Value = 60;
        Assert.False(window.MapView.IsPitchFit);
        Assert.Equal(60, window.MapView.PitchPixels);
        Assert.True(window.PitchScroll.IsVisible);
        window.PitchScroll.Value = 100;
        Assert.Equal(100, window.MapView.PitchOffset);
        window.Click("Fit pitches");
        Assert.True(window.MapView.IsPitchFit);
        Assert.Equal(0, window.MapView.PitchOffset);
    }

    [AvaloniaFact]
    public async Task OriginalForegroundShowsDetectionWithTheEditAsGhost()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        window.SelectNote(0);
        window.Key(Key.Up);
        // The edit reaches the view asynchronously, so the test polls until the first pitch reads
        // 53 before switching layers.
        await Desktop.Until(() => window.Pitches()[0] == 53);
        window.LayerChoice.SelectedIndex = 1;
        Assert.Equal([52, 57], window.Pitches());
        Assert.Equal([53, 57], window.MapView.GhostMap!.Notes.Select(n => n.Pitch));
        Assert.False(window.MapView.CanEdit);
        window.GhostVisible.IsChecked = false;
        Assert.Null(window.MapView.GhostMap);
        window.LayerChoice.SelectedIndex = 0;
        Assert.Equal([53, 57], window.Pitches());
        window.ShowUncertain.IsChecked = false;
        Assert.False(window.MapView.ShowUncertainty);
    }

    [AvaloniaFact]
    public async Task NotesTableSelectsNotesAndCtrlClickToggles()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        Desktop.Click(window.NotesToggle);
        Assert.True(window.NotesGrid.IsVisible);
        Assert.Equal("▼", window.NotesChevron.Text);
        window.NotesGrid.SelectedIndex = 1;
        Assert.Equal([1], window.MapView.SelectedIndexes);
        Assert.Equal(1, window.MapView.SelectedIndex);
        // Rows are realised asynchronously, so the test waits for all three and then keys them by
        // note index, since visual order need not match it.
        await Desktop.Until(() => window.NotesGrid.GetVisualDescendants().OfType<DataGridRow>().Count() == 3);
        var rows = window.NotesGrid.GetVisualDescendants().OfType<DataGridRow>().ToDictionary(r => ((NoteRow)r.DataContext!).Index);
        Point Centre(int i) => rows[i].TranslatePoint(new Point(20, rows[i].Bounds.Height / 2), window)!.Value;
        // Ctrl-click adds note 2 to the selection, and a second Ctrl-click on note 1 takes that
        // note out.
        window.MouseClick(Centre(2), MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal([1, 2], window.MapView.SelectedIndexes.Order());
        window.MouseClick(Centre(1), MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal([2], window.MapView.SelectedIndexes);

        Desktop.Click(window.ToolsToggle);
        Assert.True(window.ToolsPane.IsVisible);
        Desktop.Click(window.GuitarToggle);
        Assert.False(window.GuitarView.IsVisible);
        Assert.Equal("▶ Guitar roll", window.GuitarToggle.Content);
    }
}
