/*
 * Exercises the engine's editors on the fixture map. It covers note edits that ask for
 * confirmation before cutting a bend and can restore the detection, fretboard string moves,
 * instrument changes and reconciliation, annotations that never overlap, and the musical grid's
 * layout and validation. Each editor takes a state or list and returns a new one; where nothing
 * changes, several return the same instance, which Assert.Same checks.
 */
using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

public sealed class EditingTests
{
    private static readonly NoteMap Detected = Fixtures.Map();

    [Fact]
    public void NoteEditorEditsAskBeforeCuttingBendsAndRestoreDetection()
    {
        var s = NoteEditor.Transpose(Fixtures.State(Detected), [0], 2);
        Assert.Equal(62, s.Map.Notes[0].Pitch);
        Assert.Equal("Transpose", Assert.Single(s.Edits).Operation);

        // Splitting at 1.4 s would cut the bend (1.1–1.8 s) and needs confirmation; at 1.05 s the
        // bend lies wholly in the second half, which gets a new id at index 2 and takes the bend.
        Assert.Throws<BendConfirmationRequiredException>(() => NoteEditor.Split(s, 1, 1.4));
        var split = NoteEditor.Split(s, 1, 1.05);
        Assert.Equal(["n0", "n1", split.NoteIds[2], "n2"], split.NoteIds);
        Assert.Equal(2, Assert.Single(split.Map.Bends).NoteIndex);

        // Ending note 1 at 1.6 s cuts the bend's return at 1.8 s, so the bend is removed only when
        // removeCutBends is passed; bounds of 1.5–2.5 s are refused outright.
        Assert.Throws<BendConfirmationRequiredException>(() => NoteEditor.Bounds(s, 1, 1, 1.6));
        Assert.Empty(NoteEditor.Bounds(s, 1, 1, 1.6, removeCutBends: true).Map.Bends);
        Assert.Throws<InvalidDataException>(() => NoteEditor.Bounds(s, 1, 1.5, 2.5));

        // A detected bend is removed only with removeDetected, and adding a bend while a detected
        // one sits on the note also needs confirmation.
        Assert.Throws<BendConfirmationRequiredException>(() => NoteEditor.RemoveBend(s, 1));
        s = NoteEditor.RemoveBend(s, 1, removeDetected: true);
        Assert.Empty(s.Map.Bends);
        Assert.Throws<BendConfirmationRequiredException>(() => NoteEditor.Bend(Fixtures.State(Detected), 1, 1, 1.1, 1.3, 1.5, 1.8));
        s = NoteEditor.Bend(s, 1, 1, 1.1, 1.3, 1.5, 1.8);
        // A second manual bend on the same note replaces the first; its marker, 1.2, is the middle
        // of the 1.2–1.2 hold.
        s = NoteEditor.Bend(s, 1, 2, 1.1, 1.2, 1.2, 1.9);
        var bend = Assert.Single(s.Map.Bends);
        Assert.True(bend.IsManual);
        Assert.Equal((2d, 1.2), (bend.ExcursionSemitones, bend.MarkerTimeSeconds));

        Assert.Throws<BendConfirmationRequiredException>(() => NoteEditor.Merge(s, [0, 1], 60));
        // Merge ignores the order of the indexes and spans 0–2 s; the bend on note 1 would be cut,
        // so removeCutBends is needed.
        var merged = NoteEditor.Merge(s, [1, 0], 60, removeCutBends: true);
        Assert.Equal([new NoteInterval(60, 0, 2, false), Detected.Notes[2]], merged.Map.Notes);
        Assert.Empty(merged.Map.Bends);

        // The gap runs from 2 to 3 s, so a 1 s note at 2.5 s is cut to end at 3; a second one
        // finds no gap left and is refused.
        s = NoteEditor.CreateInGap(s, 67, 2.5, 1);
        Assert.Equal(new NoteInterval(67, 2.5, 3, false), s.Map.Notes[2]);
        Assert.Throws<InvalidDataException>(() => NoteEditor.CreateInGap(s, 67, 2.5, 1));
        s = NoteEditor.Delete(s, [2]);
        Assert.Equal(3, s.Map.Notes.Length);

        // Confirming note 0 changes nothing, so the same state comes back; only note 2, flagged in
        // the fixture, gets a confirmation, which unconfirming or transposing removes.
        Assert.Same(s, NoteEditor.Confirm(s, [0], true));
        var confirmed = NoteEditor.Confirm(s, [0, 2], true);
        Assert.Equal("n2", Assert.Single(confirmed.Confirmations).NoteId);
        Assert.Empty(NoteEditor.Confirm(confirmed, [2], false).Confirmations);
        Assert.Empty(NoteEditor.Transpose(confirmed, [2], 1).Confirmations);

        // Restoring 0.2–1.5 s touches notes 0 and 1, so the whole 0–2 s of both comes back as
        // detected, bend included; restoring an already detected range returns the same state.
        var restored = NoteEditor.RestoreDetected(s, 0.2, 1.5);
        Assert.Equal(Detected.Notes, restored.Map.Notes);
        Assert.Equal(Detected.Bends, restored.Map.Bends);
        Assert.Equal("Restore detection", restored.Edits[^1].Operation);
        Assert.Equal((0d, 2d), (restored.Edits[^1].AffectedStartSeconds, restored.Edits[^1].AffectedEndSeconds));
        Assert.Same(restored, NoteEditor.RestoreDetected(restored, 0, 10));
    }

