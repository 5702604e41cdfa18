/*
 * Rewrites a NoteMap by merging runs of consecutive notes that the pitch curve shows to be one
 * sustained gesture. Apply walks the notes in order. For each start note it first tries Detect on
 * growing spans, up to the notes CanBridgeBendGap can join. On a match it emits one merged note at
 * the base pitch plus a ProbableBend pointing at it. Failing that, it tries IsCenteredOscillation
 * on shrinking spans of closely joined notes; otherwise the note passes through unchanged. All
 * three helpers read the same AudioFeatures pitch, energy and attack data, and the result replaces
 * Notes and Bends on a copy of the input.
 */
namespace CyroLix.Engine;

public sealed class ExpressionDetector
{
    public NoteMap Apply(AudioFeatures features, NoteMap input)
    {
        var notes = new List<NoteInterval>();
        var bends = new List<ProbableBend>();
        for (var i = 0; i < input.Notes.Length; i++)
        {
            // last is the final note of a chain where each note starts no more than 30 ms after
            // the previous one ends; it bounds the oscillation search below.
            var last = i;
            while (last + 1 < input.Notes.Length &&
                   input.Notes[last + 1].StartSeconds - input.Notes[last].EndSeconds <= 0.03)
                last++;

            // groupLast bounds the bend search and can reach past last, because CanBridgeBendGap
            // also accepts gaps up to 100 ms when the pitch stays continuous through them.
            var groupLast = i;
            while (groupLast + 1 < input.Notes.Length &&
                   CanBridgeBendGap(features, input.Notes[groupLast].EndSeconds, input.Notes[groupLast + 1].StartSeconds))
                groupLast++;
            var grouped = false;
            for (var j = i; j <= groupLast; j++)
            {
                // Spans over 4 seconds are not tried, and since a later j only lengthens the span,
                // the loop stops at the first one.
                if (input.Notes[j].EndSeconds - input.Notes[i].StartSeconds > 4)
                    break;
                var detection = Detect(
                    features,
                    input.Notes[i].StartSeconds,
                    input.Notes[j].EndSeconds);
                if (detection is not null)
                {
                    var segmentEnd = input.Notes[j].EndSeconds;

                    // After a bend, following notes at the base pitch are absorbed as its tail
                    // unless their boundary shows a new attack.
                    while (j < groupLast && input.Notes[j + 1].Pitch == detection.Value.BasePitch)
                    {
                        var boundary = input.Notes[j + 1].StartSeconds;
                        var before = features.EnergyFrames.Where(e =>
                                e.TimeSeconds >= boundary - 0.05 && e.TimeSeconds < boundary - 0.005)
                            .Select(e => e.Rms).ToArray();
                        var after = features.EnergyFrames.Where(e =>
                                e.TimeSeconds >= boundary && e.TimeSeconds < boundary + 0.035)
                            .Select(e => e.Rms).ToArray();

                        // Absorption stops when either window has no energy frames, or the
                        // quietest frame in the 45 ms before is under 35% of the loudest in the 35
                        // ms after, or a spectral reattack lies within 30 ms and the loudest
                        // after-frame beats the before median by over 10%. Example: before minimum
                        // 0.02 and after maximum 0.1 give 0.02 < 0.035, so it stops.
                        if (before.Length == 0 || after.Length == 0 ||
                            before.Min() < after.Max() * 0.35 ||
                            features.SpectralReattackSeconds.Any(a => Math.Abs(a - boundary) < 0.03) &&
                            after.Max() > before.Order().ElementAt(before.Length / 2) * 1.1)
                            break;

                        segmentEnd = input.Notes[++j].EndSeconds;
                    }

                    // Index the merged note will have in notes, so the ProbableBend can refer back
                    // to it.
                    var bendIndex = notes.Count;
                    notes.Add(new(
                        detection.Value.BasePitch,
                        input.Notes[i].StartSeconds,
                        segmentEnd,
                        input.Notes[i..(j+1)].Any(n=>n.Uncertain)));
                    bends.Add(new ProbableBend(
                        bendIndex,
                        (detection.Value.RiseEnd + detection.Value.HoldEnd) / 2,
                        detection.Value.PeakExtent,
                        detection.Value.RiseStart,
                        detection.Value.RiseEnd,
                        detection.Value.HoldEnd,
                        detection.Value.ReturnTime));
                    // Setting i to j makes the outer loop resume after the last consumed note.
                    i = j;
                    grouped = true;
                    break;
                }
            }
            if (grouped) continue;
            // The longest span is tried first, so the widest oscillating run wins.
            for (var j = last; j > i; j--)
            {
                if (IsCenteredOscillation(features, input.Notes[i].StartSeconds, input.Notes[j].EndSeconds, out var pitch))
                {
                    notes.Add(new(pitch, input.Notes[i].StartSeconds, input.Notes[j].EndSeconds, input.Notes[i..(j+1)].Any(n=>n.Uncertain)));
                    i = j; grouped = true; break;
                }
            }
            if (!grouped) notes.Add(input.Notes[i]);
        }
        return input with { Notes = notes.ToArray(), Bends = bends.ToArray() };
    }

