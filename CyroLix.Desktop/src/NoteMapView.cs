/*
 * Draws a note map as pitch-over-time rectangles on a timeline lane and turns pointer input into
 * selection, seeking and edit requests. Rows for each semitone, optional ghost notes, uncertainty
 * bands, a measured pitch line and bend shapes are painted in that order. Edits are never applied
 * here. Pitch drags, edge drags and bend-handle drags keep a preview in private fields that Render
 * draws in place of the stored values. On release the view raises NoteEditRequested or
 * BendEditRequested for the host to apply, and right-click menu items raise NoteEditRequested with
 * an action string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CyroLix.Engine;

namespace CyroLix.Desktop;

public sealed class NoteMapView : TimelineLane
{
    private NoteMap? map;
    public NoteMap? Map {
        get => map;
        // Setting a map clears the selection, returns to fitted vertical scale and rebuilds the
        // pitch range. The range covers note pitches, voiced pitch-curve frames and the peaks of
        // bends whose note index is valid, keeping only finite values in 0..127. It is padded 4
        // semitones below and 7 above, then clamped. For example, notes spanning 60..72 give (56,
        // 79), and an empty map gives (45, 81).
        set { map = value; selected = -1; SelectedIndexes.Clear(); fitPitches = true; PitchOffset = 0;
            var pitches = Map?.Notes.Select(n => (double)n.Pitch).ToArray() ?? Array.Empty<double>();
            // Converts frequency to a MIDI-style pitch number: 440 Hz gives 69 and 220 Hz gives
            // 57.
            var pitchLine = Map?.PitchCurve.Where(f => f.Voiced && f.FrequencyHz > 0).Select(f => 69 + 12*Math.Log2(f.FrequencyHz!.Value/440.0)).ToArray() ?? Array.Empty<double>();
            var bends = Map?.Bends.Where(b => b.NoteIndex >= 0 && b.NoteIndex < Map.Notes.Length).Select(b => Map!.Notes[b.NoteIndex].Pitch + b.ExcursionSemitones).ToArray() ?? Array.Empty<double>();
            var values=pitches.Concat(pitchLine).Concat(bends).Where(p=>double.IsFinite(p)&&p>=0&&p<=127).ToArray(); range=values.Length==0?(45,81):(Math.Max(0,values.Min()-4),Math.Min(127,values.Max()+7)); InvalidateVisual(); } }
    public event Action<int>? NoteSelected;
    // When false, notes cannot be created, moved, split, retimed, restored or deleted.
    // Timeline navigation, zoom and playback remain available.
    private bool canEdit;
    /// <summary>
    /// Turning editing off also drops any context menu left from an earlier right-click.
    /// </summary>
    public bool CanEdit { get => canEdit; set { canEdit=value; if(!value) ContextMenu=null; } }
    public double NewNoteDurationSeconds { get; set; } = 0.25;
    public bool ShowUncertainty { get; set; } = true;
    public bool ShowPitchLines { get; set; } = true;
    public HashSet<int> ConfirmedIndexes { get; set; } = new();
    public bool CanChooseRange { get; set; }
    public bool UndoAvailable { get; set; }
    public bool RedoAvailable { get; set; }
    public NoteMap? GhostMap { get; set; }
    public PitchFrame[]? MeasuredPitchCurve { get; set; }
    public bool ShowBendHandles { get; set; }
    public bool IsPitchFit => fitPitches;
    private int selected=-1;
    public int SelectedIndex { get => selected; set { selected=value; InvalidateVisual(); } }
    public HashSet<int> SelectedIndexes { get; set; } = new();
    public KeyModifiers SelectionModifiers { get; private set; }
    private double manualPitchPixels=24; private bool fitPitches=true;
    /// <summary>
    /// In fit mode the whole range fills the plot height, with at least 1 px per semitone. For
    /// example, a height of 300 gives (300-24-34)/36 ≈ 6.7 px for the default range. Assigning a
    /// value switches to manual scale.
    /// </summary>
    public double PitchPixels { get => fitPitches ? Math.Max(1, (Bounds.Height - Top - Bottom) / (range.High - range.Low)) : manualPitchPixels; set { manualPitchPixels = value; fitPitches = false; } }
    public void FitPitches(){ fitPitches=true; PitchOffset=0; InvalidateVisual(); }
    private double pitchOffset;
    /// <summary>
    /// The offset is clamped on both read and write to 0..(PitchExtent − PlotHeight), so a stale
    /// offset is corrected after a resize or zoom. It is always 0 when the content fits.
    /// </summary>
    public double PitchOffset { get => Math.Clamp(pitchOffset, 0, Math.Max(0, PitchExtent - PlotHeight)); set => pitchOffset = Math.Clamp(value, 0, Math.Max(0, PitchExtent - PlotHeight)); }
    private double PlotHeight => Math.Max(1, Bounds.Height - Top - Bottom);
    /// <summary>
    /// Content shorter than the plot is centred vertically, not pinned to the top.
    /// </summary>
    internal double PitchContentTop => Top + Math.Max(0, (PlotHeight - PitchExtent) / 2);
    internal double PitchContentBottom => Math.Min(Bounds.Height - Bottom, PitchContentTop + PitchExtent);
    public double PitchExtent => Math.Max(1, (range.High - range.Low) * PitchPixels);
    private (double Low,double High) range=(45,81);
    /// <summary>
    /// Y puts higher pitches nearer the top, and each semitone below range.High adds PitchPixels.
    /// For example, with High 81, 10 px per semitone, content top 24 and offset 0, pitch 60 lands
    /// at 24 + 21·10 = 234.
    /// </summary>
    const double Left=56,Top=24,Bottom=34;double Y(double pitch)=>PitchContentTop+(range.High-pitch)*PitchPixels-PitchOffset;internal double PitchY(double pitch)=>Y(pitch);
    static void Text(DrawingContext dc,string text,Point point,IBrush brush,double size=12)=>dc.DrawText(new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush),point);
    public override void Render(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.Parse("#111B29")),null,new Rect(Bounds.Size));
        if(Duration<=0){Text(dc,"Open a WAV to begin.",new Point(Top,30),Brushes.LightSlateGray,16);return;}
        // Clips to the pitch content so rows and notes scrolled past it do not paint over the
        // margins.
        using var clip=dc.PushClip(new Rect(0,Top,Bounds.Width,Math.Max(1,PitchContentBottom-PitchContentTop)));
        // Each integer pitch gets a stripe from half a semitone below to half above, shaded by
        // parity; rows outside the plot are skipped. Labels go on pitches divisible by
        // ceil(14/PitchPixels), so at 6.7 px only every third pitch is named.
        var lane=new Pen(new SolidColorBrush(Color.Parse("#2A3A4E"))); for(var p=(int)Math.Ceiling(range.Low);p<=range.High;p++){var y1=Y(p+.5);var y0=Y(p-.5);if(y0<Top||y1>Bounds.Height-Bottom)continue;dc.DrawRectangle(new SolidColorBrush(Color.Parse(p%2==0?"#131F2E":"#0F1926")),null,new Rect(Left,y1,Math.Max(1,Bounds.Width-Left-PlotRight),Math.Max(1,y0-y1)));
            if (ShowPitchLines)dc.DrawLine(lane, new Point(Left,y1),new Point(Bounds.Width-PlotRight,y1)); if(p%Math.Max(1,(int)Math.Ceiling(14/PitchPixels))==0)Text(dc,new NoteInterval(p,0,1,default).Name,new Point(8,Y(p)-7),Brushes.LightSlateGray,11);}
        DrawGrid(dc,PitchContentTop,PitchContentBottom);
        // Skipped when it equals Map (the same notes), so notes are not drawn twice.
        if(GhostMap is { } ghostMap && !Equals(ghostMap,Map))foreach(var note in ghostMap.Notes.Where(n=>n.EndSeconds>=Viewport.Start&&n.StartSeconds<=Viewport.End)){var gx0=Math.Max(Left,X(note.StartSeconds));var gx1=Math.Min(Bounds.Width-PlotRight,X(note.EndSeconds));dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30,180,195,220)),new Pen(new SolidColorBrush(Color.FromArgb(80,180,195,220))),new Rect(gx0,Y(note.Pitch)-4,Math.Max(1,gx1-gx0),8));}
        if(Map is {} map){
        // Diagnostic spans become translucent red bands over the full content height, trimmed to
        // the plot's horizontal edges.
        foreach(var d in ShowUncertainty?map.Diagnostics.Where(d=>d.EndSeconds>=Viewport.Start&&d.StartSeconds<=Viewport.End):[]){dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(35,235,120,120)),null,new Rect(Math.Max(Left,X(d.StartSeconds)),PitchContentTop,Math.Max(1,Math.Min(Bounds.Width-PlotRight,X(d.EndSeconds))-Math.Max(Left,X(d.StartSeconds))),Math.Max(1,PitchContentBottom-PitchContentTop)));}
        // A note bar is 65% of one semitone's spacing, limited to 3..25 px; at 10 px per semitone
        // it is 6.5 px tall.
        var noteHeight=Math.Clamp(Math.Abs(Y(60)-Y(61))*.65,3,25);
        for(int index=0;index<map.Notes.Length;index++){
            // A note being pitch-dragged or edge-dragged is drawn from the preview values, while
            // the stored map stays unchanged until the host applies the edit.
            var display = index==pitchNote ? map.Notes[index] with {Pitch=pitchPreview} : map.Notes[index];
            if(index==edgeNote)display=display with {StartSeconds=edgePreviewStart,EndSeconds=edgePreviewEnd};
            if(display.EndSeconds<Viewport.Start||display.StartSeconds>Viewport.End)continue;
            // Uncertain notes not listed in ConfirmedIndexes get the warm colours. Selected notes,
            // whether in SelectedIndexes or the single selection, get a 2 px white outline.
            var fill=new SolidColorBrush(Color.Parse(display.Uncertain&&!ConfirmedIndexes.Contains(index)?"#59311C":"#184250"));
            var line=new Pen(SelectedIndexes.Contains(index)||index==selected?Brushes.White:new SolidColorBrush(Color.Parse(display.Uncertain&&!ConfirmedIndexes.Contains(index)?"#E09B64":"#45ADB8")),SelectedIndexes.Contains(index)||index==selected?2:1);
            // Bars are trimmed to the plot and kept at least 3 px wide so very short notes stay
            // visible.
            var rect=new Rect(Math.Max(Left,X(display.StartSeconds)),Y(display.Pitch)-noteHeight/2,Math.Max(3,Math.Min(Bounds.Width-PlotRight,X(display.EndSeconds))-Math.Max(Left,X(display.StartSeconds))),noteHeight);
            dc.DrawRectangle(fill,line,rect,2,2);
            // The note name is drawn only above bars wider than 28 px.
            if(rect.Width>28)Text(dc,display.Name,new Point(rect.X+3,rect.Y-13),Brushes.White,10);
        }
        // The line uses MeasuredPitchCurve when set, otherwise the map's curve. Frames outside the
        // viewport, unvoiced frames and non-finite pitches break it. Neighbouring frames more than
        // 0.05 s apart are not joined.
        Point? previous=null;double previousTime=-1; var pitchLine=new Pen(new SolidColorBrush(Color.Parse("#BEFF3C")),1.5);
        foreach(var frame in MeasuredPitchCurve??map.PitchCurve){ if(frame.TimeSeconds<Viewport.Start||frame.TimeSeconds>Viewport.End){previous=null;continue;}
            if(!frame.Voiced||frame.FrequencyHz is not > 0){previous=null;continue;} var pitch=69+12*Math.Log2(frame.FrequencyHz.Value/440);if(!double.IsFinite(pitch)){previous=null;continue;} var point=new Point(X(frame.TimeSeconds),Y(pitch));
            if(previous is {} p&&frame.TimeSeconds-previousTime<=.05)dc.DrawLine(pitchLine,p,point);
            previous=point;previousTime=frame.TimeSeconds;}
        DrawBends(dc);
        }
        DrawRange(dc,Top,Bounds.Height-Bottom);
        DrawCursor(dc,Top,Bounds.Height-Bottom);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Note gestures and the context menu get the first chance at a press. Anything they
        // decline becomes a plain left-click selection or seek.
        base.OnPointerPressed(e); if(e.Handled || HandleNotePointer(e))return;
        if(Duration<=0||!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;
        var p=e.GetPosition(this); if(p.X<Left||p.X>Bounds.Width-PlotRight||p.Y<Top||p.Y>Bounds.Height-Bottom)return; var time=TimeAt(p.X); int found=-1;
        SelectionModifiers=e.KeyModifiers;
        // A note is found when its time span contains the click and its row centre is within max(8
        // px, half a semitone). The first match in array order wins; a miss seeks to the clicked
        // time.
        if(Map is {} map)for(int i=0;i<map.Notes.Length;i++)if(time>=map.Notes[i].StartSeconds&&time<=map.Notes[i].EndSeconds&&Math.Abs(p.Y-Y(map.Notes[i].Pitch))<=Math.Max(8,Math.Abs(Y(60)-Y(61))/2)){found=i;break;}
        if(found>=0){selected=found;NoteSelected?.Invoke(found);}else RequestSeek(time);
        InvalidateVisual();e.Handled=true;
    }
    public event Action<string,int,int,double,double>? NoteEditRequested; // edit, note, pitch, start, end
    public event Action<int,ProbableBend>? BendEditRequested;
    public event Action? PitchGestureChanged;
    /// <summary>
    /// Note gestures count as dragging alongside the base lane's own drags.
    /// </summary>
    public override bool IsDragging => base.IsDragging || edgeNote >= 0 || bendPhase >= 0 || pitchNote >= 0;
    /// <summary>
    /// Unlike the press search in OnPointerPressed, this accepts 6 px beyond either end of a note
    /// and max(8, PitchPixels/2) vertically. It returns the first matching index, or -1.
    /// </summary>
    int Hit(Point point,double time)=>Map==null?-1:Array.FindIndex(Map.Notes,n=>point.X>=X(n.StartSeconds)-6&&point.X<=X(n.EndSeconds)+6&&Math.Abs(point.Y-Y(n.Pitch))<=Math.Max(8,PitchPixels/2.0));
    /// <summary>
    /// Each gesture index is -1 when idle. At most one is set per press, because HandleNotePointer
    /// returns as soon as one starts.
    /// </summary>
    int edgeNote=-1,bendPhase=-1,pitchNote=-1; bool startEdge,suppressDoubleAfterDrag; double edgePreviewStart,edgePreviewEnd;
    int pitchPreview; double pitchGrabY,pitchDragPixels;
    ProbableBend? bendPreview;
    IPointer? editPointer;
    // Returns true for a right-click context-menu request and for note
    // gestures; normal timeline clicks still fall through to scrub/seek.
    bool HandleNotePointer(PointerPressedEventArgs e)
    {
        // Presses outside the plot, or before any audio is loaded, are left to the caller.
        var point=e.GetPosition(this);if(Duration<=0||point.X<Left||point.X>Bounds.Width-PlotRight||point.Y<Top||point.Y>Bounds.Height-Bottom)return false;var properties=e.GetCurrentPoint(this).Properties;
        var time=TimeAt(point.X);int index=Hit(point,time);
        if(properties.IsRightButtonPressed)
        {
            // With neither editing nor range choice allowed, no menu is built.
            if(!CanEdit&&!CanChooseRange)return false;
            // Right-clicking a note that is not yet selected reports it through NoteSelected
            // before the menu is built.
            if(index>=0&&!SelectedIndexes.Contains(index)){SelectionModifiers=e.KeyModifiers;NoteSelected?.Invoke(index);}
            var menu=new ContextMenu(); var items=new List<MenuItem>();
            // Each item captures the clicked note and time, plus the pitch under the pointer
            // rounded and clamped to 0..127. It also captures an end time NewNoteDurationSeconds
            // later, capped at Duration. Using the numbers above, a click at y 234 gives 81 −
            // 210/10 = 60.
            void Item(string label,string action,bool? enabled=null){var item=new MenuItem{Header=label,IsEnabled=enabled ?? CanEdit};item.Click+=(_,_)=>NoteEditRequested?.Invoke(action,index,Math.Clamp((int)Math.Round(range.High-(point.Y-PitchContentTop+PitchOffset)/PitchPixels),0,127),time,Math.Min(Duration,time+NewNoteDurationSeconds));items.Add(item);}
            // Single-note actions need exactly one entry in SelectedIndexes and joining needs more
            // than one, read when the menu is built. Items without an explicit flag follow
            // CanEdit.
            if(index>=0){Item("Raise semitone","up");Item("Lower semitone","down");Item("Raise octave","octaveUp");Item("Lower octave","octaveDown");Item("Set pitch…","pitchDialog",CanEdit&&SelectedIndexes.Count==1);Item("Set boundaries…","boundsDialog",CanEdit&&SelectedIndexes.Count==1);Item("Split at cursor","splitCursor",CanEdit&&SelectedIndexes.Count==1);Item("Split middle","split",CanEdit&&SelectedIndexes.Count==1);Item("Split at time…","splitDialog",CanEdit&&SelectedIndexes.Count==1);Item("Join selected notes…","mergeDialog",CanEdit&&SelectedIndexes.Count>1);Item("Delete selected notes","delete");Item("Restore detected result…","restoreDialog");Item("Confirm notes","confirm");Item("Remove confirmation","unconfirm");Item("Edit bend","bendTools",CanEdit&&SelectedIndexes.Count==1);}
            else {bool empty=Map!=null&&!Map.Notes.Any(n=>n.StartSeconds<=time&&n.EndSeconds>time);Item("Create note here","create",CanEdit&&empty);Item("New note length…","durationDialog");Item("Restore detected result…","restoreDialog");}
            // Reanalysis, undo and redo are added in every case and depend only on their own
            // flags.
            Item("Reanalyze selection","reanalyze",CanChooseRange);Item("Set reanalysis range…","rangeDialog",CanChooseRange);Item("Undo","undo",UndoAvailable);Item("Redo","redo",RedoAvailable);
            menu.ItemsSource=items;ContextMenu=menu;menu.Open(this);e.Handled=true;return true;
        }
        // Every left-button note gesture below needs CanEdit.
        if(!CanEdit||!properties.IsLeftButtonPressed)return false;
        // The second press of a pitch drag must not open the coarse note editor.
        bool openEditor=e.ClickCount==2&&!suppressDoubleAfterDrag;suppressDoubleAfterDrag=false;
        // Bend handles take priority: they sit on top of ordinary note-edge handles.
        if(ShowBendHandles&&selected>=0&&Map?.Bends.FirstOrDefault(b=>b.NoteIndex==selected) is { } existingBend)
        {
            // The four handles, in order, are rise start, hold start, hold end and return end. The
            // middle two sit at the note pitch plus the excursion. Only the first bend recorded
            // for the selected note is tested.
            var handleTimes=new[]{existingBend.RiseStartSeconds,existingBend.HoldStartSeconds,existingBend.HoldEndSeconds,existingBend.ReturnEndSeconds};
            for(int i=0;i<4;i++){var pt=new Point(X(handleTimes[i]),Y(Map.Notes[selected].Pitch+(i is 1 or 2 ? existingBend.ExcursionSemitones : 0)));
                // A handle is grabbed within an 8 px radius. Capturing the pointer keeps move and
                // release events coming even when the pointer leaves the control.
                if(Math.Sqrt(Math.Pow(point.X-pt.X,2)+Math.Pow(point.Y-pt.Y,2))<=8){bendPhase=i;bendPreview=existingBend;editPointer=e.Pointer;e.Pointer.Capture(this);Focus();e.Handled=true;return true;}
            }
        }
        // A double-click on a note requests "delete" with a zero-length span. On empty space it
        // requests "create" at the pitch and time under the pointer.
        if(openEditor) { if (index >= 0) { SelectionModifiers = default; NoteSelected?.Invoke(index); NoteEditRequested?.Invoke("delete", index, Map!.Notes[index].Pitch, time, time); } else NoteEditRequested?.Invoke("create", -1, Math.Clamp((int)Math.Round(range.High - (point.Y - PitchContentTop + PitchOffset) / PitchPixels), 0, 127), time, Math.Min(Duration, time + NewNoteDurationSeconds)); e.Handled = true; return true; }
        // A press within 6 px of either end starts an edge drag, and the start edge wins when a
        // short note puts both ends in reach. A press elsewhere on the note with no modifier keys
        // starts a pitch drag. A modified press falls through to ordinary selection.
        if (index >= 0 && Map is { } map) { var note = map.Notes[index]; var left = Math.Abs(point.X - X(note.StartSeconds)) <= 6; var right = Math.Abs(point.X - X(note.EndSeconds)) <= 6; if (left || right) { SelectionModifiers = e.KeyModifiers; selected = index; NoteSelected?.Invoke(index); // The mouse must move before a handle becomes a resize gesture.
                    edgeNote = index; startEdge = left; edgePreviewStart = note.StartSeconds; edgePreviewEnd = note.EndSeconds; editPointer = e.Pointer;e.Pointer.Capture(this); Focus(); e.Handled = true; return true; }
                else if(e.KeyModifiers==default){SelectionModifiers=default;selected=index;NoteSelected?.Invoke(index);pitchNote=index;pitchPreview=note.Pitch;pitchGrabY=point.Y;pitchDragPixels=PitchPixels;editPointer=e.Pointer;e.Pointer.Capture(this);Focus();PitchGestureChanged?.Invoke();e.Handled=true;return true;} }
        // Declining here lets OnPointerPressed do plain selection or seeking.
        return false;
    }
    // Cursor feedback is only informative when a note gesture can be started.
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e); var point=e.GetPosition(this);var visibleTime=TimeAt(point.X);
        // Shows a horizontal-resize cursor over edges and bend handles or during an edge or bend
        // drag. Shows a vertical-resize cursor over notes or during a pitch drag. Bend hover uses
        // an 8 px box, while a press needs an 8 px circle.
        if(CanEdit&&!RangeEditingEnabled){int noteHit=Hit(point,visibleTime);bool edge=noteHit>=0&&Map is {} mapForEdges&&(Math.Abs(point.X-X(mapForEdges.Notes[noteHit].StartSeconds))<=6||Math.Abs(point.X-X(mapForEdges.Notes[noteHit].EndSeconds))<=6);bool bendHandle=ShowBendHandles&&selected>=0&&Map?.Bends.FirstOrDefault(b=>b.NoteIndex==selected) is {} selectedBend&&new[]{(selectedBend.RiseStartSeconds,0),(selectedBend.HoldStartSeconds,selectedBend.ExcursionSemitones),(selectedBend.HoldEndSeconds,selectedBend.ExcursionSemitones),(selectedBend.ReturnEndSeconds,0)}.Any(h=>Math.Abs(point.X-X(h.Item1))<=8&&Math.Abs(point.Y-Y(Map.Notes[selected].Pitch+h.Item2))<=8);Cursor=new Cursor(edgeNote>=0||bendPhase>=0||edge||bendHandle?StandardCursorType.SizeWestEast:pitchNote>=0||noteHit>=0?StandardCursorType.SizeNorthSouth:StandardCursorType.Arrow);}
        // The preview moves whole semitones, rounded away from zero, using the scale captured at
        // press. At 10 px per semitone, 25 px above the grab point gives 2.5, which rounds to 3
        // semitones up.
        if(pitchNote>=0){pitchPreview=Math.Clamp(Map!.Notes[pitchNote].Pitch+(int)Math.Round((pitchGrabY-point.Y)/pitchDragPixels,MidpointRounding.AwayFromZero),0,127);InvalidateVisual();e.Handled=true;return;}
        // The dragged edge stays at least 1 µs from the other edge, so start always precedes end.
        if(edgeNote>=0){if(startEdge)edgePreviewStart=Math.Min(visibleTime,edgePreviewEnd-.000001);else edgePreviewEnd=Math.Max(visibleTime,edgePreviewStart+.000001);InvalidateVisual();e.Handled=true;return;}
        // Each handle is clamped between its neighbours. This keeps note start ≤ rise start < hold
        // start ≤ hold end < return end ≤ note end, with 1 µs gaps where strict.
        if(bendPhase>=0&&bendPreview is {} preview&&Map is {} mapForBend){var note=mapForBend.Notes[preview.NoteIndex];bendPreview=bendPhase switch{0=>preview with{RiseStartSeconds=Math.Clamp(visibleTime,note.StartSeconds,preview.HoldStartSeconds-.000001)},1=>preview with{HoldStartSeconds=Math.Clamp(visibleTime,preview.RiseStartSeconds+.000001,preview.HoldEndSeconds)},2=>preview with{HoldEndSeconds=Math.Clamp(visibleTime,preview.HoldStartSeconds,preview.ReturnEndSeconds-.000001)},_=>preview with{ReturnEndSeconds=Math.Clamp(visibleTime,preview.HoldEndSeconds+.000001,note.EndSeconds)}};InvalidateVisual();e.Handled=true;}
    }
    // Submit the complete preview once, on release.
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A pitch drag is submitted only when released inside the plot with a changed pitch.
        // Submitting sets suppressDoubleAfterDrag so the next press is not read as a double-click.
        // PitchGestureChanged fires here as well as at the start.
        if(pitchNote>=0){int note=pitchNote,newPitch=pitchPreview;var point=e.GetPosition(this);bool released=point.X>=Left&&point.X<=Bounds.Width-PlotRight&&point.Y>=Top&&point.Y<=Bounds.Height-Bottom;pitchNote=-1;editPointer=null;e.Pointer.Capture(null);PitchGestureChanged?.Invoke();if(released&&newPitch!=Map!.Notes[note].Pitch){suppressDoubleAfterDrag=true;NoteEditRequested?.Invoke("pitchDrag",note,newPitch,Map.Notes[note].StartSeconds,Map.Notes[note].EndSeconds);}e.Handled=true;}
        else if(edgeNote>=0){int note=edgeNote;edgeNote=-1;editPointer=null;e.Pointer.Capture(null);var original=Map!.Notes[note];if(edgePreviewStart!=original.StartSeconds||edgePreviewEnd!=original.EndSeconds){suppressDoubleAfterDrag=true;NoteEditRequested?.Invoke("bounds",note,original.Pitch,edgePreviewStart,edgePreviewEnd);}e.Handled=true;}
        else if(bendPhase>=0&&bendPreview is {} bend){int note=bend.NoteIndex;bendPhase=-1;bendPreview=null;editPointer=null;e.Pointer.Capture(null);BendEditRequested?.Invoke(note,bend);e.Handled=true;}
        // Redraws to drop any preview once the stored map is used again.
        InvalidateVisual();
    }
    // Capture loss means the panel cannot finish the gesture, so roll the preview back.
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Only an active note gesture needs rolling back; other capture loss is left to the base
        // lane.
        if(edgeNote>=0||bendPhase>=0||pitchNote>=0)CancelGesture();
    }
    public override void CancelGesture()
    { bool wasPitch=pitchNote>=0;pitchNote=-1;base.CancelGesture();suppressDoubleAfterDrag|=edgeNote>=0||bendPhase>=0||wasPitch;edgeNote=bendPhase=-1;bendPreview=null;var pointer=editPointer;editPointer=null;pointer?.Capture(null);InvalidateVisual();if(wasPitch)PitchGestureChanged?.Invoke();}
    /// <summary>
    /// Bends overlapping the viewport are drawn, with the previewed bend replacing its stored copy.
    /// Manual or previewed bends become a dashed four-point outline, gold while previewed and cyan
    /// otherwise. Other bends are a dot at the marker time and peak pitch, and editable handles are
    /// added for the selected note.
    /// </summary>
    void DrawBends(DrawingContext dc){var map=Map;if(map==null)return;
        foreach(var draft in map.Bends.Where(b=>b.ReturnEndSeconds>=Viewport.Start&&b.RiseStartSeconds<=Viewport.End)){
            var b=bendPreview?.NoteIndex==draft.NoteIndex?bendPreview:draft;var basePitch=map.Notes[b.NoteIndex].Pitch;
            if(b.IsManual||bendPreview?.NoteIndex==draft.NoteIndex){
                var points=new[]{new Point(X(b.RiseStartSeconds),Y(basePitch)),new Point(X(b.HoldStartSeconds),Y(basePitch+b.ExcursionSemitones)),new Point(X(b.HoldEndSeconds),Y(basePitch+b.ExcursionSemitones)),new Point(X(b.ReturnEndSeconds),Y(basePitch))};
                var pen=new Pen(bendPreview==null?Brushes.Cyan:Brushes.Gold,2,DashStyle.Dash);for(int i=1;i<points.Length;i++)dc.DrawLine(pen,points[i-1],points[i]);
            } else dc.DrawEllipse(Brushes.Plum,null,new Point(X(b.MarkerTimeSeconds),Y(basePitch+b.ExcursionSemitones)),5,5);
            if(CanEdit&&ShowBendHandles&&b.NoteIndex==selected)foreach(var pt in new[]{new Point(X(b.RiseStartSeconds),Y(basePitch)),new Point(X(b.HoldStartSeconds),Y(basePitch+b.ExcursionSemitones)),new Point(X(b.HoldEndSeconds),Y(basePitch+b.ExcursionSemitones)),new Point(X(b.ReturnEndSeconds),Y(basePitch))})dc.DrawEllipse(Brushes.Gold,null,pt,4,4);
        }}
}
