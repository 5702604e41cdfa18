/*
 * Replaces one time range of a note map with notes detected again from a padded audio excerpt,
 * keeping everything outside that range. Scope widens the chosen interval to whole notes and pads
 * it by half a second on each side. ReanalysisAudioSlice writes the padded window to a temporary
 * 16-bit mono WAV. Propose merges a map whose times are relative to ContextStart into the
 * effective map. Accept applies the proposal only while the document still holds the same
 * effective map instance. ResultValidator checks map invariants at each step, and overlapping
 * manual edits block both proposing and accepting.
 */
using System.Text.Json;

namespace CyroLix.Engine;

/// <summary>
/// NoteIds runs parallel to Map.Notes, and SourceMap is the effective map the proposal was built
/// from; Accept compares it by reference.
/// </summary>
public sealed record ReanalysisProposal(
    string DocumentId,
    NoteMap SourceMap,
    ReanalysisScope Scope,
    NoteMap Map,
    string[] NoteIds,
    DetectedRevision Revision,
    string Summary);

/// <summary>Turns audio endpoints into whole replacement notes.</summary>
public static class SectionReanalysis
{
    /// <summary>
    /// Example: with notes at 1.0–2.0 and 2.5–3.0, a request for 1.5–2.7 overlaps both, so
    /// Start–End becomes 1.0–3.0 and the context becomes 0.5–3.5, clamped to 0 and the duration.
    /// The map is validated as ordered and non-overlapping, so one pass catches every note the
    /// widened range touches.
    /// </summary>
    public static ReanalysisScope Scope(NoteMap map, double start, double end)
    {
        ResultValidator.Validate(map);
        // Rejects NaN or infinite bounds, negative starts, empty or reversed intervals, and ends
        // past the recording.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || start >= end || end > map.DurationSeconds)
            throw new InvalidDataException("Choose a positive reanalysis interval inside the recording.");
        double targetStart = start, targetEnd = end;
        foreach (var note in map.Notes)
            if (note.StartSeconds < targetEnd && note.EndSeconds > targetStart)
            {
                targetStart = Math.Min(targetStart, note.StartSeconds);
                targetEnd = Math.Max(targetEnd, note.EndSeconds);
            }
        return new(start, end, targetStart, targetEnd, Math.Max(0, targetStart - 0.5), Math.Min(map.DurationSeconds, targetEnd + 0.5));
    }

    public static void ProtectManualEdits(AnalysisDocument document, ReanalysisScope scope)
    {
        // Only changes whose span strictly overlaps the note-aligned Start–End count, so an edit
        // that merely touches a boundary does not block the range.
        var changed = DetectedBaseline.From(document).Changes(document.EffectiveMap, document.EffectiveNoteIds)
            .Where(x => x.Start < scope.End && x.End > scope.Start).ToArray();
        // The message lists at most four of the overlapping changes.
        if (changed.Length > 0)
            throw new InvalidDataException("This range has current manual changes: " +
                string.Join(", ", changed.Take(4).Select(x => $"{x.Reason} ({x.Start:0.###}–{x.End:0.###} s)")) +
                ". Restore detection from the map context menu or Undo those changes first.");
    }

