/*
 * Tests the document store and section reanalysis on a document made from the fixture map and a
 * WAV rendered from it. The tests cover replacing a time scope with a proposal and accepting it as
 * the new detected baseline, and saving and loading with the audio reference, hash and view. They
 * also check finding audio that has moved, keeping the old file when a save fails, rejecting
 * truncated or unknown-schema files, checking the saved selection against the layer in front, and
 * upgrading older documents. Each test works in its own temporary folder, which Dispose deletes.
 */
using System.Security.Cryptography;
using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

public sealed class DocumentTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("cyrolix-documents-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Renders the fixture map to a WAV and creates a document for it; the rendered path comes back
    /// through wav for later saves and hashing.
    /// </summary>
    private AnalysisDocument Create(out string wav)
    {
        wav = Fixtures.Wav(folder, Fixtures.Map());
        return AnalysisDocumentStore.Create(wav, 48000, Fixtures.Map(), "test", wav);
    }

    [Fact]
    public void SectionReanalysisReplacesTheScopeAndTheAcceptedDocumentKeepsItsBaseline()
    {
        var document = Create(out string wav);
        var scope = SectionReanalysis.Scope(document.EffectiveMap, 1.2, 1.6);
        // The 1.2–1.6 s selection lies inside note 1 (1–2 s), so the scope widens to that note's
        // span, indexes 1 to 2, and the context adds 0.5 s on each side.
        Assert.Equal(new ReanalysisScope(1.2, 1.6, 1, 2, 0.5, 2.5), scope);

        NoteMap context = new(2, [new(63, 0.5, 1.5, false), new(65, 1.6, 2, false)], [new(0.2, 311.1, true)], []);
        var proposal = SectionReanalysis.Propose(document, context, scope, SegmentationProfile.Sensitive, "test", "engine", "worker");
        // Of the context's notes, the 63 is fitted to the 1–2 s scope in place of the 62 while the
        // 65 is not kept, and the fixture bend on the replaced note goes with it.
        Assert.Equal([60, 63, 64], proposal.Map.Notes.Select(n => n.Pitch));
        Assert.Equal(new NoteInterval(63, 1, 2, false), proposal.Map.Notes[1]);
        Assert.Empty(proposal.Map.Bends);
        Assert.Equal("local-sensitive", proposal.Revision.ParameterProfile);
        Assert.StartsWith("Sensitive: replace 1 with 1 notes", proposal.Summary);

        var accepted = SectionReanalysis.Accept(document, proposal);
        // Accept returns the parts to place in the document, which is rebuilt from them here
        // before it is validated, saved and reloaded.
        var next = document with { EffectiveMap = accepted.Map, EffectiveNoteIds = accepted.NoteIds, Revisions = accepted.Revisions, Fretboard = accepted.Fretboard };
        Assert.Equal(proposal.Map.Notes, DetectedBaseline.From(next).Map.Notes);
        AnalysisDocumentStore.Validate(next);
        string path = Path.Combine(folder, "accepted.zaltarix");
        AnalysisDocumentStore.Save(path, next, wav);
        Assert.Equal(proposal.NoteIds, DetectedBaseline.From(AnalysisDocumentStore.Load(path)).NoteIds);

        // The same proposal can't be accepted a second time.
        Assert.Throws<InvalidDataException>(() => SectionReanalysis.Accept(next, proposal));
        // Transposing the accepted 63 up to 64 (E4) makes a manual edit inside the scope, so
        // reanalysing that scope is refused, and the message names the note and its span.
        var edited = next with { EffectiveMap = NoteEditor.Transpose(Fixtures.State(next.EffectiveMap) with { NoteIds = next.EffectiveNoteIds }, [1], 1).Map };
        var error = Assert.Throws<InvalidDataException>(() => SectionReanalysis.ProtectManualEdits(edited, scope));
        Assert.Contains("E4 correction/bend (1–2 s)", error.Message);
    }

    [Fact]
    public void DocumentsRoundTripResolveMovedAudioAndKeepThePreviousFileOnFailure()
    {
        var document = Create(out string wav);
        // The stored hash is the lowercase hex SHA-256 of the WAV file's bytes, and the reference
        // holds 10 s of 48 kHz mono, 480000 samples.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(wav))), document.Audio.Sha256);
        Assert.Equal(new AudioReference(wav, document.Audio.Sha256, 10, 48000, 1, 480000), document.Audio);
        Assert.NotNull(document.Fretboard);

        string sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, path = Path.Combine(sub, "take.zaltarix");
        TimeAnnotation note = new("a", "Intro", "", 0, 1);
        var saved = AnalysisDocumentStore.Save(path, document with { Annotations = [note], View = document.View with { SelectedNote = 1 } }, wav);
        var loaded = AnalysisDocumentStore.Load(path);
        Assert.Equal(saved.Audio, loaded.Audio);
        Assert.Equal(document.EffectiveMap.Notes, loaded.EffectiveMap.Notes);
        Assert.Equal(document.EffectiveMap.Bends, loaded.EffectiveMap.Bends);
        Assert.Equal(document.EffectiveMap.PitchCurve, loaded.EffectiveMap.PitchCurve);
        Assert.Equal(document.EffectiveNoteIds, loaded.EffectiveNoteIds);
        Assert.Equal(document.Fretboard!.Assignments, loaded.Fretboard!.Assignments);
        Assert.Equal((document.Grid, saved.View), (loaded.Grid, loaded.View));
        Assert.Equal([note], loaded.Annotations);

        using (var audio = PreparedWav.Open(AnalysisDocumentStore.ResolveAudio(path, loaded.Audio)))
            Assert.Equal((loaded.Audio.SampleCount, loaded.Audio.DurationSeconds), (audio.SampleCount, audio.DurationSeconds));
        // With the WAV moved next to the document under a new name, resolving still finds it, and
        // its hash matches the stored one.
        string moved = Path.Combine(sub, "take.wav");
        File.Move(wav, moved);
        Assert.Equal(moved, AnalysisDocumentStore.ResolveAudio(path, loaded.Audio));
        Assert.Equal(loaded.Audio.Sha256, AnalysisDocumentStore.HashAudio(moved, CancellationToken.None));
        Assert.Throws<OperationCanceledException>(() => AnalysisDocumentStore.HashAudio(moved, new CancellationToken(true)));

        // A grid with tempo 5 fails validation during the save; the earlier file must stay as it
        // was, with no stray file left beside it.
        string before = File.ReadAllText(path);
        Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Save(path, document with { Grid = new MusicalGrid(5) }, moved));
        Assert.Equal(before, File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(sub, "*.zaltarix*"));

        // Half a file and a schema version above the one written are both refused on load.
        File.WriteAllText(path, before[..(before.Length / 2)]);
        Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Load(path));
        File.WriteAllText(path, before.Replace("\"SchemaVersion\": 2", "\"SchemaVersion\": 3"));
        Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Load(path));
    }

    [Fact]
    public void TheSavedSelectionCountsTheNotesOfTheLayerInFront()
    {
        // Deleting note 2 leaves the edit with two notes while the detection keeps three, so index
        // 2 is a valid selection only with the original in front, and index 3 never is.
        var document = Create(out string wav);
        var deleted = NoteEditor.Delete(Fixtures.State(document.EffectiveMap) with { NoteIds = document.EffectiveNoteIds }, [2]);
        var edited = document with
        {
            EffectiveMap = deleted.Map, EffectiveNoteIds = deleted.NoteIds, ManualEdits = deleted.Edits,
            Fretboard = FretboardEditor.Reconcile(document.Fretboard, deleted.Map, deleted.NoteIds)
        };
        string path = Path.Combine(folder, "original.zaltarix");
        AnalysisDocumentStore.Save(path, edited with { View = edited.View with { OriginalForeground = true, SelectedNote = 2 } }, wav);
        Assert.Equal(2, AnalysisDocumentStore.Load(path).View.SelectedNote);
        Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Validate(edited with { View = edited.View with { OriginalForeground = true, SelectedNote = 3 } }));
        Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Validate(edited with { View = edited.View with { SelectedNote = 2 } }));
    }

    [Fact]
    public void UpgradeGivesOlderDocumentsStringsAndValidateRejectsBrokenOnes()
    {
        var document = Create(out _);
        // A version 1 document without a fretboard is brought to the current schema with the same
        // suggested fretboard a new document gets; a current document comes back as the same
        // instance.
        var old = AnalysisDocumentStore.Upgrade(document with { SchemaVersion = 1, Fretboard = null });
        Assert.Equal(AnalysisDocument.CurrentSchema, old.SchemaVersion);
        Assert.Equal(document.Fretboard!.Assignments, old.Fretboard!.Assignments);
        Assert.Same(document, AnalysisDocumentStore.Upgrade(document));

        // Each of these breaks one rule: a malformed hash, a repeated note id, no revisions, a
        // selection past the last note, an annotation with no title, and the same revision id
        // twice with different profiles.
        foreach (var broken in new[]
        {
            document with { Audio = document.Audio with { Sha256 = "xyz" } },
            document with { EffectiveNoteIds = ["a", "a", "b"] },
            document with { Revisions = [] },
            document with { View = document.View with { SelectedNote = 3 } },
            document with { Annotations = [new("a", "", "", 0, 1)] },
            document with { Revisions = [document.Revisions[0], document.Revisions[0] with { ParameterProfile = "local-balanced" }] },
        })
            Assert.Throws<InvalidDataException>(() => AnalysisDocumentStore.Validate(broken));
    }
}
