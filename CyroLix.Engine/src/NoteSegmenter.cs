/*
 * Turns validated pitch, energy and attack features into a note map of MIDI-numbered intervals and
 * diagnostic ranges. Segment compares energy against the loudest frame, bridges brief dips, and
 * passes each active run that is long enough to SegmentRegion. SegmentRegion splits at long
 * unvoiced gaps, derives median-filtered semitones, places boundaries at stable pitch changes and
 * accepted re-attacks, withdraws an unstable tail boundary, and then keeps or rejects each
 * interval. The attack predicates share a 45 ms window before an attack, a 35 ms window after it,
 * and the conversion 69 + 12·log2(Hz/440). Fast phrase regions, which count from 0.3 s before
 * their start, loosen many thresholds.
 */
namespace CyroLix.Engine;

/// <summary>
/// Segments offline features into stable note intervals and diagnostic ranges.
/// Expression timing analysis is applied to validated note intervals.
/// </summary>
public sealed class NoteSegmenter
{
    /// <summary>
    /// Thresholds and ratios read throughout segmentation; the constructor falls back to
    /// SegmentationProfile.Balanced when no profile is given.
    /// </summary>
    private readonly SegmentationProfile options;

    /// <summary>
    /// Initializes a deterministic offline note segmenter.
    /// </summary>
    public NoteSegmenter(SegmentationProfile? profile = null)
    {
        options = profile ?? SegmentationProfile.Balanced;
    }

    /// <summary>
    /// Segments validated feature arrays into a validated note map.
    /// </summary>
    /// <param name="features">Validated analysis arrays.</param>
    /// <param name="beforeExpression">Optional callback invoked before expression analysis.</param>
    /// <returns>A validated <see cref="NoteMap"/>.</returns>
    public NoteMap Segment(AudioFeatures features, Action? beforeExpression = null)
    {
        // Validation throws InvalidDataException before any work, so all later code can assume
        // non-null arrays and finite, strictly ascending frame times within the duration.
        Validate(features);
        // Max on an empty sequence would throw, so with no energy frames an empty map is returned
        // at once; the callback still runs, but ExpressionDetector and ResultValidator are never
        // reached on this path.
        if (features.EnergyFrames.Length == 0)
        {
            beforeExpression?.Invoke();
            return new NoteMap(features.DurationSeconds, [], features.PitchFrames, []);
        }

        var notes = new List<NoteInterval>();
        var diagnostics = new List<DiagnosticInterval>();
        // The silence level scales with the loudest frame: a peak RMS of 0.5 and an EnergyRatio of
        // 0.1 give 0.05.
        var silence = features.EnergyFrames.Max(f => f.Rms) * options.EnergyRatio;
        // The 0.0001 floor matters for all-zero input, where the threshold would otherwise be 0
        // and every frame would count as active.
        var active = features.EnergyFrames.Select(f => f.Rms >= Math.Max(0.0001, silence)).ToArray();
        for (var i = 0; i < active.Length; i++)
        {
            if (active[i]) continue;
            var gapStart = i;
            while (i < active.Length && !active[i]) i++;
            // A dip is bridged only when active frames lie on both sides of it and at most 25 ms
            // pass from its first inactive frame to the next active frame; leading and trailing
            // silence stay inactive.
            if (gapStart > 0 && i < active.Length &&
                features.EnergyFrames[i].TimeSeconds - features.EnergyFrames[gapStart].TimeSeconds <= 0.025)
            {
                Array.Fill(active, true, gapStart, i - gapStart);
            }
        }
        for (var i = 0; i < active.Length; i++)
        {
            if (!active[i]) continue;
            // Each maximal active run spans from its first frame's time to the time of the frame
            // after it, or to the duration when the run reaches the last frame.
            var start = i;
            while (i + 1 < active.Length && active[i + 1]) i++;
            var s = features.EnergyFrames[start].TimeSeconds;
            var e = i + 1 < active.Length ? features.EnergyFrames[i + 1].TimeSeconds : features.DurationSeconds;
            // Runs shorter than MinimumEventSeconds are reported instead of segmented, and the end
            // is clamped so a region never extends past the duration.
            if (e - s < options.MinimumEventSeconds) diagnostics.Add(new DiagnosticInterval(s, e, "Short energy event"));
            else SegmentRegion(features, s, Math.Min(e, features.DurationSeconds), notes, diagnostics);
        }
        var result = new NoteMap(features.DurationSeconds, notes.ToArray(), features.PitchFrames, diagnostics.ToArray());
        // The callback runs after the raw map is built and before ExpressionDetector.Apply; the
        // output of Apply is what ResultValidator checks and what is returned.
        beforeExpression?.Invoke();
        var expressed = new ExpressionDetector().Apply(features, result);
        ResultValidator.Validate(expressed);
        return expressed;
    }

