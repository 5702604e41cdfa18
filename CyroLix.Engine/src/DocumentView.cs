/*
 * Records the editor's saved view state for an analysis document: zoom, scroll offsets, selection,
 * cursor, visibility toggles and an optional time range, each with a default for a fresh view.
 */
namespace CyroLix.Engine;

public sealed record DocumentView(
    double Zoom = 1.0, double HorizontalOffset = 0.0, bool PitchManual = false, double PitchZoom = 24.0,
    double VerticalOffset = 0.0, int SelectedNote = -1, double CursorSeconds = 0.0, bool GridVisible = false,
    bool PitchLinesVisible = true, bool UncertainRegionsVisible = true, bool RangeEnabled = false,
    double RangeStart = 0.0, double RangeEnd = 0.0)
{
    /// <summary>
    /// Init-only, so a changed view is made with a with expression; with no initialiser it starts
    /// false.
    /// </summary>
    public bool OriginalForeground { get; init; }

    public bool ShowGhost { get; init; } = true;

    public double NewNoteDurationSeconds { get; init; } = 0.25;

    public bool GuitarRollVisible { get; init; } = true;

    public double GuitarRollHeight { get; init; } = 176.0;

    public bool NotesTableVisible { get; init; }
}
