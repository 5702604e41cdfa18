/*
 * Checks both exports of a performance sequence. For MIDI it covers the header, tempo, time
 * signature, and the note and pitch-bend events of a range shifted to start at zero; for the synth
 * it reads the WAV back, counts zero crossings at each note's frequency and confirms silence
 * between notes. Events parses the single track of the Standard MIDI File that MidiExporter
 * writes.
 */
using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

public sealed class ExportTests
{
    /// <summary>The track's events as (absolute tick, message bytes).</summary>
    private static List<(long Tick, byte[] Data)> Events(byte[] midi)
    {
        var events = new List<(long, byte[])>();
        long tick = 0;
        // Events begin at byte 22, after the 14-byte header chunk and the 8-byte track header;
        // each delta time is a variable-length number of 7-bit groups, whose high bit marks that
        // more follow.
        for (int i = 22; i < midi.Length;)
        {
            long delta = 0;
            do delta = delta << 7 | (uint)(midi[i] & 0x7f); while ((midi[i++] & 0x80) != 0);
            tick += delta;
            // A meta event is 0xFF, its type and a one-byte length, then its data; anything else
            // is read as a three-byte channel message, which holds for the note and bend messages
            // here.
            int length = midi[i] == 0xff ? 3 + midi[i + 2] : 3;
            events.Add((tick, midi[i..(i + length)]));
            i += length;
        }
        return events;
    }

    [Fact]
    public void MidiExportWritesTheRangeFromZeroWithTempoNotesAndBends()
    {
        // Cutting 0.5–3.5 s shifts everything back by 0.5 s: note 60 is clipped to 0–0.5, note 62
        // becomes 0.5–1.5 and note 64 becomes 2.5–3; the bend rises from 0.6 to 0.8, so it is
        // halfway at 0.7.
        var sequence = PerformanceSequence.Create(Fixtures.Map(), 0.5, 3.5);
        Assert.Equal(3, sequence.DurationSeconds);
        Assert.Equal([(0d, 0.5), (0.5, 1.5), (2.5, 3d)], sequence.Notes.Select(n => (n.StartSeconds, n.EndSeconds)));
        Assert.Equal((0, 1d), (sequence.Notes[1].BendAt(0.6), sequence.Notes[1].BendAt(0.9)));
        Assert.Equal(0.5, sequence.Notes[1].BendAt(0.7), 9);

        byte[] midi = MidiExporter.Generate(sequence, new MusicalGrid(120, 3, 4));
        // Format 0, one track and 960 ticks per quarter note (0x03C0); the four bytes after MTrk
        // hold the track length.
        Assert.Equal([.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 3, 0xc0, .. "MTrk"u8], midi[..18]);
        Assert.Equal(midi.Length - 22, midi[18] << 24 | midi[19] << 16 | midi[20] << 8 | midi[21]);
        var events = Events(midi);
        // Tempo 0x07A120 is 500000 µs per quarter, or 120 bpm, so 0.5 s is 960 ticks; the time
        // signature is 3/4, with the denominator written as a power of two.
        Assert.Equal([0xff, 0x51, 3, 0x07, 0xa1, 0x20], events[0].Data);
        Assert.Equal(new byte[] { 0xff, 0x58, 4, 3, 2, 24, 8 }, events[1].Data);
        Assert.Equal([(0L, 60), (960L, 62), (4800L, 64)], events.Where(e => e.Data[0] == 0x90).Select(e => (e.Tick, (int)e.Data[1])));
        Assert.Equal([(960L, 60), (2880L, 62), (5760L, 64)], events.Where(e => e.Data[0] == 0x80).Select(e => (e.Tick, (int)e.Data[1])));
        var bends = events.Where(e => e.Data[0] == 0xe0).Select(e => (e.Tick, Value: e.Data[1] | e.Data[2] << 7)).ToArray();
        // The centre is 8192 and the held bend reads 8875, 683 higher, about 8192/12, which is one
        // semitone if the full swing is 12 semitones; it holds over ticks 1536–1920 (0.8–1.0 s)
        // and is back at the centre by note 62's end.
        Assert.Equal(8875, bends.Max(b => b.Value));
        Assert.All(bends.Where(b => b.Tick is >= 1536 and <= 1920), b => Assert.Equal(8875, b.Value));
        Assert.Equal(8192, bends.Last(b => b.Tick <= 2880).Value);
        // End of track falls at note 64's end, 3 s or 5760 ticks.
        Assert.Equal((5760L, "ff2f00"), (events[^1].Tick, Convert.ToHexStringLower(events[^1].Data)));

        // A range of 2.1–2.9 s holds no notes and can't be exported, and a 5–11 s range is refused
        // when the sequence is created.
        Assert.Throws<InvalidDataException>(() => MidiExporter.Generate(PerformanceSequence.Create(Fixtures.Map(), 2.1, 2.9)));
        Assert.Throws<InvalidDataException>(() => PerformanceSequence.Create(Fixtures.Map(), 5, 11));
    }

    [Fact]
    public void SynthRenderIsReadBackAsAPreparedWavAtTheNotePitches()
    {
        string path = Path.Combine(Path.GetTempPath(), "cyrolix-synth-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            SynthRenderer.Render(PerformanceSequence.Create(Fixtures.Map()), path);
            Assert.Equal(new WavInfo(48000, 10), WavInfo.Read(path));
            string copy;
            using (var wav = PreparedWav.Open(path))
            {
                Assert.Equal((path, 480000, 1, 48000), (wav.OriginalPath, wav.SampleCount, wav.Channels, wav.SampleRate));
                Assert.Equal(WavInfo.Read(path), WavInfo.Read(wav.AnalysisPath));
                // Counts sign changes between neighbouring samples; a tone of f Hz gives about 2f
                // of them per second.
                int Crossings(double a, double b) => Enumerable.Range((int)(a * 48000), (int)((b - a) * 48000)).Count(i => wav.Samples[i] < 0 != wav.Samples[i + 1] < 0);
                // Middle C (261.6 Hz) over 0.6 s gives about 314; at 1.32–1.48 s note 62 is held a
                // semitone up at 311.1 Hz, about 100 in 0.16 s; 2.1–2.9 s lies between notes and
                // is silent.
                Assert.InRange(Crossings(0.2, 0.8), 311, 317);
                Assert.InRange(Crossings(1.32, 1.48), 97, 102);
                Assert.All(wav.Samples[(int)(2.1 * 48000)..(int)(2.9 * 48000)], s => Assert.Equal(0, s));
                copy = wav.AnalysisPath;
            }
            // Disposing the prepared WAV deletes its analysis copy.
            Assert.False(File.Exists(copy));
            Assert.Throws<OperationCanceledException>(() => SynthRenderer.Render(PerformanceSequence.Create(Fixtures.Map()), path, new CancellationToken(true)));
        }
        finally { File.Delete(path); }
    }
}