    /// <summary>
    /// Appends notes and diagnostics to the caller's lists. Only the top-level call splits at
    /// unvoiced gaps; the pieces recurse with splitGaps false, so recursion goes one level deep.
    /// </summary>
    private void SegmentRegion(AudioFeatures f, double start, double end, List<NoteInterval> notes, List<DiagnosticInterval> diagnostics, bool splitGaps = true)
    {
        // Pitch frames are limited to the half-open range from start to end, and every later pitch
        // test in this method uses this subset.
        PitchFrame[] frames = [.. f.PitchFrames.Where(p => p.TimeSeconds >= start && p.TimeSeconds < end)];
        if (splitGaps)
        {
            var gapStart = start;
            for (var gap = 0; gap < frames.Length; gap++)
            {
                if (frames[gap].Voiced && frames[gap].FrequencyHz.HasValue) continue;
                var first = gap;
                while (gap + 1 < frames.Length && (!frames[gap + 1].Voiced ||
                    frames[gap + 1].FrequencyHz is null)) gap++;
                var gapBegin = frames[first].TimeSeconds;
                var gapFinish = gap + 1 < frames.Length ? frames[gap + 1].TimeSeconds : end;
                // A run of unvoiced or pitchless frames splits the region only when it lasts at
                // least 80 ms and at least 140 ms of region remain on each side, counted from the
                // previous split point. Example: for region 0–1 s with a gap from 0.3 to 0.4 s,
                // the code yields a piece 0–0.3 s, a diagnostic 0.3–0.4 s, and a next piece
                // starting at 0.4 s.
                var longGap = gapFinish - gapBegin >= 0.08;
                var hasSubstantialAudio = gapBegin - gapStart >= 0.14 &&
                    end - gapFinish >= 0.14;
                if (longGap && hasSubstantialAudio)
                {
                    if (gapBegin - gapStart >= options.MinimumEventSeconds) SegmentRegion(f, gapStart, gapBegin, notes, diagnostics, false);
                    diagnostics.Add(new DiagnosticInterval(gapBegin, gapFinish, "Unvoiced energy interval"));
                    gapStart = gapFinish;
                }
            }
            // When any split happened, the remainder is segmented and this call returns; pieces
            // shorter than MinimumEventSeconds are dropped without a diagnostic. Without a split,
            // the whole region falls through unsplit.
            if (gapStart > start)
            {
                if (end - gapStart >= options.MinimumEventSeconds) SegmentRegion(f, gapStart, end, notes, diagnostics, false);
                return;
            }
        }
        var boundaries = new List<(double Time, int Note)>();
        // An attack 35–110 ms into the region moves the start to 5 ms before that attack when the
        // mean RMS in the 35 ms after the attack exceeds 2.5 times the mean over the region's
        // first 25 ms. The lazy filter captures start, so once start moves, later attacks are
        // tested against the new value.
        foreach (var attack in f.AttackSeconds.Where(a => a > start + 0.035 && a < start + 0.11))
        {
            var beforeAttack = f.EnergyFrames.Where(e => e.TimeSeconds >= start && e.TimeSeconds < start + 0.025).Select(e => e.Rms).ToArray();
            var afterAttack = f.EnergyFrames.Where(e => e.TimeSeconds >= attack && e.TimeSeconds < attack + 0.035).Select(e => e.Rms).ToArray();
            if (beforeAttack.Length > 0 && afterAttack.Length > 0 && afterAttack.Average() > beforeAttack.Average() * 2.5)
                start = Math.Max(start, attack - 0.005);
        }

        var confident = new List<(double Time, int MidiNote)>();
        foreach (var frame in frames)
        {
            if (!frame.Voiced || frame.FrequencyHz is null) continue;
            // Each voiced frame takes the upper median of the semitone values of voiced neighbours
            // within ±15 ms in phrase regions or ±25 ms elsewhere, rounded to a MIDI note; 440 Hz
            // maps to 69 and 466.16 Hz to 70. A frame is skipped unless at least one voiced
            // neighbour besides itself is found.
            var range = InPhraseRegion(frame.TimeSeconds) ? 0.015 : 0.025;
            var neighbors = frames.Where(p =>
                Math.Abs(p.TimeSeconds - frame.TimeSeconds) <= range && p.Voiced).Where(p => p.FrequencyHz is not null)
                .Select(p => 69d + 12d * Math.Log2(p.FrequencyHz!.Value / 440d)).OrderBy(v => v).ToArray();
            if (neighbors.Length < 2) continue;
            var semitone = (int)Math.Round(neighbors[neighbors.Length / 2]);
            confident.Add((frame.TimeSeconds, semitone));
        }
        // Without any confident frame the whole region becomes a diagnostic and no note is
        // emitted.
        if (confident.Count == 0) { diagnostics.Add(new DiagnosticInterval(start, end, "Energy without reliable pitch")); return; }
        // The first boundary sits at the possibly moved start and carries the first confident
        // note.
        boundaries.Add((start, confident[0].MidiNote));
        var current = confident[0].MidiNote;
        for (var position = 0; position < confident.Count; position++)
        {
            if (confident[position].MidiNote == current) continue;
            var candidate = confident[position].MidiNote;
            // A new note counts only if its consecutive run of confident frames from this position
            // spans the required stable time. When any check fails, the next frame of the same run
            // is tried with a shorter remaining run.
            var candidateFrames = confident.Skip(position).TakeWhile(x => x.MidiNote == candidate).ToArray();
            var requiredSpan = InPhraseRegion(confident[position].Time) ? options.FastStableSeconds : options.StableSeconds;
            if (candidateFrames[^1].Time - candidateFrames[0].Time < requiredSpan) continue;
            var time = confident[position].Time;
            var requiredBoundaryDistance = InPhraseRegion(time) ? options.FastBoundarySeconds : options.BoundarySeconds;
            // The boundary must keep the required distance from both the previous boundary and the
            // region end.
            if (time - boundaries[^1].Time < requiredBoundaryDistance) continue;
            if (end - time < requiredBoundaryDistance) continue;
            // The boundary snaps to the nearest attack within 45 ms that lies more than
            // BoundarySeconds after the previous boundary and is either no earlier than the pitch
            // change or backed by an energy reset.
            var nearbyAttacks = f.AttackSeconds.Where(a => Math.Abs(a - time) <= 0.045 && a > boundaries[^1].Time + options.BoundarySeconds && (a >= time || HasEnergyReset(f, a))).ToArray();
            if (nearbyAttacks.Length > 0) time = nearbyAttacks.MinBy(a => Math.Abs(a - time));
            boundaries.Add((time, candidate));
            current = candidate;
        }
        // Candidates must lie at least 55 ms (in a phrase region) or 100 ms after start, and more
        // than 75 ms before end. Ordering by the acceptance flag, descending, handles accepted
        // attacks first, so they claim the spacing before weaker candidates.
        foreach (var reattack in f.AttackSeconds.Where(a => a > start + (InPhraseRegion(a) ? 0.055 : 0.1) &&
            a < end - 0.075).Select(a => (Time: a, Reset: AcceptReattack(f, a))).OrderByDescending(a => a.Reset))
        {
            var attack = reattack.Time;
            if (!reattack.Reset)
            {
                // A weaker candidate needs steady pitch. It is then moved to the first frame of
                // the largest RMS rise between consecutive frames within 25 ms, and it must pass
                // the stationarity test again there, plus an energy reset or local envelope test.
                if (!StationaryAround(f, reattack.Time)) continue;
                var increases = f.EnergyFrames.Zip(f.EnergyFrames.Skip(1))
                    .Where(pair => Math.Abs(pair.First.TimeSeconds - reattack.Time) <= 0.025 &&
                        Math.Abs(pair.Second.TimeSeconds - reattack.Time) <= 0.025)
                    .OrderByDescending(pair => pair.Second.Rms - pair.First.Rms).ToArray();
                if (increases.Length == 0 || increases[0].Second.Rms <= increases[0].First.Rms) continue;
                attack = increases[0].First.TimeSeconds;
                if (!StationaryAround(f, attack)) continue;
                var previous = f.EnergyFrames.Where(e => e.TimeSeconds >= attack - 0.05 && e.TimeSeconds < attack - 0.005)
                    .Select(e => e.Rms).ToArray();
                var following = f.EnergyFrames.Where(e => e.TimeSeconds >= attack && e.TimeSeconds < attack + 0.035)
                    .Select(e => e.Rms).ToArray();
                if (previous.Length == 0 || following.Length == 0 ||
                    !HasEnergyReset(f, attack) && !HasLocalEnvelopeReattack(f, attack, previous, following)) continue;
            }
            var spacing = 0.06 * options.ReattackSpacingScale;
            // The range is checked again because the attack may have moved, and a candidate closer
            // than 60 ms times ReattackSpacingScale to any existing boundary is skipped. The new
            // boundary repeats the note of the latest earlier boundary; that boundary is found by
            // time because the list is unsorted here, and the start boundary guarantees one
            // exists.
            if (attack > start + (InPhraseRegion(attack) ? 0.055 : 0.1) && attack < end - 0.075 && !boundaries.Any(b => Math.Abs(b.Time - attack) < spacing))
                boundaries.Add((attack, boundaries.Where(b => b.Time <= attack).MaxBy(b => b.Time).Note));
        }
        // Re-attack boundaries were appended out of order, and the interval loop below needs them
        // sorted by time.
        boundaries.Sort((a, b) => a.Time.CompareTo(b.Time));
        // A final boundary within 140 ms of the end and outside phrase regions is withdrawn when
        // no attack lies within 40 ms of it and either it repeats the previous note or the mean
        // energy after it is below half the mean from 120 to 20 ms before it. The tail is then
        // reported, and the previous interval runs to the end.
        if (boundaries.Count > 1 && end - boundaries[^1].Time < 0.14 && !InPhraseRegion(boundaries[^1].Time))
        {
            double tail = boundaries[^1].Time;
            var before = f.EnergyFrames.Where(e => e.TimeSeconds >= tail - 0.12 && e.TimeSeconds < tail - 0.02).Select(e => e.Rms).ToArray();
            var after = f.EnergyFrames.Where(e => e.TimeSeconds >= tail && e.TimeSeconds < end).Select(e => e.Rms).ToArray();
            var reattack = f.AttackSeconds.Any(t => Math.Abs(t - tail) <= 0.04);
            bool energyCollapse = before.Length > 0 && after.Length > 0 && after.Average() < before.Average() * 0.5;
            if (!reattack && (boundaries[^1].Note == boundaries[^2].Note || energyCollapse))
            {
                // Name the fading event before withdrawing its unstable boundary.
                diagnostics.Add(new DiagnosticInterval(tail, end, "Unstable pitch in release"));
                boundaries.RemoveAt(boundaries.Count - 1);
            }
        }
        for (var i = 0; i < boundaries.Count; i++)
        {
            var regionStart = boundaries[i].Time;
            var regionEnd = i + 1 < boundaries.Count ? boundaries[i + 1].Time : end;
            var local = frames.Where(p => p.TimeSeconds >= regionStart && p.TimeSeconds < regionEnd).ToArray();
            // Voiced share of the interval's pitch frames; Max(1, …) keeps an empty interval at 0
            // instead of dividing by zero.
            var voiced = local.Count(p => p.Voiced && p.FrequencyHz is not null) / (double)Math.Max(1, local.Length);
            var pitchPresence = local.Where(p => p.Voiced && p.FrequencyHz is not null).ToArray();
            // On-pitch frames are voiced frames within 0.35 semitone of the interval's note.
            var onPitch = pitchPresence.Where(p => Math.Abs(69d + 12d * Math.Log2(p.FrequencyHz!.Value / 440d) - boundaries[i].Note) <= 0.35).ToArray();
            var localRms = f.EnergyFrames.Where(e => e.TimeSeconds >= regionStart && e.TimeSeconds < regionEnd).Select(e => e.Rms).DefaultIfEmpty(0).Max();
            var loudestRms = f.EnergyFrames.Max(e => e.Rms);
            // Loudness is judged against the peak of the whole input, or, inside phrase regions,
            // against the peak within 250 ms around the interval.
            var referenceRms = InPhraseRegion(regionStart) ? f.EnergyFrames.Where(e =>
                e.TimeSeconds >= regionStart - 0.25 && e.TimeSeconds <= regionEnd + 0.25).Select(e => e.Rms).DefaultIfEmpty(loudestRms).Max() : loudestRms;
            // Short phrase notes escape the rejection below when they lie inside one transition
            // region (25 ms tolerance), last 55–160 ms, and are at least 45% voiced. They also
            // need six or more on-pitch frames that make up at least 70% of the voiced ones, span
            // 45 ms and have no step over 25 ms, plus an attack within 45 ms of either edge and at
            // least 8% of the reference loudness.
            var phraseEligible = f.LocalTransitionRegions.Any(r => r.StartSeconds <= regionStart + 0.025 && r.EndSeconds >= regionEnd - 0.025) &&
                regionEnd - regionStart >= 0.055 && regionEnd - regionStart <= 0.16 && voiced >= 0.45 &&
                onPitch.Length >= 6 && onPitch.Length >= pitchPresence.Length * 0.7 &&
                onPitch[^1].TimeSeconds - onPitch[0].TimeSeconds >= 0.045 &&
                onPitch.Zip(onPitch.Skip(1)).All(pair => pair.Second.TimeSeconds - pair.First.TimeSeconds <= 0.025) &&
                f.AttackSeconds.Any(t => Math.Abs(t - regionStart) <= 0.045 || Math.Abs(t - regionEnd) <= 0.045) &&
                localRms >= referenceRms * 0.08;
            // Any other interval is rejected when it is under 140 ms and quieter than 35% of the
            // reference, or when it is less voiced than VoicedCoverage.
            if (!phraseEligible && ((regionEnd - regionStart < 0.14 && localRms < referenceRms * 0.35) || voiced < options.VoicedCoverage))
                { diagnostics.Add(new DiagnosticInterval(regionStart, regionEnd, "Short or sparsely voiced pitch event")); continue; }
            // Kept notes are flagged and reported when under 85% voiced, as when 15 of 20 frames
            // are voiced (0.75), or when a phrase note is quieter than 35% of the reference.
            var lowCoverage = voiced < 0.85 || (phraseEligible && localRms < referenceRms * 0.35);
            notes.Add(new NoteInterval(boundaries[i].Note, regionStart, regionEnd, lowCoverage));
            if (lowCoverage) diagnostics.Add(new DiagnosticInterval(regionStart, regionEnd, "Low voiced coverage"));
        }

        // Counts a time as in a fast phrase from 0.3 s before a region's start until its end.
        bool InPhraseRegion(double time) => f.FastPhraseRegions.Any(r =>
            r.StartSeconds - 0.3 <= time && r.EndSeconds >= time);
    }

