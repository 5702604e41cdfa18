/*
 * Assigns each note of a NoteMap to a string of a fretted instrument preset, where a note's fret
 * is its pitch minus the string's open pitch and must lie between 0 and 24. SuggestInitial builds
 * a first layout by splitting the notes into phrases and choosing the cheapest sequence of string
 * and hand positions inside each phrase. Reconcile realigns a stored board with the current note
 * ids and keeps earlier strings where they still work. MoveString, MoveStrings and
 * ChangeInstrument reconcile first, then apply a manual change and append a ManualEdit. Ids are
 * matched to notes by array position, so ids and map.Notes must be parallel.
 */
namespace CyroLix.Engine;

public sealed record StringAssignment(string NoteId, int? StringIndex, bool IsManual);

public sealed record FretboardState(string InstrumentId, StringAssignment[] Assignments);

public static class FretboardEditor
{
    public const string DefaultInstrument = "guitar-7-standard";
    public const int MaximumFret = 24;

    /// <summary>
    /// Open pitches are listed from string 0 upward, and string 0 has the highest pitch, so a
    /// higher string index means a lower open pitch.
    /// </summary>
    public static IReadOnlyList<InstrumentPreset> Presets { get; } = Array.AsReadOnly([
        Preset("guitar-7-standard", "Guitar · 7 strings · Standard", 64, 59, 55, 50, 45, 40, 35),
        Preset("guitar-6-standard", "Guitar · 6 strings · Standard", 64, 59, 55, 50, 45, 40),
        Preset("bass-5-standard", "Bass · 5 strings · Standard", 43, 38, 33, 28, 23),
        Preset("bass-6-standard", "Bass · 6 strings · Standard", 48, 43, 38, 33, 28, 23)]);

    static InstrumentPreset Preset(string id, string name, params int[] pitches) => new(id, name, Array.AsReadOnly(pitches));

    /// <summary>
    /// Callers also use this only to reject an unknown preset id, since it throws rather than
    /// returning null.
    /// </summary>
    public static InstrumentPreset Instrument(string id) =>
        Presets.FirstOrDefault(p => p.Id == id) ?? throw new InvalidDataException("Unknown fretted instrument preset.");

    /// <summary>
    /// Example: on guitar-6-standard, pitch 67 on string 0 (open 64) gives fret 3. A string index
    /// that is null or out of range, a pitch below the open string, or a pitch more than 24 frets
    /// above it all give null.
    /// </summary>
    public static int? Fret(InstrumentPreset preset, int pitch, int? stringIndex) =>
        stringIndex is >= 0 and var s && s < preset.OpenPitches.Count && pitch >= preset.OpenPitches[s] && pitch - preset.OpenPitches[s] <= MaximumFret
        ? pitch - preset.OpenPitches[s]
        : null;

    /// <summary>
    /// Among the playable strings, this prefers the one nearest to current, then the lowest fret,
    /// then the lowest index, and returns null when none fits. Example: guitar-6-standard, pitch 64
    /// with no current gives string 0 at fret 0. With current 3 it gives string 3 (open 50, fret
    /// 14), because its distance of 0 outweighs the lower frets elsewhere.
    /// </summary>
    public static int? ChooseString(InstrumentPreset preset, int pitch, int? current = null) =>
        Enumerable.Range(0, preset.OpenPitches.Count).Where(s => pitch >= preset.OpenPitches[s]
            && pitch - preset.OpenPitches[s] <= MaximumFret)
        .OrderBy(s => current is int c ? Math.Abs(s - c) : 0)
        .ThenBy(s => pitch - preset.OpenPitches[s])
        .ThenBy(s => s)
        .Select(s => (int?)s)
        .FirstOrDefault();

    /// <summary>
    /// Because ChooseString ranks the previous string first, a note keeps its earlier string
    /// whenever that string can still play its pitch. Ids that are new to the board get the
    /// automatic choice, and the instrument of the previous board is kept.
    /// </summary>
    public static FretboardState Reconcile(FretboardState? previous, NoteMap map, string[] ids, IEnumerable<string>? requirePlayable = null)
    {
        if (ids.Length != map.Notes.Length || ids.Distinct().Count() != ids.Length)
            throw new InvalidDataException("Invalid stable note identities for string assignments.");
        var preset = Instrument(previous?.InstrumentId ?? DefaultInstrument);
        var old = previous?.Assignments.ToDictionary(a => a.NoteId) ?? [];
        // Ids in this set fail the whole call when no string can play them. Any other id just gets
        // a null string.
        var required = requirePlayable?.ToHashSet() ?? [];
        StringAssignment[] assignments = [.. ids.Select((id, i) =>
        {
            old.TryGetValue(id, out var o);
            var s = ChooseString(preset, map.Notes[i].Pitch, o?.StringIndex);
            if (s is null && required.Contains(id))
                throw new InvalidDataException("No string can play the target pitch within frets 0–24. The note was not changed.");
            // The manual flag survives only when the note ended up on the same string it had
            // before.
            return new StringAssignment(id, s, s is not null && o?.IsManual == true && s == o.StringIndex);
        })];
        // Records compare by value, so an unchanged layout returns the previous instance itself.
        return previous is not null && previous.Assignments.SequenceEqual(assignments)
            ? previous
            : new FretboardState(preset.Id, assignments);
    }

