/*
 * Tests pointer work on the lanes below the map: drawing a reanalysis range on the waveform with
 * ends that snap to note edges, cancelling a drag with Esc, and creating, resizing and moving
 * annotations. Points are computed from seconds through each lane's viewport and then translated
 * to window coordinates, so the window's mouse helpers hit the lane wherever it sits in the
 * layout.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;

namespace CyroLix.Desktop.Tests;

public class LaneTests
{
    /// <summary>
    /// The x position is 56 plus the time's fraction of the viewport span times the width less 72,
    /// and y is mid-height; dx is a pixel nudge. For example, a 0–2 s viewport on a 472 px lane
    /// puts 1 s at 56 + 0.5 × 400 = 256.
    /// </summary>
    static Point At(MainWindow window, TimelineLane lane, double seconds, double dx = 0)
    {
        var viewport = lane.Viewport;
        return lane.TranslatePoint(new Point(56 + (seconds - viewport.Start) / viewport.Span * (lane.Bounds.Width - 72) + dx, lane.Bounds.Height / 2), window)!.Value;
    }

    /// <summary>
    /// With release false the button stays held, so a test can act in the middle of the drag.
    /// </summary>
    static void Drag(MainWindow window, Point from, Point to, bool release = true)
    {
        window.MouseDown(from, MouseButton.Left); window.MouseMove(to);
        if (release) window.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task ARangeDrawnOnTheWaveformSnapsToNoteEdgesAndEscCancelsTheNextDrag()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        window.ReanalysisPanel.IsExpanded = true; Dispatcher.UIThread.RunJobs();
        var notes = window.MapView.Map!.Notes; var wave = window.WaveView;
        // Both ends land 3 px from a note edge and snap onto it.
        Drag(window, At(window, wave, notes[0].StartSeconds, 3), At(window, wave, notes[1].EndSeconds, -3));
        // The casts compare the notes' double times with the numeric boxes' decimal values.
        Assert.Equal((decimal)notes[0].StartSeconds, window.ReanalysisStart.Value);
        Assert.Equal((decimal)notes[1].EndSeconds, window.ReanalysisEnd.Value);
        Drag(window, At(window, wave, .1), At(window, wave, .2), release: false);
        Assert.True(wave.IsDragging);
        // Esc during the held drag cancels it; the later release changes nothing, and the range
        // from the first drag stays.
        window.Key(Key.Escape);
        window.MouseUp(At(window, wave, .2), MouseButton.Left);
        Assert.False(wave.IsDragging);
        Assert.Equal((decimal)notes[0].StartSeconds, window.ReanalysisStart.Value);
    }

    [AvaloniaFact]
    public async Task AnnotationsAreCreatedResizedAndMovedInTheirLane()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        var lane = window.AnnotationView;
        // A double click at 0.2 s creates a one-second annotation, 0.2 to 1.2, and selects it.
        window.MouseClick(At(window, lane, .2)); window.MouseClick(At(window, lane, .2));
        var created = Assert.Single(window.Session.Current.Annotations);
        Assert.Equal((.2, 1.2), (created.StartSeconds, created.EndSeconds), new Near());
        Assert.Equal(created.Id, lane.SelectedId);
        Thread.Sleep(600); // past the double-click time
        // Pressing 2 px inside the right edge grabs that edge, so releasing at 1.0 s moves only
        // the end.
        Drag(window, At(window, lane, 1.2, -2), At(window, lane, 1.0));
        Assert.Equal(1.0, window.Session.Current.Annotations[0].EndSeconds, .01);
        Thread.Sleep(600);
        // Dragging from the middle, 0.6 s to 0.8 s, shifts both ends by 0.2, so 0.2–1.0 becomes
        // 0.4–1.2.
        Drag(window, At(window, lane, .6), At(window, lane, .8));
        Assert.Equal((.4, 1.2), (window.Session.Current.Annotations[0].StartSeconds, window.Session.Current.Annotations[0].EndSeconds), new Near());
    }

    /// <summary>
    /// Pairs are equal within 0.01 on each item; the constant hash sends every pair on to Equals.
    /// </summary>
    sealed class Near : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < .01 && Math.Abs(a.Item2 - b.Item2) < .01;
        public int GetHashCode((double, double) value) => 0;
    }
}
