/*
 * Cuts a note map down to a time range and retimes it from zero, turning each note's bends into a
 * point chain that BendAt reads.
 */
namespace CyroLix.Engine;

public sealed record PerformanceBendPoint(double TimeSeconds, double Semitones);

public sealed record PerformanceNote(int Pitch, double StartSeconds, double EndSeconds, PerformanceBendPoint[] Bend)
{
    /// <summary>Linear between bend points, zero outside them.</summary>
    public double BendAt(double time)
    {
        // The first neighbouring pair whose span holds the time is interpolated: points (1, 0) and
        // (1.2, 2) give 1 semitone at 1.1 s, and a zero-length pair gives its second value.
        for (int i = 1; i < Bend.Length; i++)
        {
            PerformanceBendPoint a = Bend[i - 1], b = Bend[i];
            if (time >= a.TimeSeconds && time <= b.TimeSeconds)
                return b.TimeSeconds == a.TimeSeconds ? b.Semitones : a.Semitones + (b.Semitones - a.Semitones) * (time - a.TimeSeconds) / (b.TimeSeconds - a.TimeSeconds);
        }
        return 0;
    }
}

/// <summary>The notes of a range, clipped to it and exported from 0; bends rise, hold and return.</summary>
public sealed record PerformanceSequence(double DurationSeconds, PerformanceNote[] Notes)
{
    public static PerformanceSequence Create(NoteMap map, double start = 0, double? end = null)
    {
        double stop = end ?? map.DurationSeconds;
        // A null end means the whole recording, and the range must be finite, non-empty and inside
        // it.
        if (!double.IsFinite(start) || !double.IsFinite(stop) || start < 0 || start >= stop || stop > map.DurationSeconds)
            throw new InvalidDataException("Choose a valid range inside the recording.");
        // Overlapping notes are clipped and shifted by start, so range 1–3 turns a note at 0.5–2
        // into 0–1; bends are matched by the note's index in the whole map.
        var notes = map.Notes.Select((n, i) => (n, i)).Where(x => x.n.StartSeconds < stop && x.n.EndSeconds > start)
            .Select(x => new PerformanceNote(x.n.Pitch, Math.Max(start, x.n.StartSeconds) - start, Math.Min(stop, x.n.EndSeconds) - start,
                map.Bends.Where(b => b.NoteIndex == x.i).OrderBy(b => b.RiseStartSeconds).SelectMany(b => new PerformanceBendPoint[] {
                    new(b.RiseStartSeconds - start, 0), new(b.HoldStartSeconds - start, b.ExcursionSemitones),
                    new(b.HoldEndSeconds - start, b.ExcursionSemitones), new(b.ReturnEndSeconds - start, 0) }).ToArray()))
            .ToArray();
        return new(stop - start, notes);
    }
}
