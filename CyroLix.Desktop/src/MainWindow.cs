/*
 * Holds the state fields of the main window and its WAV opening flow. The Open button runs a file
 * picker, takes the first chosen file's local path and passes it to OpenAudioAsync. The
 * openingDialog flag marks the time the picker is up, and closing is checked after each await so
 * no status text or load follows once the window begins to close.
 */
using System.Diagnostics;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyroLix.Engine;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    private KeyboardShortcutsWindow? shortcuts;
    private PreparedWav? prepared;
    private IAudioPlayback? playback;
    private CancellationTokenSource? operation;
    private readonly DispatcherTimer timer;
    private readonly Stopwatch analysisWatch = new();
    private string stageName = "Ready";
    private bool closing;
    private bool openingDialog;
    private bool spaceHeld;
    private double playbackStart;
    private bool documentBusy;
    private bool restoringDocument;
    private bool closeApproved;
    private bool closePromptOpen;
    private string? originalAudioHash;
    private bool refreshingDocument;
    private decimal? editPitch;
    private decimal? editStart;
    private decimal? editEnd;
    private decimal? bendHeight;
    private bool annotationEnterHeld;
    private GridProposal? gridProposal;
    private string? gridRangeDocumentId;
    private bool gridLoopPlaying;
    private bool updatingGuitar;
    private double expandedGuitarHeight;
    private bool exportUpdating;
    private PointerPressedEventArgs? midiDragPress;
    private Point midiDragOrigin;
    private bool midiPointerDown;
    private CancellationTokenSource? midiDragCancellation;
    private ReanalysisProposal? proposal;
    private NoteMap? regionSource;
    private (double Start, double End)? pointerRange;
    private readonly DispatcherTimer proposalPulseTimer;
    private int proposalPulseStep;
    private bool synthBusy;
    private bool changingPlaybackMode;
    private bool midiDragBusy;
    private bool spaceReturn;
    private bool transportWasPlaying;
    private CancellationTokenSource? synthCancellation;
    private string? synthPath;
    private NoteMap? synthMap;
    private readonly TimelineViewport viewport;
    private bool workspaceUpdating;
    private double? segmentEnd;
    private NoteRow[] noteRows = [];
    private HashSet<int> selectedNoteIndexes = [];
    private int primarySelectedNote = -1;

    /// <summary>
    /// Routed event handlers return void, so this handler is async void and awaits the
    /// Task-returning flow.
    /// </summary>
    private async void Open_Click(object? sender, RoutedEventArgs e) => await ChooseWavAsync();
    private async Task ChooseWavAsync()
    {
        // Unless DocumentIdle holds, no picker opens and nothing changes.
        if (!DocumentIdle) return;
        // Set before the await and cleared in finally, so the flag resets even when the picker
        // throws.
        openingDialog = true;
        string? path = null;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open a guitar WAV",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("WAV recordings") { Patterns = ["*.wav"] }],
            });
            // A cancelled picker gives an empty list, and a file with no local path gives null
            // from TryGetLocalPath; either way path stays null and no load starts.
            path = files.FirstOrDefault()?.TryGetLocalPath();
        }
        catch (Exception)
        {
            // After closing is set, the failure is dropped silently rather than written to the
            // label.
            if (!closing) StatusLabel.Text = "The WAV picker could not be opened. Try again.";
        }
        finally { openingDialog = false; }
        // Checked again after the awaited picker, since closing may have been set while the dialog
        // was open.
        if (!closing && path is not null) await OpenAudioAsync(path);
    }
}
