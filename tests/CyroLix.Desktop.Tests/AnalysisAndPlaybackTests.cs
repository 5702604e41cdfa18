/*
 * Drive the real window headlessly through the Desktop helpers, clicking, pressing keys and
 * answering prompts while checking labels, button states, pitches and the cursor. Rendered notes
 * start at 0.3 s and come every 0.45 s, so three pitches make a 1.95 s recording with notes near
 * 0.3–0.65, 0.75–1.1 and 1.2–1.55 s.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace CyroLix.Desktop.Tests;

public class AnalysisAndPlaybackTests
{
    [AvaloniaFact]
    public async Task AnalyzeAgainAsksFirstAndCancelKeepsTheAnalysis()
    {
        // Two notes are found first, and their pitches must survive the cancelled rerun.
        var window = await Desktop.AnalysedAsync(52, 57);
        var status = window.StatusLabel.Text;
        Desktop.Click(window.AnalyzeButton);
        // With an analysis on screen, Analyze asks first, and declining leaves the status
        // unchanged and the Cancel button disabled.
        await window.Answer("Cancel");
        Assert.False(window.CancelButton.IsEnabled);
        Assert.Equal(status, window.StatusLabel.Text);
        Desktop.Click(window.AnalyzeButton);
        await window.Answer("Analyze");
        Assert.Equal("Analyzing locally…", window.StatusLabel.Text);
        Desktop.Click(window.CancelButton);
        // Analyze turning back on marks the end of the cancelled run.
        await Desktop.Until(() => window.AnalyzeButton.IsEnabled);
        Assert.Equal("Analysis cancelled. Audio remains available.", window.StatusLabel.Text);
        Assert.Equal([52, 57], window.Pitches());
    }

    [AvaloniaFact]
    public async Task AFileThatIsNoWavIsRefusedAndNothingLoads()
    {
        var window = Desktop.Open();
        // A temp file holding text rather than RIFF data must be refused.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not audio");
        await window.OpenAudioAsync(path);
        Assert.Equal("No audio loaded", window.FileLabel.Text);
        Assert.Null(window.MapView.Map);
        // Some status other than the ready message must be shown.
        Assert.NotEqual("Ready · Original WAV files are never modified.", window.StatusLabel.Text);
        Assert.False(window.PlayButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task PlayPauseStopSpaceHomeAndGapClicksMoveTheCursor()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        // A click in a gap of the map seeks there; Space plays and its second press returns there.
        window.MouseClick(window.MapPoint(1.0, 60));
        // The .02 s tolerance allows for pixel rounding between time and position.
        Assert.Equal(1.0, window.MapView.CursorSeconds, .02);
        window.Key(Key.Space);
        await Desktop.Until(() => window.MapView.CursorSeconds > 1.2);
        window.Key(Key.Space);
        // The second Space pauses and puts the cursor back where the first one started.
        Assert.Equal(1.0, window.MapView.CursorSeconds, .02);
        Assert.Equal("Play", window.PlayButton.Content);
        Desktop.Click(window.PlayButton);
        Assert.Equal("Pause", window.PlayButton.Content);
        await Desktop.Until(() => window.MapView.CursorSeconds > 1.2);
        Desktop.Click(window.PlayButton);
        Assert.Equal("Play", window.PlayButton.Content);
        Desktop.Click(window.StopButton);
        // Stop returns the cursor to 0, while the pause before it kept the position.
        Assert.Equal(0, window.MapView.CursorSeconds);
        window.MouseClick(window.MapPoint(1.0, 60));
        window.Key(Key.Home);
        Assert.Equal(0, window.MapView.CursorSeconds);

        // Playing from near the end stops there.
        window.MouseClick(window.MapPoint(1.85, 60));
        // From 1.85 s, in the trailing silence, playback runs out at the 1.95 s end and the button
        // goes back to Play.
        Desktop.Click(window.PlayButton);
        await Desktop.Until(() => (string?)window.PlayButton.Content == "Play");
        Assert.Equal(1.95, window.MapView.CursorSeconds, 3);
        Assert.Equal("1.95 / 1.95 s", window.PositionLabel.Text);
    }

    [AvaloniaFact]
    public async Task NextSelectsAndPlaysOneNoteThenStopsAfterIt()
    {
        var window = await Desktop.AnalysedAsync(52, 57, 64);
        Desktop.Click(window.NextButton);
        Desktop.Click(window.NextButton);
        Assert.StartsWith("Note 2 · A3", window.SelectionLabel.Text);
        await Desktop.Until(() => (string?)window.PlayButton.Content == "Play" && window.MapView.CursorSeconds > 1);
        // Next selects pitch 57 and plays just that note, stopping 0.1 s after the note's detected
        // end.
        Assert.Equal(window.MapView.Map!.Notes[1].EndSeconds + .1, window.MapView.CursorSeconds, 3);
        Desktop.Click(window.PreviousButton);
        Assert.Equal(0, window.MapView.SelectedIndex);
        Desktop.Click(window.PlayNoteButton);
        Assert.Equal("Pause", window.PlayButton.Content);
    }

    [AvaloniaFact]
    public async Task SynthModeRendersTheVisibleNotesAndCanGoBack()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        window.PlaybackMode.SelectedIndex = 1;
        // Index 1 switches to synth playback, and awaiting AudioRefresh waits out the switch
        // before the status is read.
        await window.AudioRefresh;
        Assert.Equal("Synth ready · Edited only · original recording unchanged.", window.StatusLabel.Text);
        window.PlaybackMode.SelectedIndex = 0;
        await window.AudioRefresh;
        Assert.Equal("Original audio ready. Recording unchanged.", window.StatusLabel.Text);
        Desktop.Click(window.PlayButton);
        Assert.Equal("Pause", window.PlayButton.Content);
    }

    [AvaloniaFact]
    public async Task OpeningAnotherWavClearsTheGuitarRollWithTheMap()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        Assert.StartsWith("String ", window.GuitarView.PositionDescription(0));
        // Not awaited, because opening waits on the Discard prompt that is answered next.
        var opening = window.OpenAudioAsync(Desktop.Render(60));
        await window.Answer("Discard");
        await Desktop.Until(() => window.MapView.Map is null);
        // Cancelling the new analysis lets opening complete with no map, so the roll has nothing
        // to describe for note 0.
        Desktop.Click(window.CancelButton);
        await opening;
        Assert.Equal("", window.GuitarView.PositionDescription(0));
    }
}