    [Fact]
    public void FretboardSuggestsMovesChangesInstrumentAndReconciles()
    {
        var state = Fixtures.State(Detected);
        var preset = FretboardEditor.Instrument(FretboardEditor.DefaultInstrument);
        // The suggested string for every detected note has a fret on the default instrument.
        Assert.All(state.Fretboard.Assignments, (a, i) => Assert.NotNull(FretboardEditor.Fret(preset, Detected.Notes[i].Pitch, a.StringIndex)));

        // Moving a string marks the assignment manual, moving a note to the string it is already
        // on returns the same state, and string 0 is refused for note 0.
        var moved = FretboardEditor.MoveString(FretboardEditor.MoveString(state, 0, 2), 1, 2);
        Assert.Equal([new StringAssignment("n0", 2, true), new StringAssignment("n1", 2, true)], moved.Fretboard.Assignments[..2]);
        Assert.Same(moved, FretboardEditor.MoveString(moved, 1, 2));
        Assert.Throws<InvalidDataException>(() => FretboardEditor.MoveString(state, 0, 0));

        // Moving notes 0 and 1 as a group puts both on string 3 and logs a single AssignStrings
        // edit; a group move to string 0 is refused.
        var group = FretboardEditor.MoveStrings(moved, [0, 1], 0, 3);
        Assert.Equal([3, 3], group.Fretboard.Assignments[..2].Select(a => a.StringIndex));
        Assert.Equal("AssignStrings", group.Edits[^1].Operation);
        Assert.Throws<InvalidDataException>(() => FretboardEditor.MoveStrings(moved, [0, 1], 0, 0));

        // Changing to the bass-5-standard preset gives a fretboard that validates against the map,
        // while an unknown instrument id is refused.
        var bass = FretboardEditor.ChangeInstrument(moved, "bass-5-standard");
        Assert.Equal("bass-5-standard", bass.Fretboard.InstrumentId);
        FretboardEditor.Validate(bass.Fretboard, bass.Map, bass.NoteIds);
        Assert.Throws<InvalidDataException>(() => FretboardEditor.ChangeInstrument(moved, "banjo"));

        // A kept string keeps its manual flag, a new note gets a string, and no change keeps the instance.
        var created = NoteEditor.CreateInGap(moved, 45, 5, 1);
        Assert.Equal(new StringAssignment("n1", 2, true), created.Fretboard.Assignments[1]);
        Assert.NotNull(created.Fretboard.Assignments[3].StringIndex);
        Assert.Same(moved.Fretboard, FretboardEditor.Reconcile(moved.Fretboard, moved.Map, moved.NoteIds));
        // A note whose pitch changes loses its manual string flag when reconciled.
        Assert.False(FretboardEditor.Reconcile(moved.Fretboard, moved.Map with { Notes = [Detected.Notes[0] with { Pitch = 40 }, .. Detected.Notes[1..]] }, moved.NoteIds).Assignments[0].IsManual);
        // Transposing note 0 down to pitch 30 is refused.
        Assert.Throws<InvalidDataException>(() => NoteEditor.Transpose(moved, [0], -30));
    }

