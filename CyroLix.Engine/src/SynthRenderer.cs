/*
 * Renders a performance sequence to a mono 16-bit PCM WAV at 48 kHz and reads back the format and
 * length of such recordings. Render writes a 44-byte header and then one sample per tick. Each
 * sample is a sine plus a quieter second harmonic at the current note's bent pitch, shaped by a
 * short attack and release. Render only moves forward through Notes, so they must be ordered by
 * time. WavInfo.Read walks the RIFF chunks and accepts only mono PCM16 at 44.1 or 48 kHz, up to 40
 * seconds.
 */
using System.Text;
namespace CyroLix.Engine;
public static class SynthRenderer
{
    public const int SampleRate = 48000;
    public static void Render(PerformanceSequence sequence, string output, CancellationToken cancellation = default)
    {
        // Sample count, for example 2.5 s gives 120000; checked throws rather than wrapping on
        // huge durations.
        int total = checked((int)Math.Round(sequence.DurationSeconds * SampleRate));
        using BinaryWriter writer = new(File.Create(output), Encoding.ASCII);
        // The RIFF size is the file length minus 8, which is 36 header bytes plus two bytes per
        // sample.
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + total * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
        // The byte rate of 96000 is 48000 samples times 2 bytes, with a block align of 2.
        writer.Write((ushort)1); writer.Write((ushort)1); writer.Write(SampleRate); writer.Write(96000); writer.Write((ushort)2); writer.Write((ushort)16);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(total * 2);
        int noteIndex = 0; double phase = 0;
        for (int i = 0; i < total; i++)
        {
            if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            double time = i / (double)SampleRate;
            // Skips every note that has ended and resets the phase, so each note starts at zero
            // phase.
            while (noteIndex < sequence.Notes.Length && time >= sequence.Notes[noteIndex].EndSeconds) { noteIndex++; phase = 0; }
            double value = 0;
            if (noteIndex < sequence.Notes.Length && time >= sequence.Notes[noteIndex].StartSeconds)
            {
                var note = sequence.Notes[noteIndex];
                // Semitones relative to MIDI 69 plus the bend; for example, pitch 81 with no bend
                // gives 12, which is 880 Hz.
                double midi = note.Pitch - 69.0 + note.BendAt(time);
                double freq = 440 * Math.Pow(2, midi / 12);
                // Wrapping keeps the phase small so precision does not drift on long notes.
                phase = (phase + Math.Tau * freq / SampleRate) % Math.Tau;
                // The linear ramps last 4 ms in and 8 ms out; 2 ms into a note, attack is 0.5.
                double attack = Math.Min(1, (time - note.StartSeconds) / 0.004);
                double release = Math.Min(1, (note.EndSeconds - time) / 0.008);
                double envelope = attack * release;
                // Components at or above 21600 Hz are dropped to avoid aliasing.
                double secondHarmonic = freq * 2 < SampleRate * .45 ? .25 * Math.Sin(phase * 2) : 0;
                if (freq < SampleRate * .45) value = .22 * envelope * (Math.Sin(phase) + secondHarmonic);
            }
            // The peak is 0.22 × 1.25 = 0.275, so samples never clip.
            writer.Write((short)Math.Round(value * short.MaxValue));
        }
    }
}
public sealed record WavInfo(int SampleRate, double DurationSeconds)
{
    public static WavInfo Read(string path)
    {
        using var stream = File.OpenRead(path); using var reader = new BinaryReader(stream, Encoding.ASCII);
        if (stream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("This file is not a supported WAV recording.");
        uint riff = reader.ReadUInt32(); if (riff + 8L > stream.Length || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("The WAV header is incomplete or invalid.");
        ushort channels = 0, block = 0, format = 0, bits = 0; uint rate = 0, bytes = 0, dataSize = 0;
        // Iterates over the chunks that lie within the declared RIFF size.
        while (stream.Position + 8 <= Math.Min(stream.Length, riff + 8L))
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(4)); uint size = reader.ReadUInt32(); long end = stream.Position + size;
            if (end > stream.Length || end > riff + 8L) throw new InvalidDataException("The WAV data is truncated.");
            if (id == "fmt ") { if (size < 16) throw new InvalidDataException("The WAV format header is incomplete."); format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadUInt32(); bytes = reader.ReadUInt32(); block = reader.ReadUInt16(); bits = reader.ReadUInt16();
                if (format == 0xfffe) { if (size < 40) throw new InvalidDataException("Invalid extended WAV format."); ushort extra = reader.ReadUInt16(); ushort valid = reader.ReadUInt16(); reader.ReadUInt32(); var subtype = new Guid(reader.ReadBytes(16)); if (extra < 22 || valid != 16 || subtype != new Guid("00000001-0000-0010-8000-00aa00389b71")) throw new InvalidDataException("Only PCM16 WAV is supported."); format = 1; } }
            // Only the first data chunk counts.
            if (id == "data" && dataSize == 0) dataSize = size;
            // Chunks are padded to an even length.
            stream.Position = end + (size & 1);
        }
        if (format != 1 || channels != 1 || bits != 16 || rate is not (44100 or 48000) || block != 2 || bytes != rate * 2) throw new InvalidDataException("Use a mono PCM16 WAV at 44.1 or 48 kHz.");
        // For example, 96000 data bytes at 48 kHz is one second.
        double seconds = dataSize / (double)bytes; if (dataSize % block != 0 || seconds <= 0 || seconds > 40) throw new InvalidDataException("The recording must be nonempty and no longer than 40 seconds.");
        return new((int)rate, seconds);
    }
}
