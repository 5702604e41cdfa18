// Stand-in for the MiniAudioEx audio library, which no package registry here serves. It opens no
// audio device and makes no sound: a clip reads only its WAV header for its length, and a source's
// position is moved by the context's clock while it plays, stopping at the end or wrapping inside
// a loop span. Only the members that CyroLix.Desktop's AudioPlayback calls are here.
namespace MiniAudioExNET
{
    /// <summary>
    /// The output clock every source is timed against.
    /// </summary>
    public static class AudioContext
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static double Time => clock.Elapsed.TotalSeconds;
    }
}

namespace MiniAudioEx.Core.StandardAPI
{
    using MiniAudioExNET;

    public sealed class AudioClip
    {
        /// <summary>
        /// Length in seconds: the data chunk's frames over the sample rate.
        /// </summary>
        public double Length { get; }
        public AudioClip(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file.");
            int blockAlign = 0, sampleRate = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string id = new(reader.ReadChars(4)); uint size = reader.ReadUInt32();
                long next = reader.BaseStream.Position + size + (size & 1);
                if (id == "fmt ") { reader.ReadInt16(); reader.ReadInt16(); sampleRate = reader.ReadInt32(); reader.ReadInt32(); blockAlign = reader.ReadInt16(); }
                else if (id == "data" && sampleRate > 0 && blockAlign > 0) { Length = (double)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position) / blockAlign / sampleRate; return; }
                reader.BaseStream.Position = next;
            }
            throw new InvalidDataException("The WAV has no audio data.");
        }
    }

    public sealed class AudioSource : IDisposable
    {
        AudioClip? clip;
        double cursor, startedAt;
        bool playing;

        /// <summary>
        /// With LoopEnd above LoopStart, playback past LoopEnd wraps back to LoopStart.
        /// </summary>
        public double LoopStart { get; set; }
        public double LoopEnd { get; set; }
        public bool IsPlaying { get { Advance(); return playing; } }
        public double Cursor
        {
            get { Advance(); return cursor; }
            set { cursor = Math.Max(0, Math.Min(value, clip?.Length ?? value)); startedAt = AudioContext.Time; }
        }

        public void Play(AudioClip clip)
        {
            this.clip = clip;
            startedAt = AudioContext.Time;
            playing = true;
        }

        /// <summary>
        /// Pauses; the cursor stays where playback was.
        /// </summary>
        public void Stop() { Advance(); playing = false; }

        public void Dispose() { playing = false; clip = null; }

        void Advance()
        {
            if (!playing || clip is null) return;
            double now = AudioContext.Time, position = cursor + now - startedAt;
            startedAt = now;
            if (LoopEnd > LoopStart && cursor < LoopEnd && position >= LoopEnd)
                position = LoopStart + (position - LoopStart) % (LoopEnd - LoopStart);
            else if (position >= clip.Length) { position = clip.Length; playing = false; }
            cursor = position;
        }
    }
}