    [Fact]
    public void AnnotationsAreCreatedUpdatedMovedAndResizedWithoutOverlap()
    {
        // Without a neighbour an annotation at 5 s gets 1 s; one at 4.5 s is cut at the next
        // start, 5 s, the list stays in time order, and starting inside an existing one is
        // refused.
        var items = AnnotationEditor.Create([], 5, 10);
        items = AnnotationEditor.Create(items, 4.5, 10);
        Assert.Equal([(4.5, 5d), (5d, 6d)], items.Select(a => (a.StartSeconds, a.EndSeconds)));
        Assert.Throws<InvalidDataException>(() => AnnotationEditor.Create(items, 5.5, 10));

        items = AnnotationEditor.Update(items, items[1] with { Title = "Solo", Description = "bend" }, 10);
        Assert.Equal("Solo", items[1].Title);
        Assert.Throws<InvalidDataException>(() => AnnotationEditor.Update(items, items[1] with { StartSeconds = 4.8 }, 10));

        // Pulling annotation 1's start back to 4.8 s shortens annotation 0 so that it ends there.
        items = AnnotationEditor.Resize(items, 1, true, 4.8, 10);
        Assert.Equal([(4.5, 4.8), (4.8, 6d)], items.Select(a => (a.StartSeconds, a.EndSeconds)));
        // Moves keep the 0.3 s length and stop at 0 and at the neighbour's start, 4.8 s; a resized
        // end stops at the 10 s clip end.
        var left = AnnotationEditor.Move(items, 0, -10, 10);
        Assert.Equal(0, left[0].StartSeconds);
        Assert.Equal(0.3, left[0].EndSeconds, 9);
        var right = AnnotationEditor.Move(left, 0, 10, 10);
        Assert.Equal(4.8, right[0].EndSeconds);
        Assert.Equal(10, AnnotationEditor.Resize(items, 1, false, 20, 10)[1].EndSeconds);
        // Shrunk to the minimum length, it can still be dragged longer again.
        var pair = AnnotationEditor.Create(AnnotationEditor.Create([], .5, 10), 1.5, 10);
        Assert.Equal(3, AnnotationEditor.Resize(AnnotationEditor.Resize(pair, 1, false, 0, 10), 1, false, 3, 10)[1].EndSeconds);
        Assert.Equal(1, AnnotationEditor.Resize(AnnotationEditor.Resize(pair, 0, true, 2, 10), 0, true, 1, 10)[0].StartSeconds);
    }

    [Fact]
    public void MusicalGridValidatesAndLaysOutBarsAndBeats()
    {
        // At 120 bpm in 6/8 the eighth-note unit lasts 0.25 s and a bar of six units 1.5 s; at
        // scale 200 lines fall every two units, labelled bar.unit, and at 100 only bars keep
        // labels.
        var grid = new MusicalGrid(120, 6, 8);
        Assert.Equal((0.25, 1.5), (grid.UnitSeconds, grid.BarSeconds));
        var lines = grid.Lines(3, 200).ToArray();
        Assert.Equal([new GridLine(0, true, "Bar 1"), new GridLine(0.5, false, "1.3"), new GridLine(1, false, "1.5"),
            new GridLine(1.5, true, "Bar 2"), new GridLine(2, false, "2.3"), new GridLine(2.5, false, "2.5"), new GridLine(3, true, "Bar 3")], lines);
        Assert.All(grid.Lines(3, 100), l => Assert.True(l.Bar || l.Label is null));

        // A tempo of 10, a denominator of 3 and an origin of 5 s on a 4 s span are refused; Lines
        // checks lazily, so the last case has to be enumerated.
        Assert.Throws<InvalidDataException>(() => new MusicalGrid(10).Validate());
        Assert.Throws<InvalidDataException>(() => new MusicalGrid(Denominator: 3).Validate());
        Assert.Throws<InvalidDataException>(() => new MusicalGrid(OriginSeconds: 5).Lines(4, 100).ToArray());
    }
}
