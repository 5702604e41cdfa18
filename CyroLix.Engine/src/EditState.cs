/*
 * Defines an immutable record snapshot of note-editing state, an exception carrying a fixed
 * message about removing incompatible bends, and a record for pitch steps.
 */
namespace CyroLix.Engine;

public sealed record EditState(NoteMap Map, string[] NoteIds, ManualEdit[] Edits)
{
    public NoteConfirmation[] Confirmations { get; init; } = [];
    public TimeAnnotation[] Annotations { get; init; } = [];
    /// <summary>
    /// Confirmations and Annotations start as empty arrays, but Revisions and SelectedNoteId stay
    /// null unless they are set in an object initializer.
    /// </summary>
    public DetectedRevision[] Revisions { get; init; }
    public FretboardState Fretboard { get; init; }
    public string SelectedNoteId { get; init; }
}

public sealed class BendConfirmationRequiredException : Exception
{
    public BendConfirmationRequiredException() : base("This change cuts or replaces incompatible bend(s). Remove only the affected bends from Edited? Original is preserved.") { }
}

/// <summary>A pitch step for nudging notes: (0, ±1) is a semitone, (±1, 0) an octave.</summary>
public sealed record PitchStep(int Octaves, int Semitones);
