using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CyroLix.Desktop;
using CyroLix.Engine;

[assembly: AvaloniaTestApplication(typeof(CyroLix.Desktop.Tests.Desktop))]

namespace CyroLix.Desktop.Tests;

/// <summary>
/// The program's own App and MainWindow on Avalonia's headless platform, with WAVs that
/// SynthRenderer renders from a note list.
/// </summary>
public static class Desktop
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Notes of 0.35 s every 0.45 s from 0.3 s on, then 0.3 s of silence.
    /// </summary>
    public static string Render(params int[] pitches)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("cyrolix-desktop-").FullName, "riff.wav");
        var notes = pitches.Select((pitch, i) => new PerformanceNote(pitch, .3 + i * .45, .65 + i * .45, [])).ToArray();
        SynthRenderer.Render(new PerformanceSequence(.6 + pitches.Length * .45, notes), path);
        return path;
    }

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// OpenAudioAsync is what the Open WAV picker and a command-line WAV lead to; it analyses at once.
    /// </summary>
    public static Task OpenAudioAsync(this MainWindow window, string path) =>
        (Task)typeof(MainWindow).GetMethod("OpenAudioAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [path])!;

    public static async Task<MainWindow> AnalysedAsync(params int[] pitches)
    {
        var window = Open();
        await window.OpenAudioAsync(Render(pitches));
        Dispatcher.UIThread.RunJobs();
        return window;
    }
}
