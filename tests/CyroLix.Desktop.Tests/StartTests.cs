/*
 * Checks that an analysed three-pitch riff shows its file name, waveform samples, the same three
 * notes in the map and waveform views, and a status line that starts with the note count.
 */
using Avalonia.Headless.XUnit;

namespace CyroLix.Desktop.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task OpeningAWavShowsItsWaveformAndAnalysedNotes()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        Assert.Equal("riff.wav", window.FileLabel.Text);
        Assert.NotEmpty(window.WaveView.Samples);
        Assert.Equal([52, 57, 64], window.MapView.Map!.Notes.Select(n => n.Pitch));
        Assert.Equal(3, window.WaveView.Notes.Length);
        Assert.StartsWith("3 notes · ", window.StatusLabel.Text);
    }
}
