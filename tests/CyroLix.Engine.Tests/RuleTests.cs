/*
 * Checks that the engine's validator, WAV reader and note segmenter reject malformed input with
 * InvalidDataException. The checks also confirm that nearby valid input still passes. Each
 * rejection case changes one field of a known-good value, so any throw can be traced to that
 * change. The segmenter tests build synthetic audio features from tone intervals, and they check
 * the notes and diagnostics produced under the default and "Sensitive" profiles.
 */
using CyroLix.Engine;

namespace CyroLix.Engine.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// The shared fixture map is never changed. Each case builds a variant with a record `with`
    /// copy.
    /// </summary>
    private static readonly NoteMap Valid = Fixtures.Map();

    [Fact]
    public void ResultValidatorRejectsBrokenMaps()
    {
        // The unmodified map must pass first, or the later throws would prove nothing about the
        // single field each case changes.
        ResultValidator.Validate(Valid);
        var bend = Valid.Bends[0];
        foreach (var map in new[]
        {
            Valid with { DurationSeconds = 41 },
            Valid with { Notes = [Valid.Notes[0], Valid.Notes[1] with { StartSeconds = 0.9 }, Valid.Notes[2]] },
            Valid with { Notes = [Valid.Notes[0] with { Pitch = 128 }, .. Valid.Notes[1..]] },
            Valid with { Notes = [.. Valid.Notes[..2], Valid.Notes[2] with { EndSeconds = 10.5 }] },
            Valid with { PitchCurve = [Valid.PitchCurve[1], Valid.PitchCurve[0]] },
            Valid with { PitchCurve = [new(0.5, 0, true)] },
            Valid with { Diagnostics = [new(3, 4, " ")] },
            Valid with { Bends = [bend with { NoteIndex = 3 }] },
            Valid with { Bends = [bend with { ReturnEndSeconds = 2.1 }] },
            Valid with { Bends = [bend with { MarkerTimeSeconds = 1.6 }] },
            Valid with { Bends = [bend with { HoldEndSeconds = 1.3, MarkerTimeSeconds = 1.3 }] },
            Valid with { Bends = [bend with { IsManual = true, ExcursionSemitones = 3 }] },
            Valid with { Bends = [bend with { IsManual = true }, bend with { IsManual = true }] },
        })
            Assert.Throws<InvalidDataException>(() => ResultValidator.Validate(map));
        // A manual bend whose excursion differs from the fixture's is rejected in the loop. It
        // passes here because PreservedDetectedExcursion is also set.
        ResultValidator.Validate(Valid with { Bends = [bend with { IsManual = true, ExcursionSemitones = 3, PreservedDetectedExcursion = 3 }] });
        // The same hold-end and marker times rejected for a detected bend are accepted once the
        // bend is manual.
        ResultValidator.Validate(Valid with { Bends = [bend with { IsManual = true, HoldEndSeconds = 1.3, MarkerTimeSeconds = 1.3 }] });
    }

    [Fact]
    public void WavInfoAcceptsOnlyShortMonoPcm16At44Or48Kilohertz()
    {
        // One temp file is overwritten for every case and deleted in the finally block.
        string path = Path.GetTempFileName();
        try
        {
            WavInfo Read(byte[] bytes) { File.WriteAllBytes(path, bytes); return WavInfo.Read(path); }
            // 44100 data bytes of mono 16-bit audio are 22050 samples, and at 44100 Hz that is 0.5
            // s.
            Assert.Equal(new WavInfo(44100, 0.5), Read(Fixtures.Riff(rate: 44100, dataBytes: 44100)));
            byte[] notRiff = Fixtures.Riff(); notRiff[0] = (byte)'X';
            // Dropping the last 100 bytes leaves a header that promises more data than the file
            // holds.
            byte[] truncated = Fixtures.Riff()[..^100];
            // 48000 * 2 * 41 bytes is 41 s of mono 16-bit audio at 48 kHz, which is over the
            // length limit.
            foreach (var bytes in new[] { notRiff, truncated, Fixtures.Riff(channels: 2), Fixtures.Riff(bits: 8, dataBytes: 4800), Fixtures.Riff(format: 3),
                Fixtures.Riff(rate: 22050), Fixtures.Riff(dataBytes: 0), Fixtures.Riff(dataBytes: 3), Fixtures.Riff(dataBytes: 48000 * 2 * 41), new byte[8] })
                Assert.Throws<InvalidDataException>(() => Read(bytes));
        }
        finally { File.Delete(path); }
    }

    /// <summary>2 s of features: 10 ms pitch frames and 5 ms energy frames, silent outside the tones.</summary>
    private static AudioFeatures Features(params (double Start, double End, double Hz)[] tones)
    {
        (double Start, double End, double Hz)? At(double t) => tones.Where(x => t >= x.Start && t < x.End).Select(x => ((double, double, double)?)x).FirstOrDefault();
        // There are 200 pitch frames 10 ms apart and 400 energy frames 5 ms apart. Tone intervals
        // are half-open, so a frame at a shared boundary like 1.4 takes the later tone.
        return new AudioFeatures(1, 2,
            Enumerable.Range(0, 200).Select(i => i / 100.0).Select(t => At(t) is { } x ? new PitchFrame(t, x.Hz, true) : new PitchFrame(t, null, false)).ToArray(),
            Enumerable.Range(0, 400).Select(i => i / 200.0).Select(t => new EnergyFrame(t, At(t) is null ? 0 : 0.3)).ToArray(),
            tones.Select(x => x.Start).ToArray());
    }

    [Fact]
    public void NoteSegmenterSplitsTonesAndFollowsItsProfile()
    {
        // The second and third tones touch at 1.4 s, so only the pitch change from 220 Hz to
        // 329.63 Hz can split them.
        var map = new NoteSegmenter().Segment(Features((0.1, 0.8, 220), (1.0, 1.4, 220), (1.4, 1.8, 329.63)));
        // 220 Hz maps to pitch 57 and 329.63 Hz to pitch 64.
        Assert.Equal([(57, 0.1, 0.8), (57, 1.0, 1.4), (64, 1.4, 1.8)], map.Notes.Select(n => (n.Pitch, Math.Round(n.StartSeconds, 2), Math.Round(n.EndSeconds, 2))));

        // The second tone lasts only 50 ms, which is short enough for the default profile to flag
        // but not the Sensitive one.
        var burst = Features((0.1, 0.8, 220), (1.5, 1.55, 220));
        Assert.Contains(new NoteSegmenter().Segment(burst).Diagnostics, d => d.Reason == "Short energy event");
        Assert.DoesNotContain(new NoteSegmenter(SegmentationProfile.FromName("Sensitive")).Segment(burst).Diagnostics, d => d.Reason == "Short energy event");
        Assert.Throws<InvalidDataException>(() => SegmentationProfile.FromName("Loud"));

        // Empty energy frames give an empty note list rather than an exception.
        Assert.Empty(new NoteSegmenter().Segment(Features() with { EnergyFrames = [] }).Notes);
        Assert.Throws<InvalidDataException>(() => new NoteSegmenter().Segment(burst with { SchemaVersion = 2 }));
        // Frames in descending time order are rejected.
        Assert.Throws<InvalidDataException>(() => new NoteSegmenter().Segment(burst with { EnergyFrames = [.. burst.EnergyFrames.Reverse()] }));
        // Overlapping regions are rejected.
        Assert.Throws<InvalidDataException>(() => new NoteSegmenter().Segment(burst with { FastPhraseRegions = [new(1, 1.5), new(1.2, 1.6)] }));
    }
}