    private static bool CanBridgeBendGap(AudioFeatures f, double end, double start)
    {
        var gap = start - end;
        // Gaps of 30 ms or less are bridged outright, matching the chaining rule in Apply; gaps
        // over 100 ms never are.
        if (gap <= 0.03) return true;
        if (gap > 0.10) return false;

        // Between those limits, at least four voiced frames must cover the gap from 20 ms before
        // it to 20 ms after, with the first and last lying outside the gap.
        var frames = f.PitchFrames.Where(p => p.TimeSeconds >= end-0.02 && p.TimeSeconds <= start+0.02).ToArray();
        if (frames.Length < 4 || frames.Any(p => !p.Voiced || p.FrequencyHz is null)) return false;
        if (frames[0].TimeSeconds > end || frames[^1].TimeSeconds < start) return false;
        // Frames may be at most 25 ms apart and no step may exceed 0.55 semitones, so the pitch
        // moves continuously across the gap.
        if (frames.Zip(frames.Skip(1)).Any(p =>
                p.Second.TimeSeconds - p.First.TimeSeconds > 0.025 ||
                Math.Abs(12 * Math.Log2(p.Second.FrequencyHz!.Value / p.First.FrequencyHz!.Value)) > 0.55))
            return false;
        var energy = f.EnergyFrames
            .Where(e => e.TimeSeconds >= end && e.TimeSeconds <= start).ToArray();
        // The gap must hold energy frames, and none may fall below an RMS of 0.0001.
        return energy.Length > 0 && energy.All(e => e.Rms >= 0.0001);
    }
      
    private static bool IsCenteredOscillation(AudioFeatures f, double start, double end, out int pitch)
    {
        const double threshold = 0.35;
        pitch = 0;
        // Frequencies become fractional MIDI note numbers with 440 Hz at 69; for example, 880 Hz
        // gives 81.
        var curve = f.PitchFrames.Where(p => p.TimeSeconds >= start && p.TimeSeconds < end && p.Voiced && p.FrequencyHz is not null)
            .Select(p => (p.TimeSeconds, 69d + 12 * Math.Log2(p.FrequencyHz!.Value / 440)))
            .ToArray();
        if (curve.Length < 20) return false;
        var values = curve.Select(p => p.Item2).Order().ToArray();
        // The centre is the median of the curve, rounded to a whole semitone.
        pitch = (int)Math.Round(values[values.Length / 2]);
        // The total spread must stay within 1.5 semitones, and the curve must start within 0.35 of
        // the centre.
        if (values[^1] - values[0] > 1.5 || Math.Abs(curve[0].Item2 - pitch) > threshold) return false;
        if (curve.Zip(curve.Skip(1)).Any(p => Math.Abs(p.Second.Item2 - p.First.Item2) > 0.55 || p.Second.Item1 - p.First.Item1 > 0.04)) return false;
        var crossings = 0;
        var sign = 0;
        foreach (var p in curve)
        {
            // Values within 0.15 of the centre are neutral and leave sign unchanged, so only
            // swings from clearly above to clearly below, or back, count. Example: 60.3, 60.0,
            // 59.8, 60.2 around 60 give two crossings.
            var next = p.Item2 > pitch + 0.15 ? 1 : p.Item2 < pitch - 0.15 ? -1 : 0;
            if (next != 0 && sign != 0 && next != sign) crossings++;
            if (next != 0) sign = next;
        }
        if (crossings < 3) return false;
        // Attacks clear of the first 100 ms and last 75 ms are checked for the same energy jump as
        // in Apply; a sharp rise rejects the span.
        foreach (var attack in f.AttackSeconds.Where(a => a > start + 0.1 && a < end - 0.075))
        {
            var before = f.EnergyFrames.Where(e => e.TimeSeconds >= attack - 0.040 && e.TimeSeconds < attack - 0.005).Select(e => e.Rms).ToArray();
            var after = f.EnergyFrames.Where(e => e.TimeSeconds >= attack && e.TimeSeconds < attack + 0.030).Select(e => e.Rms).ToArray();
            if (before.Length > 0 && after.Length > 0 && before.Min() < after.Max() * 0.35) return false;
        }
        return true;
    }

