using Avalonia;

namespace CyroLix.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A restart as the Windows MIDI drag helper does only that and exits.
        if (WindowsMidiDragProcess.TryRunHelper(args, out int code)) return code;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
