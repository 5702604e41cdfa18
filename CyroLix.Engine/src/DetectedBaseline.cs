/*
 * Builds a baseline of detected notes from a document's revisions and reports how an edited note
 * map differs from it. From walks the revisions in order: a revision whose profile does not start
 * with "local-" replaces the baseline outright, while a local one is spliced over its scope's
 * Start–End window. Notes are matched by the NoteIds array, which runs parallel to Map.Notes, so
 * every splice must keep the two aligned.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
namespace CyroLix.Engine;
/// <summary>Immutable merge baseline: one immutable Rocksmith-equivalent compare map plus rebuilt notation.</summary>
public sealed record DetectedBaseline(NoteMap Map, string[] NoteIds)
{
    /// <summary>Returns the active linear source plus the latest active local source at each source identity/time.</summary>
    public static DetectedBaseline From(AnalysisDocument document) => From(document.Revisions);
    public static DetectedBaseline From(DetectedRevision[] revisions)
    {
        // An empty revision list throws, so revisions[0] below always exists.
        if (revisions.Length == 0) throw new InvalidDataException("No detected revision is available.");
        var baseline = new DetectedBaseline(revisions[0].Map, revisions[0].NoteIds);
        foreach (var revision in revisions.Skip(1))
            if (!revision.ParameterProfile.StartsWith("local-", StringComparison.Ordinal))
                baseline = new DetectedBaseline(revision.Map, revision.NoteIds);
            else
            {
                // A local revision must carry Settings with scope.Start and scope.End; otherwise
                // it throws rather than guessing a window.
                if (revision.Settings is not { } s || !s.TryGetProperty("scope", out var scope)
                    || !scope.TryGetProperty("Start", out var start) || !scope.TryGetProperty("End", out var end))
                    throw new InvalidDataException("Local detected revision has no usable scope provenance.");
                baseline = Splice(baseline, new DetectedBaseline(revision.Map, revision.NoteIds), start.GetDouble(), end.GetDouble(), evidence: true);
            }
        return baseline;
    }
    public bool IsEdited(NoteMap current, string[] ids, int index)
    {
        // An id missing from the baseline counts as edited; otherwise the note is compared with !=
        // and its bends with SameBends.
        var source = Array.IndexOf(NoteIds, ids[index]);
        return source < 0 || current.Notes[index] != Map.Notes[source] || !SameBends(current, index, Map, source);
    }
    static bool SameBends(NoteMap a, int ai, NoteMap b, int bi) => Bends(a, ai).SequenceEqual(Bends(b, bi));
    public IEnumerable<(double Start, double End, string Reason)> Changes(NoteMap current, string[] ids)
    {
        for (var i = 0; i < current.Notes.Length; ++i) if (IsEdited(current, ids, i))
            { var n = current.Notes[i]; yield return (n.StartSeconds, n.EndSeconds, n.Name + " correction/bend"); }
        for (var i = 0; i < Map.Notes.Length; ++i)
        {
            // A baseline note is reported if its id is gone, or if the current note starts later
            // or ends earlier, e.g. baseline 1.0–2.0 and current 1.2–2.0.
            var c = Array.IndexOf(ids, NoteIds[i]); var n = Map.Notes[i];
            if (c < 0 || current.Notes[c].StartSeconds > n.StartSeconds || current.Notes[c].EndSeconds < n.EndSeconds)
                yield return (n.StartSeconds, n.EndSeconds, n.Name + " deleted/trimmed detection");
        }
    }
    public static DetectedBaseline Splice(DetectedBaseline current, DetectedBaseline source, double a, double b, bool evidence = false)
    {
        // Current notes are kept only if they lie wholly outside the window; source notes are
        // taken if they overlap it. With a=1 and b=2, a current note at 1.5–2.5 is dropped, while
        // a source note at 1.9–2.4 is taken. Each tuple keeps its own map and index, so its bends
        // can be re-pointed to the merged position.
        var notes = current.Map.Notes.Select((n, i) => (n, current.NoteIds[i], current.Map, i)).Where(x => x.n.EndSeconds <= a || x.n.StartSeconds >= b)
            .Concat(source.Map.Notes.Select((n, i) => (n, source.NoteIds[i], source.Map, i)).Where(x => x.n.StartSeconds < b && x.n.EndSeconds > a)).OrderBy(x => x.n.StartSeconds).ToArray();
        // The existing derived notation is retained outside edited local scopes; source compare notation is applied locally.
        var bends = notes.SelectMany((x, i) => x.Map.Bends.Where(v => v.NoteIndex == x.i).Select(v => v with { NoteIndex = i })).ToArray();
        // The pitch curve is spliced only when evidence is true, over the half-open range [a, b).
        var pitch = evidence ? current.Map.PitchCurve.Where(p => p.TimeSeconds < a || p.TimeSeconds >= b)
            .Concat(source.Map.PitchCurve.Where(p => p.TimeSeconds >= a && p.TimeSeconds < b)).OrderBy(p => p.TimeSeconds).ToArray()
            : current.Map.PitchCurve;
        var map = current.Map with { Notes = notes.Select(x => x.n).ToArray(), Bends = bends, PitchCurve = pitch };
        ResultValidator.Validate(map);
        return new(map, notes.Select(x => x.Item2).ToArray());
    }
    /// <summary>
    /// Bends are ordered by rise start, so SameBends does not depend on the order in which bends
    /// are stored.
    /// </summary>
    internal static IEnumerable<(double, double, double, double, double)> Bends(NoteMap m, int i) => m.Bends.Where(x => x.NoteIndex == i).Select(x => (x.ExcursionSemitones, x.RiseStartSeconds, x.HoldStartSeconds, x.HoldEndSeconds, x.ReturnEndSeconds)).OrderBy(x => x.Item2);
}
