namespace CyroLix.Engine;
/// <summary>
/// Finds the analysis runtime copied beside the program: runtime/pitch_worker.py with its
/// config.json, run by runtime/python when one is laid there, else by python3 from PATH.
/// </summary>
public static class AnalysisRuntime
{
    public static (string PythonPath, string ScriptPath) Resolve(string baseDirectory)
    {
        string root = Path.Combine(baseDirectory, "runtime");
        string local = OperatingSystem.IsWindows() ? Path.Combine(root, "python", "python.exe") : Path.Combine(root, "python", "bin", "python3");
        return (File.Exists(local) ? local : OperatingSystem.IsWindows() ? "python" : "python3", Path.Combine(root, "pitch_worker.py"));
    }

    /// <summary>
    /// Keeps the interpreter's bytecode cache out of the program folder, which may be read-only.
    /// </summary>
    public static void ConfigureCache() =>
        Environment.SetEnvironmentVariable("PYTHONPYCACHEPREFIX", Path.Combine(Path.GetTempPath(), "CyroLix", "pycache"));
}
