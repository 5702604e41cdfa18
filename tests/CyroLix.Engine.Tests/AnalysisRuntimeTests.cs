/*
 * Runs the Python pitch worker, found next to the test binaries, on a phrase rendered through the
 * synth and checks that the analysis recovers its notes and bend. It also checks that failures
 * surface as exceptions: a missing script or interpreter, cancellation of a running process, and
 * audio or output the worker can't use. Each test writes its files into its own temporary folder,
 * which Dispose deletes with everything in it.
 */
using System.Diagnostics;
using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

public sealed class AnalysisRuntimeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("cyrolix-runtime-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Records the stage of every progress report; it locks itself because reports may arrive on a
    /// thread other than the test's.
    /// </summary>
    private sealed class Stages : List<AnalysisStage>, IProgress<AnalysisProgress>
    {
        public void Report(AnalysisProgress value) { lock (this) Add(value.Stage); }
    }

    /// <summary>
    /// Resolves the interpreter and shipped script from the test output folder; a given script path
    /// replaces the shipped one.
    /// </summary>
    private static PythonPitchWorker Worker(string? script = null)
    {
        var (python, shipped) = AnalysisRuntime.Resolve(AppContext.BaseDirectory);
        return new(python, script ?? shipped);
    }

    private string File(string name, string text)
    {
        string path = Path.Combine(folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    private string RenderPhrase()
    {
        // E2, A2, D3 and G3 as quarter notes at 120 bpm, then A3 bent up a semitone, held and
        // returned.
        NoteMap map = new(3.4, [new(40, .1, .6, false), new(45, .6, 1.1, false), new(50, 1.1, 1.6, false),
            new(55, 1.6, 2.1, false), new(57, 2.1, 3.1, false)], [], [])
        { Bends = [new ProbableBend(4, 2.575, 1, 2.2, 2.45, 2.7, 2.9)] };
        string path = Path.Combine(folder, "phrase.wav");
        SynthRenderer.Render(PerformanceSequence.Create(map), path);
        return path;
    }

    [Fact]
    public async Task AnalyzesARenderedPhraseThroughTheShippedWorker()
    {
        Stages stages = [];
        NoteMap map = await new AudioAnalyzer(Worker()).AnalyzeAsync(RenderPhrase(), default, stages);

        Assert.Contains(AnalysisStage.EstimatingPitch, stages);
        Assert.Equal(3.4, map.DurationSeconds, 3);
        Assert.Equal([40, 45, 50, 55, 57], map.Notes.Select(n => n.Pitch));
        double[] starts = [.1, .6, 1.1, 1.6, 2.1];
        // Onsets may drift up to 50 ms either way from the rendered starts.
        for (int i = 0; i < starts.Length; i++) Assert.InRange(map.Notes[i].StartSeconds, starts[i] - .05, starts[i] + .05);
        ProbableBend bend = Assert.Single(map.Bends);
        Assert.Equal(4, bend.NoteIndex);
        Assert.InRange(bend.ExcursionSemitones, .8, 1.2);
    }

    [Fact]
    public async Task AMissingScriptOrInterpreterIsAMissingRuntime()
    {
        string wav = RenderPhrase();
        await Assert.ThrowsAsync<FileNotFoundException>(() => Worker(Path.Combine(folder, "missing.py")).AnalyzeAsync(wav));
        var (_, script) = AnalysisRuntime.Resolve(AppContext.BaseDirectory);
        await Assert.ThrowsAsync<FileNotFoundException>(() => new PythonPitchWorker(Path.Combine(folder, "no-python"), script).AnalyzeAsync(wav));
    }

    [Fact]
    public async Task CancellationStopsARunningWorker()
    {
        // The script only sleeps for 60 s, so the run can end early only through the cancellation
        // after 300 ms.
        string script = File("slow.py", "import time\ntime.sleep(60)\n"), wav = RenderPhrase();
        using CancellationTokenSource cancellation = new(TimeSpan.FromMilliseconds(300));
        Stopwatch watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new AudioAnalyzer(Worker(script)).AnalyzeAsync(wav, cancellation.Token));
        // Finishing well under 30 s shows the worker process is stopped rather than waited out.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task AFileTheWorkerCannotReadGivesItsMessage()
    {
        // Text that isn't audio makes the worker fail, and its message is carried in the
        // exception.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new AudioAnalyzer(Worker()).AnalyzeAsync(File("notes.wav", "not audio")));
        Assert.Contains("not a readable WAV", error.Message);
        // A worker that prints something other than features is refused as well.
        await Assert.ThrowsAsync<InvalidDataException>(() => Worker(File("chatty.py", "print('hello')\n")).AnalyzeAsync(File("x.wav", "")));
    }
}
