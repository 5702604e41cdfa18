/*
 * Immutable records hold audio analysis results: per-frame pitch and energy tracks, attack times,
 * and optional region and gap-fill data in AudioFeatures. They also hold the derived note
 * intervals, diagnostic spans and bends, with optional members set only at initialization.
 */
namespace CyroLix.Engine;

public sealed record PitchGapEvidence(PitchFrame[] Alternative, double[] Periodicity, int[] Support, double[] BaseProbability, double[] AlternativeProbability, bool[] EnergyEligible);

public sealed record AudioFeatures(int SchemaVersion, double DurationSeconds, PitchFrame[] PitchFrames, EnergyFrame[] EnergyFrames, double[] AttackSeconds)
{
    /// <summary>
    /// These region and reattack arrays default to empty, so features built without setting them
    /// never expose null here.
    /// </summary>
    public double[] SpectralReattackSeconds { get; init; } = [];
    public FastPhraseRegion[] FastPhraseRegions { get; init; } = [];
    public FastPhraseRegion[] LocalTransitionRegions { get; init; } = [];
    public PitchGapEvidence? GapFill { get; init; }
}

public sealed record NoteInterval(int Pitch, double StartSeconds, double EndSeconds, bool Uncertain)
{
    /// <summary>
    /// Pitch % 12 picks the note name and Pitch / 12 - 1 the octave, so 60 gives "C4" and 69 gives
    /// "A4".
    /// </summary>
    public string Name => new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" }[Pitch % 12] + (Pitch / 12 - 1);
}

public sealed record DiagnosticInterval(double StartSeconds, double EndSeconds, string Reason);
public sealed record ProbableBend(int NoteIndex, double MarkerTimeSeconds, double ExcursionSemitones, double RiseStartSeconds, double HoldStartSeconds, double HoldEndSeconds, double ReturnEndSeconds)
{
    public bool IsManual { get; init; }
    public double? PreservedDetectedExcursion { get; init; }
};

public sealed record PitchFrame(double TimeSeconds, double? FrequencyHz, bool Voiced);
public sealed record EnergyFrame(double TimeSeconds, double Rms);
public sealed record FastPhraseRegion(double StartSeconds, double EndSeconds);