    /// <summary>
    /// The context map must have times relative to scope.ContextStart, and its duration must match
    /// the context length within 1 ms.
    /// </summary>
    public static ReanalysisProposal Propose(AnalysisDocument source, NoteMap context, ReanalysisScope scope,
        SegmentationProfile profile, string version, string engineHash, string workerHash,
        JsonElement? workerSettings = null)
    {
        ResultValidator.Validate(context);
        ProtectManualEdits(source, scope);
        if (Math.Abs(context.DurationSeconds - (scope.ContextEnd - scope.ContextStart)) > 0.001)
            throw new InvalidDataException("Reanalysis context duration does not match the extracted audio.");
        // Refuses once the document holds eleven or more revisions; Accept applies the same count.
        if (source.Revisions.Length >= 11)
            throw new InvalidDataException("The limit of 10 accepted reanalysis revisions has been reached. Undo an accepted revision or start a separate analysis.");
        var effective = source.EffectiveMap;
        var replacement = new List<(NoteInterval Note, string Id, int OldIndex, bool New)>();
        // Keeps each effective note lying wholly outside Start–End, with its existing id. Its old
        // index is recorded so its bends can be found again. Scope aligned Start–End to whole
        // notes, so no kept note straddles a boundary.
        for (int i = 0; i < effective.Notes.Length; i++)
            if (effective.Notes[i].EndSeconds <= scope.Start || effective.Notes[i].StartSeconds >= scope.End)
                replacement.Add((effective.Notes[i], source.EffectiveNoteIds[i], i, false));
        for (int i = 0; i < context.Notes.Length; i++)
        {
            var n = context.Notes[i];
            // Converts a local note to absolute time and clips it to Start–End. Example: with
            // ContextStart 0.5 and Start 1.0, a local 0.3–0.8 note becomes 0.8–1.3 and is clipped
            // to 1.0–1.3. A note lying only in the padding gives s >= e and is dropped.
            double s = Math.Max(scope.Start, n.StartSeconds + scope.ContextStart), e = Math.Min(scope.End, n.EndSeconds + scope.ContextStart);
            if (s < e) replacement.Add((n with { StartSeconds = s, EndSeconds = e }, Guid.NewGuid().ToString("N"), i, true));
        }
        // Kept notes end at or before Start or begin at or after End, while new notes begin inside
        // the range, so no two entries share a start and the unstable sort yields one order.
        replacement.Sort((a, b) => a.Note.StartSeconds.CompareTo(b.Note.StartSeconds));
        var diagnostics = new List<DiagnosticInterval>();
        // A straddling diagnostic is split rather than dropped. Example: 0.8–3.4 against a 1.0–3.0
        // range becomes 0.8–1.0 and 3.0–3.4.
        foreach (var d in effective.Diagnostics)
            if (d.EndSeconds <= scope.Start || d.StartSeconds >= scope.End) diagnostics.Add(d);
            else
            {
                if (d.StartSeconds < scope.Start) diagnostics.Add(d with { EndSeconds = scope.Start });
                if (d.EndSeconds > scope.End) diagnostics.Add(d with { StartSeconds = scope.End });
            }
        // Context diagnostics are shifted and clipped the same way as context notes.
        foreach (var d in context.Diagnostics)
        {
            double s = Math.Max(scope.Start, d.StartSeconds + scope.ContextStart), e = Math.Min(scope.End, d.EndSeconds + scope.ContextStart);
            if (s < e) diagnostics.Add(d with { StartSeconds = s, EndSeconds = e });
        }
        var bends = new List<ProbableBend>();
        // A bend's NoteIndex points into its source map, so it is looked up through OldIndex and
        // rewritten to ni, the note's position after sorting. Only context bends are shifted by
        // ContextStart.
        for (int ni = 0; ni < replacement.Count; ni++)
        {
            var e = replacement[ni];
            foreach (var b in (e.New ? context : effective).Bends.Where(b => b.NoteIndex == e.OldIndex))
            {
                double o = e.New ? scope.ContextStart : 0;
                var shifted = b with { NoteIndex = ni, MarkerTimeSeconds = b.MarkerTimeSeconds + o, RiseStartSeconds = b.RiseStartSeconds + o, HoldStartSeconds = b.HoldStartSeconds + o, HoldEndSeconds = b.HoldEndSeconds + o, ReturnEndSeconds = b.ReturnEndSeconds + o };
                // A bend that no longer fits inside its clipped note is discarded, and a
                // diagnostic spanning that note records the loss.
                if (shifted.RiseStartSeconds >= e.Note.StartSeconds && shifted.ReturnEndSeconds <= e.Note.EndSeconds) bends.Add(shifted);
                else diagnostics.Add(new(e.Note.StartSeconds, e.Note.EndSeconds, "Bend crosses replacement boundary; estimate not retained"));
            }
        }
        // Both filters use the half-open range [Start, End), so the two point sets never share a
        // time and stay strictly increasing, as the validator requires.
        var pitch = effective.PitchCurve.Where(p => p.TimeSeconds < scope.Start || p.TimeSeconds >= scope.End)
            .Concat(context.PitchCurve.Select(p => p with { TimeSeconds = p.TimeSeconds + scope.ContextStart }).Where(p => p.TimeSeconds >= scope.Start && p.TimeSeconds < scope.End))
            .OrderBy(p => p.TimeSeconds).ToArray();
        var raw = new NoteMap(effective.DurationSeconds, replacement.Select(e => e.Note).ToArray(), pitch,
            diagnostics.OrderBy(d => d.StartSeconds).ToArray()) { Bends = bends.ToArray() };
        // The merged map is validated before any revision or summary is built from it.
        ResultValidator.Validate(raw);
        var revision = new DetectedRevision(Guid.NewGuid().ToString("N"), version, DateTimeOffset.UtcNow, raw,
            replacement.Select(e => e.Id).ToArray()) {
            ParameterProfile = "local-" + profile.Name.ToLowerInvariant(), EngineBinarySha256 = engineHash,
            PitchWorkerSha256 = workerHash,
            Settings = JsonSerializer.SerializeToElement(new { scope, profile, workerSettings, method = "Local detected replacement; outside range preserved from effective result" })
        };
        // Before counts effective notes overlapping the range, and after counts only the newly
        // detected notes. Except compares notes by equality, so an identical note in both sets
        // counts as unchanged.
        var before = effective.Notes.Where(n => n.StartSeconds < scope.End && n.EndSeconds > scope.Start).ToArray();
        var after = replacement.Where(e => e.New).Select(e => e.Note).ToArray();
        string summary = $"{profile.Name}: replace {before.Length} with {after.Length} notes · removed/changed {before.Except(after).Count()} · added/changed {after.Except(before).Count()} · uncertain {before.Count(n=>n.Uncertain)} → {after.Count(n=>n.Uncertain)}. Improvement is not guaranteed.";
        return new ReanalysisProposal(source.Id, effective, scope, raw, revision.NoteIds, revision, summary);
    }

