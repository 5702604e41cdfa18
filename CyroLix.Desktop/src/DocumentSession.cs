/*
 * Holds the open analysis document with its file and audio paths, dirty flag and selected note id,
 * plus undo and redo stacks of edit snapshots. Apply validates a new state, pushes the current
 * snapshot and clears redo. Undo and Redo move snapshots between the stacks and restore them
 * without reconciling or validating again. Install and Clear empty both stacks. GridDetection fits
 * a musical grid to a loop span.
 */
namespace CyroLix.Desktop;
using System;using System.Collections.Generic;using System.IO;using System.Linq;
using CyroLix.Engine;public sealed class DocumentSession{readonly List<EditState>undo=new(),redo=new();
    public AnalysisDocument? Document{get;private set;}public string? FilePath{get;private set;}public string? AudioPath{get;private set;}public bool Dirty{get;private set;}
    public string? SelectedNoteId{get;private set;}public void SelectNote(string? id)=>SelectedNoteId=id;
    public bool CanUndo=>undo.Count>0;public bool CanRedo=>redo.Count>0;
    /// <summary>
    /// True when the newest undo snapshot holds the very same map and fretboard objects as the
    /// document, so undoing would change only annotations, confirmations, revisions or edits; this
    /// is reference equality, not value equality.
    /// </summary>
    public bool CanUndoAnnotationsOnly=>CanUndo&&ReferenceEquals(undo[^1].Map,Document?.EffectiveMap)&&ReferenceEquals(undo[^1].Fretboard,Document?.Fretboard);
    public bool CanRedoAnnotationsOnly=>CanRedo&&ReferenceEquals(redo[^1].Map,Document?.EffectiveMap)&&ReferenceEquals(redo[^1].Fretboard,Document?.Fretboard);
    public EditState Current=>Document is{}d?new EditState(d.EffectiveMap,d.EffectiveNoteIds,d.ManualEdits){Annotations=d.Annotations,Confirmations=d.Confirmations,Revisions=d.Revisions,Fretboard=d.Fretboard,SelectedNoteId=SelectedNoteId}:throw new InvalidDataException("Open an analysis first.");
    /// <summary>
    /// The stored view index becomes a note id unless the view marks the original foreground, and
    /// both stacks are emptied so history never spans two documents.
    /// </summary>
    public void Install(AnalysisDocument document,string? filePath,string? audioPath,bool dirty=false){Document=AnalysisDocumentStore.Upgrade(document);FilePath=filePath;SelectedNoteId=!document.View.OriginalForeground&&document.View.SelectedNote>=0?document.EffectiveNoteIds[document.View.SelectedNote]:null;AudioPath=audioPath;Dirty=dirty;undo.Clear();redo.Clear();}
    public void Clear(){Document=null;FilePath=AudioPath=SelectedNoteId=null;Dirty=false;undo.Clear();redo.Clear();}
    public void MarkDirty(){if(Document!=null)Dirty=true;}
    public void Relink(string path){AudioPath=path;Document=Document!with{Audio=Document.Audio with{Path=path}};MarkDirty();}
    public void UpdateMetadata(MusicalGrid grid,DocumentView view){if(Document is{}d&&(d.Grid!=grid||d.View!=view)){Document=d with{Grid=grid,View=view};MarkDirty();}}
    public void Saved(AnalysisDocument saved,string path){Document=saved;FilePath=path;Dirty=false;}
    /// <summary>
    /// Validate runs before the history is touched, so a throwing Validate leaves the stacks and
    /// document unchanged; at most 100 undo steps are kept, the oldest dropped first, and any new
    /// edit discards redo.
    /// </summary>
    public void Apply(EditState state){if(Document==null)return;AnalysisDocument value=Document with{View=Document.View with{SelectedNote=-1},EffectiveMap=state.Map,EffectiveNoteIds=state.NoteIds,ManualEdits=state.Edits,Annotations=state.Annotations,Confirmations=state.Confirmations,Revisions=state.Revisions??Document.Revisions,Fretboard=FretboardEditor.Reconcile(state.Fretboard??Document.Fretboard,state.Map,state.NoteIds)};AnalysisDocumentStore.Validate(value);undo.Add(Current);if(undo.Count>100)undo.RemoveAt(0);redo.Clear();Assign(value);}
    void Assign(AnalysisDocument next){Document=next;MarkDirty();}void Restore(EditState state)=>Assign(Document!with{View=Document.View with{SelectedNote=-1},EffectiveMap=state.Map,EffectiveNoteIds=state.NoteIds,ManualEdits=state.Edits,Annotations=state.Annotations,Confirmations=state.Confirmations,Revisions=state.Revisions??Document.Revisions,Fretboard=state.Fretboard});
    /// <summary>
    /// The redo snapshot takes its selection from the step being undone rather than the live
    /// selection, so Redo reselects that stored note.
    /// </summary>
    public void Undo(){if(!CanUndo)return;redo.Add(Current with{SelectedNoteId=undo[^1].SelectedNoteId});var state=undo[^1];undo.RemoveAt(undo.Count-1);Restore(state);SelectedNoteId=state.SelectedNoteId;}
    public void Redo(){if(!CanRedo)return;undo.Add(Current);var state=redo[^1];redo.RemoveAt(redo.Count-1);Restore(state);SelectedNoteId=state.SelectedNoteId;}}
/// <summary>
/// With a fixed tempo a sixteenth lasts 15/Bpm s and exactly one count from 1 to 64 must match the
/// span within 35 ms; the count is halved while even, e.g. 120 BPM over 1.5 s gives 12/16, 6/8,
/// then 3/4. Otherwise tempo comes from the meter (4/4 over 2 s gives 120 BPM), must lie in 20–300,
/// and returns at once. Resolution is the coarsest division of a whole note (240/Bpm s) fitting at
/// least 70% of two or more inner onsets; failing that, the denominator is used with Aligned false.
/// </summary>
internal static class GridDetection{static readonly int[]Resolutions=[1,2,4,8,16];const double ToleranceSeconds=.035;public static(MusicalGrid Grid,bool Aligned)?FitLoop(double start,double end,MusicalGrid manual,bool fixedBpm,IEnumerable<NoteInterval>notes){if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<=start)return null;double duration=end-start;var fitted=manual with{OriginSeconds=start};if(fixedBpm){double sixteenth=15/manual.Bpm;int[]matches=Enumerable.Range(1,64).Where(count=>Math.Abs(duration-count*sixteenth)<=ToleranceSeconds).ToArray();if(matches.Length!=1)return null;int count=matches[0];int denominator=16;while(denominator>4&&count%2==0){count/=2;denominator/=2;}fitted=fitted with{Numerator=count,Denominator=denominator};}else{double bpm=Math.Round(240d*manual.Numerator/manual.Denominator/duration,2);if(bpm<20||bpm>300)return null;return(fitted with{Bpm=bpm},true);}var offsets=notes.Select(note=>note.StartSeconds-start).Where(time=>time>ToleranceSeconds&&time<duration-ToleranceSeconds).ToArray();if(offsets.Length<2)return null;foreach(int resolution in Resolutions){double step=240d/fitted.Bpm/resolution;if(offsets.Count(time=>Math.Abs(time-Math.Round(time/step)*step)<=ToleranceSeconds)*10>=offsets.Length*7)return(fitted with{Resolution=resolution},true);}return(fitted with{Resolution=fitted.Denominator},false);}}
