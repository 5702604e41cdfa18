/*
 * Wraps one audio file behind an interface, so callers open it through the factory and then drive
 * play, pause, seek and a loop range. Positions and lengths are the MiniAudioEx source cursor and
 * clip length, and Seek takes seconds.
 */
namespace CyroLix.Desktop;
using MiniAudioEx.Core.StandardAPI;

public interface IAudioPlayback : IDisposable
{
    bool IsPlaying { get; }
    double Position { get; }
    double Duration { get; }
    /// <summary>
    /// Returns the position playback starts from; at the end it starts again from 0.
    /// </summary>
    double Play();
    void Pause();
    void Seek(double seconds);
    void PlayLoop(double start, double end);
    void ClearLoop();
}

public static class AudioPlaybackFactory
{
    public static IAudioPlayback Open(string path) => new AudioPlayback(path);
}

/// <summary>
/// Plays one WAV file through MiniAudioEx.
/// </summary>
internal sealed class AudioPlayback(string path) : IAudioPlayback
{
    readonly AudioClip clip = new(path);
    readonly AudioSource source = new();
    public bool IsPlaying => source.IsPlaying;
    public double Position => source.Cursor;
    public double Duration => clip.Length;
    public double Play()
    {
        // Once the cursor has reached the clip length, the next Play restarts from 0. For example,
        // at 12.0 of a 12.0 s clip it returns 0.
        double start = Position >= Duration ? 0 : Position;
        source.Play(clip); source.Cursor = start;
        return start;
    }
    public void Pause() => source.Stop();
    public void Seek(double seconds) => source.Cursor = seconds;
    /// <summary>
    /// The loop bounds are set before playing, and the cursor is moved to the loop start so
    /// playback begins inside the range.
    /// </summary>
    public void PlayLoop(double start, double end) { source.LoopStart = start; source.LoopEnd = end; source.Play(clip); source.Cursor = start; }
    /// <summary>
    /// Setting both bounds to 0 is how the loop is cleared.
    /// </summary>
    public void ClearLoop() => source.LoopStart = source.LoopEnd = 0;
    public void Dispose() => source.Dispose();
}
