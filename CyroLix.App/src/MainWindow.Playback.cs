/*
 * Drives the main window's audio playback, range selection, MIDI export, musical-grid settings and
 * pitch-view sizing. All playback goes through the single `media` player, which OpenPlayback
 * replaces each time. PreparePlaybackAsync chooses between the original WAV (mode index 0) and a
 * synth render cached in a temporary file. Shared flags such as `playing`, `mediaReady`,
 * `segmentEnd`, `synthBusy` and `spaceReturnOnStop` are read by the button handlers, and
 * UpdateButtons and UpdateExportButtons turn them into control states. MIDI bytes come from
 * ExportData, which combines the map, the selected range and `musicalGrid`; they are written out
 * through a save dialog or a drag.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using CyroLix.Engine;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Size = System.Windows.Size;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace CyroLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a new player and installs it before closing nothing else; position, resume and stopAt
    /// are applied only inside MediaOpened, once the new file has loaded.
    /// </summary>
    private void OpenPlayback(string path, double position = 0, bool resume = false, double? stopAt = null)
    {
        var player = new MediaPlayer();
        media.Close();
        media = player;
        // `playing` starts as `resume`, so a Pause call made while the file is still loading
        // clears it and stops MediaOpened from starting playback.
        mediaReady = false;
        playing = resume;
        segmentEnd = null;
        PlayButton.Content = "Play";
        player.MediaOpened += (_, _) =>
        {
            // Ignores events from a player that a later OpenPlayback call has already replaced.
            if (!ReferenceEquals(media, player)) return;
            mediaReady = true;
            media.Position = TimeSpan.FromSeconds(position);
            if (stopAt is { } end && playing)
            {
                // Clamps the segment end to the map length: stopAt 12.5 on a 10-second map gives
                // 10.
                segmentEnd = Math.Min(end, map!.DurationSeconds);
                media.Play();
                PlayButton.Content = "Pause";
            }
            else if (resume && playing)
            {
                media.Play();
                PlayButton.Content = "Pause";
            }
            else
            {
                // Covers a resume that was not requested or was cancelled by a pause while
                // loading; the player stays paused at `position`.
                playing = false;
                PlayButton.Content = "Play";
            }

            UpdateButtons();
        };
        player.MediaEnded += (_, _) =>
        {
            if (!ReferenceEquals(media, player)) return;
            // Rewinds to the start at the end of the media, so the next play begins from 0.
            media.Position = TimeSpan.Zero;
            playing = false;
            segmentEnd = null;
            PlayButton.Content = "Play";
            UpdateButtons();
        };
        player.MediaFailed += (_, e) =>
        {
            if (!ReferenceEquals(media, player)) return;
            playing = false;
            PlayButton.Content = "Play";
            UpdateButtons();
            // ErrorException may be null, and then the message ends after the fixed prefix.
            ShowStatus("Audio playback unavailable for this WAV. " + e.ErrorException?.Message, true);
        };
        player.Open(new Uri(path));
        UpdateButtons();
    }

    private async void PlaybackMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // `changingPlayback` stops SetOriginalMode's programmatic index change from re-entering
        // this handler.
        if (changingPlayback || closing || map is null || synthBusy || documentBusy) return;
        // Index 0 is original-WAV playback, which needs `prepared`; without it the player is
        // closed and the user is told to relink.
        if (PlaybackMode.SelectedIndex == 0 && prepared is null)
        {
            Pause();
            media.Close();
            mediaReady = false;
            UpdateButtons();
            ShowStatus("Original WAV unavailable. Relink WAV for original playback.", true);
            return;
        }
        // Keeps the current playhead if media is loaded, otherwise uses the cursor; passing
        // `playing` and `segmentEnd` lets the new mode continue where the old one was.
        var position = mediaReady ? media.Position.TotalSeconds : MapView.CursorSeconds;
        await PreparePlaybackAsync(position, playing, segmentEnd);
    }

    private async Task PreparePlaybackAsync(double position, bool resume, double? stop)
    {
        Pause();
        if (PlaybackMode.SelectedIndex == 0)
        {
            OpenPlayback(prepared!.AnalysisPath, position, resume, stop);
            return;
        }

        // Captures the map before the await so a render that finishes after an edit can be
        // recognised as stale.
        var snapshot = ActiveMap!;
        var cancellation = synthCancellation = new();
        synthBusy = true;
        string? pending = null;
        AnalysisProgressPanel.Visibility = Visibility.Visible;
        AnalysisStageLabel.Text = "Preparing synth locally…";
        UpdateButtons();
        try
        {
            // Reuses the cached render only when it was made from this snapshot and the file still
            // exists on disk.
            if (synthMap != snapshot || synthPath is null || !File.Exists(synthPath))
            {
                // Renders to a fresh name so the cached file is not overwritten until the new
                // render is adopted.
                pending = Path.Combine(Path.GetTempPath(), "CyroLix-synth-" + Guid.NewGuid().ToString("N") + ".wav");
                var sequence = PerformanceSequence.Create(snapshot);
                await Task.Run(() => SynthRenderer.Render(sequence, pending, cancellation.Token), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // If the window is closing or the active map changed during the render, the result
                // is dropped; `pending` is still set, so the finally block deletes it.
                if (closing || !ReferenceEquals(ActiveMap, snapshot)) return;
                // The previous synth file is deleted only after a new render succeeded.
                DeleteSynth();
                synthPath = pending;
                synthMap = snapshot;
                // Clearing `pending` hands the file to `synthPath`, so the finally block leaves it
                // alone.
                pending = null;
            }
            OpenPlayback(synthPath, position, resume, stop);
            ShowStatus(
                "Synth ready · " +
                (ProposalForeground ? "Proposal" :
                 reanalysisProposal is not null ? "Current" :
                 OriginalForeground ? "Original" : "Edited") +
                " only · original recording unchanged.", false);
        }
        catch (OperationCanceledException)
        {
            if (closing) return;
            // Falls back to original mode; reopening without `resume` leaves the original audio
            // paused at the same position.
            SetOriginalMode();
            if (prepared is not null) OpenPlayback(prepared.AnalysisPath, position);
            ShowStatus("Synth preparation cancelled. Original audio remains available.", false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            if (closing) return;
            SetOriginalMode();
            if (prepared is not null) OpenPlayback(prepared.AnalysisPath, position);
            ShowStatus("Synth could not be prepared. " + exception.Message, true);
        }
        finally
        {
            // Removes an unfinished, cancelled or discarded render.
            if (pending is not null) DeleteFile(pending);
            synthCancellation = null;
            cancellation.Dispose();
            synthBusy = false;
            if (!closing)
            {
                AnalysisProgressPanel.Visibility = Visibility.Collapsed;
                UpdateButtons();
            }
        }
    }

    private void SetOriginalMode()
    {
        // Brackets the programmatic change so PlaybackMode_Changed returns early instead of
        // starting another preparation.
        changingPlayback = true;
        PlaybackMode.SelectedIndex = 0;
        changingPlayback = false;
    }

    private void DeleteSynth()
    {
        if (synthPath is not null) DeleteFile(synthPath);
        synthPath = null;
        synthMap = null;
    }

    /// <summary>
    /// Deletion is best effort: IO and permission failures are swallowed, so cleanup never turns
    /// into an error.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// With the range turned off this succeeds with 0 to the full duration; it fails only when
    /// `info` is missing or the typed range is invalid. For example, on a 30 s recording, 5–12
    /// passes, while 12–5 or 5–40 fail. On failure, start and end may hold partly parsed values.
    /// </summary>
    private bool TryRange(out double start, out double end)
    {
        start = 0;
        end = info?.DurationSeconds ?? 0;
        if (info is null) return false;
        if (RangeEnabled.IsChecked != true) return true;
        return TryParseNumber(RangeStart.Text, out start)
            && TryParseNumber(RangeEnd.Text, out end)
            && double.IsFinite(start) && double.IsFinite(end)
            && start >= 0 && start < end && end <= info.DurationSeconds;
    }

    private void Range_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can fire while the XAML is still loading, before these named controls exist.
        if (RangeHint is null || RangeStart is null || RangeEnd is null || WaveView is null || MapView is null) return;
        // Range markers are drawn only for an enabled and valid range; otherwise both views clear
        // them.
        var valid = TryRange(out var start, out var end) && RangeEnabled.IsChecked == true;
        WaveView.RangeStartSeconds = MapView.RangeStartSeconds = valid ? start : null;
        WaveView.RangeEndSeconds = MapView.RangeEndSeconds = valid ? end : null;
        MapView.InvalidateVisual();
        WaveView.InvalidateVisual();
        RangeHint.Text = RangeEnabled.IsChecked != true ? "Full clip export" : valid ? $"{start:0.###}–{end:0.###} s · exported from 0" : "Enter a valid range inside the recording";
        RangeHint.Foreground = valid || RangeEnabled.IsChecked != true ? Brushes.LightSlateGray : Brushes.Salmon;
        UpdateButtons();
    }

    private void SetIn_Click(object sender, RoutedEventArgs e)
    {
        RangeEnabled.IsChecked = true;
        // Uses invariant culture with up to three decimals, so the text is the same regardless of
        // the user's locale.
        RangeStart.Text = MapView.CursorSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void SetOut_Click(object sender, RoutedEventArgs e)
    {
        RangeEnabled.IsChecked = true;
        RangeEnd.Text = MapView.CursorSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void PlayRange_Click(object sender, RoutedEventArgs e)
    {
        // Requires loaded media and a valid range.
        if (!mediaReady || synthBusy || !TryRange(out var start, out var end)) return;
        // Pauses before repositioning so the jump to `start` does not play audio from the old
        // position.
        media.Pause();
        media.Position = TimeSpan.FromSeconds(start);
        segmentEnd = end;
        media.Play();
        playing = true;
        PlayButton.Content = "Pause";
        playbackStartSeconds = start;
        // Range playback does not arm the space-bar return to the cursor.
        spaceReturnOnStop = false;
    }

    private byte[] ExportData()
    {
        // Failures are raised as InvalidDataException so the callers' catch blocks report them in
        // the status bar.
        if (map is null || !TryRange(out var start, out var end)) throw new InvalidDataException("Select a valid export range.");
        return MidiExporter.Generate(PerformanceSequence.Create(map, start, end), musicalGrid);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = ExportData();
            // Default name comes from the document, then the original WAV, then "analysis", with
            // "-range" added when a range is active.
            var dialog = new SaveFileDialog { Filter = "MIDI file (*.mid)|*.mid", DefaultExt = ".mid", AddExtension = true, FileName = Path.GetFileNameWithoutExtension(documentPath ?? prepared?.OriginalPath ?? "analysis") + (RangeEnabled.IsChecked == true ? "-range" : "") + ".mid" };
            if (dialog.ShowDialog(this) != true) return;
            var directory = Path.GetDirectoryName(dialog.FileName)!;
            // Writes to a temporary file in the target folder and then moves it over the target,
            // so an existing file is only replaced once the write is complete.
            var temporary = Path.Combine(directory, ".CyroLix-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, data);
                File.Move(temporary, dialog.FileName, true);
            }
            finally { DeleteFile(temporary); }
            ShowStatus($"MIDI saved · {musicalGrid.Bpm:0.###} BPM · {musicalGrid.Numerator}/{musicalGrid.Denominator} · not quantized. Preserve file tempo on import. Bar 1 origin does not shift MIDI.", false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowStatus("MIDI export failed. " + exception.Message, true);
        }
    }

    /// <summary>
    /// Records where the press started, relative to the button, so MidiDrag_Move can measure the
    /// distance.
    /// </summary>
    private void MidiDrag_Start(object sender, MouseButtonEventArgs e) => midiDragStart = e.GetPosition(DragMidiButton);

    private void MidiDrag_Move(object sender, MouseEventArgs e)
    {
        // Acts only while the left button is held after a press on this button.
        if (e.LeftButton != MouseButtonState.Pressed || midiDragStart is not { } start) return;
        var current = e.GetPosition(DragMidiButton);
        // Stays below the system drag threshold, so small jitters during a click do not start a
        // drag.
        if (Math.Abs(current.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared first so one press starts at most one drag.
        midiDragStart = null;
        try
        {
            // The drop target receives a real file path, so the MIDI is written to a per-user
            // local folder; this method does not delete those files.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyroLix", "MidiExports");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "CyroLix-" + Guid.NewGuid().ToString("N") + ".mid");
            File.WriteAllBytes(path, ExportData());
            var item = MidiFileDrop.Create(path);
            // DoDragDrop returns only when the drop finishes; None means the user cancelled or the
            // target refused.
            var effects = DragDrop.DoDragDrop(DragMidiButton, item, DragDropEffects.Copy);
            ShowStatus(effects == DragDropEffects.None
                ? "MIDI drag cancelled. Analysis unchanged."
                : $"MIDI handed to the target · {musicalGrid.Bpm:0.###} BPM · {musicalGrid.Numerator}/{musicalGrid.Denominator} · not quantized. Save/copy media in your DAW project.",
                false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Runtime.InteropServices.COMException)
        {
            ShowStatus("MIDI drag failed. " + exception.Message, true);
        }
    }

    private void UpdateExportButtons()
    {
        // Guards against calls made during XAML loading, before the controls exist.
        if (ExportButton is null || RangeEnabled is null || PlaybackMode is null) return;
        var available = map is not null && map.Notes.Length > 0;
        // Any document, analysis, open or synth job counts as busy and disables export and range
        // editing.
        var busy = documentBusy || analysisCancellation is not null || openCancellation is not null || synthBusy;
        var valid = TryRange(out _, out _);
        ExportButton.IsEnabled = DragMidiButton.IsEnabled = available && valid && !busy;
        // Mode switching needs a map plus either the original WAV or notes to synthesise.
        PlaybackMode.IsEnabled = map is not null && (prepared is not null || ActiveMap?.Notes?.Length > 0) && !busy;
        RangeEnabled.IsEnabled = info is not null && !busy;
        RangeStart.IsEnabled = RangeEnd.IsEnabled = SetInButton.IsEnabled = SetOutButton.IsEnabled =
            info is not null && RangeEnabled.IsChecked == true && !busy;
        // Range playback also needs loaded media, because it seeks the current player.
        PlayRangeButton.IsEnabled = mediaReady && valid && RangeEnabled.IsChecked == true && !synthBusy;
    }
    private void ResetGrid()
    {
        // `resettingGrid` mutes the grid change handlers while the controls are set; RefreshGrid
        // runs once at the end.
        resettingGrid = true;
        musicalGrid = new(60, 4, 4, 0, 4); GridBpm.Text = "60"; GridNumerator.Text = "4";
        GridDenominator.SelectedIndex = 2; GridOrigin.Text = "0"; GridResolution.SelectedIndex = 2;
        GridVisible.IsChecked = false; GridHint.Text = "Settings apply automatically · no quantization";
        GridHint.Foreground = Brushes.LightSlateGray;
        resettingGrid = false; RefreshGrid();
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture: "1.5" parses either way, while
    /// "1,5" fails the invariant parse and then succeeds in a comma-decimal locale.
    /// </summary>
    private static bool GridNumber(string text, out double number) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number);

    private void GridApply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The numerator is parsed with int.TryParse in the current culture; BPM and origin use
            // GridNumber.
            if (!GridNumber(GridBpm.Text, out var bpm) || !int.TryParse(GridNumerator.Text, out var numerator) || !GridNumber(GridOrigin.Text, out var origin))
                throw new InvalidDataException("Enter valid BPM, numerator and origin values.");
            // The denominator comes from the item's displayed Content, and the resolution comes
            // from its Tag.
            var next = new MusicalGrid(bpm, numerator,
                int.Parse(((ComboBoxItem)GridDenominator.SelectedItem).Content.ToString()!), origin,
                int.Parse(((ComboBoxItem)GridResolution.SelectedItem).Tag.ToString()!));
            // Checked against the recording length (0 when none is loaded); an
            // InvalidDataException from here or from the parsing above leaves `musicalGrid`
            // unchanged.
            next.Validate(info?.DurationSeconds ?? 0);
            // Marks the document dirty only when a setting actually changed.
            if (next != musicalGrid) MarkDocumentDirty();
            musicalGrid = next; RefreshGrid();
            GridHint.Text = "Applied · no quantization · Bar 1 is visual; MIDI keeps audio timing";
            GridHint.Foreground = Brushes.LightSlateGray;
        }
        catch (InvalidDataException exception)
        {
            // Redraws with the retained grid so the views and MIDI label do not show a
            // half-applied state.
            RefreshGrid(); GridHint.Text = exception.Message + " Previous settings retained.";
            GridHint.Foreground = Brushes.Salmon;
        }
    }

    private void GridVisibility_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || resettingGrid || MapView is null)
            return;
        // Showing the grid re-applies the fields, so edits made while it was hidden take effect;
        // hiding only redraws with no grid.
        if (GridVisible.IsChecked == true)
            GridApply_Click(sender, e);
        else
            RefreshGrid();
    }

    private void GridSetting_Changed(object sender, RoutedEventArgs e) => ApplyGridEdit(sender, e);

    private void ApplyGridEdit(object sender, RoutedEventArgs e)
    {
        if (!uiReady || resettingGrid) return;
        // Applies directly only when the grid is already visible; otherwise it turns the grid on
        // and leaves applying to the visibility change.
        if (GridVisible.IsChecked != true) GridVisible.IsChecked = true;
        else GridApply_Click(sender, e);
    }

    private void GridResolution_Changed(object sender, SelectionChangedEventArgs e) => ApplyGridEdit(sender, e);

    private void PitchLines_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || resettingGrid) return;
        MapView.ShowPitchLines = PitchLinesVisible.IsChecked == true;
        MapView.InvalidateVisual();
        // A hidden grid stays hidden: pitch lines are not a grid setting.
        if (GridVisible.IsChecked == true) ApplyGridEdit(sender, e);
    }

    private void UncertainRegions_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || resettingGrid) return;
        MapView.ShowUncertainRegions = UncertainRegionsVisible.IsChecked == true;
        MapView.InvalidateVisual();
    }

    private void RefreshGrid()
    {
        // A hidden grid is passed to the views as null, but the MIDI label still reports
        // `musicalGrid`, because export uses it either way.
        MusicalGrid? active = GridVisible.IsChecked == true ? musicalGrid : null;
        WaveView.Grid = MapView.Grid = active;
        MapView.InvalidateVisual(); WaveView.InvalidateVisual(); Rulers?.InvalidateVisual();
        MidiTempoLabel.Text = $"MIDI: {musicalGrid.Bpm:0.###} BPM · {musicalGrid.Numerator}/{musicalGrid.Denominator} · 960 PPQ · not quantized";
    }

    private void GridOrigin_Click(object sender, RoutedEventArgs e)
    {
        // Uses nine decimals so the origin keeps close to the cursor's full precision.
        GridOrigin.Text = MapView.CursorSeconds.ToString("0.#########", CultureInfo.InvariantCulture);
        ApplyGridEdit(sender, e);
    }

    private void PitchZoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MapView is null || PitchScroll is null) return;
        // Any zoom change switches to manual height, based on the zoom value.
        pitchManual = true; ResizePitch();
    }

    private void FitPitches_Click(object sender, RoutedEventArgs e)
    {
        // Clearing `pitchManual` gives MapView a NaN height, so layout sizes it to fit.
        pitchManual = false; ResizePitch(); PitchScroll.ScrollToVerticalOffset(0);
    }

    private void PitchViewport_Changed(object sender, ScrollChangedEventArgs e)
    {
        // Scroll events bubble up from nested scrollers, so only height changes of PitchScroll's
        // own viewport resize the map.
        if (ReferenceEquals(e.OriginalSource, PitchScroll) && e.ViewportHeightChange != 0) ResizePitch();
        Rulers?.InvalidateVisual();
        SyncPitchBar();
    }

    private void FixedPitchBar_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PitchScroll is not null) PitchScroll.ScrollToVerticalOffset(e.NewValue);
    }

    private void SyncPitchBar()
    {
        if (FixedPitchBar is null || PitchScroll is null || TimelineViewport is null) return;
        // Finds PitchScroll's offset inside the timeline so the fixed bar lines up with its
        // visible region.
        var origin = PitchScroll.TranslatePoint(new Point(), TimelineViewport);
        FixedPitchBar.Margin = new Thickness(0, origin.Y + 36,
            0, Math.Max(0, TimelineViewport.ActualHeight - origin.Y - PitchScroll.ViewportHeight));
        FixedPitchBar.Maximum = PitchScroll.ScrollableHeight;
        FixedPitchBar.ViewportSize = PitchScroll.ViewportHeight;
        FixedPitchBar.LargeChange = Math.Max(1, PitchScroll.ViewportHeight * .8);
        FixedPitchBar.SmallChange = 24;
        FixedPitchBar.Value = PitchScroll.VerticalOffset;
        // Hidden unless there is more than one pixel to scroll.
        FixedPitchBar.Visibility = PitchScroll.ScrollableHeight > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResizePitch()
    {
        if (MapView is null || PitchScroll is null || PitchZoom is null) return;
        var oldHeight = MapView.ActualHeight;
        var center = PitchScroll.VerticalOffset + PitchScroll.ViewportHeight / 2;
        // Manual height is the pitch span times the zoom plus 65, with a minimum of 230: a span of
        // 48 at zoom 10 gives 545. Auto uses NaN.
        var height = pitchManual ? Math.Max(230, MapView.PitchSpan * PitchZoom.Value + 65) : double.NaN;
        // Skips changes under 0.1 px and NaN-to-NaN; a change to or from NaN passes, because any
        // comparison involving NaN is false.
        if ((double.IsNaN(height) && double.IsNaN(MapView.Height)) || Math.Abs(MapView.Height - height) < .1) return;
        MapView.Height = height;
        MapView.InvalidateVisual(); Rulers?.InvalidateVisual();
        if (pitchManual && oldHeight > 0)
            Dispatcher.BeginInvoke(() => PitchScroll.ScrollToVerticalOffset(Math.Max(0, center / oldHeight * height - PitchScroll.ViewportHeight / 2)));
    }

    private void Shortcuts_Click(object sender, RoutedEventArgs e) => ShowKeyboardShortcuts();

    /// <summary>
    /// Pause keeps segmentEnd, so callers that reopen playback can still read it; a new play or a
    /// seek clears it.
    /// </summary>
    private void Pause()
    {
        // `segmentEnd` is deliberately left untouched here.
        media.Pause();
        playing = false;
        PlayButton.Content = "Play";
    }

    private void Seek(double seconds)
    {
        // Seeking cancels any segment stop, so callers that need one must set it after calling
        // Seek.
        segmentEnd = null;
        media.Position = TimeSpan.FromSeconds(seconds);
        // Moves the cursor in all three views together so they stay in sync.
        MapView.CursorSeconds = WaveView.CursorSeconds = AnnotationView.CursorSeconds = seconds;
        TimeLabel.Text = $"{seconds:0.000} / {info?.DurationSeconds ?? 0:0.000} s";
        RevealTime(seconds, seconds);
    }

    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlayback(false);

    /// <summary>
    /// Space (returnOnStop) stops back at the cursor where its own playback began; the button and
    /// range playback do not arm that return.
    /// </summary>
    private void TogglePlayback(bool returnOnStop)
    {
        if (!mediaReady || synthBusy) return;
        if (playing)
        {
            Pause();
            // Returns to the start only for a space-bar stop of playback that the space bar itself
            // started.
            if (returnOnStop && spaceReturnOnStop) Seek(playbackStartSeconds);
            spaceReturnOnStop = false;
            return;
        }
        // A fresh play clears any segment end and remembers where it began, for a later space-bar
        // stop.
        segmentEnd = null;
        playbackStartSeconds = media.Position.TotalSeconds;
        spaceReturnOnStop = returnOnStop;
        media.Play();
        playing = true;
        PlayButton.Content = "Pause";
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during synth preparation, because the player may be about to be replaced.
        if (synthBusy) return;
        Pause();
        playbackStartSeconds = 0;
        spaceReturnOnStop = false;
        Seek(0);
    }

    private void PlayNote_Click(object sender, RoutedEventArgs e)
    {
        if (!mediaReady || synthBusy || ActiveMap is not { } active || NotesGrid.SelectedItem is not NoteRow row) return;
        // `row.Index` indexes the active map's notes, so the grid rows are expected to match
        // ActiveMap.
        var note = active.Notes[row.Index];
        Seek(note.StartSeconds);
        // Set after Seek, because Seek clears `segmentEnd`.
        segmentEnd = note.EndSeconds;
        playbackStartSeconds = note.StartSeconds;
        spaceReturnOnStop = false;
        media.Play();
        playing = true;
        PlayButton.Content = "Pause";
    }
}
