/*
 * Turns a WAV recording into a note map and keeps that map, with its edits, in a JSON analysis
 * document. AudioAnalyzer runs the pitch worker. When gap evidence exists, it uses a first
 * segmentation as a baseline for ConservativePitchGaps, segments again and validates the result.
 * AnalysisDocumentStore creates, upgrades, validates, saves and loads documents, hashing files
 * with SHA-256 and checking note identities, annotations and the selection against the maps.
 * AnnotationEditor keeps time annotations sorted, inside the audio and free of overlap through
 * create, update, move and resize. PreparedWav reads PCM16 samples into floats and holds a
 * temporary copy for analysis until it is disposed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyroLix.Engine;
public sealed record NoteMap(double DurationSeconds, NoteInterval[] Notes, PitchFrame[] PitchCurve, DiagnosticInterval[] Diagnostics)
{
    /// <summary>
    /// Defaults to an empty array, so a map built with the positional constructor alone has no
    /// bends rather than null.
    /// </summary>
    public ProbableBend[] Bends { get; init; } = [];
}

public sealed record AnalysisProgress(AnalysisStage Stage)
{
    /// <summary>
    /// The step number is the enum's underlying value; Total is fixed at 5, matching the five
    /// stages Name can describe.
    /// </summary>
    public int Index => (int)Stage;
    public int Total => 5;
    /// <summary>
    /// Any other enum value throws when Name is read, not when the record is created.
    /// </summary>
    public string Name => Stage switch
    {
        AnalysisStage.Preparing => "Preparing audio and local runtime",
        AnalysisStage.EstimatingPitch => "Estimating pitch and audio features",
        AnalysisStage.SegmentingNotes => "Segmenting notes",
        AnalysisStage.DetectingBends => "Detecting probable bends",
        AnalysisStage.PreparingMap => "Preparing the note map",
        _ => throw new ArgumentOutOfRangeException(nameof(Stage))
    };
}

public sealed record TimeAnnotation(string Id, string Title, string Description, double StartSeconds, double EndSeconds);

public static class AnnotationEditor
{
    /// <summary>
    /// Requires the array already sorted by start: each start must be at or after the previous end,
    /// so touching annotations pass (end 2.0, then start 2.0) while overlapping or unsorted ones
    /// throw. Ids must be non-blank and unique, titles non-blank up to 200 characters, descriptions
    /// non-null up to 2000, times finite with 0 ≤ start &lt; end ≤ duration, and there may be at
    /// most 10,000 items.
    /// </summary>
    public static void Validate(TimeAnnotation[] items, double duration)
    {
        if (items is null || items.Length > 10_000) throw new InvalidDataException("Invalid annotation collection.");
        HashSet<string> ids = [];
        double previousEnd = 0;
        foreach (TimeAnnotation item in items)
        {
            if (item is null ||
                string.IsNullOrWhiteSpace(item.Id) || !ids.Add(item.Id) ||
                string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 200 ||
                item.Description is null || item.Description.Length > 2000 ||
                !double.IsFinite(item.StartSeconds) || !double.IsFinite(item.EndSeconds) ||
                item.StartSeconds < previousEnd || item.StartSeconds < 0 ||
                item.EndSeconds > duration || item.EndSeconds <= item.StartSeconds)
            {
                throw new InvalidDataException("Annotations need a title (up to200 characters), description (up to2000), positive in-audio times and no overlaps.");
            }
            previousEnd = item.EndSeconds;
        }
    }

    /// <summary>
    /// Sorts by start before validating, so callers may append or replace items in any order; the
    /// sorted copy is what they get back.
    /// </summary>
    private static TimeAnnotation[] Checked(IEnumerable<TimeAnnotation> items, double duration)
    {
        TimeAnnotation[] result = items.OrderBy(a => a.StartSeconds).ToArray();
        Validate(result, duration);
        return result;
    }

    public static TimeAnnotation[] Create(TimeAnnotation[] items, double start, double duration)
    {
        Validate(items, duration);
        // The start must fall inside the audio and outside every existing annotation; a start
        // exactly at an annotation's end counts as free, since ends are exclusive.
        if (!double.IsFinite(start) || start < 0 || start >= duration || items.Any(a => start >= a.StartSeconds && start < a.EndSeconds))
            throw new InvalidDataException("Double-click an empty annotation interval.");
        // The new end is at most one second later and never past the next annotation's start or
        // the audio end: with start 3.4 and the next annotation at 4.0, the new one spans 3.4 to
        // 4.0.
        double boundary = items.Where(a => a.StartSeconds > start).Select(a => a.StartSeconds).DefaultIfEmpty(duration).Min();
        // Ids are 32-character hexadecimal GUIDs; Checked re-sorts, so the new item lands in start
        // order.
        return Checked(items.Append(new TimeAnnotation(Guid.NewGuid().ToString("N"), "New annotation", "", start, Math.Min(start + 1, boundary))), duration);
    }

    public static TimeAnnotation[] Update(TimeAnnotation[] items, TimeAnnotation value, double duration)
    {
        // Matches by Id, not index, and the incoming array is not validated first; Checked
        // re-sorts, so a changed start can move the item to a new position and the whole result
        // must still validate.
        if (!items.Any(a => a.Id == value.Id)) throw new InvalidDataException("Select an annotation.");
        return Checked(items.Select(a => a.Id == value.Id ? value : a), duration);
    }

    public static TimeAnnotation[] Move(TimeAnnotation[] items, int index, double delta, double duration)
    {
        Validate(items, duration);
        if (index < 0 || index >= items.Length || !double.IsFinite(delta)) throw new InvalidDataException("Invalid annotation movement.");
        TimeAnnotation item = items[index];
        // Free space runs from the previous annotation's end (or 0) to the next one's start (or
        // the duration); this relies on the sorted order that Validate above enforces.
        double left = index == 0 ? 0 : items[index - 1].EndSeconds, right = index == items.Length - 1 ? duration : items[index + 1].StartSeconds;
        double lowerDelta = left - item.StartSeconds, upperDelta = right - item.EndSeconds;
        // Slide as far as the neighbours allow rather than overlap them.
        double accepted = Math.Clamp(delta, lowerDelta, upperDelta);
        TimeAnnotation[] output = items.ToArray();
        // When the clamp hits a bound, that edge is set to the neighbour's time exactly rather
        // than start plus delta, so rounding cannot leave a tiny overlap: previous ending at 2.0,
        // item 3.0–4.0 and delta −5 give accepted −1, start 2.0 and end 3.0.
        output[index] = item with {StartSeconds = accepted == lowerDelta ? left : item.StartSeconds + accepted, EndSeconds = accepted == upperDelta ? right : item.EndSeconds + accepted};
        Validate(output, duration);
        return output;
    }

    public static TimeAnnotation[] Resize(TimeAnnotation[] items, int index, bool startEdge, double time, double duration)
    {
        Validate(items, duration);
        if (index < 0 || index >= items.Length || !double.IsFinite(time)) throw new InvalidDataException("Invalid annotation resize.");
        // minimum is the shortest allowed length, 1e-6 seconds, which keeps the end strictly after
        // the start as Validate demands.
        TimeAnnotation[] output = items.ToArray(); TimeAnnotation item = items[index]; double minimum = 1e-6;
        // An annotation already at the minimum length is returned unchanged when the drag would
        // shorten it; dragging an edge outward still lengthens it.
        if (item.EndSeconds - item.StartSeconds <= minimum && (startEdge ? time >= item.StartSeconds : time <= item.EndSeconds)) return output;
        if (startEdge)
        {
            // Edges that touch exactly are dragged together. When the previous annotation ends
            // where this one starts, moving the start also moves that end, and the previous item
            // may shrink to the minimum but no further. Example: previous 1.0–2.0, item 2.0–3.0
            // and time 1.5 give previous 1.0–1.5 and item 1.5–3.0.
            bool touchingPrevious = index > 0 && items[index - 1].EndSeconds == item.StartSeconds;
            double left = index == 0 ? 0 : touchingPrevious ? items[index - 1].StartSeconds + minimum : items[index - 1].EndSeconds;
            // With no room between the left bound and the minimum length, the array comes back
            // unchanged; clamping into an inverted range would throw, since Math.Clamp rejects min
            // greater than max.
            if (left > item.EndSeconds - minimum) return output;
            time = Math.Clamp(time, left, item.EndSeconds - minimum);
            output[index] = item with {StartSeconds = time};
            if (touchingPrevious) output[index - 1] = items[index - 1] with {EndSeconds = time};
        }
        else
        {
            // Mirrors the start-edge case: a touching next annotation is shortened or lengthened
            // with this end, and it keeps at least the minimum length.
            bool touchingNext = index + 1 < items.Length && items[index + 1].StartSeconds == item.EndSeconds;
            double right = index == items.Length - 1 ? duration : touchingNext ? items[index + 1].EndSeconds - minimum : items[index + 1].StartSeconds;
            if (item.StartSeconds + minimum > right) return output;
            time = Math.Clamp(time, item.StartSeconds + minimum, right);
            output[index] = item with {EndSeconds = time};
            if (touchingNext) output[index + 1] = items[index + 1] with {StartSeconds = time};
        }
        Validate(output, duration);
        return output;
    }
}
public sealed class AudioAnalyzer
{
    private readonly PythonPitchWorker pitchWorker;
    public AudioAnalyzer(PythonPitchWorker pitchWorker) => this.pitchWorker = pitchWorker;

    /// <summary>
    /// Pitch estimation runs asynchronously through the worker, which also receives the progress
    /// sink. Segmentation is CPU work and runs on the thread pool, checking cancellation between
    /// stages.
    /// </summary>
    public async Task<NoteMap> AnalyzeAsync(string audioPath, CancellationToken cancellationToken = default, IProgress<AnalysisProgress>? progress = null, SegmentationProfile? profile = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new AnalysisProgress(AnalysisStage.Preparing));
        AudioFeatures features = await pitchWorker.AnalyzeAsync(audioPath, cancellationToken, progress).ConfigureAwait(false);
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new AnalysisProgress(AnalysisStage.SegmentingNotes));
            NoteSegmenter segmenter = new(profile);
            // With gap evidence present, segmentation runs twice. The first pass only supplies the
            // baseline whose bends mark frames that gap filling must leave alone, and the second
            // pass segments the patched features.
            if (features.GapFill is not null)
            {
                NoteMap baseline = segmenter.Segment(features);
                features = ConservativePitchGaps.Apply(features, baseline, cancellationToken);
            }
            // The callback given to Segment checks cancellation and reports the bend-detection
            // stage.
            NoteMap map = segmenter.Segment(features, () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new AnalysisProgress(AnalysisStage.DetectingBends));
            });
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new AnalysisProgress(AnalysisStage.PreparingMap));
            // The map is validated before it is returned, so a failed check surfaces as an
            // exception from AnalyzeAsync rather than as an invalid map.
            ResultValidator.Validate(map);
            return map;
        }, cancellationToken).ConfigureAwait(false);
    }
}

public static class ConservativePitchGaps
{
    /// <summary>
    /// Converts a frequency to a fractional semitone number on the MIDI scale, where 440 Hz is 69,
    /// so the pitch differences below are in semitones.
    /// </summary>
    private static double Pitch(double hz) => 69 + 12 * Math.Log2(hz / 440);
    /// <summary>
    /// The input must be non-empty, since the middle element is indexed directly. An even count
    /// averages the two middle values: 1, 2, 4, 9 gives 3.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        double[] ordered = values.Order().ToArray();
        return ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
    }

    /// <summary>
    /// Replaces unvoiced frames of the primary pitch track with frames from the alternative track
    /// only where the alternative holds a steady pitch and every check below passes. All other
    /// frames stay as they are, and when no frame is accepted the same features object is returned.
    /// </summary>
    public static AudioFeatures Apply(AudioFeatures features, NoteMap baseline, CancellationToken cancellation = default)
    {
        PitchGapEvidence? evidence = features.GapFill;
        if (evidence is null) return features;
        int length = features.PitchFrames.Length;
        // Every evidence array runs parallel to PitchFrames, frame for frame, and the times must
        // match exactly.
        if (evidence.Alternative.Length != length || evidence.Periodicity.Length != length || evidence.Support.Length != length || evidence.BaseProbability.Length != length || evidence.AlternativeProbability.Length != length || evidence.EnergyEligible.Length != length)
            throw new InvalidDataException("Pitch gap evidence has inconsistent lengths.");
        for (int i = 0; i < length; i++) if (evidence.Alternative[i].TimeSeconds != features.PitchFrames[i].TimeSeconds || evidence.Alternative[i].FrequencyHz is <= 0 or double.NaN or double.PositiveInfinity || evidence.Alternative[i].Voiced && evidence.Alternative[i].FrequencyHz is null || !double.IsFinite(evidence.Periodicity[i]) || !double.IsFinite(evidence.BaseProbability[i]) || !double.IsFinite(evidence.AlternativeProbability[i]) || evidence.Support[i] < 0) throw new InvalidDataException("Invalid pitch gap evidence.");

        // Frames within 50 ms of a note that the baseline marked as bent are never replaced.
        bool[] protectedFrames = new bool[length];
        foreach (ProbableBend bend in baseline.Bends)
        {
            NoteInterval note = baseline.Notes[bend.NoteIndex];
            for (int i = 0; i < length; i++) if (features.PitchFrames[i].TimeSeconds >= note.StartSeconds - .05 && features.PitchFrames[i].TimeSeconds <= note.EndSeconds + .05) protectedFrames[i] = true;
        }
        var accept = new bool[length];
        for (int i = 0; i < length;)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!evidence.Alternative[i].Voiced || evidence.Alternative[i].FrequencyHz is null) { i++; continue; }
            // A candidate run grows while the alternative stays voiced and its pitch range stays
            // within 0.35 semitone: 60.0, 60.2 and 59.9 stay in the run (range 0.3), but a next
            // frame at 60.4 ends it (range 0.5).
            int first = i; double low = Pitch(evidence.Alternative[i].FrequencyHz!.Value), high = low; i++;
            while (i < length && evidence.Alternative[i].Voiced && evidence.Alternative[i].FrequencyHz is { } h && Math.Max(high, Pitch(h)) - Math.Min(low, Pitch(h)) <= .35) { low = Math.Min(low, Pitch(h)); high = Math.Max(high, Pitch(h)); i++; }
            int afterLast = i;
            // i already stands after the run, so continue moves on without rescanning; runs
            // shorter than four frames are dropped.
            if (afterLast - first < 4) continue;
            // Only the energy-eligible, unprotected frames of the run are judged, and at least
            // three are needed.
            int[] gap = Enumerable.Range(first, afterLast - first).Where(j => evidence.EnergyEligible[j] && !protectedFrames[j]).ToArray();
            if (gap.Length < 3) continue;
            double[] sourcePitches = gap.Where(j => features.PitchFrames[j].Voiced && features.PitchFrames[j].FrequencyHz is not null).Select(j => Pitch(features.PitchFrames[j].FrequencyHz!.Value)).ToArray();
            // sourceSupport is the share of these frames that the primary track already voices;
            // spread and baseOffset compare that voiced primary pitch with the alternative's
            // median.
            double sourceSupport = gap.Length == 0 ? 0 : (double)sourcePitches.Length / gap.Length;
            double? spread = sourcePitches.Length == 0 ? null : sourcePitches.Max() - sourcePitches.Min();
            double alternativeMedian = Median(gap.Select(j => Pitch(evidence.Alternative[j].FrequencyHz!.Value)));
            double? baseOffset = sourcePitches.Length == 0 ? null : Math.Abs(Median(sourcePitches) - alternativeMedian);
            bool nearAttack = gap.Any(j => features.AttackSeconds.Any(t => Math.Abs(t - features.PitchFrames[j].TimeSeconds) <= .1));
            // An offset within 0.75 semitone of one or two octaves is skipped.
            if (baseOffset is { } offset && (Math.Abs(offset - 12) < .75 || Math.Abs(offset - 24) < .75)) continue;
            // Also skipped: a primary track voiced in at least 90% of the frames, with spread at
            // most 0.3 semitone, whose median differs from the alternative's by more than 0.75.
            if (sourceSupport >= .9 && spread is <= .3 && baseOffset is > .75) continue;
            // Also skipped: a run of at least 15 frames whose primary pitch spreads between 0.4
            // and 3 semitones, with no attack within 100 ms of any gap frame.
            if (spread is > .4 && spread is < 3 && afterLast - first >= 15 && !nearAttack) continue;
            int[] unvoiced = gap.Where(j => !features.PitchFrames[j].Voiced).ToArray();
            // At least three primary-unvoiced frames must be present to fill.
            if (unvoiced.Length < 3) continue;
            // By operator precedence, the run is skipped when median periodicity is below 0.55. It
            // is also skipped when fewer than 60% of frames have support of 2 or more and the
            // alternative is not clearly more probable: the median smoothed probability ratio is
            // below 1.2, or the median probability difference is below 0.003.
            if (Median(gap.Select(j => evidence.Periodicity[j])) < .55 || (double)gap.Count(j => evidence.Support[j] >= 2) / gap.Length < .6 && (Median(gap.Select(j => (evidence.AlternativeProbability[j] + .01) / (evidence.BaseProbability[j] + .01))) < 1.2 || Median(gap.Select(j => evidence.AlternativeProbability[j] - evidence.BaseProbability[j])) < .003)) continue;
            // Within an accepted run, only consecutive unvoiced frames in groups of three or more
            // are replaced: indices 10, 11, 12 and 14 fill 10–12 and leave 14.
            for (int j = 0; j < unvoiced.Length;)
            {
                int runStart = j++;
                while (j < unvoiced.Length && unvoiced[j] == unvoiced[j - 1] + 1) j++;
                if (j - runStart < 3) continue;
                for (int k = runStart; k < j; k++) accept[unvoiced[k]] = true;
            }
        }
        if (!accept.Any(v => v)) return features;
        // Replacement works on a copy, so the caller's features keep their own frames.
        var frames = features.PitchFrames.ToArray();
        for (int i = 0; i < length; i++) if (accept[i]) frames[i] = evidence.Alternative[i];
        return features with {PitchFrames = frames};
    }
}

/// <summary>Reads and writes `.zaltarix` analysis documents (JSON) and checks them against their audio.</summary>
public static class AnalysisDocumentStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Validates the map, then records the full audio path, the audio hash (computed unless passed
    /// in) and hashes of the engine assembly and pitch-worker files. Each note gets a fresh GUID
    /// id. The document starts with one detected revision, is given the same map and ids itself,
    /// and gets a suggested fretboard.
    /// </summary>
    public static AnalysisDocument Create(string audioPath, int sampleRate, NoteMap map, string appVersion, string pitchWorkerPath, string? audioSha256 = null)
    {
        ResultValidator.Validate(map);
        string full = Path.GetFullPath(audioPath);
        WavInfo info = WavInfo.Read(full);
        string[] ids = map.Notes.Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The revision keeps its own NoteMap object, so Original and Edited are told apart as they
        // are in a reopened analysis.
        DetectedRevision revision = new(Guid.NewGuid().ToString("N"), appVersion, now, map with { }, ids)
        {
            // The profile recorded is always the Balanced name, lower-cased.
            ParameterProfile = SegmentationProfile.Balanced.Name.ToLowerInvariant(),
            EngineBinarySha256 = HashAudio(typeof(NoteMap).Assembly.Location), PitchWorkerSha256 = HashAudio(pitchWorkerPath)
        };
        // Mono is fixed here, and SampleCount comes from duration and the given rate: 2.5 s at
        // 44100 Hz gives 110250.
        AudioReference audio = new(full, audioSha256 ?? HashAudio(full), info.DurationSeconds, sampleRate, 1, (int)Math.Round(info.DurationSeconds * sampleRate));
        return new AnalysisDocument(AnalysisDocument.CurrentSchema, Guid.NewGuid().ToString("N"), now, now, appVersion, audio, [revision], map, ids, new MusicalGrid(), new DocumentView())
            { Fretboard = FretboardEditor.SuggestInitial(map, ids) };
    }

    /// <summary>
    /// Writes a temporary file beside the target and then replaces it, so a failed save leaves the
    /// previous file whole.
    /// </summary>
    public static AnalysisDocument Save(string path, AnalysisDocument document, string audioPath)
    {
        string target = Path.GetFullPath(path);
        // Upgrades and revalidates before writing, so an invalid document throws while the
        // existing file stays untouched; the stored audio path is the one passed in, made
        // absolute.
        AnalysisDocument saved = Upgrade(document) with { ModifiedAt = DateTimeOffset.UtcNow, Audio = document.Audio with { Path = Path.GetFullPath(audioPath) } };
        Validate(saved);
        // The temporary name starts with a dot and carries a GUID, so two saves never share a
        // temporary file.
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = File.Create(temporary)) JsonSerializer.Serialize(stream, saved, Options);
            // The move overwrites the target in one step. Afterwards the temporary path no longer
            // exists, and File.Delete on a missing file does nothing, so the finally block only
            // cleans up after a failure.
            File.Move(temporary, target, true);
        }
        finally { File.Delete(temporary); }
        return saved;
    }

    public static AnalysisDocument Load(string path)
    {
        AnalysisDocument? document;
        try
        {
            using FileStream stream = File.OpenRead(path);
            document = JsonSerializer.Deserialize<AnalysisDocument>(stream, Options);
        }
        catch (JsonException) { throw new InvalidDataException("This analysis file is damaged or not a CYROLIX analysis."); }
        // A file holding the JSON literal null deserializes to null and gets the same message as
        // malformed JSON.
        if (document is null) throw new InvalidDataException("This analysis file is damaged or not a CYROLIX analysis.");
        // Loaded documents are upgraded before validation, so files of older supported schemas
        // open.
        document = Upgrade(document);
        Validate(document);
        return document;
    }

    /// <summary>The saved path when it exists, else a WAV of the same name beside the document.</summary>
    public static string ResolveAudio(string documentPath, AudioReference audio)
    {
        if (File.Exists(audio.Path)) return audio.Path;
        // Backslashes become slashes first, so a Windows path saved elsewhere still yields its
        // file name. When neither file exists, the saved path is returned anyway.
        string beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(documentPath))!, Path.GetFileName(audio.Path.Replace('\\', '/')));
        return File.Exists(beside) ? beside : audio.Path;
    }

    /// <summary>SHA-256 of the file as lower-case hex.</summary>
    public static string HashAudio(string path, CancellationToken cancellation = default)
    {
        using FileStream stream = File.OpenRead(path);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A pooled 1 MiB buffer is reused for every chunk; the rented array may be larger, which
        // is harmless since reads use its full length. Cancellation is checked after each read.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
            {
                cancellation.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Brings a schema 1 document to the current schema: it gains a string assignment, and lists
    /// missing in the file become empty.
    /// </summary>
    public static AnalysisDocument Upgrade(AnalysisDocument document)
    {
        // Schemas below 1 or above the current one are refused.
        if (document.SchemaVersion is < 1 or > AnalysisDocument.CurrentSchema)
            throw new InvalidDataException("This analysis was saved by an unsupported version.");
        // A current document that has a fretboard is returned as is; otherwise a fretboard is
        // suggested from the effective notes and absent lists become empty arrays.
        if (document.SchemaVersion == AnalysisDocument.CurrentSchema && document.Fretboard is not null) return document;
        return document with
        {
            SchemaVersion = AnalysisDocument.CurrentSchema,
            Fretboard = document.Fretboard ?? FretboardEditor.SuggestInitial(document.EffectiveMap, document.EffectiveNoteIds),
            ManualEdits = document.ManualEdits ?? [], Confirmations = document.Confirmations ?? [], Annotations = document.Annotations ?? []
        };
    }

    public static void Validate(AnalysisDocument document)
    {
        AudioReference? audio = document.Audio;
        // The audio needs a 64-character hex SHA-256, a finite positive duration, 44100 or 48000
        // Hz, one channel and a positive sample count; there must be 1 to 11 revisions.
        if (document.SchemaVersion != AnalysisDocument.CurrentSchema || string.IsNullOrWhiteSpace(document.Id) || audio is null ||
            string.IsNullOrWhiteSpace(audio.Path) || audio.Sha256 is not { Length: 64 } || !audio.Sha256.All(char.IsAsciiHexDigit) ||
            !double.IsFinite(audio.DurationSeconds) || audio.DurationSeconds <= 0 || audio.SampleRate is not (44100 or 48000) ||
            audio.Channels != 1 || audio.SampleCount <= 0 || document.Revisions is not { Length: >= 1 and <= 11 } ||
            document.EffectiveMap is null || document.EffectiveNoteIds is null || document.Grid is null || document.View is null ||
            document.ManualEdits is null || document.Confirmations is null || document.Annotations is null)
            throw new InvalidDataException("The analysis document is incomplete.");
        foreach (DetectedRevision revision in document.Revisions)
        {
            // Each revision's map is checked on its own, and its ids must match its notes one to
            // one.
            if (revision?.Map is null || revision.NoteIds is null || revision.ParameterProfile is null) throw new InvalidDataException("The analysis document is incomplete.");
            ResultValidator.Validate(revision.Map);
            Identities(revision.Map, revision.NoteIds);
        }
        ResultValidator.Validate(document.EffectiveMap);
        Identities(document.EffectiveMap, document.EffectiveNoteIds);
        // The selection counts the notes of the layer in front: Revisions[0] holds the Original notes.
        if (document.View.SelectedNote >= (document.View.OriginalForeground ? document.Revisions[0].NoteIds : document.EffectiveNoteIds).Length) throw new InvalidDataException("The saved selection is outside the notes.");
        document.Grid.Validate(document.EffectiveMap.DurationSeconds);
        AnnotationEditor.Validate(document.Annotations, document.EffectiveMap.DurationSeconds);
        if (document.Fretboard is not null) FretboardEditor.Validate(document.Fretboard, document.EffectiveMap, document.EffectiveNoteIds);
        // Run only for its checks; its return value is discarded.
        DetectedBaseline.From(document);
    }

    private static void Identities(NoteMap map, string[] ids)
    {
        // There must be one id per note, none blank, and all distinct under ordinal string
        // equality.
        if (ids.Length != map.Notes.Length || ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct().Count() != ids.Length)
            throw new InvalidDataException("Invalid note identities.");
    }
}

/// <summary>
/// An opened WAV: its mono samples, and a plain PCM16 copy at AnalysisPath that Dispose deletes.
/// The original file is only read.
/// </summary>
public sealed class PreparedWav : IDisposable
{
    /// <summary>
    /// The temporary PCM16 copy; Dispose passes straight to it.
    /// </summary>
    private readonly ReanalysisAudioSlice copy;
    public string OriginalPath { get; }
    public string AnalysisPath => copy.Path;
    public WavInfo Info { get; }
    public float[] Samples { get; }
    public string Description => $"Mono PCM16 WAV · {SampleRate} Hz · {DurationSeconds:0.000} s";
    public string Notice => "The original WAV is never changed.";
    public double DurationSeconds => Info.DurationSeconds;
    public int SampleRate => Info.SampleRate;
    public int Channels => 1;
    public int SampleCount => Samples.Length;

    private PreparedWav(string path, WavInfo info, float[] samples, ReanalysisAudioSlice copy) => (OriginalPath, Info, Samples, this.copy) = (path, info, samples, copy);

    public static PreparedWav Open(string path, CancellationToken cancellation = default)
    {
        string full = Path.GetFullPath(path);
        WavInfo info = WavInfo.Read(full);
        // The whole file is read into memory after WavInfo.Read has checked it.
        byte[] bytes = File.ReadAllBytes(full);
        cancellation.ThrowIfCancellationRequested();
        // WavInfo.Read has checked the chunks, so the first data chunk is found whole.
        int offset = 12;
        while (System.Text.Encoding.ASCII.GetString(bytes, offset, 4) != "data")
            offset += 8 + BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4)) + (bytes[offset + 4] & 1);
        // Two bytes per sample, so half the data size is the sample count.
        var samples = new float[BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4)) / 2];
        // Dividing by 32768 maps 16-bit values to the range from −1 up to just under 1: −32768
        // becomes −1.0 and 16384 becomes 0.5.
        for (int i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset + 8 + i * 2)) / 32768f;
        // Duration is recomputed from the samples actually read.
        double duration = samples.Length / (double)info.SampleRate;
        // Each of the scope's three start–end pairs covers the whole file.
        var copy = ReanalysisAudioSlice.Create(samples, info.SampleRate, new ReanalysisScope(0, duration, 0, duration, 0, duration), cancellation);
        return new PreparedWav(full, info, samples, copy);
    }

    public void Dispose() => copy.Dispose();
}
