/*
 * Handles four jobs for the main window: MIDI export through a save dialog, drag-out of a staged
 * MIDI file, section reanalysis that produces a reviewable proposal, and switching playback
 * between the original recording and a rendered synth. These paths share busy flags
 * (`openingDialog`, `documentBusy`, `midiDragBusy`, `synthBusy`), the `closing` flag and the
 * pending `proposal`. Each async handler sets its flags before awaiting and clears them in
 * `finally`. It then calls `UpdateControls` only if the window is not closing. The pending
 * proposal decides which note map is heard, which range the timeline lanes show and whether
 * reanalysis may start.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CyroLix.Engine;

namespace CyroLix.Desktop;

public partial class MainWindow : Window
{
    private async void ExportMidi_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores the click while another operation holds the document or export is disabled, so a
        // second dialog or save cannot start.
        if (!DocumentIdle || !ExportButton.IsEnabled)
        {
            return;
        }

        // `openingDialog` is raised before the picker so `UpdateControls` disables controls while
        // the dialog is open. `finally` clears it.
        openingDialog = true;
        UpdateControls();
        try
        {
            // Builds the suggested name from `FilePath`, else `AudioPath`, else `analysis`. For
            // example, "take.wav" with range export checked suggests "take-range.mid".
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export MIDI",
                DefaultExtension = "mid",
                ShowOverwritePrompt = true,
                SuggestedFileName = Path.GetFileNameWithoutExtension(
                    Session.FilePath ?? Session.AudioPath ?? "analysis") +
                    (ExportRangeEnabled.IsChecked == true ? "-range" : "") + ".mid",
                FileTypeChoices = [new FilePickerFileType("MIDI file")
                {
                    Patterns = ["*.mid"]
                }]
            });
            // A cancelled picker gives a null `file`, and non-local storage gives a null path.
            // Either case, or a window closing during the dialog, exits without saving.
            var path = file?.TryGetLocalPath();
            if (path is null || closing)
            {
                return;
            }

            // `documentBusy` is set only once a real path exists, so cancelling the picker never
            // marks the document busy.
            documentBusy = true;
            await SaveMidiToPathAsync(path);
            StatusLabel.Text = "MIDI saved · " + MidiTempoLabel.Text +
                ". Preserve file tempo on import. Bar 1 origin does not shift MIDI.";
        }
        catch (Exception error)
        {
            StatusLabel.Text = "MIDI export failed. " + error.Message;
        }
        finally
        {
            // Both flags are cleared on every outcome, including failure. Controls are not touched
            // once the window is closing.
            openingDialog = documentBusy = false;
            if (!closing)
            {
                UpdateControls();
            }
        }
    }

    /// <summary>
    /// Writes the MIDI to a new GUID-named file, by default under
    /// LocalApplicationData/CyroLix/MidiExports, so repeated drags never collide. It returns
    /// whatever `MidiDragPath.Resolve` gives for that file. Files are not deleted here.
    /// </summary>
    internal async Task<string> StageMidiAsync(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "CyroLix", "MidiExports");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "CyroLix-" + Guid.NewGuid().ToString("N") + ".mid");
        await SaveMidiToPathAsync(file);
        return MidiDragPath.Resolve(file);
    }

    private void ConfigureMidiDrag()
    {
        // Tunnel routing lets this handler see the left press before the button's own handling. It
        // records the press event and origin for the move handler.
        DragMidiButton.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                if (e.GetCurrentPoint(DragMidiButton).Properties.IsLeftButtonPressed &&
                    DragMidiButton.IsEnabled)
                {
                    midiPointerDown = true;
                    midiDragPress = e;
                    midiDragOrigin = e.GetPosition(DragMidiButton);
                }
            },
            RoutingStrategies.Tunnel);
        DragMidiButton.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) =>
            {
                // Releasing the button clears the press. This is also how a drag that is still
                // staging learns it was abandoned.
                midiPointerDown = false;
                midiDragPress = null;
            },
            RoutingStrategies.Tunnel);
        DragMidiButton.PointerMoved += async (_, e) =>
        {
            var press = midiDragPress;
            // A drag starts only from a recorded left press that is still held while the document
            // is idle.
            if (press is null || !midiPointerDown ||
                !e.GetCurrentPoint(DragMidiButton).Properties.IsLeftButtonPressed ||
                !DocumentIdle)
            {
                return;
            }
            var point = e.GetPosition(DragMidiButton);
            var delta = point - midiDragOrigin;
            // Small jitter is ignored. A move of (3, 3) returns here, while (3, 5) passes because
            // Y reaches 4.
            if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
            {
                return;
            }
            // Clearing the press first means further moves during the await below fail the null
            // check and cannot start a second drag.
            midiDragPress = null;
            midiDragBusy = true;
            using CancellationTokenSource? dragCancellation = OperatingSystem.IsWindows() ? new() : null;
            try
            {
                midiDragCancellation = dragCancellation;
                UpdateControls();
                var path = await StageMidiAsync();
                // If the button was released during staging, or the Windows drag was cancelled
                // through `midiDragCancellation`, no drag starts. The staged file stays on disk.
                if (!midiPointerDown || dragCancellation?.IsCancellationRequested == true)
                {
                    StatusLabel.Text = "MIDI drag cancelled. Analysis unchanged.";
                    return;
                }
                // Pointer capture is released before the platform drag takes over the pointer.
                press.Pointer.Capture(null);
                DragDropEffects result;
                if (OperatingSystem.IsWindows())
                {
                    result = await WindowsMidiDragRunner.Invoke(path, dragCancellation!.Token);
                }
                else
                {
                    // Other platforms need a storage file object for the staged path. If none is
                    // available, the exception lands in the catch below.
                    using var staged = await StorageProvider.TryGetFileFromPathAsync(path) ??
                        throw new IOException("The staged MIDI is not accessible to the operating system.");
                    using var data = new DataTransfer();
                    data.Add(DataTransferItem.CreateFile(staged));
                    result = await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
                }
                // An effect of `None` means the target refused the drop or the user cancelled it.
                // Any other effect is reported as a handoff.
                StatusLabel.Text = result == DragDropEffects.None
                    ? "MIDI drag cancelled. Analysis unchanged."
                    : "MIDI handed to the target. Preserve file tempo; save/copy media into your DAW project.";
            }
            catch (Exception error)
            {
                StatusLabel.Text = "MIDI drag failed. " + error.Message;
            }
            finally
            {
                // All drag state is reset on every outcome, so the next press starts clean.
                midiDragCancellation = null;
                midiDragBusy = false;
                midiPointerDown = false;
                midiDragPress = null;
                if (!closing)
                {
                    UpdateControls();
                }
            }
        };
    }

    /// <summary>
    /// If both fields still equal the pointer-drawn range compared as decimals, the drawn doubles
    /// are returned unchanged. Otherwise the field values win, and an empty field counts as 0. An
    /// end field equal to the clip's duration as a decimal is the clip's end.
    /// </summary>
    private (double Start, double End) SelectedRange()
    {
        // Keeping the drawn doubles avoids a decimal round trip. For example, a drawn range of
        // 1.23456–3.5 with matching fields returns exactly 1.23456 rather than a rounded field
        // value.
        return pointerRange is { } range &&
            ReanalysisStart.Value == (decimal)range.Start &&
            ReanalysisEnd.Value == (decimal)range.End
            ? range
            : ((double)(ReanalysisStart.Value ?? 0),
               ReanalysisEnd.Value == (decimal)viewport.Duration ? viewport.Duration : (double)(ReanalysisEnd.Value ?? 0));
    }

    private ReanalysisScope SelectedReanalysisScope()
    {
        var range = SelectedRange();
        // Requires a loaded document. `InvalidDataException` thrown by `Scope` is caught by both
        // callers.
        return SectionReanalysis.Scope(Session.Document!.EffectiveMap, range.Start, range.End);
    }

    /// <summary>
    /// Counts presses outside the proposal banner while a proposal is pending.
    /// </summary>
    internal int ProposalAttentionCount { get; private set; }

    private void ConfigureProposalAttention()
    {
        proposalPulseTimer.Tick += (_, _) =>
        {
            // A press sets step 1 at opacity 0.45. Ticks then move to step 2 (opacity 1), step 3
            // (0.45) and step 4, where the timer stops at full opacity: two blinks.
            ProposalBanner.Opacity = ++proposalPulseStep % 2 == 0 ? 1 : 0.45;
            // The pulse also stops early once the proposal is accepted or discarded.
            if (proposalPulseStep >= 4 || proposal is null)
            {
                proposalPulseTimer.Stop();
                ProposalBanner.Opacity = 1;
            }
        };
        Closed += (_, _) => proposalPulseTimer.Stop();
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // `handledEventsToo` lets presses on controls that handle the event still count.
            // Presses on the banner or anything inside it are ignored.
            if (proposal is null || e.Source is not Visual source ||
                source == ProposalBanner || ProposalBanner.IsVisualAncestorOf(source))
            {
                return;
            }

            ProposalAttentionCount++;
            proposalPulseStep = 1;
            ProposalBanner.Opacity = 0.45;
            // Stopping before starting restarts the interval, so a new press begins a fresh pulse.
            proposalPulseTimer.Stop();
            proposalPulseTimer.Start();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void CloseReanalysisMode_Click(object? sender, RoutedEventArgs e) =>
        ReanalysisPanel.IsExpanded = false;

    /// <summary>
    /// True only when a proposal exists and its preview toggle is checked. This decides both the
    /// heard map and the status wording.
    /// </summary>
    private bool ProposalForeground => proposal is not null && ProposalPreview.IsChecked == true;

    private void UpdateReanalysisControls(bool anchor = false)
    {
        if (ReanalyzeButton is null)
        {
            return;
        }

        // Runs last and only outside grid-loop mode. It pushes the selected or proposed range to
        // the lanes and writes the hint.
        void Refresh(bool anchor)
        {
            try
            {
                if (Session.Document is null)
                {
                    ReanalysisHint.Text = "Open an analysis to reanalyze a section.";
                    return;
                }

                // A pending proposal's scope takes precedence over the range in the fields.
                var selection = proposal?.Scope ?? SelectedReanalysisScope();
                if ((ReanalysisPanel.IsExpanded || proposal is not null) &&
                    MapView is not null && WaveView is not null)
                {
                    foreach (var lane in new TimelineLane[] { MapView, WaveView })
                    {
                        // A lane in mid-drag keeps its live range so the user's drag is not
                        // overwritten.
                        if (!lane.IsDragging)
                        {
                            lane.RangeStart = selection.Start;
                            lane.RangeEnd = selection.End;
                        }
                    }
                }
                ReanalysisHint.Text = proposal?.Summary ??
                    $"Replace {selection.Start:0.###}–{selection.End:0.###} s (whole crossing notes). No guaranteed improvement.";
                // The cursor jumps to the range start only when requested, while idle, with the
                // panel open.
                if (anchor && DocumentIdle && ReanalysisPanel.IsExpanded)
                {
                    Seek(selection.Start);
                }
            }
            catch (Exception error) when (error is InvalidDataException)
            {
                // A range the scope rules reject shows its message in the hint and disables
                // Reanalyze until the next refresh.
                ReanalysisHint.Text = error.Message;
                ReanalyzeButton.IsEnabled = false;
            }
            finally
            {
                MapView?.InvalidateVisual();
                WaveView?.InvalidateVisual();
            }
        }

        // Reanalysis needs prepared audio and no pending proposal. `Refresh` may still disable the
        // button afterwards.
        ReanalyzeButton.IsEnabled = DocumentIdle && Session.Document is not null &&
            prepared is not null && proposal is null;
        // The region list is rebuilt only when the effective map reference changes. Entry 0 is
        // "Custom range", then one entry per diagnostic, for example "1.5–2.25 s · reason".
        if (!ReferenceEquals(regionSource, Session.Document?.EffectiveMap))
        {
            regionSource = Session.Document?.EffectiveMap;
            ReanalysisRegion.ItemsSource = new object[] { "Custom range" }.Concat(
                regionSource?.Diagnostics.Select(d => new RegionChoice(
                    d.StartSeconds, d.EndSeconds,
                    $"{d.StartSeconds:0.###}–{d.EndSeconds:0.###} s · {d.Reason}")) ?? []);
            ReanalysisRegion.SelectedIndex = 0;
        }
        ReanalysisModeNotice.IsVisible = Session.Document is not null &&
            ReanalysisPanel.IsExpanded && proposal is null;
        ProposalBanner.IsVisible = proposal is not null;
        if (proposal is null)
        {
            proposalPulseTimer.Stop();
            ProposalBanner.Opacity = 1;
        }
        AcceptProposalButton.IsEnabled = DiscardProposalButton.IsEnabled =
            DocumentIdle && proposal is not null;
        ProposalLabel.Text = proposal?.Summary ?? "";
        RefreshGridLoop();
        // In grid-loop mode the lanes show only the grid loop, with no snapping. The early return
        // skips `Refresh`, so the hint and seek are not updated.
        if (GridRangeMode)
        {
            // Grid Loop owns the sole selection.
            var hasGridLoop = TryGridLoop(out var gridStart, out var gridEnd);
            foreach (var lane in new TimelineLane[] { MapView, WaveView })
            {
                lane.RangeEditingEnabled = DocumentIdle && Session.Document is not null &&
                    proposal is null;
                lane.RangeSnapTimes = [];
                if (!lane.IsDragging)
                {
                    lane.RangeStart = hasGridLoop ? gridStart : null;
                    lane.RangeEnd = hasGridLoop ? gridEnd : null;
                }
                lane.InvalidateVisual();
            }
            return;
        }

        foreach (var lane in new TimelineLane[] { MapView, WaveView })
        {
            lane.RangeEditingEnabled = ReanalysisPanel.IsExpanded && DocumentIdle &&
                Session.Document is not null && proposal is null;
            if (!lane.IsDragging)
            {
                // The range is cleared first, and `Refresh` restores it only when the panel is
                // open or a proposal is pending.
                lane.RangeStart = lane.RangeEnd = null;
            }
            // Snap targets are every note start and end, deduplicated. Notes 0–1 and 1–2 give 0, 1
            // and 2.
            lane.RangeSnapTimes = Session.Document?.EffectiveMap.Notes
                .SelectMany(n => new[] { n.StartSeconds, n.EndSeconds })
                .Distinct().ToArray() ?? [];
        }
        Refresh(anchor);
    }

    private async void Reanalyze_Click(object? sender, RoutedEventArgs e) => await RunReanalysisAsync();

    internal async Task RunReanalysisAsync()
    {
        // Captures the document and prepared audio once. The later identity check compares against
        // this snapshot.
        if (!DocumentIdle || Session.Document is not { } snapshot || prepared is not { } audio ||
            proposal is not null)
        {
            return;
        }

        ReanalysisScope scope;
        SegmentationProfile profile;
        try
        {
            scope = SelectedReanalysisScope();
            // Manual-edit protection and the scope check both report problems as
            // `InvalidDataException`, shown before any work begins.
            SectionReanalysis.ProtectManualEdits(snapshot, scope);
            profile = SegmentationProfile.FromName(ReanalysisProfile.SelectedItem?.ToString() ?? "Balanced");
        }
        catch (InvalidDataException error)
        {
            StatusLabel.Text = error.Message;
            return;
        }
        Seek(scope.Start);
        workspaceUpdating = true;
        LayerChoice.SelectedIndex = 0;
        workspaceUpdating = false;
        // The run is capped at five minutes. `operation` points at this source so progress from an
        // older run is ignored.
        var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        operation = cancellation;
        analysisWatch.Restart();
        StatusLabel.Text = "Reanalyzing the selected section locally…";
        stageName = "Preparing section reanalysis";
        UpdateControls();
        var progress = new Progress<AnalysisProgress>(stage =>
        {
            if (!closing && operation == cancellation)
            {
                stageName = $"Stage {stage.Index} of {stage.Total} — {stage.Name}";
            }
        });
        try
        {
            var runtime = FindRuntime();
            // The recording is hashed again and compared, case-insensitively, to the stored
            // SHA-256. A changed file aborts before any analysis.
            var originalHash = await Task.Run(() => AnalysisDocumentStore.HashAudio(
                audio.OriginalPath, cancellation.Token));
            if (!string.Equals(originalHash, snapshot.Audio.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The original WAV changed. Relink the correct recording before reanalysis.");
            }
            using var slice = await Task.Run(() => ReanalysisAudioSlice.Create(
                audio.Samples, audio.Info.SampleRate, scope, cancellation.Token));
            // The scope records the slice's actual context bounds, which can differ from the
            // requested range.
            var actualScope = scope with
            {
                ContextStart = slice.StartSeconds,
                ContextEnd = slice.StartSeconds + slice.DurationSeconds
            };
            var result = await new AudioAnalyzer(new PythonPitchWorker(
                runtime.PythonPath, runtime.ScriptPath)).AnalyzeAsync(
                slice.Path, cancellation.Token, progress, profile);
            cancellation.Token.ThrowIfCancellationRequested();
            // The proposal receives hashes of the engine assembly and the pitch script, plus the
            // `config.json` beside the script.
            var candidate = await Task.Run(() => SectionReanalysis.Propose(
                snapshot, result, actualScope, profile, AppVersion,
                AnalysisDocumentStore.HashAudio(typeof(NoteMap).Assembly.Location,
                    CancellationToken.None),
                AnalysisDocumentStore.HashAudio(runtime.ScriptPath, CancellationToken.None),
                JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(
                    Path.Combine(Path.GetDirectoryName(runtime.ScriptPath)!, "config.json")))),
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing)
            {
                return;
            }
            // Any edit or document switch during analysis replaces the effective map reference, so
            // the stale result is rejected.
            if (Session.Document?.Id != snapshot.Id ||
                !ReferenceEquals(Session.Document.EffectiveMap, snapshot.EffectiveMap))
            {
                throw new InvalidDataException("The working analysis changed. Retry the selected range.");
            }
            PresentProposal(candidate);
        }
        catch (OperationCanceledException)
        {
            if (!closing)
            {
                StatusLabel.Text = "Section reanalysis cancelled. Current analysis unchanged.";
            }
        }
        catch (Exception error)
        {
            if (!closing)
            {
                StatusLabel.Text = "Section reanalysis failed. " + error.Message;
            }
        }
        finally
        {
            // `operation` is cleared before the source is disposed, so late progress callbacks
            // fail the `operation == cancellation` check.
            operation = null;
            cancellation.Dispose();
            analysisWatch.Stop();
            if (!closing)
            {
                UpdateControls();
            }
        }
    }

    internal void PresentProposal(ReanalysisProposal result)
    {
        proposal = result;
        // Checking preview puts the proposal in the foreground, so `AudibleMap` and the view show
        // it.
        ProposalPreview.IsChecked = true;
        RefreshDocumentView();
        UpdateControls();
        StatusLabel.Text = "Review Current/Proposal, then Accept or Discard. Original is preserved.";
    }

    private void AcceptProposal_Click(object? sender, RoutedEventArgs e)
    {
        if (!DocumentIdle || proposal is null || Session.Document is null)
        {
            return;
        }
        try
        {
            // If `Accept` throws, the proposal remains pending and can still be discarded.
            var state = SectionReanalysis.Accept(Session.Document, proposal);
            // The proposal is cleared before `ApplyEdit` so the refresh it triggers no longer
            // treats a proposal as pending.
            proposal = null;
            ApplyEdit(state, "Reanalysis accepted; one Undo restores Current.");
        }
        catch (InvalidDataException error)
        {
            StatusLabel.Text = error.Message;
        }
    }

    private void DiscardProposal_Click(object? sender, RoutedEventArgs e)
    {
        if (!DocumentIdle)
        {
            return;
        }
        // Only the pending proposal is dropped. The document is untouched.
        proposal = null;
        RefreshDocumentView();
        UpdateControls();
        StatusLabel.Text = "Proposal discarded. Current analysis unchanged.";
    }

    /// <summary>
    /// Opens every playback source here: the rendered synth WAV and the original recording,
    /// including the fallback after a failure.
    /// </summary>
    internal Func<string, IAudioPlayback> PlaybackFactory { get; set; } = AudioPlaybackFactory.Open;

    /// <summary>
    /// Called with the note sequence, the output WAV path and a token. Synth mode depends on it
    /// being set.
    /// </summary>
    internal Action<PerformanceSequence, string, CancellationToken>? RenderSynth { get; set; }

    /// <summary>
    /// Holds the latest `PreparePlaybackAsync` task so callers can await the current audio switch.
    /// </summary>
    internal Task AudioRefresh { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Priority is a previewed proposal, then the first revision when original is in the
    /// foreground, then the effective map.
    /// </summary>
    private NoteMap? AudibleMap => ProposalForeground
        ? proposal!.Map
        : OriginalForeground ? Session.Document?.Revisions[0].Map : Session.Document?.EffectiveMap;

    private bool SynthMode => PlaybackMode.SelectedIndex == 1;

    private void InitializeExportPlayback()
    {
        PlaybackMode.SelectionChanged += (_, _) =>
        {
            // `changingPlaybackMode` suppresses this handler when code resets the mode itself. The
            // busy flags prevent a switch during other work.
            if (changingPlaybackMode || synthBusy || closing ||
                documentBusy || midiDragBusy)
            {
                return;
            }
            AudioRefresh = PreparePlaybackAsync();
        };
        ExportRangeEnabled.IsCheckedChanged += (_, _) => ExportRangeChanged();
        foreach (var field in new[] { ExportRangeStart, ExportRangeEnd })
        {
            field.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty)
                {
                    ExportRangeChanged();
                }
            };
        }
        ConfigureMidiDrag();
        UpdateExportControls();
    }

    private void RefreshSynthForVisibleMap()
    {
        if (closing || synthBusy || restoringDocument || documentBusy ||
            !SynthMode || AudibleMap is not { } map || ReferenceEquals(map, synthMap))
        {
            return;
        }
        AudioRefresh = PreparePlaybackAsync();
    }

    private void SetOriginalPlaybackMode()
    {
        // The flag keeps the reset from triggering another `PreparePlaybackAsync` through the
        // selection handler.
        changingPlaybackMode = true;
        PlaybackMode.SelectedIndex = 0;
        changingPlaybackMode = false;
    }

    private void ResetSynthSource()
    {
        gridLoopPlaying = false;
        SetOriginalPlaybackMode();
        DeleteSynth();
        spaceReturn = transportWasPlaying = false;
        segmentEnd = null;
    }

    private void DeleteSynth()
    {
        // The current synth file is deleted and the cache is forgotten, so the next synth
        // preparation renders again.
        if (synthPath is not null)
        {
            DeleteLocalFile(synthPath);
        }
        synthPath = null;
        synthMap = null;
    }

    private static void DeleteLocalFile(string path)
    {
        // A locked or protected file is left behind. Other exception types still propagate.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal async Task PreparePlaybackAsync()
    {
        if (synthBusy || closing)
        {
            return;
        }
        // Transport state is captured before pausing, so the new source can resume at the same
        // position and play state.
        StopGridLoop();

        var synth = SynthMode;
        var resume = playback?.IsPlaying == true;
        var snapshot = AudibleMap;
        var position = playback?.Position ?? MapView.CursorSeconds;
        var stop = segmentEnd;
        var returnAtEnd = spaceReturn;
        // Synth with no map to render falls back to original mode without loading anything.
        if (synth && snapshot is null)
        {
            SetOriginalPlaybackMode();
            return;
        }

        playback?.Pause();
        var cancellation = new CancellationTokenSource();
        synthCancellation = cancellation;
        synthBusy = true;
        string? pending = null;
        IAudioPlayback? next = null;
        StageLabel.Text = synth ? "Preparing synth locally…" : "Preparing original audio…";
        UpdateControls();
        try
        {
            var path = prepared?.OriginalPath;
            if (synth)
            {
                // Rendering is skipped when the cached WAV still matches this exact map and
                // exists.
                if (!ReferenceEquals(snapshot, synthMap) || synthPath is null || !File.Exists(synthPath))
                {
                    pending = Path.Combine(Path.GetTempPath(),
                        "CyroLix-synth-" + Guid.NewGuid().ToString("N") + ".wav");
                    var sequence = PerformanceSequence.Create(snapshot!, 0);
                    await Task.Run(() => RenderSynth!(sequence, pending, cancellation.Token),
                        cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    // If the heard map changed during rendering, this result is abandoned.
                    // `finally` deletes the pending file and the old synth stays.
                    if (closing || !ReferenceEquals(snapshot, AudibleMap))
                    {
                        return;
                    }
                    // The old player is disposed before its file is deleted, since it may still
                    // hold that file.
                    playback?.Dispose();
                    playback = null;
                    DeleteSynth();
                    synthPath = pending;
                    // Clearing `pending` transfers ownership to `synthPath`, so `finally` will not
                    // delete the adopted file.
                    pending = null;
                    synthMap = snapshot;
                }
                path = synthPath;
            }

            playback?.Dispose();
            playback = null;
            if (path is not null)
            {
                next = await Task.Run(() => PlaybackFactory(path), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (closing)
                {
                    return;
                }
                next.Seek(position);
                if (resume)
                {
                    next.Play();
                }
                playback = next;
                next = null;
                // Segment end and return-on-space are restored only after a new source is
                // installed.
                segmentEnd = stop;
                spaceReturn = returnAtEnd;
            }
            // For example, synth mode with a pending but hidden proposal, and original not in
            // front, reports "Current".
            StatusLabel.Text = path is null
                ? "Original WAV unavailable. Relink WAV for original playback; saved notes can still use Synth and MIDI."
                : synth ? "Synth ready · " + (ProposalForeground ? "Proposal" :
                    OriginalForeground ? "Original" : proposal is { } ? "Current" : "Edited") +
                    " only · original recording unchanged."
                : "Original audio ready. Recording unchanged.";
        }
        catch (Exception error)
        {
            next?.Dispose();
            next = null;
            playback?.Dispose();
            playback = null;
            // On failure the mode returns to original, which is reopened at the same position but
            // not resumed.
            SetOriginalPlaybackMode();
            if (!closing && prepared is not null)
            {
                try
                {
                    playback = PlaybackFactory(prepared.OriginalPath);
                    playback.Seek(position);
                }
                catch (Exception)
                {
                    playback?.Dispose();
                    playback = null;
                }
            }
            StatusLabel.Text = error is OperationCanceledException
                ? "Synth preparation cancelled. Current analysis unchanged."
                : "Audio source could not be prepared. " + error.Message;
        }
        finally
        {
            // Disposes a player that was opened but never installed and removes an unadopted
            // render.
            next?.Dispose();
            if (pending is not null)
            {
                DeleteLocalFile(pending);
            }
            synthBusy = false;
            synthCancellation = null;
            cancellation.Dispose();
            if (!closing)
            {
                RefreshPlayback();
                UpdateControls();
            }
        }
    }
}