    private static (int BasePitch, double PeakExtent, double RiseStart, double RiseEnd, double HoldEnd, double ReturnTime)? Detect(
        AudioFeatures f, double start, double end)
    {
        const double maximumExcursion = 3.5, sustain = 0.08, returnThreshold = 0.35, minimumFrames = 20;
        var curve = f.PitchFrames
            .Where(p => p.TimeSeconds >= start && p.TimeSeconds < end && p.Voiced && p.FrequencyHz is not null)
            .Select(p => (p.TimeSeconds, 69d + 12 * Math.Log2(p.FrequencyHz!.Value / 440)))
            .ToArray();
        // A bend needs at least 20 voiced frames over at least 400 ms.
        if (curve.Length < minimumFrames || end-start < 0.4) return null;

        // The base pitch is the rounded median of the frames in the first 80 ms.
        var initial = curve.Where(p => p.Item1 <= curve[0].Item1 + 0.080).Select(p => p.Item2).Order().ToArray();
        var basePitch = (int)Math.Round(initial[initial.Length / 2]);
        var sortedPitches = curve.Select(p => p.Item2).Order().ToArray();
        // The peak is the 95th percentile rather than the maximum, so lone outliers are ignored;
        // with 41 frames it picks index 38.
        var peakPitch = sortedPitches[(int)((sortedPitches.Length - 1) * 0.95)];
        var level = peakPitch - basePitch;
        // The rise must be between 0.8 and 3.5 semitones, and no frame may dip more than 0.6 below
        // the base.
        if (level < 0.8 || level > maximumExcursion || curve.Any(p => p.Item2 < basePitch - 0.6)) return null;
        var peakIndex = Array.FindIndex(curve, p => p.Item2 >= peakPitch - 0.25);
        if (peakIndex < 0) return null;

        // rise is the first frame 0.25 above the base, and reaching the peak must take at least
        // 120 ms after it.
        var rise = Array.FindIndex(curve, p => p.Item2 >= basePitch + 0.25);
        if (rise < 0 || curve[peakIndex].Item1 - curve[rise].Item1 < 0.120) return null;

        // The hold extends while frames stay within 0.3 of the peak with gaps under 40 ms, and it
        // must last at least 80 ms.
        var holdEnd = peakIndex;
        while (holdEnd + 1 < curve.Length && curve[holdEnd + 1].Item2 >= peakPitch - 0.3 &&
               curve[holdEnd + 1].Item1 - curve[holdEnd].Item1 < 0.04) holdEnd++;
        if (curve[holdEnd].Item1 - curve[peakIndex].Item1 < sustain) return null;

        // The search for the return starts after the hold, so a curve that never comes back within
        // 0.35 of the base is rejected.
        var returned = Array.FindIndex(curve, holdEnd + 1, p => Math.Abs(p.Item2 - basePitch) <= returnThreshold);
        if (returned < 0) return null;
        var transitionPoints = curve[rise..(peakIndex+1)];
        // Steps over 0.55 semitones during the rise reject the span.
        if (transitionPoints.Zip(transitionPoints.Skip(1)).Any(pair =>
                Math.Abs(pair.Second.Item2 - pair.First.Item2) > 0.55))
            return null;
        var offGridSeconds = 0.0;
        // Adds up the time spent at least 0.15 from the nearest semitone during the rise,
        // crediting at most 20 ms per interval; under 100 ms means the pitch stepped rather than
        // glided.
        for (var i = 1; i < transitionPoints.Length; i++)
            if (Math.Abs(transitionPoints[i].Item2 - Math.Round(transitionPoints[i].Item2)) >= 0.15)
                offGridSeconds += Math.Min(0.02, transitionPoints[i].Item1 - transitionPoints[i - 1].Item1);
        if (offGridSeconds < 0.10) return null;
        // Attacks between the rise and the return reject the bend only at a stricter 20% energy
        // ratio.
        foreach (var attack in f.AttackSeconds.Where(a => a > curve[rise].Item1 + 0.040 && a < curve[returned].Item1-0.040))
        {
            var before=f.EnergyFrames.Where(e=>e.TimeSeconds>=attack-0.04&&e.TimeSeconds<attack-0.005).Select(e=>e.Rms).ToArray();
            var after=f.EnergyFrames.Where(e=>e.TimeSeconds>=attack&&e.TimeSeconds<attack+0.03).Select(e=>e.Rms).ToArray();
            if (before.Length>0&&after.Length>0&& before.Min()<after.Max()*0.20) return null;
        }

        // RiseEnd is the time the peak is first reached.
        return (basePitch, level, curve[rise].Item1, curve[peakIndex].Item1, curve[holdEnd].Item1, curve[returned].Item1);
    }
}
