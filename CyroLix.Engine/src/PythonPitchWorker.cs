/*
 * Runs the worker script on one audio file as a child process, collects its standard output and
 * error in full, and turns stdout into features once the process exits with code 0. Cancellation
 * kills the process tree. A missing interpreter becomes FileNotFoundException, and a non-zero exit
 * or unreadable JSON becomes InvalidDataException, carrying stderr or a fallback message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace CyroLix.Engine;
/// <summary>
/// Runs the local Python worker on one WAV and reads the AudioFeatures JSON it prints.
/// </summary>
public sealed class PythonPitchWorker
{
    private readonly string pythonPath, scriptPath;
    public PythonPitchWorker(string pythonPath, string scriptPath) => (this.pythonPath, this.scriptPath) = (pythonPath, scriptPath);

    public async Task<AudioFeatures> AnalyzeAsync(string audioPath, CancellationToken cancellationToken = default, IProgress<AnalysisProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing script fails here, before any process starts.
        if (!File.Exists(scriptPath)) throw new FileNotFoundException("The analysis worker script is missing.", scriptPath);
        progress?.Report(new AnalysisProgress(AnalysisStage.EstimatingPitch));
        ProcessStartInfo start = new(pythonPath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add(scriptPath); start.ArgumentList.Add(audioPath);
        using Process process = new() { StartInfo = start };
        // Process.Start throws Win32Exception when the executable cannot be found or run.
        try { process.Start(); }
        catch (Win32Exception e) { throw new FileNotFoundException("The analysis interpreter was not found.", pythonPath, e); }
        // Both streams are read from the start, so the child cannot stall on a full pipe while
        // this waits for it to exit; the reads take no token, so they drain even on cancel.
        Task<string> output = process.StandardOutput.ReadToEndAsync(CancellationToken.None), error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // The worker is stopped with its children, so a cancelled analysis leaves nothing running.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        string json = await output.ConfigureAwait(false), message = (await error.ConfigureAwait(false)).Trim();
        if (process.ExitCode != 0) throw new InvalidDataException(message.Length > 0 ? message : $"The analysis worker stopped with exit code {process.ExitCode}.");
        try { return JsonSerializer.Deserialize<AudioFeatures>(json) ?? throw new InvalidDataException("The analysis worker returned no features."); }
        catch (JsonException e) { throw new InvalidDataException("The analysis worker returned unreadable features.", e); }
    }
}
