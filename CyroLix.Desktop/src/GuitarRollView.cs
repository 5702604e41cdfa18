/*
 * Draws a lane where each note sits on the row of its assigned string, with an extra bottom row
 * when any note is unassigned, and lets the user drag notes to another string. A press hit-tests a
 * note and raises selection; with editing on and no modifiers it starts a drag over that note or
 * the whole selection. Moves update the preview row and feedback text, and release raises a string
 * change only if every dragged note can be fretted. CancelGesture resets the shared drag state and
 * releases capture.
 */
namespace CyroLix.Desktop;using System;using System.Collections.Generic;using System.Linq;using System.Collections.Immutable;using Avalonia;
using CyroLix.Engine;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Media;
public sealed class GuitarRollView:TimelineLane{public event Action<int>? NoteSelected;public event Action<int,int>? StringChangeRequested;public event Action? GestureChanged;public event Action<string>? Feedback;NoteMap? map;FretboardState? board;StringAssignment[]assignments=Array.Empty<StringAssignment>();
    /// <summary>
    /// dragNote is the pressed note index or -1 when idle; sourceString is its starting row,
    /// previewString the hovered row, and grabOffset the pointer's distance from that row's centre.
    /// </summary>
    int dragNote=-1,previewString=-1,sourceString;double grabOffset;IPointer? pointer;HashSet<int>dragIndexes=[];
    public override bool IsDragging=>dragNote>=0;
    public int SelectedIndex{get;set;}=-1;public HashSet<int>SelectedIndexes{get;set;}=[];
    public bool CanEdit{get=>canEdit;set{canEdit=value;if(!value)CancelGesture();}}bool canEdit;
    public KeyModifiers SelectionModifiers{get;private set;}
    public GuitarRollView(){Focusable=true;ClipToBounds=true;}
    /// <summary>
    /// Rows share the height less 6 px at each end; e.g. 7 strings plus an unassigned row in 172 px
    /// give 20 px rows, with centres at 16, 36 and so on.
    /// </summary>
    InstrumentPreset Preset=>FretboardEditor.Instrument(board?.InstrumentId??"guitar-7-standard");int Rows=>Preset.OpenPitches.Count+(assignments.Any(a=>a.StringIndex==null)?1:0);double RowHeight=>Math.Max(1,(Bounds.Height-12)/Rows);double RowY(int row)=>6+(row+.5)*RowHeight;internal double StringY(int row)=>RowY(row);
    /// <summary>
    /// Assignments are looked up by id and stored by note index, so assignments[i] matches note i;
    /// ids with no assignment become unassigned, suggested entries.
    /// </summary>
    public void SetDocument(NoteMap notes,FretboardState? fretboard,string[]ids){CancelGesture();map=notes;board=fretboard;var byId=fretboard?.Assignments.ToDictionary(a=>a.NoteId)??new Dictionary<string,StringAssignment>();assignments=ids.Select(id=>byId.GetValueOrDefault(id)??new StringAssignment(id,null,false)).ToArray();SelectedIndex=-1;SelectedIndexes=[];InvalidateVisual();}
    public string PositionDescription(int index){if(map==null||index<0||index>=assignments.Length)return"";string mode=assignments[index].IsManual?"Assigned":"Suggested";int? s=assignments[index].StringIndex;return s==null?"Unassigned · outside instrument range":$"String {s+1} · Fret {FretboardEditor.Fret(Preset,map.Notes[index].Pitch,s)} · {mode}";}
    public override void Render(DrawingContext dc){dc.DrawRectangle(new SolidColorBrush(Color.Parse("#111B29")),null,new Rect(Bounds.Size));var preset=Preset;for(int row=0;row<Rows;row++){double y=RowY(row);Label(dc,row<preset.OpenPitches.Count?$"{row+1} {new NoteInterval(preset.OpenPitches[row],0,1,false).Name}":"—",5,y-7,null);dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#2A3A4E")),1),new Point(PlotLeft,y),new Point(Math.Max(PlotLeft,Bounds.Width-PlotRight),y));}if(map==null)
    {Label(dc,"Open an analysis to view suggested positions",PlotLeft,10,null);return;}DrawGrid(dc,0,Bounds.Height);
    using var clip=dc.PushClip(new Rect(PlotLeft,0,Math.Max(0,Bounds.Width-72),Bounds.Height));
    // A selected note shows dashed outlines on each other string that can play its pitch, with the
    // fret shown when wide enough; a dragged note leaves a dashed ghost and is drawn at its target
    // row, clamped to the visible rows.
    bool dragValid=dragNote<0||ValidDestination(previewString);for(int i=0;i<map.Notes.Length&&i<assignments.Length;i++){var note=map.Notes[i];if(note.EndSeconds<Viewport.Start||note.StartSeconds>Viewport.End)continue;int row=assignments[i].StringIndex??preset.OpenPitches.Count;double y=RowY(row);double x=X(note.StartSeconds),w=Math.Max(3,X(note.EndSeconds)-x);bool selected=i==SelectedIndex||SelectedIndexes.Contains(i);if(selected)for(int candidate=0;candidate<preset.OpenPitches.Count;candidate++)if(candidate!=row&&FretboardEditor.Fret(preset,note.Pitch,candidate)is{} candidateFret){dc.DrawRectangle(null,new Pen(Brushes.SlateGray,1,DashStyle.Dash),new Rect(x,RowY(candidate)-7,w,14));if(w>18)Label(dc,candidateFret.ToString(),x+4,RowY(candidate)-7,null);}bool dragged=dragIndexes.Contains(i);var target=dragged?TargetString(i,previewString):row;if(dragged){dc.DrawRectangle(null,new Pen(Brushes.SlateGray,1,DashStyle.Dash),new Rect(x,y-7,w,14));y=RowY(Math.Clamp(target??row,0,Rows-1));}
    // Fill priority is uncertain, then dragged (orange if the drop is valid, red if not), then
    // manual, then suggested, which also gets a dashed border; the label falls back to × for an
    // unplayable drag, else the note name.
    int? fret=FretboardEditor.Fret(preset,note.Pitch,dragged?target:assignments[i].StringIndex);var brush=new SolidColorBrush(Color.Parse(note.Uncertain?"#7A2C16":dragged?dragValid?"#EC8A1D":"#D72638":assignments[i].IsManual?"#0072B2":"#2F80A5"));dc.DrawRectangle(brush,new Pen(selected?Brushes.White:new SolidColorBrush(Color.Parse("#5AA4D6")),selected?2:1,assignments[i].IsManual||dragged?null:DashStyle.Dash),new Rect(x,y-7,w,14));if(w>18)Label(dc,fret?.ToString()??(dragged?"×":note.Name),x+4,y-7,Brushes.White);}
        DrawCursor(dc,0,Bounds.Height);}
    /// <summary>
    /// Inverts RowY after removing the grab offset; with 20 px rows and offset 0, y 56 gives
    /// (56-6)/20-0.5 = 2.
    /// </summary>
    int Destination(Point point)=>(int)Math.Round(((point.Y-grabOffset-6)/RowHeight)-.5,MidpointRounding.AwayFromZero);
    /// <summary>
    /// One note goes straight to the hovered row; a group shifts by the pressed note's offset, e.g.
    /// row 2 to 4 moves each by +2, and unassigned members get no target.
    /// </summary>
    int? TargetString(int index,int target)=>dragIndexes.Count==1?target:assignments[index].StringIndex is{} source?source+target-sourceString:null;
    bool ValidDestination(int target)=>dragIndexes.All(index=>TargetString(index,target)is{} s&&FretboardEditor.Fret(Preset,map!.Notes[index].Pitch,s)is not null);
    /// <summary>
    /// The first note whose span and row band (at least 7 px either side) hold the point wins; a
    /// miss inside the plot seeks instead.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e){if(map==null||!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;Point p=e.GetPosition(this);int index=-1;for(int candidate=0;candidate<map.Notes.Length;candidate++)if(p.X>=Math.Max(PlotLeft,X(map.Notes[candidate].StartSeconds))&&p.X<=Math.Min(Bounds.Width-PlotRight,X(map.Notes[candidate].EndSeconds))&&Math.Abs(p.Y-RowY(assignments[candidate].StringIndex??Preset.OpenPitches.Count))<=Math.Max(7,RowHeight/2)){index=candidate;break;}Focus();if(index<0){if(p.X>=PlotLeft&&p.X<=Bounds.Width-PlotRight)RequestSeek(TimeAt(p.X));e.Handled=true;return;}SelectionModifiers=e.KeyModifiers;NoteSelected?.Invoke(index);if(CanEdit&&e.KeyModifiers==KeyModifiers.None){dragNote=index;previewString=sourceString=assignments[index].StringIndex??Preset.OpenPitches.Count;dragIndexes=SelectedIndexes.Contains(index)?[..SelectedIndexes]:[index];grabOffset=p.Y-RowY(previewString);pointer=e.Pointer;e.Pointer.Capture(this);GestureChanged?.Invoke();}InvalidateVisual();e.Handled=true;}
        protected override void OnPointerMoved(PointerEventArgs e){if(dragNote<0)return;var p=e.GetPosition(this);previewString=Destination(p);bool valid=p is{Y:>=0,}&&p.Y<Bounds.Height&&ValidDestination(previewString);Cursor=new(valid?StandardCursorType.SizeNorthSouth:StandardCursorType.No);Feedback?.Invoke(valid?$"String {previewString+1} · {dragIndexes.Count} note(s) · Release to assign; pitch and timing stay fixed":"Cannot place all selected notes · No notes will move on release");InvalidateVisual();e.Handled=true;}
        /// <summary>
        /// The gesture is cleared before the request is raised, so handlers see an idle view;
        /// changed compares only with the pressed note's string.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e){if(dragNote<0)return;int index=dragNote;var p=e.GetPosition(this);int destination=Destination(p);bool accepted=p.X>=PlotLeft&&p.X<=Bounds.Width-PlotRight&&p.Y>=0&&p.Y<Bounds.Height&&ValidDestination(destination),changed=destination!=assignments[index].StringIndex;CancelGesture();if(accepted&&changed)StringChangeRequested?.Invoke(index,destination);else if(!accepted)Feedback?.Invoke("String change cancelled: not all selected notes can play their destinations within frets 0–24. No notes changed.");e.Handled=true;}
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e){if(dragNote>=0)CancelGesture();base.OnPointerCaptureLost(e);}
        /// <summary>
        /// GestureChanged fires only if a drag was active, so calls from SetDocument or CanEdit
        /// stay silent.
        /// </summary>
        public override void CancelGesture(){bool active=dragNote>=0;dragNote=-1;dragIndexes=[];var p=pointer;pointer=null;p?.Capture(null);Cursor=Cursor.Default;if(active)GestureChanged?.Invoke();InvalidateVisual();}
    }
