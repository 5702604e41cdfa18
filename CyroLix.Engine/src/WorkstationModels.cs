/*
 * Holds the timing grid that turns tempo and meter into seconds, plus small records for grid lines
 * and edit history. MusicalGrid derives bar and subdivision lengths from BPM, meter and
 * Resolution, and Validate checks their ranges. Lines walks bars from the origin to yield drawable
 * grid lines, whose density and labels depend on pixels per second.
 */
namespace CyroLix.Engine;

public sealed record MusicalGrid(
    double Bpm = 60, int Numerator = 4, int Denominator = 4, double OriginSeconds = 0, int Resolution = 4)
{
    public double Bpm { get; init; } = Bpm;
    public int Numerator { get; init; } = Numerator;
    public int Denominator { get; init; } = Denominator;
    public double OriginSeconds { get; init; } = OriginSeconds;
    public int Resolution { get; init; } = Resolution;
    /// <summary>
    /// 240 / Bpm is a whole note in seconds, so UnitSeconds is one beat of the meter's denominator:
    /// at 120 BPM in 4/4 a unit is 0.5 s and a bar is 2 s. SubdivisionSeconds splits the whole note
    /// by Resolution instead.
    /// </summary>
    public double UnitSeconds => 240 / Bpm / Denominator;
    public double BarSeconds => Numerator * UnitSeconds;
    public double SubdivisionSeconds => 240 / Bpm / Resolution;
    /// <summary>
    /// Microseconds per quarter note, as written in the MIDI tempo event: 120 BPM gives 500000.
    /// </summary>
    public int TempoMicroseconds => (int)Math.Round(60_000_000d / Bpm);

    /// <summary>
    /// With the default duration the origin is bounded only below zero, so callers with a recording
    /// pass its length.
    /// </summary>
    public void Validate(double duration = double.MaxValue)
    {
        if (!double.IsFinite(Bpm) || Bpm is < 20 or > 300 ||
            Numerator is < 1 or > 64 ||
            !new[] { 1, 2, 4, 8, 16, 32, 64 }.Contains(Denominator) ||
            !new[] { 1, 2, 4, 8, 16 }.Contains(Resolution) ||
            !double.IsFinite(OriginSeconds) || OriginSeconds < 0 || OriginSeconds > duration)
            throw new InvalidDataException("Use BPM 20–300, numerator 1–64, a supported denominator and a bar origin inside the recording.");
    }

    /// <summary>
    /// As an iterator, this method validates only when enumeration starts, so an invalid grid
    /// throws there rather than at the call.
    /// </summary>
    public IEnumerable<GridLine> Lines(double duration, double pixelsPerSecond)
    {
        Validate(duration);
        if (!double.IsFinite(duration) || duration < 0 || !double.IsFinite(pixelsPerSecond) || pixelsPerSecond <= 0) yield break;
        double bars = (duration - OriginSeconds) / BarSeconds;
        // The strides keep bar labels at least 70 px apart and subdivision lines at least 12 px
        // apart: a 2 s bar at 10 px/s is 20 px wide, giving a label every 4th bar.
        int labelStride = Math.Max(1, (int)Math.Ceiling(70 / (BarSeconds * pixelsPerSecond)));
        int minorStride = Math.Max(1, (int)Math.Ceiling(12 / (SubdivisionSeconds * pixelsPerSecond)));
        // The tolerance keeps a bar line that lands exactly on the end despite floating-point
        // error.
        for (int bar = 0; bar <= bars + 1e-9; bar++)
        {
            double start = OriginSeconds + bar * BarSeconds;
            bool major = bar % labelStride == 0;
            // Unlabelled bar lines are drawn only when a bar is at least 8 px wide.
            if (major || BarSeconds * pixelsPerSecond >= 8) yield return new(start, true, major ? $"Bar {bar + 1}" : null);
            for (int part = minorStride; part * SubdivisionSeconds < BarSeconds - 1e-9; part += minorStride)
            {
                double time = start + part * SubdivisionSeconds; if (time > duration + 1e-9) break;
                double position = part * SubdivisionSeconds / UnitSeconds;
                // Labels read bar.beat and appear only when the shown subdivisions are at least 55
                // px apart and fall on a whole unit. With Resolution 8 in 4/4, part 2 gives "1.2"
                // and part 1 gives none.
                string? label = SubdivisionSeconds * pixelsPerSecond * minorStride >= 55 &&
                    Math.Abs(position - Math.Round(position)) < 1e-8 ? $"{bar + 1}.{(int)Math.Round(position) + 1}" : null;
                yield return new(time, false, label);
            }
        }
    }
}

/// <summary>
/// Bar separates bar lines from subdivision lines, and Label is null when no text is drawn.
/// </summary>
public sealed record GridLine(double TimeSeconds, bool Bar, string? Label);

/// <summary>A selected result (including merges) with its source versions and affected time.</summary>
public sealed record ManualEdit(
    string Operation, DateTimeOffset At, string[] SourceNoteIds, string[] ResultNoteIds)
{
    public double? AffectedStartSeconds { get; init; }
    public double? AffectedEndSeconds { get; init; }
}

/// <summary>Confirming a note creates a local verified version; it never trains a model.</summary>
public sealed record NoteConfirmation(string NoteId, DateTimeOffset At);
