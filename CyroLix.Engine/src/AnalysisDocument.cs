namespace CyroLix.Engine;

public sealed record AnalysisDocument(
    int SchemaVersion, string Id, DateTimeOffset CreatedAt, DateTimeOffset ModifiedAt, string AppVersion,
    AudioReference Audio, DetectedRevision[] Revisions, NoteMap EffectiveMap, string[] EffectiveNoteIds, MusicalGrid Grid,
    DocumentView View)
{
    public const int CurrentSchema = 2;

    public FretboardState? Fretboard { get; init; }

    /// <summary>
    /// This and the two arrays below default to empty, never null, so documents created without
    /// edits, confirmations or annotations still enumerate.
    /// </summary>
    public ManualEdit[] ManualEdits { get; init; } = [];

    public NoteConfirmation[] Confirmations { get; init; } = [];

    public TimeAnnotation[] Annotations { get; init; } = [];
}

/// <summary>The original WAV as analysed; Sha256 is lower-case hex and is compared ignoring case.</summary>
public sealed record AudioReference(string Path, string Sha256, double DurationSeconds, int SampleRate, int Channels, int SampleCount);

/// <summary>One detected result; a ParameterProfile starting "local-" marks a section reanalysis.</summary>
public sealed record DetectedRevision(string Id, string AppVersion, DateTimeOffset CreatedAt, NoteMap Map, string[] NoteIds)
{
    public string ParameterProfile { get; init; } = "";
    public string? EngineBinarySha256 { get; init; }
    public string? PitchWorkerSha256 { get; init; }
    public System.Text.Json.JsonElement? Settings { get; init; }
}