    public static EditState Accept(AnalysisDocument current, ReanalysisProposal proposal)
    {
        // The reference comparison refuses a document whose EffectiveMap is now another instance,
        // even one equal in value.
        if (current.Id != proposal.DocumentId || !ReferenceEquals(current.EffectiveMap, proposal.SourceMap))
            throw new InvalidDataException("The working analysis changed. Discard this proposal and analyze the range again.");
        ProtectManualEdits(current, proposal.Scope);
        ResultValidator.Validate(proposal.Map);
        if (current.Revisions.Length >= 11)
            throw new InvalidDataException("The 10-revision reanalysis limit has been reached.");
        return new EditState(proposal.Map, proposal.NoteIds, current.ManualEdits)
        {
            Revisions = [.. current.Revisions, proposal.Revision],
            Fretboard = FretboardEditor.Reconcile(current.Fretboard, proposal.Map, proposal.NoteIds),
            Annotations = current.Annotations,
            Confirmations = current.Confirmations.Where(c => proposal.NoteIds.Contains(c.NoteId)).ToArray()
        };
    }
}

/// <summary>Temporary 44.1/48 kHz window; sample start time makes local notes absolute.</summary>
public sealed class ReanalysisAudioSlice : IDisposable
{
    public string Path { get; }
    public double StartSeconds { get; }
    public double DurationSeconds { get; }
    /// <summary>
    /// StartSeconds is the sample-aligned start of the written audio, which can differ slightly
    /// from scope.ContextStart.
    /// </summary>
    private ReanalysisAudioSlice(string path, double start, double duration) => (Path, StartSeconds, DurationSeconds) = (path, start, duration);

