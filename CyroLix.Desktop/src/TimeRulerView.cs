namespace CyroLix.Desktop;
using Avalonia;
using Avalonia.Media;

/// <summary>
/// The time ruler: bar labels from the musical grid on the top row when it is shown, seconds on
/// the bottom row.
/// </summary>
public sealed class TimeRulerView : TimelineLane
{
    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        var line = new Pen(new SolidColorBrush(Color.Parse("#49627B")), 1);
        dc.DrawLine(line, new Point(0, Bounds.Height - .5), new Point(Bounds.Width, Bounds.Height - .5));
        if (Duration <= 0) return;
        Label(dc, "Time", 8, Bounds.Height / 2 - 8);
        using var clip = dc.PushClip(new Rect(PlotLeft, 0, PlotWidth, Bounds.Height));
        if (MusicalGrid is { } grid)
        {
            // If the bar at the left edge has its line scrolled off, its label is pinned there and
            // other bar labels stay clear of it for 73 px.
            int bar = (int)Math.Floor((Viewport.Start - grid.OriginSeconds) / grid.BarSeconds);
            bool pinned = bar >= 0 && grid.OriginSeconds + bar * grid.BarSeconds < Viewport.Start;
            if (pinned) Label(dc, $"Bar {bar + 1}", PlotLeft + 3, 1, Brushes.LightSteelBlue);
            foreach (var l in grid.Lines(Duration, PlotWidth / Viewport.Span))
            {
                double x = X(l.TimeSeconds);
                if (l.Label is null || x < (pinned ? PlotLeft + 73 : PlotLeft) || x > Bounds.Width - PlotRight) continue;
                dc.DrawLine(line, new Point(x, 0), new Point(x, 4));
                Label(dc, l.Label, x + 3, 1, Brushes.LightSteelBlue);
            }
        }
        // Aim for about 80 px between ticks, rounded up to 0.25, 0.5, 1, 2 or 5 s. For example,
        // 60 s across 960 px gives a 5 s step.
        double step = Viewport.Span * 80 / PlotWidth;
        step = step <= .25 ? .25 : step <= .5 ? .5 : step <= 1 ? 1 : step <= 2 ? 2 : 5;
        for (int i = (int)Math.Ceiling(Viewport.Start / step - 1e-9); i * step <= Viewport.End + 1e-9; i++)
        {
            double x = X(i * step);
            dc.DrawLine(line, new Point(x, Bounds.Height - 6), new Point(x, Bounds.Height));
            Label(dc, $"{i * step:0.##}s", x + 3, Bounds.Height - 16);
        }
    }
}
