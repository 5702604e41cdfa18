/*
 * Applies user edits to a transcribed note map held in an immutable EditState. Each public
 * operation returns a new state, or the same instance when nothing changes. Most operations check
 * the chosen note indexes through Selection, then build new notes, note ids and bends. Bends are
 * re-indexed whenever note positions shift. The result goes to Finish, which validates the map,
 * records a ManualEdit with the touched ids and time span, reconciles the fretboard and prunes
 * confirmations. Operations that would discard or overwrite bends throw
 * BendConfirmationRequiredException until they are called again with the matching flag set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace CyroLix.Engine;
public static class NoteEditor
{
    /// <summary>
    /// Puts a span back to the detected baseline rebuilt from the revisions. It needs at least one
    /// revision and a finite range with 0 &lt;= start &lt; end &lt;= duration.
    /// </summary>
    public static EditState RestoreDetected(EditState state,double start,double end)
    {
        if(state.Revisions is not {Length:>0}||!double.IsFinite(start)||!double.IsFinite(end)||start<0||start>=end||end>state.Map.DurationSeconds)
            throw new InvalidDataException("Choose a valid range with detected evidence to restore.");
        var baseline=DetectedBaseline.From(state.Revisions);
        // Expand until the range covers every edited or detected note that overlaps it.
        double a=start,b=end;
        bool expanded;
        // The loop repeats because widening to one note can bring in another. A range 2.0–3.0 that
        // meets a note at 2.8–3.5 grows to 3.5, and then a baseline note at 3.4–4.0 widens it, on
        // the same or a later pass, to 2.0–4.0.
        do
        {
            expanded=false;
            foreach(var n in state.Map.Notes.Concat(baseline.Map.Notes))
                if(n.StartSeconds<b&&n.EndSeconds>a)
                {
                    var na=Math.Min(a,n.StartSeconds);
                    var nb=Math.Max(b,n.EndSeconds);
                    if(na!=a||nb!=b){a=na;b=nb;expanded=true;}
                }
        }
        while(expanded);
        // If no baseline difference touches the widened range, the original state comes back and
        // no edit is recorded.
        if(!baseline.Changes(state.Map,state.NoteIds).Any(x=>x.Start<b&&x.End>a))return state;
        var restored=DetectedBaseline.Splice(new(state.Map,state.NoteIds),baseline,a,b,false);
        // Sources are the edited notes inside the widened range and results are the spliced notes
        // there, so the ManualEdit names both what was replaced and what came back.
        var sources=Enumerable.Range(0,state.Map.Notes.Length).Where(i=>state.Map.Notes[i].StartSeconds<b&&state.Map.Notes[i].EndSeconds>a).ToArray();
        var resultIds=restored.Map.Notes.Select((n,i)=>(n,i)).Where(x=>x.n.StartSeconds<b&&x.n.EndSeconds>a).Select(x=>restored.NoteIds[x.i]).ToArray();
        return Finish(state,"Restore detection",sources,restored.Map,restored.NoteIds,resultIds);
    }

    public static EditState CreateInGap(EditState state,int pitch,double start,double preferredLength)
    {
        if(!double.IsFinite(start)||!double.IsFinite(preferredLength)||start<0||start>=state.Map.DurationSeconds||preferredLength<=0)
            throw new InvalidDataException("Choose a free time inside the recording.");
        // A start is occupied when it lies in [StartSeconds, EndSeconds), so a note ending exactly
        // at start leaves it free.
        if(state.Map.Notes.Any(n=>n.StartSeconds<=start&&n.EndSeconds>start))throw new InvalidDataException("That time is occupied by an existing note.");
        var end=Math.Min(state.Map.DurationSeconds,start+preferredLength);
        // The length is clipped by the recording end and by the next note's start. Start 1.0 with
        // a preferred length of 0.5 and a note beginning at 1.3 gives an end of 1.3.
        end=Math.Min(end,state.Map.Notes.Where(n=>n.StartSeconds>start).Select(n=>n.StartSeconds).DefaultIfEmpty(state.Map.DurationSeconds).Min());
        return Create(state,pitch,start,end);
    }

    public static EditState Confirm(EditState state,IEnumerable<int> selection,bool confirm)
    {
        var indexes=Selection(state,selection);
        // Only uncertain notes in the selection are confirmed, while unconfirming removes the
        // entries for every selected note, uncertain or not.
        var unresolved=indexes.Where(i=>state.Map.Notes[i].Uncertain).Select(i=>state.NoteIds[i]).ToHashSet();
        var chosen=indexes.Select(i=>state.NoteIds[i]).ToHashSet();
        // Confirming skips ids that already have a confirmation, so repeated calls don't duplicate
        // entries or reset their timestamps.
        var result=confirm
            ?state.Confirmations.Concat(unresolved.Where(id=>!state.Confirmations.Any(c=>c.NoteId==id)).Select(id=>new NoteConfirmation(id,DateTimeOffset.UtcNow))).ToArray()
            :state.Confirmations.Where(c=>!chosen.Contains(c.NoteId)).ToArray();
        // No ManualEdit is recorded for confirmations, and when the list is unchanged the same
        // state instance comes back.
        return result.SequenceEqual(state.Confirmations)?state:state with{Confirmations=result};
    }

    public static EditState Bend(EditState state,int index,double excursion,double rise,double holdStart,double holdEnd,double end,bool replaceExisting=false)
    {
        // This call only validates the map and the index; its returned array is not needed.
        Selection(state,[index]);
        var existing=state.Map.Bends.Where(b=>b.NoteIndex==index).ToArray();
        // A note whose only bend is manual can be reshaped freely. A detected bend, or more than
        // one bend, needs replaceExisting, and then every bend on the note is replaced by the
        // single new one.
        if(existing.Length>0 && !(existing.Length==1&&existing[0].IsManual) && !replaceExisting)
            throw new BendConfirmationRequiredException();
        var bend=ManualBendShape(state.Map,index,excursion,rise,holdStart,holdEnd,end);
        return Finish(state,"Manual bend",[index],state.Map with{Bends=state.Map.Bends.Where(b=>b.NoteIndex!=index).Append(bend).ToArray()},[.. state.NoteIds],[state.NoteIds[index]]);
    }

    public static ProbableBend ManualBendShape(NoteMap map,int index,double excursion,double rise,
        double holdStart,double holdEnd,double end)
    {
        // Looks for a bend on the same note with exactly the requested excursion that is either
        // detected or a manual bend already carrying that preserved value.
        var existing=map.Bends.FirstOrDefault(b=>b.NoteIndex==index && b.ExcursionSemitones==excursion &&
            (!b.IsManual||b.PreservedDetectedExcursion==excursion));
        // The second argument is the midpoint of the hold. PreservedDetectedExcursion is kept only
        // above 2 with such a match: 2.5 over a detected 2.5 bend stores 2.5, while 2.0 or an
        // unmatched 2.5 stores null.
        return new ProbableBend(index,(holdStart+holdEnd)/2,excursion,rise,holdStart,holdEnd,end){IsManual=true,
            PreservedDetectedExcursion=excursion>2&&existing is not null?excursion:null};
    }

    public static EditState RemoveBend(EditState state,int index,bool removeDetected=false)
    {
        Selection(state,[index]);
        var existing=state.Map.Bends.Where(b=>b.NoteIndex==index).ToArray();
        // A note with no bends returns the same state. A detected bend needs removeDetected, and
        // then every bend on the note is removed.
        if(existing.Length==0)return state;
        if(existing.Any(b=>!b.IsManual)&&!removeDetected)throw new BendConfirmationRequiredException();
        return Finish(state,"Remove bend",[index],state.Map with{Bends=state.Map.Bends.Where(b=>b.NoteIndex!=index).ToArray()},[.. state.NoteIds],[state.NoteIds[index]]);
    }

    static int[] Selection(EditState state,IEnumerable<int> selection)
    {
        // The current map is validated before any edit starts. Indexes come back distinct and
        // ascending, which Merge relies on, and an empty or out-of-range selection throws.
        ResultValidator.Validate(state.Map);
        var indexes=selection.Distinct().Order().ToArray();
        if(indexes.Length==0||indexes.Any(i=>i<0||i>=state.Map.Notes.Length))
            throw new InvalidDataException("Select valid notes in Edited first.");
        return indexes;
    }

    static EditState Finish(EditState state,string operation,int[] sources,NoteMap map,
        string[] ids,string[] resultIds)
    {
        // When revisions exist, the pitch curve always comes from the detected baseline, so edits
        // never change it; without revisions the current curve is kept.
        map=map with{PitchCurve=state.Revisions is{Length:>0}
            ? DetectedBaseline.From(state.Revisions).Map.PitchCurve : state.Map.PitchCurve};
        ResultValidator.Validate(map);
        // Ids must stay parallel to the notes and unique, since confirmations and edit records
        // refer to notes through them.
        if(ids.Length!=map.Notes.Length||ids.Distinct().Count()!=ids.Length)
            throw new InvalidDataException("Invalid edited note identities.");
        // The affected span covers the old source notes and the new result notes. At least one of
        // the two must match a note, or Min throws.
        var boundsList=sources.Select(i=>state.Map.Notes[i])
            .Concat(map.Notes.Where((_,i)=>resultIds.Contains(ids[i]))).ToArray();
        var edit=new ManualEdit(operation,DateTimeOffset.UtcNow,sources.Select(i=>state.NoteIds[i]).ToArray(),resultIds)
        {AffectedStartSeconds=boundsList.Min(n=>n.StartSeconds),
         AffectedEndSeconds=boundsList.Max(n=>n.EndSeconds)};
        return new(map,ids,[.. state.Edits,edit])
        {Annotations=state.Annotations, Revisions=state.Revisions,
         Fretboard=state.Fretboard is null?null:FretboardEditor.Reconcile(state.Fretboard,map,ids,
            operation=="Transpose"?resultIds:null),
         Confirmations=state.Confirmations.Where(c=>ids.Contains(c.NoteId)
            && !sources.Any(i=>state.NoteIds[i]==c.NoteId)).ToArray()};
    }

    public static EditState Transpose(EditState state,IEnumerable<int> selection,int semitones)
    {
        var indexes=Selection(state,selection);
        var chosen=indexes.ToHashSet();
        // Only the pitch changes; ids, order and bends stay as they are, and Transpose itself puts
        // no limit on the new pitch.
        var notes=state.Map.Notes.Select((n,i)=>chosen.Contains(i)?n with{Pitch=n.Pitch+semitones}:n).ToArray();
        return Finish(state,"Transpose",indexes,state.Map with{Notes=notes},[.. state.NoteIds],
            indexes.Select(i=>state.NoteIds[i]).ToArray());
    }

    public static EditState Delete(EditState state,IEnumerable<int> selection)
    {
        var indexes=Selection(state,selection);
        var removed=indexes.ToHashSet();
        var remaining=Enumerable.Range(0,state.Map.Notes.Length).Where(i=>!removed.Contains(i)).ToArray();
        // Maps each old index to its new one. Deleting note 1 of four gives {0:0, 2:1, 3:2}, so a
        // bend on note 3 moves to 2 and bends on note 1 are dropped.
        var positions=remaining.Select((old,current)=>(old,current)).ToDictionary(x=>x.old,x=>x.current);
        NoteMap map=state.Map with{Notes=remaining.Select(i=>state.Map.Notes[i]).ToArray(),
            Bends=state.Map.Bends.Where(b=>!removed.Contains(b.NoteIndex))
                .Select(b=>b with{NoteIndex=positions[b.NoteIndex]}).ToArray()};
        return Finish(state,"Delete",indexes,map,remaining.Select(i=>state.NoteIds[i]).ToArray(),[]);
    }

    public static EditState Create(EditState state,int pitch,double start,double end)
    {
        // The created note is never uncertain and gets a fresh 32-digit hexadecimal id.
        var created=new NoteInterval(pitch,start,end,false);
        var id=Guid.NewGuid().ToString("N");
        // The note is appended before sorting by start, and OrderBy is stable, so it lands after
        // any existing note with the same start. Create itself does not look for overlap;
        // CreateInGap does that first.
        var rows=state.Map.Notes.Select((n,i)=>(n,id:state.NoteIds[i],old:i))
            .Append((n:created,id,old:-1)).OrderBy(x=>x.n.StartSeconds).ToArray();
        var positions=rows.Select((e,i)=>(e.old,i)).Where(x=>x.old>=0).ToDictionary(x=>x.old,x=>x.i);
        NoteMap map=state.Map with{Notes=rows.Select(e=>e.n).ToArray(),
            Bends=state.Map.Bends.Select(b=>b with{NoteIndex=positions[b.NoteIndex]}).ToArray()};
        return Finish(state,"Create",[],map,rows.Select(e=>e.id).ToArray(),[id]);
    }

    public static EditState Bounds(EditState state,int index,double start,double end,
        bool removeCutBends=false)
    {
        Selection(state,[index]);
        var old=state.Map.Notes[index];
        // Rejects a pure shift where both edges move by the same amount. Going from 1.0–2.0 to
        // 1.5–2.5 throws, while 1.5–2.0 or 0.5–2.5 passes.
        if(start!=old.StartSeconds&&end!=old.EndSeconds&&Math.Abs(start-old.StartSeconds-(end-old.EndSeconds))<1e-9)
            throw new InvalidDataException("Moving a complete note horizontally is outside this editor. Adjust one boundary instead.");
        // Bends that rise before the new start or return after the new end would fall outside the
        // note; they need removeCutBends and are then dropped.
        if(state.Map.Bends.Any(b=>b.NoteIndex==index&&(b.RiseStartSeconds<start||b.ReturnEndSeconds>end)) && !removeCutBends)
            throw new BendConfirmationRequiredException();
        var notes=state.Map.Notes.ToArray();
        notes[index]=old with{StartSeconds=start,EndSeconds=end};
        return Finish(state,"Bounds",[index],state.Map with{Notes=notes,
            Bends=state.Map.Bends.Where(b=>b.NoteIndex!=index
                || (b.RiseStartSeconds>=start&&b.ReturnEndSeconds<=end)).ToArray()},
            [.. state.NoteIds],[state.NoteIds[index]]);
    }

    public static EditState Split(EditState state,int index,double time,bool removeCutBends=false)
    {
        Selection(state,[index]);
        var old=state.Map.Notes[index];
        // The split time must be strictly inside the note so that both halves have positive
        // length.
        if(!double.IsFinite(time)||time<=old.StartSeconds||time>=old.EndSeconds)
            throw new InvalidDataException("Place the split time strictly inside the selected note.");
        if(state.Map.Bends.Any(b=>b.NoteIndex==index&&b.RiseStartSeconds<time&&b.ReturnEndSeconds>time) && !removeCutBends)
            throw new BendConfirmationRequiredException();
        var right=Guid.NewGuid().ToString("N");
        NoteInterval[] notes=[.. state.Map.Notes.Take(index),old with{EndSeconds=time},
            old with{StartSeconds=time},.. state.Map.Notes.Skip(index+1)];
        // The left half keeps the old id and the right half gets a new id inserted just after it.
        string[] ids=[.. state.NoteIds.Take(index+1),right,.. state.NoteIds.Skip(index+1)];
        // Bends crossing the split time are dropped. Bends on later notes shift by one, and those
        // on the split note move to the right half when they rise at or after the split: splitting
        // 1.0–3.0 at 2.0 moves a bend rising at 2.2 to index+1.
        var bends=state.Map.Bends.Where(b=>!(b.NoteIndex==index&&b.RiseStartSeconds<time&&b.ReturnEndSeconds>time))
            .Select(b=>b with{NoteIndex=b.NoteIndex>index||(b.NoteIndex==index&&b.RiseStartSeconds>=time)?b.NoteIndex+1:b.NoteIndex}).ToArray();
        return Finish(state,"Split",[index],state.Map with{Notes=notes,Bends=bends},ids,
            [state.NoteIds[index],right]);
    }

    public static EditState Merge(EditState state,IEnumerable<int> selection,int targetPitch,
        bool removeCutBends=false)
    {
        var indexes=Selection(state,selection);
        // Indexes are sorted and distinct, so the span from first to last equals the count only
        // when they are consecutive: 3,4,5 passes, while 3,5 fails.
        if(indexes.Length<2||indexes[^1]-indexes[0]+1!=indexes.Length)
            throw new InvalidDataException("Select at least two consecutive notes to merge.");
        var first=indexes[0];var last=indexes[^1];var id=Guid.NewGuid().ToString("N");
        var merged=new NoteInterval(targetPitch,state.Map.Notes[first].StartSeconds,
            state.Map.Notes[last].EndSeconds,indexes.Any(i=>state.Map.Notes[i].Uncertain));
        NoteInterval[] notes=[.. state.Map.Notes.Take(first),merged,.. state.Map.Notes.Skip(last+1)];
        string[] ids=[.. state.NoteIds.Take(first),id,.. state.NoteIds.Skip(last+1)];
        var cut=state.Map.Bends.Where(b=>indexes.Contains(b.NoteIndex)).ToArray();
        // Bends conflict when a manual bend is among them and either there is more than one bend
        // or a bend sits on a note whose pitch differs from targetPitch. With confirmation, every
        // bend on the merged notes is dropped; otherwise all are kept.
        bool incompatible=cut.Any(b=>b.IsManual)&&(cut.Length>1||cut.Any(b=>state.Map.Notes[b.NoteIndex].Pitch!=targetPitch));
        if(incompatible && !removeCutBends)
            throw new BendConfirmationRequiredException();
        var bends=state.Map.Bends.Where(b=>!incompatible||!indexes.Contains(b.NoteIndex))
            .Select(b=>b with{NoteIndex=b.NoteIndex<first?b.NoteIndex:b.NoteIndex<=last?first:b.NoteIndex-(last-first)}).ToArray();
        return Finish(state,"Merge",indexes,state.Map with{Notes=notes,Bends=bends},ids,[id]);
    }
}
