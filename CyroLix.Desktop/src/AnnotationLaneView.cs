namespace CyroLix.Desktop;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CyroLix.Engine;

/// <summary>
/// The annotation lane above the waveform. Double-click a gap to create, click to select,
/// double-click to edit the title, drag the body to move and an edge to resize.
/// </summary>
public sealed class AnnotationLaneView : TimelineLane
{
    public TimeAnnotation[] Annotations { get; set; } = [];
    string? selectedId;
    public string? SelectedId { get => selectedId; set { selectedId = value; InvalidateVisual(); } }
    public bool CanEdit { get; set; }
    public event Action<double>? CreateRequested;
    /// <summary>
    /// Reports the annotation id (null for a gap) and whether its title should be edited.
    /// </summary>
    public event Action<string?, bool>? SelectionRequested;
    public event Action<TimeAnnotation[]>? ChangeRequested;
    public override bool IsDragging => base.IsDragging || dragIndex >= 0;
    // dragEdge: -1 moves the body, 0 resizes the start, 1 the end.
    int dragIndex = -1, dragEdge; double grabTime; TimeAnnotation[] preview = []; IPointer? pointer;

    /// <summary>
    /// Edges within 5 px are grabbed; on a narrow item the nearer edge wins. Between touching items
    /// the first one's end is grabbed, which moves the shared edge of both.
    /// </summary>
    (int Index, int Edge) Hit(double x)
    {
        int index = Array.FindIndex(Annotations, a => x >= X(a.StartSeconds) - 5 && x <= X(a.EndSeconds) + 5);
        if (index < 0) return (-1, -1);
        double ds = Math.Abs(x - X(Annotations[index].StartSeconds)), de = Math.Abs(x - X(Annotations[index].EndSeconds));
        return (index, Math.Min(ds, de) > 5 ? -1 : ds < de ? 0 : 1);
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        if (Duration <= 0) return;
        DrawGrid(dc, 0, Bounds.Height);
        if (Annotations.Length == 0 && CanEdit) Label(dc, "Double-click to add an annotation", PlotLeft + 4, Bounds.Height / 2 - 8);
        using (dc.PushClip(new Rect(PlotLeft, 0, PlotWidth, Bounds.Height)))
            foreach (var a in dragIndex >= 0 ? preview : Annotations)
            {
                if (a.EndSeconds < Viewport.Start || a.StartSeconds > Viewport.End) continue;
                bool selected = a.Id == SelectedId;
                var rect = new Rect(X(a.StartSeconds), 5, Math.Max(3, X(a.EndSeconds) - X(a.StartSeconds)), Math.Max(1, Bounds.Height - 10));
                dc.DrawRectangle(new SolidColorBrush(Color.Parse(selected ? "#3A5A2E" : "#2A3A22")), new Pen(selected ? Brushes.White : new SolidColorBrush(Color.Parse("#8CBF5A")), selected ? 2 : 1), rect, 2, 2);
                using (dc.PushClip(rect)) Label(dc, a.Title, rect.X + 4, rect.Y + rect.Height / 2 - 8, Brushes.White);
            }
        DrawCursor(dc, 0, Bounds.Height);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        if (e.Handled || Duration <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || p.X < PlotLeft || p.X > Bounds.Width - PlotRight) return;
        Focus(); e.Handled = true;
        var (index, edge) = Hit(p.X);
        if (index < 0)
        {
            if (e.ClickCount == 2 && CanEdit) CreateRequested?.Invoke(TimeAt(p.X));
            else SelectionRequested?.Invoke(null, false);
            return;
        }
        SelectionRequested?.Invoke(Annotations[index].Id, e.ClickCount == 2);
        // A drag starts only from a single press, so a double-click never moves the item.
        if (!CanEdit || e.ClickCount != 1) return;
        dragIndex = index; dragEdge = edge; grabTime = TimeAt(p.X); preview = Annotations;
        pointer = e.Pointer; e.Pointer.Capture(this);
    }

    /// <summary>
    /// The preview is recomputed from the stored items on every move, through the same editor the
    /// document uses. A position the editor rejects keeps the last preview.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var x = e.GetPosition(this).X;
        if (dragIndex < 0) { if (CanEdit) Cursor = new Cursor(Hit(x).Edge >= 0 ? StandardCursorType.SizeWestEast : StandardCursorType.Arrow); return; }
        try { preview = dragEdge < 0 ? AnnotationEditor.Move(Annotations, dragIndex, TimeAt(x) - grabTime, Duration) : AnnotationEditor.Resize(Annotations, dragIndex, dragEdge == 0, TimeAt(x), Duration); }
        catch (InvalidDataException) { }
        InvalidateVisual(); e.Handled = true;
    }

    /// <summary>
    /// The gesture is cleared before the change is raised, so the window sees no drag in progress.
    /// Nothing is raised when the items did not change.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (dragIndex < 0) return;
        var result = preview; bool changed = !result.SequenceEqual(Annotations);
        CancelGesture(); e.Handled = true;
        if (changed) ChangeRequested?.Invoke(result);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (dragIndex >= 0) CancelGesture();
    }

    public override void CancelGesture()
    {
        base.CancelGesture();
        dragIndex = -1; preview = []; var p = pointer; pointer = null; p?.Capture(null);
        Cursor = Cursor.Default; InvalidateVisual();
    }
}
