namespace CyroLix.Desktop;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CyroLix.Engine;

/// <summary>
/// Base of the time-aligned lanes: the shared viewport, playback cursor, musical grid, range and
/// export markers, wheel zoom and range drawing.
/// </summary>
public abstract class TimelineLane : Control
{
    TimelineViewport viewport = new();
    /// <summary>
    /// Lanes share one viewport and redraw whenever it pans or zooms.
    /// </summary>
    public TimelineViewport Viewport { get => viewport; set { viewport.Changed -= InvalidateVisual; viewport = value; viewport.Changed += InvalidateVisual; InvalidateVisual(); } }
    /// <summary>
    /// The duration is the viewport's, so setting it resets the shared zoom and scroll.
    /// </summary>
    public double Duration { get => Viewport.Duration; set => Viewport.Reset(value); }
    public double CursorSeconds { get; set; }
    public double? RangeStart { get; set; }
    public double? RangeEnd { get; set; }
    public bool RangeEditingEnabled { get; set; }
    public double[] RangeSnapTimes { get; set; } = [];
    public MusicalGrid? MusicalGrid { get; set; }
    public MusicalGrid? GridPreview { get; set; }
    public double? ExportStart { get; set; }
    public double? ExportEnd { get; set; }
    public event Action? RangeEditStarted;
    public event Action<double, double>? RangeCommitted;
    public event Action<double>? SeekRequested;
    public virtual bool IsDragging => rangeAnchor is not null;
    double? rangeAnchor, savedStart, savedEnd; bool drawingRange; IPointer? rangePointer;

    protected TimelineLane() { Focusable = true; ClipToBounds = true; }

