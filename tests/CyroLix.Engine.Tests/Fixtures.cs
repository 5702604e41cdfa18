using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

/// <summary>Maps, edit states and WAV files built for the engine tests.</summary>
static class Fixtures
{
    /// <summary>A 10 s map; the note at 1–2 s carries a detected 1-semitone bend (rise 1.1, hold 1.3–1.5, return 1.8).</summary>
    public static NoteMap Map() => new(10,
        [new(60, 0, 1, false), new(62, 1, 2, false), new(64, 3, 4, true)],
        [new(0.5, 261.6, true), new(1.5, 311.1, true)], [new(3, 4, "Low voiced coverage")])
    { Bends = [new ProbableBend(1, 1.4, 1, 1.1, 1.3, 1.5, 1.8)] };

    public static string[] Ids(NoteMap map) => map.Notes.Select((_, i) => "n" + i).ToArray();

    public static EditState State(NoteMap map)
    {
        string[] ids = Ids(map);
        return new EditState(map, ids, [])
        {
            Revisions = [new DetectedRevision("r0", "test", DateTimeOffset.UtcNow, map, ids) { ParameterProfile = "balanced" }],
            Fretboard = FretboardEditor.SuggestInitial(map, ids)
        };
    }

    /// <summary>Renders the map through the synth, giving a real 48 kHz mono PCM16 WAV.</summary>
    public static string Wav(string folder, NoteMap map, string name = "take.wav")
    {
        string path = Path.Combine(folder, name);
        SynthRenderer.Render(PerformanceSequence.Create(map), path);
        return path;
    }

    /// <summary>A RIFF/WAVE file with one fmt chunk and one data chunk of the given bytes.</summary>
    public static byte[] Riff(ushort format = 1, ushort channels = 1, int rate = 48000, ushort bits = 16, int dataBytes = 9600)
    {
        using var s = new MemoryStream(); using var w = new BinaryWriter(s);
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((ushort)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return s.ToArray();
    }
}
