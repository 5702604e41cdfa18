/*
 * Draws audio samples as a waveform with labelled note intervals over it, and turns left clicks
 * into note selection or seeking. The waveform is drawn as one vertical min-to-max line per pixel
 * column into a DrawingGroup. That drawing is kept until the sample count, viewport start, span or
 * control size changes. Each note in view is then drawn as a tinted bracket whose colour shows
 * whether it is selected or is uncertain and unconfirmed. Time and pixel conversion, labels, grid,
 * range and cursor come from TimelineLane.
 */
namespace CyroLix.Desktop;
using CyroLix.Engine;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

public sealed class WaveformView : TimelineLane
{
    /// <summary>
    /// Holds the waveform drawing between renders; Render rebuilds it when cacheKey no longer
    /// matches, and the Samples setter clears it.
    /// </summary>
    DrawingGroup? cache;
    (int, double, double, Size) cacheKey;
    float[] samples = Array.Empty<float>();
    public float[] Samples {
        get => samples;
        // The cache is cleared here because the key holds only the array length, so a new array of
        // the same length would otherwise reuse the old drawing.
        set { samples = value; cache = null; InvalidateVisual(); }
    }
    public NoteInterval[] Notes { get; set; } = Array.Empty<NoteInterval>();
    public NoteInterval? Selection { get; set; }
    public HashSet<int> ConfirmedIndexes { get; set; } = new();
    public string? OriginalAudioPath { get; set; }
    public KeyModifiers SelectionModifiers { get; private set; }
    public event Action<int>? NoteSelected;

    public override void Render(DrawingContext dc) {
        base.Render(dc);
        var key = (Samples.Length, Viewport.Start, Viewport.Span, Bounds.Size);
        if (cache is null || cacheKey != key) {
            cacheKey = key; cache = new DrawingGroup();
            using (var g = cache.Open()) {
                var pen = new Pen(new SolidColorBrush(Color.Parse("#94BFD1")));
                double mid = Bounds.Height / 2.0 + 8;
                double amp = Math.Max(1, Bounds.Height / 2.0 - 25);
                if (Duration > 0 && Samples.Length > 0) for (int x = 0; x < (int)PlotWidth; x++) {
                    // Columns map to sample indexes through time: with Duration 10 s and 1000
                    // samples, a column covering 2.00–2.05 s reads samples 200 to 204. Because b
                    // is raised to at least a + 1, a column covering less than one sample still
                    // reads one.
                    int a = Math.Clamp((int)(TimeAt(PlotLeft + x) / Duration * Samples.Length), 0, Samples.Length - 1);
                    int b = Math.Clamp((int)(TimeAt(PlotLeft + x + 1) / Duration * Samples.Length), a + 1, Samples.Length);
                    // Starting mn and mx at 0 makes every line reach the centre line, even when
                    // all samples in the column share one sign.
                    float mn = 0, mx = 0; for (int i = a; i < b; i++) { mn = Math.Min(mn, Samples[i]); mx = Math.Max(mx, Samples[i]); }
                    g.DrawLine(pen, new Point(PlotLeft + x, mid - mx * amp), new Point(PlotLeft + x, mid - mn * amp));
                }
            }
        }
        cache.Draw(dc);
        Label(dc, "Waveform · note intervals", PlotLeft, 3);
        DrawGrid(dc, HeaderHeight, Bounds.Height);
        if (OriginalAudioPath is { } path && Bounds.Width > 300)
            using (dc.PushClip(new Rect(235, 0, Math.Max(1, Bounds.Width - 251), HeaderHeight))) Label(dc, path, 235, 3);
        foreach (var n in Notes.Where(n => n.EndSeconds >= Viewport.Start && n.StartSeconds <= Viewport.End)) {
            bool selected = n == Selection;
            int index = Array.IndexOf(Notes, n);
            // The selected note takes the first colour; other notes take a separate colour only
            // while they are uncertain and their index is not in ConfirmedIndexes.
            var c = Color.Parse(selected ? "#FFFFFF"
                : n.Uncertain && !ConfirmedIndexes.Contains(index) ? "#E09B64" : "#45ADB8");
            var pen = new Pen(new SolidColorBrush(c), selected ? 2 : 1);
            // The bracket ends are clipped to the plot area, so notes that run past the edge of
            // the view keep open sides.
            double x0 = Math.Max(PlotLeft, X(n.StartSeconds)), x1 = Math.Min(Bounds.Width - PlotRight, X(n.EndSeconds)), y = Math.Max(HeaderHeight + 10, Bounds.Height - 18);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(selected ? 35 : 12), c.R, c.G, c.B)), null, new Rect(x0, HeaderHeight, Math.Max(1, x1 - x0), Math.Max(1, y - HeaderHeight)));
            dc.DrawLine(pen, new(x0, HeaderHeight), new(x0, y)); dc.DrawLine(pen, new(x0, y), new(x1, y)); dc.DrawLine(pen, new(x1, HeaderHeight), new(x1, y));
            if (x1 - x0 > 26) Label(dc, n.Name, x0 + 3, y + 1, new SolidColorBrush(c));
        }
        DrawRange(dc, HeaderHeight, Bounds.Height);
        DrawCursor(dc, HeaderHeight, Bounds.Height);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        if (e.Handled) return;
        if (Duration > 0 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.GetPosition(this).X >= PlotLeft) {
            double t = TimeAt(e.GetPosition(this).X); SelectionModifiers = e.KeyModifiers;
            // Notes are treated as half-open, so a click exactly on one note's end and the next
            // note's start picks the later note. SelectionModifiers is set before NoteSelected
            // fires so that handlers can read it; a click outside every note seeks instead.
            int index = Array.FindIndex(Notes, n => t >= n.StartSeconds && t < n.EndSeconds);
            if (index >= 0) NoteSelected?.Invoke(index); else RequestSeek(t); e.Handled = true;
        }
    }
}