    /// <summary>
    /// Accepts an attack when the minimum RMS over the window from 50 ms to 5 ms before it is below
    /// ReattackDipRatio times the peak of the 35 ms after it, or when either pitch-based test
    /// passes. Example: with a ratio of 0.5, a before minimum of 0.1 and an after peak of 0.3, 0.1
    /// &lt; 0.15, so the attack is accepted.
    /// </summary>
    private bool AcceptReattack(AudioFeatures f, double t)
    {
        var before = f.EnergyFrames.Where(e => e.TimeSeconds >= t - 0.05 && e.TimeSeconds < t - 0.005).Select(e => e.Rms).ToArray();
        var after = f.EnergyFrames.Where(e => e.TimeSeconds >= t && e.TimeSeconds < t + 0.035).Select(e => e.Rms).ToArray();
        return before.Length > 0 && after.Length > 0 && (before.Min() < after.Max() * options.ReattackDipRatio ||
            HasStablePitchTransient(f, t, before, after) || HasLocalEnvelopeReattack(f, t, before, after));
    }

    /// <summary>
    /// Requires at least eight pitch frames within ±80 ms, all voiced with a frequency, spread over
    /// no more than 0.3 semitone.
    /// </summary>
    private static bool StationaryAround(AudioFeatures f, double t)
    {
        var local = f.PitchFrames.Where(p => p.TimeSeconds >= t - 0.08 && p.TimeSeconds <= t + 0.08)
            .ToArray();
        if (local.Length < 8 || local.Any(p => !p.Voiced || p.FrequencyHz is null)) return false;
        var semitones = local.Select(p => 69d + 12d * Math.Log2(p.FrequencyHz!.Value / 440d)).ToArray();
        return semitones.Max() - semitones.Min() <= 0.3;
    }

