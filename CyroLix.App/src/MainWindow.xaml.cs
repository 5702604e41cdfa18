/*
 * Holds the state of one open analysis and runs the commands that open, analyse, save, close and
 * annotate it. That state is the document, its saved path, the original WAV path, dirty and busy
 * flags, and cancellation sources for WAV opening, analysis and synthesis. Commands check these
 * flags first, so that one document operation runs at a time. Opening a WAV prepares it and runs
 * the Python-backed analyzer, with staged progress refreshed by a 30 ms timer, then creates a new
 * document and marks it dirty. Opening a saved analysis loads it and checks its WAV against the
 * stored hash. Replacing or closing asks first about a pending proposal and unsaved changes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CyroLix.Engine;
using Microsoft.Win32;

namespace CyroLix.App;

public partial class MainWindow
{
    /// <summary>
    /// The open analysis, or null when none is open; CanAnnotate, Save and most button states test
    /// it.
    /// </summary>
    private AnalysisDocument? document;
    /// <summary>
    /// Null until the analysis is saved or opened from a file; plain Save writes here, and the
    /// caption prefers this name over the WAV's.
    /// </summary>
    private string? documentPath;
    /// <summary>
    /// Path of the recording the analysis belongs to; Save refuses to write over it and Analyze
    /// reads it afresh.
    /// </summary>
    private string? originalWavPath;
    private string? originalAudioHash;
    /// <summary>
    /// Set by MarkDocumentDirty and cleared after a successful save; it adds the " *" to the title
    /// and triggers the save prompt before replacing or closing.
    /// </summary>
    private bool documentDirty;
    /// <summary>
    /// True while an analysis file is saved or opened; it blocks other document commands and makes
    /// the close prompt wait.
    /// </summary>
    private bool documentBusy;
    /// <summary>
    /// While true, MarkDocumentDirty ignores changes, so applying a loaded document does not count
    /// as an edit.
    /// </summary>
    private bool restoringDocument;
    /// <summary>
    /// False on the first closing pass, which only asks; set once everything is approved, so the
    /// second pass releases resources.
    /// </summary>
    private bool closeApproved;
    private bool changingLayers;
    private double editStart;
    private bool changingPlayback;
    private bool synthBusy;
    private string? synthPath;
    private NoteMap? synthMap;
    private CancellationTokenSource? synthCancellation;
    private Point? midiDragStart;
    private bool pitchManual;
    private bool resettingGrid;
    private Window? shortcutsWindow;
    private bool zoomDragging;
    private bool zoomPending;
    private string? audioPath;
    private PreparedWav? prepared;
    /// <summary>
    /// Non-null only while PreparedWav.Open runs in OpenAudioAsync; it is then replaced by
    /// analysisCancellation, and the null test marks the step as running.
    /// </summary>
    private CancellationTokenSource? openCancellation;
    private WavInfo? info;
    private NoteMap? map;
    /// <summary>
    /// Non-null only while an analysis runs; the progress callback also compares against it to drop
    /// reports from a replaced run.
    /// </summary>
    private CancellationTokenSource? analysisCancellation;
    /// <summary>
    /// Latest stage report; while it is non-null, Tick refreshes the stage label on each tick.
    /// </summary>
    private AnalysisProgress? analysisStage;
    private bool playing;
    private bool mediaReady;
    private bool closing;
    /// <summary>
    /// End of the range or note being played; Tick pauses once the player reaches it.
    /// </summary>
    private double? segmentEnd;
    private double playbackStartSeconds;
    private bool spaceReturnOnStop;
    private ProbableBend? workingBend;
    private ReanalysisProposal? reanalysisProposal;
    private bool changingReanalysis;
    private double reanalysisStart;
    private NoteMap? regionSource;
    private (double, double, double, double)? cursorScope;
    /// <summary>
    /// Set true only after the constructor has wired every control and handler.
    /// </summary>
    private bool uiReady;
    private System.Windows.Media.MediaPlayer media = new();
    private MusicalGrid musicalGrid = new();
    private readonly List<EditState> undoEdits = [], redoEdits = [];
    /// <summary>
    /// Length in seconds saved with the view as NewNoteDurationSeconds.
    /// </summary>
    private double newNoteDuration = .25;
    private double reanalysisEnd;
    /// <summary>The pending pitch, start, end and split time that edit commands read; FillEditFields sets them from the selected note.</summary>
    private int editPitch = 60;
    private double editEnd, editSplitTime;
    /// <summary>
    /// zoomFrameWatch starts at construction; Tick compares its elapsed time against 50 ms before
    /// flushing a pending zoom.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch analysisWatch = new(), zoomFrameWatch = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// The configuration calls run after InitializeComponent because they attach to named controls,
    /// and the map, wave and ruler views are linked before any handler can fire.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ConfigureAnnotations(); ConfigureDocumentCommands(); ConfigureExpression(); ConfigureMapContextMenu(); ConfigureReanalysisRangeGestures();
        Rulers.Map = MapView; Rulers.PitchScroll = PitchScroll;
        MapView.NoteSelected += SelectNote; WaveView.NoteSelected += SelectNote; MapView.SeekRequested += Seek; WaveView.SeekRequested += Seek;
        MapView.CreateRequested += CreateNoteAt; MapView.DeleteRequested += DeleteNoteAt; MapView.BoundaryResizeRequested += ResizeNoteBoundary;
        // While the zoom thumb is dragged, Zoom_Changed only flags a resize; the tick flushes it at
        // most every 50 ms and the release flushes the last one.
        ZoomSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => zoomDragging = true));
        ZoomSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { zoomDragging = false; FlushZoom(); }));
        // This DispatcherTimer constructor starts the timer at once; the callback runs on the UI
        // thread every 30 ms for the window's lifetime.
        new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Normal, (_, _) => Tick(), Dispatcher);
        // Keys are taken on the tunnelling pass, before the table and the scrollers use arrows and Home.
        PreviewKeyDown += Window_KeyDown; Closing += Window_Closing;
        uiReady = true;
        // uiReady is already true here, so the reset calls run their full UI updates.
        ResetGrid(); ResetEditing(); UpdateButtons(); UpdateDocumentCaption();
    }

    /// <summary>
    /// Order matters: zoom and progress are refreshed even while closing or without media, and only
    /// playback and cursor work needs a ready player.
    /// </summary>
    private void Tick()
    {
        if (zoomPending && zoomFrameWatch.ElapsedMilliseconds >= 50) FlushZoom();
        if (analysisStage is not null) UpdateAnalysisProgress();
        if (closing || !mediaReady) return;
        // Range and note playback stop at segmentEnd.
        if (playing && segmentEnd is { } end && media.Position.TotalSeconds >= end) { Pause(); Seek(end); }
        UpdateCursor();
    }

    /// <summary>
    /// The first pass cancels the close and asks about running work and unsaved changes; once
    /// approved it closes again, and that second pass releases the player, synth file and audio.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Second pass: closing is set first so progress callbacks and catch blocks stop touching
        // the UI, then work is cancelled and the player, synth file and prepared audio are
        // released.
        if (closeApproved) { closing = true; analysisCancellation?.Cancel(); openCancellation?.Cancel(); synthCancellation?.Cancel(); media.Close(); DeleteSynth(); prepared?.Dispose(); return; }
        // Every first pass cancels the close, because the questions below await and the event
        // cannot wait for them.
        e.Cancel = true;
        if (documentBusy) { ShowStatus("Wait for the document operation to finish before closing.", true); return; }
        // Asks only when an open, analysis or synth source exists; declining keeps the window open
        // with nothing cancelled.
        if ((analysisCancellation ?? openCancellation ?? synthCancellation) is not null && MessageBox.Show(this, "Cancel the running operation and close?", "Operation running", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Once approved, the running work is cancelled and allowed to end, so Save in the next
        // prompt can run.
        analysisCancellation?.Cancel(); openCancellation?.Cancel(); synthCancellation?.Cancel();
        while ((analysisCancellation ?? openCancellation ?? synthCancellation) is not null || synthBusy) await Task.Delay(50);
        // If the proposal or save prompt is declined, or the save fails, closeApproved stays false
        // and the window remains open.
        if (!await ConfirmDocumentReplacementAsync()) return;
        closeApproved = true;
        // Close is queued rather than called, so it runs once this handler has returned, as a
        // fresh Closing pass.
        _ = Dispatcher.BeginInvoke(Close);
    }
    /// <summary>
    /// Annotations are editable only with a document open, no pending reanalysis proposal, and no
    /// save, open, analysis or synth running.
    /// </summary>
    private bool CanAnnotate => reanalysisProposal is null && document is not null && !documentBusy && analysisCancellation is null && openCancellation is null && !synthBusy;

    private void ConfigureAnnotations()
    {
        AnnotationView.CreateRequested += CreateAnnotationAt;
        AnnotationView.SelectionRequested += SelectAnnotation;
        AnnotationView.EditRequested +=EditAnnotationTitle;
        AnnotationView.ChangeRequested += CommitAnnotations;
    }
    private void RefreshAnnotations()
    {
        // Zero when no audio info is loaded.
        AnnotationView.Duration = info?.DurationSeconds ?? 0;
        AnnotationView.Items = document?.Annotations ?? [];
        AnnotationView.CanEdit = CanAnnotate;
        AnnotationPanel.IsEnabled = CanAnnotate;
        AnnotationView.InvalidateVisual();
        FillAnnotationFields();
    }
    private void FillAnnotationFields()
    {
        // When SelectedId matches nothing, item is null and both fields and the buttons are
        // cleared.
        var item = document?.Annotations.FirstOrDefault(x => x.Id == AnnotationView.SelectedId);
        AnnotationTitle.Text = item?.Title ?? "";
        AnnotationDescription.Text = item?.Description ?? "";
        AnnotationApply.IsEnabled = AnnotationDelete.IsEnabled = item is not null && CanAnnotate;
    }
    private void SelectAnnotation(string id)
    {
        AnnotationView.SelectedId = id;
        FillAnnotationFields();
    }
    private void EditAnnotationTitle(string id)
    {
        SelectAnnotation(id);
        // Opens the tools pane through its own click handler when it is hidden, so the title box
        // is reachable.
        if (ToolsPane.Visibility != Visibility.Visible)
        {
            Tools_Click(this, new RoutedEventArgs());
        }
        AnnotationPanel.IsExpanded = true;
        AnnotationPanel.BringIntoView();
        AnnotationTitle.Focus();
        AnnotationTitle.SelectAll();
    }
    private void CreateAnnotationAt(double start)
    {
        if (!CanAnnotate)
        {
            return;
        }
        try
        {
            // Create returns the whole annotation list including the new item; it can reject the
            // start time with InvalidDataException.
            var items = AnnotationEditor.Create(document!.Annotations, start, document.Audio.DurationSeconds);
            // The new id is found as the only one missing from the old list; Single requires
            // exactly one such item.
            var id = items.Single(a => !document.Annotations.Any(old => old.Id == a.Id)).Id;
            AnnotationView.SelectedId = id;
            // CommitAnnotations is async void, so this returns at its first await and the title
            // box is focused while the edit is still being published.
            CommitAnnotations(items);
            EditAnnotationTitle(id);
        }
        catch (InvalidDataException e)
        {
            ShowStatus(e.Message, true);
        }
    }
    /// <summary>
    /// Validates the full list against the audio duration, then publishes the current edit state
    /// with only the annotations replaced; a rejected list leaves the document as it was.
    /// </summary>
    private async void CommitAnnotations(TimeAnnotation[] items)
    {
        if (!CanAnnotate)
        {
            return;
        }
        try
        {
            AnnotationEditor.Validate(items, document!.Audio.DurationSeconds);
            await PublishEditAsync(CurrentEdit with { Annotations = items }, "Annotation updated.", true);
        }
        catch (InvalidDataException e)
        {
            ShowStatus("Annotation rejected. " + e.Message, true);
        }
    }
    private void AnnotationApply_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAnnotate)
        {
            return;
        }
        try
        {
            var old = document!.Annotations.FirstOrDefault(x => x.Id == AnnotationView.SelectedId);
            if (old is null)
            {
                return;
            }
            // The title is trimmed but the description is kept verbatim; Update checks the edited
            // item against the list and duration.
            CommitAnnotations(AnnotationEditor.Update(document.Annotations, old with { Title = AnnotationTitle.Text.Trim(), Description = AnnotationDescription.Text }, document.Audio.DurationSeconds));
        }
        catch (InvalidDataException ex)
        {
            ShowStatus("Annotation rejected. " + ex.Message, true);
        }
    }
    private void AnnotationText_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is TextBox box && ApplyAnnotationTextShortcut(box, e.Key, Keyboard.Modifiers, e.IsRepeat))
        {
            e.Handled = true;
        }
    }
    /// <summary>
    /// Rules: Ctrl+Enter applies in either box, and plain Enter applies only in the title; other
    /// modifiers and plain Enter in the description return false so the box handles the key.
    /// Example: Shift+Enter in the title returns false. Repeated key presses are still consumed but
    /// apply only once.
    /// </summary>
    private bool ApplyAnnotationTextShortcut(TextBox box, System.Windows.Input.Key key,
        System.Windows.Input.ModifierKeys modifiers, bool repeat)
    {
        if (key != System.Windows.Input.Key.Enter || (box != AnnotationTitle && box != AnnotationDescription))
        {
            return false;
        }
        if (modifiers != System.Windows.Input.ModifierKeys.Control &&
            (box != AnnotationTitle || modifiers != System.Windows.Input.ModifierKeys.None))
        {
            return false;
        }
        if (!repeat)
        {
            AnnotationApply_Click(box, new RoutedEventArgs());
        }
        return true;
    }
    private void AnnotationDelete_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no annotation is selected or the selected id is no longer in the list.
        if (!CanAnnotate || document!.Annotations.All(a => a.Id != AnnotationView.SelectedId))
        {
            return;
        }
        CommitAnnotations(document.Annotations.Where(a => a.Id != AnnotationView.SelectedId).ToArray());
    }
    /// <summary>
    /// Stricter than the idle test in UpdateDocumentCaption: it also waits for bend, boundary,
    /// annotation and reanalysis-range drags to finish.
    /// </summary>
    private bool DocumentCommandIdle =>
        !documentBusy && analysisCancellation is null && openCancellation is null && !synthBusy &&
        !MapView.IsBendDragging && !MapView.IsBoundaryDragging && !AnnotationView.IsDragging &&
        !ReanalysisRangeDragging;
    private void ConfigureDocumentCommands()
    {
        // CanExecute is requeried after state changes through InvalidateRequerySuggested in
        // UpdateDocumentCaption.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save,
            async (_, _) => await SaveDocumentAsync(false),
            (_, e) => e.CanExecute = DocumentCommandIdle && document is not null));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Open,
            OpenAny_Click,
            (_, e) => e.CanExecute = DocumentCommandIdle));
        // Ctrl+S and Ctrl+O route through the bindings above, so they obey the same idle checks.
        InputBindings.Add(new KeyBinding(ApplicationCommands.Save,
            System.Windows.Input.Key.S, System.Windows.Input.ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(ApplicationCommands.Open,
            System.Windows.Input.Key.O, System.Windows.Input.ModifierKeys.Control));
    }
    /// <summary>
    /// Only the extension decides the path: ".wav" in any case opens audio, and every other chosen
    /// file is treated as a saved analysis.
    /// </summary>
    private async void OpenAny_Click(object sender, RoutedEventArgs e)
    {
        if (!DocumentCommandIdle)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = "CYROLIX files (*.zaltarix;*.wav)|*.zaltarix;*.wav|" +
                     "Analysis (*.zaltarix)|*.zaltarix|WAV recording (*.wav)|*.wav",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        if (Path.GetExtension(dialog.FileName)
            .Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            await OpenAudioAsync(dialog.FileName);
        }
        else
        {
            await OpenDocumentAsync(dialog.FileName);
        }
    }
    /// <summary>
    /// Uses three version components, for example "1.2.3"; the constant is used only when the
    /// assembly has no version.
    /// </summary>
    private string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.5.0";
    private void MarkDocumentDirty()
    {
        if (restoringDocument || document is null)
        {
            return;
        }
        documentDirty = true;
        UpdateDocumentCaption();
    }
    /// <summary>
    /// The null checks let this run before the named elements exist.
    /// </summary>
    private void UpdateDocumentCaption()
    {
        if (WaveView is not null)
        {
            WaveView.OriginalAudioPath = originalWavPath;
        }
        // The saved analysis name wins; before the first save the WAV name is shown, and with
        // neither path the caption has no name part.
        var name = documentPath is null ? Path.GetFileName(originalWavPath) : Path.GetFileName(documentPath);
        // Example: "CYROLIX — v1.2.3 — take.wav *" for an unsaved, edited analysis; the " *"
        // appears only together with a name.
        Title = "CYROLIX — v" + AppVersion + (string.IsNullOrEmpty(name) ? "" : " — " + name +
            (documentDirty ? " *" : ""));
        if (SaveAnalysisButton is null)
        {
            return;
        }
        CopyAnalysisPathButton.Visibility = string.IsNullOrWhiteSpace(documentPath)
            ? Visibility.Collapsed : Visibility.Visible;
        DocumentPathRow.Visibility = CopyAnalysisPathButton.Visibility;
        DocumentPathLabel.Text = string.IsNullOrWhiteSpace(documentPath)
            ? "" : "Analysis: " + Path.GetFullPath(documentPath);
        DocumentPathLabel.ToolTip = documentPath is null ? null : Path.GetFullPath(documentPath);
        CopyAnalysisPathButton.ToolTip = documentPath is null
            ? "Copy analysis path"
            : "Copy analysis path\n" + Path.GetFullPath(documentPath);
        // This idle test ignores drags; DocumentCommandIdle adds those checks for the command
        // bindings.
        var idle = !documentBusy && analysisCancellation is null && openCancellation is null && !synthBusy;
        SaveAnalysisButton.IsEnabled = SaveAsAnalysisButton.IsEnabled = document is not null && idle;
        OpenAnalysisButton.IsEnabled = idle;
        RelinkAudioButton.IsEnabled = document is not null && idle;
        CloseAnalysisButton.IsEnabled = document is not null && idle;
        // Makes WPF re-evaluate the Save and Open CanExecute handlers with the new flags.
        CommandManager.InvalidateRequerySuggested();
    }
    private void StatusArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DocumentPathLabel is not null)
        {
            // Subtracts 44 from the status area's width and never goes below 1.
            DocumentPathLabel.MaxWidth = Math.Max(1, e.NewSize.Width - 44);
        }
    }
    private void CopyAnalysisPath_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            return;
        }
        try
        {
            // SetText throws ExternalException when another process holds the clipboard.
            Clipboard.SetText(Path.GetFullPath(documentPath));
            ShowStatus("Analysis path copied.", false);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ShowStatus("The clipboard is busy. Try copying the analysis path again.", true);
        }
    }
    /// <summary>
    /// Order: a pending proposal is confirmed and discarded first, then unsaved changes are asked
    /// about. Returns true with no changes or on No, true on Yes only if the save succeeds, and
    /// false on Cancel. The proposal stays discarded even if the later prompt is cancelled.
    /// </summary>
    private async Task<bool> ConfirmDocumentReplacementAsync()
    {
        if (reanalysisProposal is not null)
        {
            if (MessageBox.Show(this, "Discard the pending reanalysis proposal before continuing?",
                    "Pending proposal", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            DiscardProposalForNavigation();
        }
        if (!documentDirty)
        {
            return true;
        }
        var saveFirst = MessageBox.Show(this, "Save changes to this analysis before continuing?",
            "Unsaved analysis", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return saveFirst == MessageBoxResult.No || (saveFirst == MessageBoxResult.Yes && await SaveDocumentAsync(false));
    }
    /// <summary>
    /// The selected index is saved as -1 while a proposal is in the foreground. The region is kept
    /// only when the range is enabled and a &lt; b; otherwise it becomes 0 to the map duration, so
    /// map must be non-null.
    /// </summary>
    private DocumentView CaptureDocumentView()
    {
        TryRange(out var a, out var b);
        var useRegion = RangeEnabled.IsChecked == true && a < b;
        return new(ZoomSlider.Value, MapScroll.HorizontalOffset, pitchManual, PitchZoom.Value,
            PitchScroll.VerticalOffset, ProposalForeground ? -1 : MapView.SelectedIndex,
            MapView.CursorSeconds, GridVisible.IsChecked == true, PitchLinesVisible.IsChecked == true,
            UncertainRegionsVisible.IsChecked == true, useRegion, useRegion ? a : 0, useRegion ? b : map!.DurationSeconds)
        {
            OriginalForeground = OriginalForeground,
            ShowGhost = GhostVisible.IsChecked == true,
            NewNoteDurationSeconds = newNoteDuration
        };
    }
    private async void SaveAnalysis_Click(object sender, RoutedEventArgs e) =>
        await SaveDocumentAsync(false);
    private async void SaveAsAnalysis_Click(object sender, RoutedEventArgs e) =>
        await SaveDocumentAsync(true);
    /// <summary>
    /// Saving needs a document, a map and an original WAV with nothing else running. Save reuses
    /// documentPath unless saveAs is set or there is no path yet. On failure the document, path and
    /// dirty flag stay as they were.
    /// </summary>
    private async Task<bool> SaveDocumentAsync(bool saveAs)
    {
        if (document is null || map is null || originalWavPath is null || documentBusy ||
            analysisCancellation is not null || openCancellation is not null || synthBusy)
        {
            return false;
        }
        var path = saveAs ? null : documentPath;
        if (path is null)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CYROLIX analysis (*.zaltarix)|*.zaltarix",
                DefaultExt = ".zaltarix",
                AddExtension = true,
                FileName = Path.GetFileNameWithoutExtension(documentPath ?? originalWavPath) + ".zaltarix"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }
            path = dialog.FileName;
        }
        // Full paths are compared case-insensitively, so "Take.WAV" and "take.wav" in the same
        // folder count as the same file.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(originalWavPath), StringComparison.OrdinalIgnoreCase))
        {
            ShowStatus("Choose an analysis filename different from the original WAV.", true);
            return false;
        }
        // The snapshot reads the map, grid and controls on the UI thread before the background
        // save begins.
        var snapshot = document with { EffectiveMap = map, Grid = musicalGrid, View = CaptureDocumentView(), AppVersion = AppVersion };
        documentBusy = true;
        UpdateButtons();
        try
        {
            // The store returns the document as written, and it replaces the in-memory one.
            document = await Task.Run(() => AnalysisDocumentStore.Save(path, snapshot, originalWavPath));
            documentPath = path;
            documentDirty = false;
            ShowStatus("Analysis saved. Original WAV unchanged.", false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            ShowStatus("Analysis could not be saved. Previous file retained. " + ex.Message, true);
            return false;
        }
        finally { documentBusy = false; UpdateButtons(); }
    }
    private async void OpenAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (documentBusy || analysisCancellation is not null || openCancellation is not null || synthBusy)
        {
            return;
        }
        var dialog = new OpenFileDialog { Filter = "CYROLIX analysis (*.zaltarix)|*.zaltarix", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenDocumentAsync(dialog.FileName);
        }
    }
    /// <summary>
    /// Loads in the background, then opens the WAV only if its hash matches the stored one. A
    /// missing or mismatched WAV still opens the notes, with input left null and a warning shown.
    /// </summary>
    private async Task OpenDocumentAsync(string path)
    {
        PreparedWav? input = null;
        documentBusy = true;
        UpdateButtons();
        ShowStatus("Opening saved analysis locally…", false);
        try
        {
            var loaded = await Task.Run(() => AnalysisDocumentStore.Load(path));
            var wav = AnalysisDocumentStore.ResolveAudio(path, loaded.Audio);
            string? warning = null;
            if (File.Exists(wav))
            {
                try
                {
                    input = await Task.Run(() =>
                    {
                        if (!string.Equals(AnalysisDocumentStore.HashAudio(wav), loaded.Audio.Sha256,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The WAV at the saved path differs from the original. Relink the matching WAV.");
                        }
                        return PreparedWav.Open(wav);
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    warning = ex.Message;
                }
            }
            else
            {
                warning = "Original WAV is missing. Use Relink WAV. Saved notes and MIDI remain available.";
            }
            // Cleared during the prompt because SaveDocumentAsync refuses to run while
            // documentBusy is set, and Yes must be able to save the current analysis.
            documentBusy = false;
            if (!await ConfirmDocumentReplacementAsync())
            {
                ShowStatus("Open cancelled. Current analysis retained.", false);
                return;
            }
            documentBusy = true;
            // ApplyDocument takes ownership of the prepared audio; clearing input keeps the
            // finally block from disposing it.
            ApplyDocument(loaded, path, wav, input);
            input = null;
            ShowStatus(warning is null ? "Saved analysis opened without reanalysis. Playback is paused." : warning, warning is not null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            ShowStatus("Analysis could not be opened. Current document retained. " + ex.Message, true);
        }
        finally { input?.Dispose(); documentBusy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Opens and analyses a WAV as a new, unsaved analysis. A cancelled or failed open or analysis
    /// leaves the current analysis and its audio as they were.
    /// </summary>
    private async Task OpenAudioAsync(string path)
    {
        if (!DocumentCommandIdle || !await ConfirmDocumentReplacementAsync()) return;
        PreparedWav? input = null;
        using CancellationTokenSource opening = new(), cancellation = new(TimeSpan.FromMinutes(5));
        openCancellation = opening;
        UpdateButtons(); ShowStatus("Opening WAV locally…");
        try
        {
            input = await Task.Run(() => PreparedWav.Open(path, opening.Token), opening.Token);
            // Hands over cancellation: from here Cancel and the close prompt see analysis running
            // instead of opening.
            openCancellation = null; analysisCancellation = cancellation;
            analysisWatch.Restart();
            analysisStage = new AnalysisProgress(AnalysisStage.Preparing);
            AnalysisProgressPanel.Visibility = Visibility.Visible;
            UpdateAnalysisProgress(); UpdateButtons(); ShowStatus("Analyzing locally… " + input.Description + ". " + input.Notice);
            // Progress created on the UI thread posts reports there; reports are ignored after
            // close or once a different analysis owns analysisCancellation.
            Progress<AnalysisProgress> progress = new(stage =>
            {
                if (closing || analysisCancellation != cancellation) return;
                analysisStage = stage; UpdateAnalysisProgress();
            });
            (string python, string analyzer) = FindRuntime();
            NoteMap result = await new AudioAnalyzer(new PythonPitchWorker(python, analyzer)).AnalyzeAsync(input.AnalysisPath, cancellation.Token, progress);
            AnalysisDocument created = await Task.Run(() => AnalysisDocumentStore.Create(path, input.Info.SampleRate, result, AppVersion, analyzer), cancellation.Token);
            // Task.Run checks the token only before starting, so a cancel during Create is
            // honoured here before the document is applied.
            cancellation.Token.ThrowIfCancellationRequested();
            // When the window is closing the result is dropped; the finally block still disposes
            // the audio.
            if (closing) return;
            analysisCancellation = null;
            // A null path makes this a new, unsaved analysis, and the prepared audio passes to
            // ApplyDocument.
            ApplyDocument(created, null, path, input);
            input = null;
            // Marked dirty so that closing or replacing it prompts to save.
            MarkDocumentDirty();
            FileLabel.Text = Path.GetFileName(path); DetailLabel.Text = "Select a note to inspect its timing and bend estimate.";
            ShowStatus($"{result.Notes.Length} notes · {result.Bends.Length} probable bends · {result.Diagnostics.Length} uncertain regions · {analysisWatch.Elapsed.TotalSeconds:0.0}s analysis. Original WAV unchanged.");
        }
        catch (OperationCanceledException) { if (!closing) ShowStatus("Opening or analysis cancelled. Current analysis unchanged."); }
        catch (Exception ex) { if (!closing) ShowStatus("WAV could not be opened or analyzed. Current analysis unchanged. " + ex.Message, true); }
        finally
        {
            // Resets every per-run field whatever the outcome; UI updates are skipped once
            // closing.
            input?.Dispose(); analysisWatch.Stop(); openCancellation = analysisCancellation = null; analysisStage = null;
            if (!closing) { AnalysisProgressPanel.Visibility = Visibility.Collapsed; AnalysisStageLabel.Text = ""; UpdateButtons(); }
        }
    }
    /// <summary>Analyses the current recording again as a new analysis, read afresh from its WAV.</summary>
    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the WAV from its path; OpenAudioAsync then runs its own replacement prompt,
        // which can still offer to save.
        if (originalWavPath is null || !DocumentCommandIdle) return;
        if (document is not null && MessageBox.Show(this, "Replace this analysis and its edits with a new full analysis? Original WAV is unchanged.", "Analyze again", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await OpenAudioAsync(originalWavPath);
    }
    /// <summary>One button cancels whichever of open, analysis or synth is running.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { openCancellation?.Cancel(); analysisCancellation?.Cancel(); synthCancellation?.Cancel(); }
    /// <summary>
    /// Configures the cache before resolving the Python and analyzer paths relative to the app's
    /// base directory; the analyzer path also goes into the created document.
    /// </summary>
    private static (string Python, string Analyzer) FindRuntime()
    {
        AnalysisRuntime.ConfigureCache();
        return AnalysisRuntime.Resolve(AppContext.BaseDirectory);
    }
    /// <summary>
    /// Example: "Stage 2 of 5 — name · 3.4s elapsed"; the label is empty when no stage is set.
    /// </summary>
    private void UpdateAnalysisProgress() => AnalysisStageLabel.Text = analysisStage is { } stage ? $"Stage {stage.Index} of {stage.Total} — {stage.Name} · {analysisWatch.Elapsed.TotalSeconds:0.0}s elapsed" : "";
}
