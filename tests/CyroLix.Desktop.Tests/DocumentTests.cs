/*
 * Drives the main window through the life of a saved analysis: saving to a path, editing and
 * saving again with Ctrl+S, closing, reopening, copying the path, relinking the WAV, and refusing
 * a WAV that no longer matches. Each test starts from a freshly analysed window and writes the
 * document beside its audio or in another folder. It then checks the labels and the title's
 * trailing " *" unsaved marker. It also checks what AnalysisDocumentStore.Load reads back from
 * disk, so each save is proven by the file rather than by window state.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CyroLix.Engine;

namespace CyroLix.Desktop.Tests;

public class DocumentTests
{
    [AvaloniaFact]
    public async Task SaveEditCtrlSCloseReopenRelinkAndCopyPath()
    {
        // The two pitches become the analysed notes, so every edit below can be checked as a plain
        // pitch list.
        var window = await Desktop.AnalysedAsync(52, 57);
        var wav = window.Session.AudioPath!;
        var path = Path.Combine(Path.GetDirectoryName(wav)!, "riff.zaltarix");
        Assert.True(await window.SaveToPathAsync(path));
        Assert.Equal("Analysis: " + path, window.DocumentPathLabel.Text);
        Assert.DoesNotContain("*", window.Title);

        window.SelectNote(0);
        window.Key(Key.Up);
        // The key's effect is awaited before the title is checked for the unsaved marker; Up
        // raises note 0 by one semitone, from 52 to 53.
        await Desktop.Until(() => window.Pitches()[0] == 53);
        Assert.EndsWith(" *", window.Title);
        window.Key(Key.S, RawInputModifiers.Control);
        await Desktop.Until(() => !window.Title!.EndsWith('*'));
        // Reading the file back shows that Ctrl+S wrote the edit to the path chosen by the earlier
        // save.
        Assert.Equal([53, 57], AnalysisDocumentStore.Load(path).EffectiveMap.Notes.Select(n => n.Pitch));

        await window.CopyAnalysisPathAsync();
        Assert.Equal(path, await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(window.Clipboard!));

        window.Click("Close analysis");
        Assert.Equal("No audio loaded", window.FileLabel.Text);
        Assert.Null(window.MapView.Map);

        // The session was cleared by the close above, so the pitches seen after reopening come
        // from disk.
        await window.OpenDocumentAsync(path);
        Assert.Equal("riff.zaltarix", window.FileLabel.Text);
        Assert.Equal([53, 57], window.Pitches());
        Assert.Equal("Analysis opened with original WAV verification.", window.StatusLabel.Text);

        // A byte copy under another name in another folder counts as the same recording, and
        // relinking to it marks the document unsaved.
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "moved.wav");
        File.Copy(wav, copy);
        Assert.True(await window.RelinkAsync(copy));
        Assert.Equal(copy, window.Session.AudioPath);
        Assert.EndsWith(" *", window.Title);
        // A render of a different pitch fails the match, and the reason is left in the status
        // line.
        Assert.False(await window.RelinkAsync(Desktop.Render(60)));
        Assert.Equal("Could not relink WAV. This WAV does not match the original recording.", window.StatusLabel.Text);
    }

    [AvaloniaFact]
    public async Task AnAnalysisWhoseWavChangedDoesNotOpen()
    {
        var window = await Desktop.AnalysedAsync(52);
        var path = Path.ChangeExtension(window.Session.AudioPath!, ".zaltarix");
        await window.SaveToPathAsync(path);
        // Overwriting the WAV beside the saved analysis with a render of pitch 53 makes the
        // recording differ from the one that was saved.
        File.Copy(Desktop.Render(53), window.Session.AudioPath!, true);
        // Closing asks a question here, and Discard lets the close go on.
        window.Click("Close analysis");
        await window.Answer("Discard");
        await window.OpenDocumentAsync(path);
        Assert.Equal("Could not open analysis. Original WAV changed since this analysis was saved.", window.StatusLabel.Text);
        // A refused open leaves no document loaded.
        Assert.Null(window.Session.Document);
    }

    [AvaloniaFact]
    public async Task ClosingAsksAboutUnsavedChangesAndRunningWork()
    {
        var window = await Desktop.AnalysedAsync(52);
        // The first close is cancelled, which keeps the window shown; once an analysis is started,
        // closing asks twice, first about the running work and then about unsaved changes.
        window.Close();
        await window.Answer("Cancel");
        Assert.True(window.IsVisible);
        Desktop.Click(window.AnalyzeButton);
        await window.Answer("Analyze");
        window.Close();
        await window.Answer("Close");
        await window.Answer("Discard");
        await Desktop.Until(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public async Task ClosingTheAnalysisWithUnsavedChangesCanSaveThem()
    {
        var window = await Desktop.AnalysedAsync(52);
        var path = Path.ChangeExtension(window.Session.AudioPath!, ".zaltarix");
        await window.SaveToPathAsync(path);
        window.SelectNote(0);
        // Down lowers note 0 from 52 to 51, and the Save choice in the close prompt writes that to
        // the earlier path.
        window.Key(Key.Down);
        window.Click("Close analysis");
        await window.Answer("Save");
        await Desktop.Until(() => window.Session.Document is null);
        Assert.Equal([51], AnalysisDocumentStore.Load(path).EffectiveMap.Notes.Select(n => n.Pitch));
    }

    [AvaloniaFact]
    public async Task AnAnalysisWhoseWavMovedTakesTheWavBesideItOrOpensWithoutAudioForARelink()
    {
        var window = await Desktop.AnalysedAsync(52, 57);
        var wav = window.Session.AudioPath!;
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "riff.zaltarix");
        Assert.True(await window.SaveToPathAsync(path));
        // The WAV is moved into the document's folder under the document's base name, and opening
        // finds it there and still passes verification.
        var beside = Path.Combine(folder, "riff.wav");
        File.Move(wav, beside);
        var reopened = Desktop.Open();
        await reopened.OpenDocumentAsync(path);
        Assert.Equal("Analysis opened with original WAV verification.", reopened.StatusLabel.Text);
        Assert.Equal(beside, reopened.Session.AudioPath);

        var moved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "riff.wav");
        File.Move(beside, moved);
        reopened = Desktop.Open();
        await reopened.OpenDocumentAsync(path);
        // With no WAV beside it, the document still opens its notes and asks for a relink in the
        // status line.
        Assert.Equal([52, 57], reopened.Pitches());
        Assert.StartsWith("Original WAV not found. Relink WAV", reopened.StatusLabel.Text);
        Assert.True(await reopened.RelinkAsync(moved));
        Assert.True(await reopened.SaveToPathAsync(path));
        // Saving after the relink stores the new WAV location in the document.
        Assert.Equal(moved, AnalysisDocumentStore.Load(path).Audio.Path);
    }
}
