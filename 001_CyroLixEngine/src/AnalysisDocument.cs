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