    /// <summary>
    /// Lanes keep a 56 px gutter on the left for labels and 16 px on the right, so their time axes
    /// line up with the map's.
    /// </summary>
    protected const double PlotLeft = 56, PlotRight = 16, HeaderHeight = 18;
    protected double PlotWidth => Math.Max(1, Bounds.Width - PlotLeft - PlotRight);
    /// <summary>
    /// Example: Start 2, Span 4 and a 400 px plot put 3 s at 56 + 100 = 156.
    /// </summary>
    protected double X(double time) => PlotLeft + (time - Viewport.Start) / Math.Max(1e-9, Viewport.Span) * PlotWidth;
    /// <summary>
    /// Inverse of X, clamped to the recording.
    /// </summary>
    protected double TimeAt(double x) => Math.Clamp(Viewport.Start + (x - PlotLeft) / PlotWidth * Viewport.Span, 0, Duration);
    protected void RequestSeek(double seconds) => SeekRequested?.Invoke(seconds);
    protected static void Label(DrawingContext dc, string text, double x, double y, IBrush? brush = null) =>
        dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush ?? Brushes.LightSlateGray), new Point(x, y));

    public override void Render(DrawingContext dc) => dc.DrawRectangle(new SolidColorBrush(Color.Parse("#111B29")), null, new Rect(Bounds.Size));

    /// <summary>
    /// Bar lines are brighter than subdivisions. A detected grid proposal is drawn over the applied
    /// grid in dashed gold.
    /// </summary>
    protected void DrawGrid(DrawingContext dc, double top, double bottom)
    {
        if (Duration <= 0 || bottom <= top) return;
        using var clip = dc.PushClip(new Rect(PlotLeft, top, PlotWidth, bottom - top));
        foreach (var (grid, preview) in new[] { (MusicalGrid, false), (GridPreview, true) })
            if (grid is not null)
                foreach (var line in grid.Lines(Duration, PlotWidth / Viewport.Span).Where(l => l.TimeSeconds >= Viewport.Start && l.TimeSeconds <= Viewport.End))
                {
                    var pen = preview ? new Pen(new SolidColorBrush(Color.FromArgb((byte)(line.Bar ? 200 : 110), 255, 215, 0)), line.Bar ? 1.2 : .6, DashStyle.Dash)
                        : new Pen(new SolidColorBrush(Color.Parse(line.Bar ? "#64829F" : "#304257")), line.Bar ? 1.2 : .6);
                    dc.DrawLine(pen, new Point(X(line.TimeSeconds), top), new Point(X(line.TimeSeconds), bottom));
                }
    }

    /// <summary>
    /// Draws the selected range, then the export range's start and end as dashed green lines.
    /// </summary>
    protected void DrawRange(DrawingContext dc, double top, double bottom)
    {
        if (Duration <= 0 || bottom <= top) return;
        using var clip = dc.PushClip(new Rect(PlotLeft, top, PlotWidth, bottom - top));
        if (RangeStart is { } a && RangeEnd is { } b && a < b)
        {
            var pen = new Pen(Brushes.DodgerBlue, 1.5);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 50, 140, 255)), null, new Rect(X(a), top, Math.Max(1, X(b) - X(a)), bottom - top));
            dc.DrawLine(pen, new Point(X(a), top), new Point(X(a), bottom)); dc.DrawLine(pen, new Point(X(b), top), new Point(X(b), bottom));
        }
        foreach (var time in new[] { ExportStart, ExportEnd })
            if (time is { } t) dc.DrawLine(new Pen(Brushes.MediumSeaGreen, 1.5, DashStyle.Dash), new Point(X(t), top), new Point(X(t), bottom));
    }

    protected void DrawCursor(DrawingContext dc, double top, double bottom)
    {
        if (Duration <= 0 || CursorSeconds < Viewport.Start || CursorSeconds > Viewport.End) return;
        dc.DrawLine(new Pen(Brushes.OrangeRed, 2), new Point(X(CursorSeconds), top), new Point(X(CursorSeconds), bottom));
    }

    /// <summary>
    /// Snaps to the nearest snap time within 5 px of the pointer.
    /// </summary>
    double SnapAt(double x) => RangeSnapTimes.Where(t => Math.Abs(X(t) - x) <= 5).OrderBy(t => Math.Abs(X(t) - x)).Select(t => (double?)t).FirstOrDefault() ?? TimeAt(x);

    /// <summary>
    /// With range editing on, a press within 5 px of an edge of the shown range drags that edge;
    /// elsewhere in the plot it draws a new range from the press. The event is marked handled so
    /// the lane's own click handling does not run.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        if (e.Handled || !RangeEditingEnabled || Duration <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || p.X < PlotLeft || p.X > Bounds.Width - PlotRight) return;
        savedStart = RangeStart; savedEnd = RangeEnd;
        drawingRange = !(RangeStart is { } a && RangeEnd is { } b && Math.Min(Math.Abs(p.X - X(a)), Math.Abs(p.X - X(b))) <= 5);
        // A tie between the edges goes to the start edge, which keeps the end as the anchor.
        rangeAnchor = drawingRange ? SnapAt(p.X) : Math.Abs(p.X - X(RangeStart!.Value)) <= Math.Abs(p.X - X(RangeEnd!.Value)) ? RangeEnd : RangeStart;
        UpdateRange(p.X);
        rangePointer = e.Pointer; e.Pointer.Capture(this); Focus(); e.Handled = true;
        RangeEditStarted?.Invoke();
    }

    void UpdateRange(double x) { double t = SnapAt(x), anchor = rangeAnchor!.Value; RangeStart = Math.Min(anchor, t); RangeEnd = Math.Max(anchor, t); InvalidateVisual(); }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (rangeAnchor is null) return;
        UpdateRange(e.GetPosition(this).X); e.Handled = true;
    }

    /// <summary>
    /// Only a non-empty range that differs from where the gesture began is committed. Otherwise the
    /// previous range comes back, and a press that drew nothing counts as a click and seeks.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (rangeAnchor is null) return;
        double x = e.GetPosition(this).X; UpdateRange(x);
        double start = RangeStart!.Value, end = RangeEnd!.Value; bool drew = drawingRange;
        rangeAnchor = null; rangePointer = null; e.Pointer.Capture(null); e.Handled = true;
        if (end - start > 1e-6 && (start != savedStart || end != savedEnd)) RangeCommitted?.Invoke(start, end);
        else { RangeStart = savedStart; RangeEnd = savedEnd; if (drew && end - start <= 1e-6) RequestSeek(TimeAt(x)); }
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (rangeAnchor is not null) CancelGesture();
    }

    /// <summary>
    /// Ends a range drag without committing it and puts the previous range back. Does nothing when
    /// idle.
    /// </summary>
    public virtual void CancelGesture()
    {
        if (rangeAnchor is null) return;
        rangeAnchor = null; RangeStart = savedStart; RangeEnd = savedEnd;
        var p = rangePointer; rangePointer = null; p?.Capture(null); InvalidateVisual();
    }

    /// <summary>
    /// One wheel notch zooms time by 1.2 around the pointer. The wheel is swallowed during drags so
    /// the zoom cannot change the geometry mid-drag.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (IsDragging) { e.Handled = true; return; }
        if (Duration <= 0 || e.Delta.Y == 0) return;
        Viewport.ZoomAt(Viewport.Zoom * Math.Pow(1.2, e.Delta.Y), (e.GetPosition(this).X - PlotLeft) / PlotWidth);
        e.Handled = true;
    }
}