    public static ReanalysisAudioSlice Create(float[] samples, int rate, ReanalysisScope scope,
        CancellationToken cancellation = default)
    {
        // Floor and ceiling make the window cover the whole context. Example: at 48000 Hz, a
        // ContextStart of 0.5 gives s = 24000, and e is clamped to the number of samples.
        int s = Math.Max(0, (int)Math.Floor(scope.ContextStart * rate)), e = Math.Min(samples.Length, (int)Math.Ceiling(scope.ContextEnd * rate));
        if (rate is not 44100 and not 48000 || s >= e) throw new InvalidDataException("Invalid local reanalysis audio context.");
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CyroLix-reanalysis-" + Guid.NewGuid().ToString("N") + ".wav");
        // The using-declared writer is closed when the try block exits, before the catch deletes
        // the partial file and rethrows.
        try
        {
            using var f = new BinaryWriter(File.Create(path), System.Text.Encoding.ASCII);
            int length = e - s;
            // Writes a 44-byte PCM header with RIFF size 36 plus data bytes, fmt size 16, format
            // 1, one channel, byte rate rate*2, block align 2 and 16 bits per sample.
            f.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); f.Write(36 + length * 2);
            f.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); f.Write(16); f.Write((ushort)1); f.Write((ushort)1);
            f.Write(rate); f.Write(rate * 2); f.Write((ushort)2); f.Write((ushort)16);
            f.Write(System.Text.Encoding.ASCII.GetBytes("data")); f.Write(length * 2);
            for (int i = s; i < e; i++)
            {
                // Checks for cancellation once every 4096 samples.
                if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                // Scales by 32768 and clamps, so 1.0 becomes 32767 and -1.0 becomes -32768.
                f.Write((short)Math.Clamp((int)Math.Round(samples[i] * 32768), short.MinValue, short.MaxValue));
            }
            return new(path, (double)s / rate, (double)length / rate);
        }
        catch { File.Delete(path); throw; }
    }

    public void Dispose()
    {
        // Deleting the temporary file is best effort: I/O and access errors are ignored, and other
        // exceptions propagate.
        try { File.Delete(Path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public static class ResultValidator
{
    public static void Validate(NoteMap map)
    {
        // An interval must be finite, strictly increasing and within 0 to the map duration.
        bool Interval(double a, double v) => double.IsFinite(a) && double.IsFinite(v) && 0 <= a && a < v && v <= map.DurationSeconds;
        // Durations above 40 seconds are rejected.
        if (!double.IsFinite(map.DurationSeconds) || map.DurationSeconds <= 0 || map.DurationSeconds > 40 ||
            map.Notes is null || map.PitchCurve is null || map.Diagnostics is null || map.Bends is null)
            throw new InvalidDataException("Invalid analysis result.");
        // Each note must start at or after the previous note's end, so touching notes pass and
        // overlapping ones fail.
        double previous = 0;
        foreach (var n in map.Notes)
        {
            if (n is null || !Interval(n.StartSeconds, n.EndSeconds) || n.StartSeconds < previous || n.Pitch < 0 || n.Pitch > 127)
                throw new InvalidDataException("Notes must have valid pitches and ordered non-overlapping positive intervals.");
            previous = n.EndSeconds;
        }
        // Starting at -1 lets the first pitch point sit at time 0. A null FrequencyHz matches
        // neither pattern, so unpitched points pass.
        previous = -1;
        foreach (var p in map.PitchCurve)
        {
            if (p is null || !double.IsFinite(p.TimeSeconds) || p.TimeSeconds <= previous || p.TimeSeconds < 0 || p.TimeSeconds > map.DurationSeconds || p.FrequencyHz is <= 0 || p.FrequencyHz is double f && !double.IsFinite(f))
                throw new InvalidDataException("Invalid pitch curve.");
            previous = p.TimeSeconds;
        }
        foreach (var d in map.Diagnostics)
            if (d is null || !Interval(d.StartSeconds, d.EndSeconds) || string.IsNullOrWhiteSpace(d.Reason))
                throw new InvalidDataException("Invalid diagnostic interval.");
        foreach (var b in map.Bends)
        {
            if (b is null || b.NoteIndex < 0 || b.NoteIndex >= map.Notes.Length || !double.IsFinite(b.ExcursionSemitones) || b.ExcursionSemitones <= 0)
                throw new InvalidDataException("Invalid bend reference.");
            // A manual bend needs at least 0.5 semitones and must be the only bend on its note. It
            // may exceed 2 semitones only up to 12, and only when that value equals
            // PreservedDetectedExcursion; for example, 3.0 with a preserved 3.0 passes, but 3.0
            // with a preserved 2.5 fails.
            if (b.IsManual && (b.ExcursionSemitones < .5 ||
                map.Bends.Count(x => x.NoteIndex == b.NoteIndex) != 1 ||
                b.ExcursionSemitones > 2 && (b.ExcursionSemitones > 12 || b.PreservedDetectedExcursion != b.ExcursionSemitones)))
                throw new InvalidDataException("Use one manual bend per note, 0.5–2 semitones, or preserve its exact detected excursion when editing timing.");
            var n = map.Notes[b.NoteIndex];
            // Phases must run rise, then hold, then return within the note, with the marker inside
            // the hold. Only manual bends may have a zero-length hold.
            if (!Interval(b.RiseStartSeconds, b.HoldStartSeconds) || !(b.IsManual && b.HoldStartSeconds == b.HoldEndSeconds) && !Interval(b.HoldStartSeconds, b.HoldEndSeconds) ||
                !Interval(b.HoldEndSeconds, b.ReturnEndSeconds) || b.RiseStartSeconds < n.StartSeconds || b.ReturnEndSeconds > n.EndSeconds ||
                !double.IsFinite(b.MarkerTimeSeconds) || b.MarkerTimeSeconds < b.HoldStartSeconds || b.MarkerTimeSeconds > b.HoldEndSeconds)
                throw new InvalidDataException("Bend phases must be ordered inside their note.");
        }
    }
}

/// <summary>The requested range, the note-aligned range it replaces and the padded audio context.</summary>
public sealed record ReanalysisScope(double RequestedStart, double RequestedEnd, double Start, double End, double ContextStart, double ContextEnd);
