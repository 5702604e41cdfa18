/*
 * Handles the main window's own events: it clears held-key flags when focus leaves, refreshes the
 * document view when the preview changes, adds Ctrl+left-click note selection to the grid, updates
 * the stage label and playback on each timer tick, and opens a file named on the command line.
 * Closing takes two passes. The first pass cancels the close and works through the prompts. Only
 * after confirmation does it set closeApproved and call Close again, and that second pass releases
 * the resources.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using CyroLix.Engine;

namespace CyroLix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Both held flags are reset because the window gets no key-up for keys released while another
    /// window has focus.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e) => spaceHeld = annotationEnterHeld = false;

    /// <summary>
    /// Invariant culture is tried first, so "1.5" parses under any culture; the current culture is
    /// the fallback, for example "1,5" where a comma is the decimal separator.
    /// </summary>
    internal static bool TryParseNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

    private void OnProposalPreviewChanged(object? sender, RoutedEventArgs e) { if (!refreshingDocument && proposal is not null) RefreshDocumentView(); }

    private void OnNotesGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Source is not Control source) return;
        // The event source may be a child inside a cell, so the nearest DataGridRow ancestor is
        // searched.
        var row = source as DataGridRow ?? source.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
        if (row?.DataContext is not NoteRow note || !e.GetCurrentPoint(NotesGrid).Properties.IsLeftButtonPressed) return;
        SelectNote(note.Index, e.KeyModifiers, true);
        e.Handled = true;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (operation is not null) StageLabel.Text = $"{stageName} · {analysisWatch.Elapsed.TotalSeconds:0.0}s elapsed";
        RefreshPlayback();
    }

    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closeApproved) { closing = true; operation?.Cancel(); timer.Stop(); playback?.Dispose(); DeleteSynth(); prepared?.Dispose(); return; }
        e.Cancel = true;
        // Each call to Close raises Closing again, so this flag stops a second prompt from opening
        // while one is showing.
        if (closePromptOpen) return;
        closePromptOpen = true;
        try
        {
            if (synthBusy)
            {
                if (await PromptDialog.Show(this, "Operation running", "Cancel synth preparation and close?", "Close","Cancel") != "Close") return;
                synthCancellation?.Cancel();
                // After cancelling, waits for the pending audio refresh before the remaining
                // checks.
                await AudioRefresh;
            }
            if (midiDragBusy) return;
            if (operation is not null && await PromptDialog.Show(this, "Operation running", "Cancel the active operation and close?", "Close","Cancel") != "Close") return;
            if (documentBusy) { StatusLabel.Text = "Wait for the document operation to finish before closing."; return; }
            if (await ConfirmReplacementAsync()) { closeApproved = true; Close(); }
        }
        finally { closePromptOpen = false; }
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // Skip(1) drops the executable path, and the first argument ending in .wav or .zaltarix
        // (case-insensitive) is chosen.
        var path = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(p => p.EndsWith(".wav",StringComparison.OrdinalIgnoreCase)||p.EndsWith(".zaltarix",StringComparison.OrdinalIgnoreCase));
        if (path is not null) { if (path.EndsWith(".zaltarix",StringComparison.OrdinalIgnoreCase)) await OpenDocumentAsync(path); else await OpenAudioAsync(path); }
    }

    private bool IsSelectedAnnotation(TimeAnnotation annotation) => annotation.Id == AnnotationView.SelectedId;
}
