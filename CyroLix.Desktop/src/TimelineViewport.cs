/*
 * Keeps the visible window of a timeline: Span is Duration divided by Zoom, and Start is clamped
 * so the window stays inside the timeline; Reset and Pan raise Changed.
 */
namespace CyroLix.Desktop;
using Avalonia.Media;
using Avalonia.Controls;

public sealed class TimelineViewport
{
    public event Action? Changed;
    public double Duration { get; private set; }
    public double Zoom { get; private set; } = 1;
    public double Start { get; private set; }
    public double Span => Duration / Zoom;
    public double End => Start + Span;
    public void Reset(double duration) { Duration = Math.Max(0, duration); Zoom = 1; Start = 0; Changed?.Invoke(); }
    public void Pan(double start) { Start = Math.Clamp(start, 0, Math.Max(0, Duration - Span)); Changed?.Invoke(); }
    public void ZoomAt(double zoom, double fraction = .5) {
        fraction = Math.Clamp(fraction, 0, 1);
        // The time under fraction is read before Zoom changes so that Pan keeps it there: with
        // Duration 10 at zoom 1, zooming to 2 at .5 keeps time 5 under the centre and gives Start
        // 2.5.
        double at = Start + Span * fraction; Zoom = Math.Clamp(zoom, 1, 8);
        Pan(at - Span * fraction);
    }
    public void Reveal(double start, double end) { if (start < Start || end > End) Pan((start + end - Span) / 2); }
}