    /// <summary>
    /// Applies the same dip test as the first clause of AcceptReattack, on its own.
    /// </summary>
    private bool HasEnergyReset(AudioFeatures f, double attack)
    {
        var before = f.EnergyFrames.Where(e => e.TimeSeconds >= attack - 0.05 && e.TimeSeconds < attack - 0.005).Select(e => e.Rms).ToArray();
        var after = f.EnergyFrames.Where(e => e.TimeSeconds >= attack && e.TimeSeconds < attack + 0.035).Select(e => e.Rms).ToArray();
        return before.Length > 0 && after.Length > 0 && before.Min() < after.Max() * options.ReattackDipRatio;
    }

    /// <summary>
    /// Applies only within an extended fast phrase region and needs at least four voiced frames on
    /// each 70 ms side, all within 0.3 semitone. Both callers ensure before and after are
    /// non-empty. The dip ratio is raised by 0.2, capped at 0.65, and the after median must exceed
    /// the before median by more than 20% of it or three MADs; with a median of 0.2 and a MAD of
    /// 0.01, that means above 0.24.
    /// </summary>
    private bool HasLocalEnvelopeReattack(AudioFeatures f, double attack, double[] before, double[] after)
    {
        if (!f.FastPhraseRegions.Any(r => r.StartSeconds - 0.3 <= attack && attack <= r.EndSeconds)) return false;
        var priorPitch = f.PitchFrames.Where(p => p.TimeSeconds >= attack - 0.07 && p.TimeSeconds < attack &&
            p.Voiced && p.FrequencyHz is not null).ToArray();
        var followingPitch = f.PitchFrames.Where(p => p.TimeSeconds >= attack && p.TimeSeconds <= attack + 0.07 &&
            p.Voiced && p.FrequencyHz is not null).ToArray();
        if (priorPitch.Length < 4 || followingPitch.Length < 4) return false;
        var semitones = priorPitch.Concat(followingPitch).Select(p => 69d + 12d * Math.Log2(p.FrequencyHz!.Value / 440d)).ToArray();
        if (semitones.Max() - semitones.Min() > 0.3) return false;
        var sorted = before.Order().ToArray();
        var median = sorted[sorted.Length / 2];
        var deviations = before.Select(v => Math.Abs(v - median)).Order().ToArray();
        var mad = deviations[deviations.Length / 2]; var followingMedian = after.Order().ToArray()[after.Length / 2];
        return before.Min() < after.Max() * Math.Min(0.65, options.ReattackDipRatio + 0.2) &&
            followingMedian - median > Math.Max(median * 0.2, mad * 3);
    }

