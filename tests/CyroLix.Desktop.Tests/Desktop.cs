using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CyroLix.Desktop;
using CyroLix.Engine;

[assembly: AvaloniaTestApplication(typeof(CyroLix.Desktop.Tests.Desktop))]

namespace CyroLix.Desktop.Tests;

/// <summary>
/// The program's own App and MainWindow on Avalonia's headless platform, with WAVs that
/// SynthRenderer renders from a note list, and the user's clicks, keys and dialog answers.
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

    public static async Task Until(Func<bool> condition, double seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The window did not reach the expected state.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(15);
        }
    }

    public static Task Wait(double seconds) => Until(() => false, seconds).ContinueWith(_ => { });

    public static int[] Pitches(this MainWindow window) => window.MapView.Map!.Notes.Select(n => n.Pitch).ToArray();

    /// <summary>
    /// A click on an enabled button, found by its text when it has no name.
    /// </summary>
    public static void Click(this Control root, string text) => Click(root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text));

    public static void Click(Button button)
    {
        Assert.True(button.IsEffectivelyEnabled, $"{button.Content} is disabled.");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Waits for the window's prompt, fills its number fields and presses one of its buttons.
    /// </summary>
    public static async Task Answer(this MainWindow window, string button, params string[] values)
    {
        await Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[^1];
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToArray();
        for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        dialog.Click(button);
        await Until(() => !dialog.IsVisible);
    }

    public static void Key(this MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The window point over the map at a time and MIDI pitch.
    /// </summary>
    public static Point MapPoint(this MainWindow window, double seconds, double pitch)
    {
        var map = window.MapView; var viewport = map.Viewport;
        return map.TranslatePoint(new Point(56 + (seconds - viewport.Start) / viewport.Span * (map.Bounds.Width - 72), map.PitchY(pitch)), window)!.Value;
    }

    public static void MouseClick(this MainWindow window, Point point, MouseButton button = MouseButton.Left, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.MouseDown(point, button, modifiers);
        window.MouseUp(point, button, modifiers);
        Dispatcher.UIThread.RunJobs();
    }
}
