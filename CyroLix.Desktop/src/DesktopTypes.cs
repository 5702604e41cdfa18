/*
 * Holds the desktop app's small types: records for a grid proposal, a notes-table row and a region
 * choice, a path resolver for a staged file, the COM declaration of OLE's drag source, and a modal
 * prompt built in code. Both prompt variants build their window through the shared Create. They
 * close it with a result: the clicked button's text, or true or false for the numeric form.
 */
namespace CyroLix.Desktop;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Layout;
using CyroLix.Engine;

/// <summary>
/// A detected grid with every input it came from, so a later change can be told apart.
/// </summary>
internal sealed record GridProposal(string DocumentId, NoteMap Map, double End, MusicalGrid Manual, bool FixedBpm, MusicalGrid Fit);

public sealed record NoteRow(int Index, string Name, double Start, double End, string Review);

internal sealed record RegionChoice(double Start, double End, string Label)
{
    /// <summary>
    /// Controls that show an item through ToString display only the label, not the start and end.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The staged file's final location, read back after opening it, with links resolved.
/// </summary>
internal static class MidiDragPath
{
    internal static string Resolve(string path)
    {
        // The file is opened first with read sharing, so a missing or unreadable file throws
        // before any path is returned. The handle is closed when the method returns.
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // ResolveLinkTarget(true) follows a chain of links to the final target. For a plain file
        // it returns null, and the full path is used instead.
        return new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(path);
    }
}

/// <summary>
/// OLE's IDropSource.
/// </summary>
[ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWindowsMidiDropSource
{
    /// <summary>
    /// PreserveSig keeps the HRESULT as the return value instead of turning it into an exception.
    /// The method order matches the COM vtable and must stay as it is.
    /// </summary>
    [PreserveSig] int QueryContinueDrag([MarshalAs(UnmanagedType.Bool)] bool escape, int keys);
    [PreserveSig] int GiveFeedback(int effect);
}

/// <summary>
/// A modal question: Show returns the clicked button's text, Numbers the entered values; closing
/// the window gives null.
/// </summary>
internal static class PromptDialog
{
    public static Task<string?> Show(Window owner, string title, string message, params string[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = Create(title, new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, row);
        foreach (var text in buttons)
        {
            var button = new Button { Content = text };
            // Each button closes the dialog with its own text, which becomes the result of Show.
            button.Click += (_, _) => dialog.Close(text);
            row.Children.Add(button);
        }
        return dialog.ShowDialog<string?>(owner);
    }

    public static async Task<double[]?> Numbers(Window owner, string title, params (string Label, double Value)[] fields)
    {
        // Values are shown in invariant culture with up to six decimals. For example, 120.5 stays
        // 120.5 and one third shows 0.333333.
        var boxes = fields.Select(f => new TextBox { Text = f.Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) }).ToArray();
        var form = new StackPanel { Spacing = 4 };
        for (int i = 0; i < fields.Length; i++) { form.Children.Add(new TextBlock { Text = fields[i].Label }); form.Children.Add(boxes[i]); }
        var ok = new Button { Content = "OK", IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var dialog = Create(title, form, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        // The OK handler fills this array in place while parsing, so the array returned after OK
        // holds the values just parsed.
        double[] values = new double[fields.Length];
        // OK closes only when every field holds a number.
        ok.Click += (_, _) => { if (boxes.Select((box, i) => MainWindow.TryParseNumber(box.Text ?? "", out values[i])).All(parsed => parsed)) dialog.Close(true); };
        cancel.Click += (_, _) => dialog.Close(false);
        // Closing the window without a result gives false from ShowDialog<bool>, just like Cancel,
        // so both return null.
        return await dialog.ShowDialog<bool>(owner) ? values : null;
    }

    /// <summary>
    /// Each dialog is 420 px wide, fits its height to the content, cannot be resized, is centred on
    /// its owner and stays out of the taskbar. The content sits above the action row.
    /// </summary>
    static Window Create(string title, Control content, Control actions) => new()
    {
        Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 14, Children = { content, actions } }
    };
}
