using CyroLix.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace CyroLix.App;
/// <summary>
/// Same-time piano roll: notes, the measured pitch line, bends, uncertain regions and the ghost of
/// another layer. Pitch labels and the time header are drawn by TimelineRulers over its margins.
/// </summary>
public sealed class NoteMapView : TimelineView {
 public NoteMap? GhostMap { get; set; }
 public PitchFrame[]? MeasuredPitchCurve { get; set; }
 public int[] ConfirmedIndexes { get; set; } = Array.Empty<int>();
 public int[] SelectedIndexes { get; set; } = Array.Empty<int>();
 public bool ShowPitchLines { get; set; } = true;
 public bool ShowUncertainRegions { get; set; } = true;
 public bool BendEditingEnabled { get; set; }
 public bool ResizeNotesEnabled { get; set; }
 /// <summary>The bend whose gold phase handles are shown and dragged; it replaces the stored bend of its note.</summary>
 public ProbableBend? DraftBend { get; set; }
 public bool IsBendDragging => bendPhase>=0;
 public bool IsBoundaryDragging => edgeNote>=0;
 public event Action<int>? NoteSelected; public event Action<double>? SeekRequested;
 /// <summary>Double-click on empty space: pitch and start time. Double-click on a note: its index.</summary>
 public event Action<int,double>? CreateRequested; public event Action<int>? DeleteRequested;
 /// <summary>An edge drag released with changed bounds: note, start, end.</summary>
 public event Action<int,double,double>? BoundaryResizeRequested;
 /// <summary>Raised on every move of a phase handle, and on release.</summary>
 public event Action<ProbableBend>? BendDraftChanged, BendChangeCommitted;
 /// <summary>Top and bottom margins; the 36 px time header of TimelineRulers covers the top one.</summary>
 private const double Top=41,Bottom=24;
 private NoteMap? rangeMap; private (double Low,double High) range=(45,81);
 /// <summary>
 /// Notes, voiced pitch frames and bend peaks of Map, padded 4 semitones below and 7 above;
 /// non-finite and out-of-range values are dropped. Notes 60..72 give 56..79, no values 45..81.
 /// </summary>
 private (double Low,double High) Range { get { if(!ReferenceEquals(rangeMap,Map)){rangeMap=Map;var values=(Map?.Notes.Select(n=>(double)n.Pitch)??[]).Concat(Map?.PitchCurve.Where(f=>f.Voiced&&f.FrequencyHz>0).Select(f=>69+12*Math.Log2(f.FrequencyHz!.Value/440.0))??[]).Concat(Map?.Bends.Where(b=>b.NoteIndex>=0&&b.NoteIndex<Map.Notes.Length).Select(b=>Map.Notes[b.NoteIndex].Pitch+b.ExcursionSemitones)??[]).Where(p=>double.IsFinite(p)&&p>=0&&p<=127).ToArray();range=values.Length==0?(45,81):(Math.Max(0,values.Min()-4),Math.Min(127,values.Max()+7));} return range; } }
 /// <summary>Semitones shown; the window sizes the view to PitchSpan × zoom + 65 in manual pitch zoom.</summary>
 public double PitchSpan => Math.Max(1,Range.High-Range.Low);
 private double PitchPixels => Math.Max(1,(ActualHeight-Top-Bottom)/PitchSpan);
 /// <summary>Higher pitches are drawn higher; Range.High sits at the top margin.</summary>
 public double PitchY(double pitch)=>Top+(Range.High-pitch)*PitchPixels;
 /// <summary>Notes are 65% of a semitone tall, clamped to 3..25 px.</summary>
 public double NoteHeight(int pitch)=>Math.Clamp(Math.Abs(PitchY(pitch)-PitchY(pitch+1))*.65,3,25);
 /// <summary>Every k-th semitone with k = ceil(14 / px per semitone), keeping labels about 14 px apart.</summary>
 public IEnumerable<double> AxisPitches { get { int k=Math.Max(1,(int)Math.Ceiling(14/PitchPixels)); for(var p=(int)Math.Ceiling(Range.Low);p<=Range.High;p++) if(p%k==0) yield return p; } }
 /// <summary>
 /// The start time under the point and the end of the free gap it lies in (the next note start or
 /// the end of the audio); null outside the plot.
 /// </summary>
 public (double Start,double End)? CreationLocation(Point point) { if(Duration<=0||!InPlot(point)) return null; double time=Time(point.X); return (time,Map?.Notes.Where(n=>n.StartSeconds>time).Select(n=>n.StartSeconds).DefaultIfEmpty(Duration).Min()??Duration); }
 private int edgeNote=-1,bendPhase=-1; private bool startEdge,suppressDouble; private double edgePreviewStart,edgePreviewEnd; private ProbableBend? bendOrigin; private (int Index,int Pitch,double Time)? press;
 protected override object? SourceKey => (GhostMap,MeasuredPitchCurve,ConfirmedIndexes,SelectedIndexes,ShowPitchLines,ShowUncertainRegions,(DraftBend,BendEditingEnabled,edgeNote,edgePreviewStart,edgePreviewEnd));
 protected override double CursorTop=>Top;
 protected override double CursorBottom=>Math.Max(Top+1,ActualHeight-Bottom);
 private double Time(double x)=>Math.Clamp((x-52)/Span*Duration,0,Duration);
 private bool InPlot(Point p)=>p.X>=52&&p.X<=ActualWidth-20&&p.Y>=Top&&p.Y<=ActualHeight-Bottom;
 private int PitchAt(double y)=>Math.Clamp((int)Math.Round(Range.High-(y-Top)/PitchPixels),0,127);
 /// <summary>6 px of horizontal slack lets edge handles just outside a note be grabbed. The first note in array order wins.</summary>
 private int Hit(Point p)=>Map==null?-1:Array.FindIndex(Map.Notes,n=>p.X>=X(n.StartSeconds)-6&&p.X<=X(n.EndSeconds)+6&&Math.Abs(p.Y-PitchY(n.Pitch))<=Math.Max(8,PitchPixels/2));
 /// <summary>True for the start edge and false for the end edge, within 6 px; the start wins on a narrow note.</summary>
 private bool? Edge(int index,double x)=>Math.Abs(x-X(Map!.Notes[index].StartSeconds))<=6?true:Math.Abs(x-X(Map.Notes[index].EndSeconds))<=6?false:null;
 /// <summary>Rise start, hold start, hold end and return end; the hold points sit at the excursion pitch.</summary>
 private Point[] BendPoints(ProbableBend b){double p=Map!.Notes[b.NoteIndex].Pitch;return [new(X(b.RiseStartSeconds),PitchY(p)),new(X(b.HoldStartSeconds),PitchY(p+b.ExcursionSemitones)),new(X(b.HoldEndSeconds),PitchY(p+b.ExcursionSemitones)),new(X(b.ReturnEndSeconds),PitchY(p))];}
 private int BendHandle(Point point)=>BendEditingEnabled&&DraftBend is {} draft&&Map is {} map&&draft.NoteIndex>=0&&draft.NoteIndex<map.Notes.Length?Array.FindIndex(BendPoints(draft),h=>(h-point).Length<=8):-1;
 private static Color Rgb(int rgb)=>Color.FromRgb((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb);
 private void Text(DrawingContext dc,string text,Point at,Brush color,double size)=>dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color,VisualTreeHelper.GetDpi(this).PixelsPerDip),at);
 protected override void DrawContent(DrawingContext dc) {
  dc.DrawRectangle(new SolidColorBrush(Rgb(0x111B29)),null,new Rect(RenderSize)); if(Duration<=0){Text(dc,"Open a WAV to begin.",new Point(52,Top),Brushes.LightSlateGray,16);return;}
  double right=Math.Max(52,ActualWidth-20),top=Top,bottom=CursorBottom; dc.PushClip(new RectangleGeometry(new Rect(0,top,ActualWidth,bottom-top)));
  // Each lane spans p ± 0.5 in alternating shades; pitch lines mark the lane borders.
  var lane=new Pen(new SolidColorBrush(Rgb(0x2A3A4E)),1); for(var p=(int)Math.Ceiling(Range.Low);p<=Range.High;p++){double y1=PitchY(p+.5),y0=PitchY(p-.5);dc.DrawRectangle(new SolidColorBrush(Rgb(p%2==0?0x131F2E:0x0F1926)),null,new Rect(52,y1,right-52,Math.Max(1,y0-y1)));if(ShowPitchLines)dc.DrawLine(lane,new Point(52,y1),new Point(right,y1));}
  DrawGrid(dc,false);
  // Skipped when it equals Map (the same notes), so notes are not drawn twice.
  if(GhostMap is {} ghost&&!Equals(ghost,Map))foreach(var n in ghost.Notes){double gx=X(n.StartSeconds);dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30,180,195,220)),new Pen(new SolidColorBrush(Color.FromArgb(80,180,195,220)),1),new Rect(gx,PitchY(n.Pitch)-4,Math.Max(1,X(n.EndSeconds)-gx),8));}
  if(Map is not {} map){dc.Pop();return;}
  if(ShowUncertainRegions)foreach(var d in map.Diagnostics){double dx=X(d.StartSeconds);dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(35,235,120,120)),null,new Rect(dx,top,Math.Max(1,X(d.EndSeconds)-dx),bottom-top));}
  // Uncertain notes not yet confirmed are orange, selected notes are outlined white. An edge drag
  // previews its bounds; the 3 px minimum keeps short notes visible.
  for(int i=0;i<map.Notes.Length;i++){
   var n=i==edgeNote?map.Notes[i] with {StartSeconds=edgePreviewStart,EndSeconds=edgePreviewEnd}:map.Notes[i]; bool uncertain=n.Uncertain&&!ConfirmedIndexes.Contains(i),selected=i==SelectedIndex||SelectedIndexes.Contains(i);
   double h=NoteHeight(n.Pitch),x=X(n.StartSeconds); var rect=new Rect(x,PitchY(n.Pitch)-h/2,Math.Max(3,X(n.EndSeconds)-x),h);
   dc.DrawRoundedRectangle(new SolidColorBrush(Rgb(uncertain?0x59311C:0x184250)),new Pen(selected?Brushes.White:new SolidColorBrush(Rgb(uncertain?0xE09B64:0x45ADB8)),selected?2:1),rect,2,2);
   if(rect.Width>28)Text(dc,n.Name,new Point(rect.X+3,rect.Y-13),Brushes.White,10);}
  // The line breaks at unvoiced frames, at non-finite pitches and between frames more than 50 ms apart.
  var pitchLine=new Pen(new SolidColorBrush(Rgb(0xBEFF3C)),1.5); Point? previous=null; double previousTime=-1;
  foreach(var f in MeasuredPitchCurve??map.PitchCurve){if(!f.Voiced||f.FrequencyHz is not > 0){previous=null;continue;}var pitch=69+12*Math.Log2(f.FrequencyHz.Value/440);if(!double.IsFinite(pitch)){previous=null;continue;}var point=new Point(X(f.TimeSeconds),PitchY(pitch));if(previous is {} last&&f.TimeSeconds-previousTime<=.05)dc.DrawLine(pitchLine,last,point);previous=point;previousTime=f.TimeSeconds;}
  // Manual bends and the draft show their four-point outline, others a dot at the marker. The
  // draft is gold and carries the phase handles while bend editing is on.
  foreach(var stored in map.Bends.Where(b=>DraftBend?.NoteIndex!=b.NoteIndex).Append(DraftBend)){if(stored is not {} b||b.NoteIndex<0||b.NoteIndex>=map.Notes.Length)continue;bool draft=ReferenceEquals(b,DraftBend);
   if(b.IsManual||draft){var points=BendPoints(b);var pen=new Pen(draft?Brushes.Gold:Brushes.Cyan,2){DashStyle=DashStyles.Dash};for(int i=1;i<points.Length;i++)dc.DrawLine(pen,points[i-1],points[i]);if(draft&&BendEditingEnabled)foreach(var h in points)dc.DrawEllipse(Brushes.Gold,null,h,4,4);}
   else dc.DrawEllipse(Brushes.Plum,null,new Point(X(b.MarkerTimeSeconds),PitchY(map.Notes[b.NoteIndex].Pitch+b.ExcursionSemitones)),5,5);}
  dc.Pop();
 }
 /// <summary>
 /// Draft bend handles come first, then a double-click (delete on a note, create elsewhere), then
 /// a note press (select, and an edge press starts a resize), and a press on empty space seeks.
 /// The press after a released drag is never taken as a double-click.
 /// </summary>
 protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); var p=e.GetPosition(this); if(e.Handled||IsReanalysisDragging||Duration<=0||!InPlot(p)){press=null;return;} bool twice=e.ClickCount==2&&!suppressDouble; suppressDouble=false; e.Handled=true; Focus();
  if(BendHandle(p) is var handle&&handle>=0){bendPhase=handle;bendOrigin=DraftBend;if(!CaptureMouse())FinishBendDrag(false);return;}
  int index=Hit(p);
  // A double-click acts on what its first press hit, as that press may have scrolled the map.
  if(twice){var (hit,pitch,time)=press??(index,PitchAt(p.Y),Time(p.X));if(hit>=0)DeleteRequested?.Invoke(hit);else CreateRequested?.Invoke(pitch,time);return;}
  press=(index,PitchAt(p.Y),Time(p.X));
  if(index<0){SeekRequested?.Invoke(Time(p.X));return;}
  // The drag state is set before selecting so the window sees IsBoundaryDragging while it reacts.
  if(ResizeNotesEnabled&&Edge(index,p.X) is {} start){edgeNote=index;startEdge=start;edgePreviewStart=Map!.Notes[index].StartSeconds;edgePreviewEnd=Map.Notes[index].EndSeconds;if(!CaptureMouse())edgeNote=-1;}
  NoteSelected?.Invoke(index); }
 /// <summary>
 /// An edge keeps at least 1 µs of length. Bend handles are clamped between their neighbours and
 /// the note bounds, so RiseStart &lt; HoldStart ≤ HoldEnd &lt; ReturnEnd holds after every move.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); var p=e.GetPosition(this); double time=Time(p.X);
  if(edgeNote>=0){if(startEdge)edgePreviewStart=Math.Min(time,edgePreviewEnd-.000001);else edgePreviewEnd=Math.Max(time,edgePreviewStart+.000001);InvalidateVisual();}
  else if(bendPhase>=0&&DraftBend is {} b&&Map is {} map){var n=map.Notes[b.NoteIndex];DraftBend=bendPhase switch{0=>b with{RiseStartSeconds=Math.Clamp(time,n.StartSeconds,b.HoldStartSeconds-.000001)},1=>b with{HoldStartSeconds=Math.Clamp(time,b.RiseStartSeconds+.000001,b.HoldEndSeconds)},2=>b with{HoldEndSeconds=Math.Clamp(time,b.HoldStartSeconds,b.ReturnEndSeconds-.000001)},_=>b with{ReturnEndSeconds=Math.Clamp(time,b.HoldEndSeconds+.000001,n.EndSeconds)}};BendDraftChanged?.Invoke(DraftBend);InvalidateVisual();}
  if(edgeNote>=0||bendPhase>=0||!IsReanalysisDragging&&HitReanalysisEdge(p)==null&&(BendHandle(p)>=0||ResizeNotesEnabled&&Hit(p) is var i&&i>=0&&Edge(i,p.X)!=null))Cursor=Cursors.SizeWE; }
 /// <summary>An edge is reported only if it moved; a bend release always commits.</summary>
 protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e);
  if(edgeNote>=0){int index=edgeNote;edgeNote=-1;ReleaseMouseCapture();var n=Map!.Notes[index];if(edgePreviewStart!=n.StartSeconds||edgePreviewEnd!=n.EndSeconds){suppressDouble=true;BoundaryResizeRequested?.Invoke(index,edgePreviewStart,edgePreviewEnd);}InvalidateVisual();e.Handled=true;}
  else if(bendPhase>=0){FinishBendDrag(true);e.Handled=true;} }
 /// <summary>Losing capture drops an edge drag and rolls a bend drag back.</summary>
 protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); if(edgeNote>=0){edgeNote=-1;InvalidateVisual();} FinishBendDrag(false); }
 /// <summary>
 /// Ends a bend drag: a commit reports the draft, otherwise the draft returns to where the drag
 /// began. Does nothing when no bend drag is running.
 /// </summary>
 public void FinishBendDrag(bool commit) { if(bendPhase<0) return; bendPhase=-1; if(IsMouseCaptured)ReleaseMouseCapture(); if(commit&&DraftBend is {} bend){suppressDouble=true;BendChangeCommitted?.Invoke(bend);} else if(bendOrigin is {} origin){DraftBend=origin;BendDraftChanged?.Invoke(origin);} bendOrigin=null; InvalidateVisual(); }
}
