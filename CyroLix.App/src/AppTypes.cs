/*
 * Resolves a MIDI file to the path Windows reports for its open handle, strips the extended-length
 * prefix, and wraps that path in a file-drop data object for WPF drag-and-drop or clipboard use.
 * The MainWindow records hold note rows and selectable regions.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Specialized;

namespace CyroLix.App;

public partial class MainWindow : Window
{
    public sealed partial record NoteRow(
        int Index,
        string Name,
        double Start,
        double End,
        string Review);

    private sealed record RegionChoice(double Start, double End, string Label)
    {
        /// <summary>
        /// Anything that shows a choice as text shows only its label, not its bounds.
        /// </summary>
        public override string ToString() => Label;
    }
}

/// <summary>Service that opens a physical local MIDI file as shell-owned data.</summary>
public static class MidiFileDrop
{
    /// <summary>Resolves the path without trusting the pre-open path string.</summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW",
        SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        System.Text.StringBuilder path, uint size, uint flags);

    public static System.Windows.DataObject Create(string file)
    {
        // The path comes from this open handle, and FileMode.Open throws if the file is missing.
        using var handle = File.OpenHandle(file, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        var path = new System.Text.StringBuilder(512);
        uint needed = GetFinalPathNameByHandle(handle, path,
            (uint)path.Capacity, 0);
        // When the buffer is too small, the call returns the required size including the
        // terminating null, so the call is retried once with that capacity.
        if (needed >= path.Capacity)
        {
            path.EnsureCapacity(checked((int)needed + 1));
            needed = GetFinalPathNameByHandle(handle, path,
                (uint)path.Capacity, 0);
        }

        // Normalize the two documented final-path prefixes.  A UNC path must
        // remain \\server\share, and a DOS local device path remains
        // drive-letter form.
        static string NormalizeFinalPath(string resolved)
        {
            // For example, \\?\UNC\srv\share\a.mid becomes \\srv\share\a.mid, and \\?\C:\a.mid
            // becomes C:\a.mid.
            if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + resolved[8..];
            if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal))
                return resolved[4..];
            return resolved;
        }

        // Zero means the call failed. A size that still does not fit after the retry is also
        // rejected.
        if (needed == 0 || needed >= path.Capacity)
            throw new IOException(
                "Windows could not resolve the MIDI file location.",
                new Win32Exception(Marshal.GetLastWin32Error()));

        string final = NormalizeFinalPath(path.ToString());

        var data = new System.Windows.DataObject();
        data.SetFileDropList(new StringCollection { final });
        return data;
    }
}
