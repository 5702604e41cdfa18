/*
 * Turns a performance sequence into the bytes of a format-0 Standard MIDI File with one track on
 * MIDI channel 1. Generate converts note times to ticks using the grid's tempo and collects
 * events, each tagged with an order rank, in a list. It sorts them by tick and then by rank, and
 * writes them with variable-length delta times. Bend, Vlq and WriteBigEndian encode the pieces.
 * Notes are forced to follow one another, so the output is monophonic.
 */
namespace CyroLix.Engine;

/// <summary>Writes a compatible Standard MIDI File without adding a MIDI build dependency.</summary>
public static class MidiExporter
{
    /// <summary>
    /// PitchRange is both announced to the receiver as the pitch-bend sensitivity and used by Bend
    /// for scaling, so the two stay in step.
    /// </summary>
    public const int TempoBpm = 60, TicksPerQuarter = 960, PitchRange = 12, Velocity = 100;

    public static byte[] Generate(PerformanceSequence sequence, MusicalGrid? grid = null)
    {
        grid ??= new();
        grid.Validate();
        if (sequence.Notes.Length == 0) throw new InvalidDataException("There are no notes in this range to export.");
        int tempo = grid.TempoMicroseconds;
        // Seconds become ticks through microseconds per quarter note: at 60 BPM the tempo is
        // 1,000,000 µs, so 1.5 s becomes 1440 ticks.
        long Tick(double time) => (long)Math.Round(time * 1_000_000.0 / tempo * TicksPerQuarter);

        var events = new List<(long Tick, int Order, byte[] Data)>
        {
            (0, 0, [0xff, 0x51, 0x03, (byte)(tempo >> 16), (byte)(tempo >> 8), (byte)tempo]),
            (0, 0, [0xff, 0x58, 0x04, (byte)grid.Numerator, (byte)Math.Log2(grid.Denominator), 24, 8])
        };
        // These messages set registered parameter 0 (pitch-bend sensitivity) to PitchRange
        // semitones and 0 cents. They then select the null parameter 127/127, so later data-entry
        // messages change nothing.
        foreach ((int cc, int value) in new[] { (101, 0), (100, 0), (6, PitchRange), (38, 0), (101, 127), (100, 127) })
            events.Add((0, 1, [0xb0, (byte)cc, (byte)value]));

        long lastNoteEnd = 0;
        int bendOrder = 3, noteOrder = 4, updateOrder = 5;
        foreach (var note in sequence.Notes)
        {
            // Clamping to the previous end stops notes from overlapping, and end is at least one
            // tick after start, so every note-on has a later note-off.
            long start = Math.Max(lastNoteEnd, Tick(note.StartSeconds));
            long end = Math.Max(start + 1, Tick(note.EndSeconds));
            events.Add((start, bendOrder, Bend(note.BendAt(note.StartSeconds))));
            events.Add((start, noteOrder, [0x90, (byte)note.Pitch, Velocity]));
            SortedSet<double> times = new(note.Bend.Select(p => p.TimeSeconds));
            // Any nonzero bend adds a sample every 10 ms on top of the bend points. Only ticks
            // strictly between start and end are kept, because the start bend and the reset at the
            // end are written separately.
            if (note.Bend.Any(p => Math.Abs(p.Semitones) > 0.0001))
                for (double t = note.StartSeconds + .010; t < note.EndSeconds; t += .010) times.Add(t);
            foreach (double t in times)
            {
                long bendTick = Tick(t);
                if (bendTick > start && bendTick < end) events.Add((bendTick, updateOrder, Bend(note.BendAt(t))));
            }
            // Where one note ends and the next starts, the ranks give note-off (2), then the reset
            // and the next start bend (both 3, kept in insertion order by the stable sort), then
            // note-on (4) and updates (5).
            events.Add((end, 2, [0x80, (byte)note.Pitch, 0]));
            events.Add((end, bendOrder, Bend(0)));
            lastNoteEnd = end;
        }
        events.Add((Math.Max(lastNoteEnd, Tick(sequence.DurationSeconds)), 9, [0xff, 0x2f, 0x00]));

        using var data = new MemoryStream();
        long previous = 0;
        foreach (var e in events.OrderBy(x => x.Tick).ThenBy(x => x.Order))
        {
            Vlq(data, e.Tick - previous);
            data.Write(e.Data);
            previous = e.Tick;
        }

        using var output = new MemoryStream();
        output.Write(System.Text.Encoding.ASCII.GetBytes("MThd")); WriteBigEndian(output, 6, 4);
        // The header holds format 0, one track, and TicksPerQuarter ticks per quarter note.
        WriteBigEndian(output, 0, 2); WriteBigEndian(output, 1, 2); WriteBigEndian(output, TicksPerQuarter, 2);
        output.Write(System.Text.Encoding.ASCII.GetBytes("MTrk")); WriteBigEndian(output, data.Length, 4);
        data.Position = 0; data.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] Bend(double semitones)
    {
        // Maps ±PitchRange semitones onto the 14-bit range around 8192. For example, +6 gives
        // 12287.5, which rounds to even as 12288 and is sent as LSB 0, MSB 96.
        int value = Math.Clamp((int)Math.Round(8192 + semitones / PitchRange * 8191), 0, 16383);
        return [0xe0, (byte)(value & 127), (byte)(value >> 7)];
    }

    private static void WriteBigEndian(Stream s, long value, int bytes)
    { for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(value >> i * 8)); }

    private static void Vlq(Stream s, long value)
    {
        // Standard MIDI variable-length quantity; any accepted tick can be represented.
        if (value is < 0 or > 0x0fffffff) throw new InvalidDataException("MIDI time is outside the supported range.");
        Span<byte> bytes = stackalloc byte[4];
        int index = bytes.Length - 1;
        bytes[index] = (byte)(value & 0x7f);
        while ((value >>= 7) > 0) bytes[--index] = (byte)((value & 0x7f) | 0x80);
        s.Write(bytes[index..]);
    }
}