    /// <summary>
    /// Requires a spectral re-attack within 1 ms of the attack and at least eight voiced frames
    /// within ±80 ms, spread over at most 0.3 semitone, or 0.6 inside a phrase region proper
    /// without the 0.3 s extension.
    /// </summary>
    private bool HasStablePitchTransient(AudioFeatures f, double attack, double[] before, double[] after)
    {
        if (!f.SpectralReattackSeconds.Any(t => Math.Abs(t - attack) < 0.001)) return false;
        var semitones = f.PitchFrames.Where(p => p.Voiced && p.FrequencyHz is not null && p.TimeSeconds >= attack - 0.08 && p.TimeSeconds <= attack + 0.08)
            .Select(p => 69d + 12d * Math.Log2(p.FrequencyHz!.Value / 440d)).ToArray();
        var coarticulated = f.FastPhraseRegions.Any(r => r.StartSeconds <= attack && r.EndSeconds >= attack);
        if (semitones.Length < 8 || semitones.Max() - semitones.Min() > (coarticulated ? 0.6 : 0.3)) return false;
        var sorted = before.Order().ToArray();
        var median = sorted[sorted.Length / 2];
        var deviations = before.Select(v => Math.Abs(v - median)).Order().ToArray();
        var mad = deviations[deviations.Length / 2];
        // The after peak must exceed the before median by more than max(10% of the median, three
        // MADs) times TransientScale. Inside a phrase region the difference counts in either
        // direction, and the bounds drop to 4% and 1.5 MADs.
        return (coarticulated ? Math.Abs(after.Max() - median) : after.Max() - median) >
            Math.Max(median * (coarticulated ? 0.04 : 0.1), mad * (coarticulated ? 1.5 : 3)) * options.TransientScale;
    }
    private static void Validate(AudioFeatures f)
    {
        // Inputs must use schema version 1, last more than 0 and at most 40 seconds, and provide
        // every array.
        if (f.SchemaVersion != 1 || !double.IsFinite(f.DurationSeconds) || f.DurationSeconds <= 0 ||
            f.DurationSeconds > 40 || f.PitchFrames is null || f.EnergyFrames is null ||
            f.AttackSeconds is null || f.SpectralReattackSeconds is null || f.FastPhraseRegions is null ||
            f.LocalTransitionRegions is null)
        {
            throw new InvalidDataException("Invalid feature document.");
        }

        var previous = -1d;
        foreach (var frame in f.PitchFrames)
        {
            // Pitch times must be strictly ascending and within the duration, and any frequency
            // present must be positive and finite.
            if (!double.IsFinite(frame.TimeSeconds) || frame.TimeSeconds < 0 || frame.TimeSeconds > f.DurationSeconds || frame.TimeSeconds <= previous ||
                frame.FrequencyHz is { } hz && (!double.IsFinite(hz) || hz <= 0))
                throw new InvalidDataException("Invalid pitch frame.");
            previous = frame.TimeSeconds;
        }

        previous = -1;
        foreach (var frame in f.EnergyFrames)
        {
            // Energy frames follow the same time rules, and their RMS must be finite and not
            // negative.
            if (!double.IsFinite(frame.TimeSeconds) || frame.TimeSeconds < 0 || frame.TimeSeconds > f.DurationSeconds ||
                frame.TimeSeconds <= previous || !double.IsFinite(frame.Rms) || frame.Rms < 0)
                throw new InvalidDataException("Invalid energy frame.");
            previous = frame.TimeSeconds;
        }
        foreach (var regions in new[] { f.FastPhraseRegions, f.LocalTransitionRegions })
        {
            previous = -1;
            foreach (var region in regions)
            {
                // Regions in each list need positive length and may touch but not overlap or go
                // out of order, because each start is compared with the previous region's end.
                if (!double.IsFinite(region.StartSeconds) || !double.IsFinite(region.EndSeconds) ||
                    region.StartSeconds < 0 || region.StartSeconds < previous || region.EndSeconds <= region.StartSeconds ||
                    region.EndSeconds > f.DurationSeconds)
                {
                    throw new InvalidDataException("Invalid local analysis region.");
                }
                previous = region.EndSeconds;
            }
        }
        // Attack times only need to be finite and within the duration; they are not required to be
        // sorted or unique.
        if (f.AttackSeconds.Any(t => !double.IsFinite(t) || t < 0 || t > f.DurationSeconds))
            throw new InvalidDataException("Invalid attack time.");
        if (f.SpectralReattackSeconds.Any(t => !double.IsFinite(t) || t < 0 || t > f.DurationSeconds))
            throw new InvalidDataException("Invalid spectral re-attack time.");
    }
}