    public static void Validate(FretboardState board, NoteMap map, string[] ids)
    {
        var preset = Instrument(board.InstrumentId);
        // The assignments must be non-null, match ids in count, have non-blank note ids and have
        // no duplicates. Together these make the stored ids a permutation of ids, in any order.
        if (board.Assignments is null || board.Assignments.Length != ids.Length || board.Assignments.Any(a => a is null || string.IsNullOrWhiteSpace(a.NoteId)) || board.Assignments.Select(a => a.NoteId).Distinct().Count() != ids.Length)
            throw new InvalidDataException("Invalid note string assignments.");
        var pitches = ids.Select((id, i) => (id, map.Notes[i].Pitch)).ToDictionary(x => x.id, x => x.Pitch);
        foreach (var a in board.Assignments)
            if (!pitches.TryGetValue(a.NoteId, out var p) || (a.StringIndex is int s && Fret(preset, p, s) is null) || (a.StringIndex is null && a.IsManual))
                throw new InvalidDataException("A string assignment does not match its note or instrument range.");
    }

    public static EditState MoveString(EditState state, int index, int stringIndex)
    {
        if (index < 0 || index >= state.NoteIds.Length) throw new InvalidDataException("Select a valid note first.");
        // Reconciling first ensures the board has exactly one assignment for each current note id
        // before the lookup by id.
        var board = Reconcile(state.Fretboard, state.Map, state.NoteIds);
        var preset = Instrument(board.InstrumentId);
        var pitch = state.Map.Notes[index].Pitch;
        if (Fret(preset, pitch, stringIndex) is null) throw new InvalidDataException("This string cannot play the selected pitch within frets 0–24.");
        var id = state.NoteIds[index];
        var assignment = new StringAssignment(id, stringIndex, true);
        // Reselecting the string a note already holds manually returns the state unchanged and
        // logs no edit.
        if (board.Assignments.Single(a => a.NoteId == id) == assignment) return state;
        return state with { Fretboard = board with { Assignments = [.. board.Assignments.Select(a => a.NoteId == id ? assignment : a)] }, Edits = [.. state.Edits, new ManualEdit("AssignString", DateTimeOffset.UtcNow, [id], [id])] };
    }

    /// <summary>
    /// Shifts every selected note by the same number of strings that moves the anchor onto target.
    /// Example: an anchor on string 2 with target 4 moves each selected note up by 2 strings.
    /// </summary>
    public static EditState MoveStrings(EditState state, IEnumerable<int> indexes, int anchor, int target)
    {
        var selected = indexes.Distinct().Order().ToArray();
        if (!selected.Contains(anchor) || selected.Any(i => i < 0 || i >= state.NoteIds.Length))
            throw new InvalidDataException("Select valid notes before moving strings.");
        var board = Reconcile(state.Fretboard, state.Map, state.NoteIds);
        var old = board.Assignments.ToDictionary(a => a.NoteId);
        // A single note goes through MoveString, which also accepts a note that has no string yet.
        if (selected.Length == 1) return MoveString(state, anchor, target);
        if (old[state.NoteIds[anchor]].StringIndex is not int before) throw new InvalidDataException("Assign an unassigned note individually before moving a group.");
        var delta = target - before;
        if (delta == 0) return state;
        var preset = Instrument(board.InstrumentId);
        var replacements = new Dictionary<string, StringAssignment>();
        foreach (var i in selected)
        {
            var id = state.NoteIds[i];
            // The move is all-or-nothing. Replacements are collected first, and a single
            // unassigned or unplayable destination throws before the board is touched.
            if (old[id].StringIndex is not int current || Fret(preset, state.Map.Notes[i].Pitch, current + delta) is null)
                throw new InvalidDataException("String change cancelled: at least one selected note cannot play its destination. No notes changed.");
            replacements[id] = new(id, current + delta, true);
        }
        var ids = selected.Select(i => state.NoteIds[i]).ToArray();
        return state with { Fretboard = board with { Assignments = [.. board.Assignments.Select(a => replacements.GetValueOrDefault(a.NoteId, a))] }, Edits = [.. state.Edits, new ManualEdit("AssignStrings", DateTimeOffset.UtcNow, ids, ids)] };
    }

    public static EditState ChangeInstrument(EditState state, string presetId)
    {
        // Called only to throw on an unknown preset id.
        Instrument(presetId);
        var board = Reconcile(state.Fretboard, state.Map, state.NoteIds);
        if (board.InstrumentId == presetId) return state;
        // The second Reconcile keeps each note on the nearest string index of the new preset that
        // can play it. Manual flags remain only where that same index still works.
        return state with { Fretboard = Reconcile(board with { InstrumentId = presetId }, state.Map, state.NoteIds), Edits = [.. state.Edits, new ManualEdit("ChangeInstrument", DateTimeOffset.UtcNow, [], [])] };
    }

    public static FretboardState SuggestInitial(NoteMap map, string[] ids, string instrumentId = DefaultInstrument)
    {
        ResultValidator.Validate(map);
        if (ids.Length != map.Notes.Length || ids.Distinct().Count() != ids.Length) throw new InvalidDataException("Invalid stable note identities for string assignments.");
        var preset = Instrument(instrumentId);
        // Unplayable notes get no candidates, keep a null string and break the phrase.
        PositionCandidate[][] choices = [.. map.Notes.Select(n => InitialCandidates(preset, n.Pitch))];
        var assignments = ids.Select(id => new StringAssignment(id, null, false)).ToArray();
        var start = 0;
        while (start < ids.Length)
        {
            if (choices[start].Length == 0) { start++; continue; }
            var end = start + 1;
            // A phrase continues while the gap between one note's end and the next note's start is
            // under one second. Example: an end at 2.0 and a start at 2.5 stay together, while a
            // start at 3.0 begins a new phrase.
            while (end < ids.Length && choices[end].Length != 0 && map.Notes[end].StartSeconds - map.Notes[end - 1].EndSeconds < 1)
                end++;
            AssignPhrase(choices, start, end, assignments);
            start = end;
        }
        return new(instrumentId, assignments);
    }

    /// <summary>
    /// HandPosition is the lowest fret of a four-fret window the hand covers.
    /// </summary>
    readonly record struct PositionCandidate(int StringIndex, int Fret, int HandPosition);

    static PositionCandidate[] InitialCandidates(InstrumentPreset preset, int pitch)
    {
        List<PositionCandidate> candidates = [];
        for (var s = 0; s < preset.OpenPitches.Count; s++)
        {
            if (Fret(preset, pitch, s) is not int fret) continue;
            // Each playable string yields one candidate for every window from 1 to 21 that holds
            // the fret, and an open string fits all 21 windows. Example: fret 5 gives hands 2
            // through 5, fret 1 only hand 1, and fret 24 only hand 21.
            for (var hand = 1; hand <= 21; hand++)
                if (fret == 0 || fret >= hand && fret <= hand + 3)
                    candidates.Add(new(s, fret, hand));
        }
        return [.. candidates];
    }

    /// <summary>
    /// Dynamic programming over the phrase. Tuple costs compare in order: total hand-position jumps
    /// first, then string moves, then the sum of frets. Backtracking from the cheapest final
    /// candidate writes only the string index of each note.
    /// </summary>
    static void AssignPhrase(PositionCandidate[][] choices, int start, int end, StringAssignment[] assignments)
    {
        int[][] previous = new int[end - start][];
        (long Jumps, long Moves, long Frets)[] cost = [];
        for (var note = start; note < end; note++)
        {
            var row = choices[note];
            var next = new (long Jumps, long Moves, long Frets)[row.Length];
            // back[i] records the best predecessor of candidate i for the backtrack.
            var back = previous[note - start] = new int[row.Length];
            for (var i = 0; i < row.Length; i++)
            {
                var c = row[i];
                if (note == start)
                {
                    next[i] = (0L, 0L, c.Fret);
                    back[i] = -1;
                }
                else
                {
                    var prior = choices[note - 1];
                    // Starting at MaxValue lets the first predecessor always win. On later ties
                    // the earlier predecessor stays, because the comparison is strict.
                    next[i] = (long.MaxValue, long.MaxValue, long.MaxValue);
                    for (var p = 0; p < prior.Length; p++)
                    {
                        (long Jumps, long Moves, long Frets) v = (cost[p].Jumps + Math.Abs(c.HandPosition - prior[p].HandPosition), cost[p].Moves + Math.Abs(c.StringIndex - prior[p].StringIndex), cost[p].Frets + c.Fret);
                        if (v.CompareTo(next[i]) < 0) { next[i] = v; back[i] = p; }
                    }
                }
            }
            cost = next;
        }
        var best = 0;
        // Ties between final costs keep the lowest candidate index.
        for (var i = 1; i < cost.Length; i++) if (cost[i].CompareTo(cost[best]) < 0) best = i;
        for (var note = end - 1; note >= start; note--)
        {
            assignments[note] = assignments[note] with { StringIndex = choices[note][best].StringIndex };
            // The first note's entry of -1 is read only after its own assignment, when the loop is
            // ending, so it is never used as an index.
            best = previous[note - start][best];
        }
    }
}
