/*
 * Gives timeline rows a shared time axis, cached drawing and range editing. X maps seconds to
 * pixels with a 52-pixel left gutter and 20 pixels spare on the right. Subclass content is drawn
 * once into a frozen DrawingGroup and reused until the cache key changes. Range overlays are
 * redrawn on every render, and the playback line is a child visual that is only moved. A
 * reanalysis drag starts on the preview mouse-down and raises ReanalysisResizePreview as the mouse
 * moves. It commits on release, or cancels when capture is lost or the size changes.
 */
using CyroLix.Engine;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace CyroLix.App;
/// <summary>Common drawing and time coordinates for aligned waveform/note/control rows.</summary>
public abstract class TimelineView : FrameworkElement {
 /// <summary>
 /// These fields hold the drag state. resizeStart picks the start or end edge, and
 /// drawingReanalysis marks a new range rather than an edge drag. The origin values are snapshots
 /// taken when the drag begins.
 /// </summary>
 private bool resizeStart;private bool drawingReanalysis;private double resizeOriginX;private double resizeOriginStart,resizeOriginEnd;private double resizePreviewStart,resizePreviewEnd;
 public NoteMap? Map { get; set; }
 public MusicalGrid? Grid { get; set; }
 public double Duration { get; set; }
 public double? RangeStartSeconds { get; set; }
 public double? RangeEndSeconds { get; set; }
 public double? ReanalysisStartSeconds { get; set; }
 public double? ReanalysisEndSeconds { get; set; }
 public double? ReanalysisPreviewStart { get; set; }
 public double? ReanalysisPreviewEnd { get; set; }
 public bool ReanalysisResizeEnabled { get; set; }
 public bool IsReanalysisDragging { get; private set; }
 public event Action<double,double>? ReanalysisResizePreview;
 public event Action<double,double>? ReanalysisResizeCommitted;
 public event Action? ReanalysisResizeCancelled;
 protected double Span => Math.Max(1,ActualWidth-72);
 /// <summary>
 /// Max(.001) keeps a zero Duration from dividing by zero. With Duration 10 and width 1072, Span is
 /// 1000 and X(5) = 552.
 /// </summary>
 protected double X(double time)=>52+time/Math.Max(.001,Duration)*Span;
 protected virtual object? SourceKey => null;
 /// <summary>
 /// This is the cache key for the frozen scene. A change in any part of it, including a subclass's
 /// SourceKey, rebuilds the scene on the next render.
 /// </summary>
 private (NoteMap? map,Size size,int selected,double duration,double dpi,object? source,MusicalGrid? grid) key;
 private DrawingGroup? scene;
 public int SelectedIndex { get; set; } = -1;
 private double cursorSeconds;
 private readonly DrawingVisual cursor=new();
 protected TimelineView() { AddVisualChild(cursor); Focusable=true; }
 protected override int VisualChildrenCount=>1;
 protected override Visual GetVisualChild(int index)=>index==0 ? cursor : throw new ArgumentOutOfRangeException(nameof(index));
 /// <summary>Move the shared playback line without invalidating the expensive scene.</summary>
 public double CursorSeconds { get=>cursorSeconds; set {cursorSeconds=value;cursor.Offset=new Vector(X(value),0);} }
 protected override void OnRender(DrawingContext dc)
 { base.OnRender(dc); var currentKey=(Map,RenderSize,SelectedIndex,Duration,VisualTreeHelper.GetDpi(this).PixelsPerDip,SourceKey,Grid); if(scene is null||key!=currentKey){scene=new DrawingGroup();using(var sc=scene.Open())DrawContent(sc);scene.Freeze();key=currentKey;} dc.DrawDrawing(scene);
  // During a drag the preview values take precedence over the stored range. The gold handles mark
  // draggable edges and are shown only when resizing is enabled.
  if((ReanalysisPreviewStart ?? ReanalysisStartSeconds) is { } reanalysisStart&&(ReanalysisPreviewEnd ?? ReanalysisEndSeconds) is { } reanalysisEnd&&reanalysisStart<reanalysisEnd){var pen=new Pen(Brushes.Gold,1.5){DashStyle=DashStyles.Dash};dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(18,255,215,0)),pen,new Rect(X(reanalysisStart),CursorTop,Math.Max(1,X(reanalysisEnd)-X(reanalysisStart)),Math.Max(1,CursorBottom-CursorTop)));if(ReanalysisResizeEnabled)foreach(var time in new[]{reanalysisStart,reanalysisEnd})dc.DrawRectangle(Brushes.Gold,null,new Rect(X(time)-2,CursorTop+6,4,Math.Min(18,Math.Max(1,CursorBottom-CursorTop-6))));}
  // The cursor line is drawn at x=0 inside its own visual and placed by Offset. Offset is
  // reapplied here because X changes with the width and with Duration.
  if(RangeStartSeconds is { } a&&RangeEndSeconds is { } b&&a<b){var pen=new Pen(Brushes.DodgerBlue,1.5);dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(22,50,140,255)),null,new Rect(X(a),CursorTop,Math.Max(1,X(b)-X(a)),Math.Max(1,CursorBottom-CursorTop)));dc.DrawLine(pen,new Point(X(a),CursorTop),new Point(X(a),CursorBottom));dc.DrawLine(pen,new Point(X(b),CursorTop),new Point(X(b),CursorBottom));} using(var dc2=cursor.RenderOpen()){if(Duration>0)dc2.DrawLine(new Pen(Brushes.OrangeRed,2),new Point(0,CursorTop),new Point(0,CursorBottom));} cursor.Offset=new Vector(X(cursorSeconds),0); }
 protected abstract double CursorTop { get; }
 protected abstract double CursorBottom { get; }
 /// <summary>
 /// DrawContent runs only on a cache-key change and its output is frozen, so it must depend only on
 /// values in that key.
 /// </summary>
 protected abstract void DrawContent(DrawingContext dc);
 /// <summary>Hit-test one expected boundary so range editing does not steal a trim drag from its edge.</summary>
 public bool? HitReanalysisEdge(Point point)
 { if(!ReanalysisResizeEnabled||Duration<=0||ReanalysisStartSeconds is not { } start||ReanalysisEndSeconds is not { } end||end-start<=.000001||point.Y<CursorTop||point.Y>CursorBottom) return null;
  // Returns true for the start edge, false for the end edge, and null when neither is within 7
  // pixels. Equal distances pick the start.
  double ds=Math.Abs(point.X-X(start)),de=Math.Abs(point.X-X(end));return Math.Min(ds,de)<=7?ds<=de:null; }
 public bool BeginReanalysisResize(Point point){var edge=HitReanalysisEdge(point);if(edge is not {} start)return false;drawingReanalysis=false;IsReanalysisDragging=true;resizeStart=start;resizeOriginX=point.X;resizePreviewStart=resizeOriginStart=ReanalysisStartSeconds!.Value;resizePreviewEnd=resizeOriginEnd=ReanalysisEndSeconds!.Value;Cursor=Cursors.SizeWE;ReanalysisResizePreview?.Invoke(resizePreviewStart,resizePreviewEnd);return true;}
 /// <summary>
 /// Starts a new zero-width range at the clicked time. The origin range falls back to the whole
 /// duration when none is stored, and it is used by the change test in FinishReanalysisResize.
 /// </summary>
 public bool BeginReanalysisDraw(Point point){if(!ReanalysisResizeEnabled||Duration<=.000001||point.X<X(0)||point.X>X(Duration)||point.Y<CursorTop||point.Y>CursorBottom)return false;drawingReanalysis=true;IsReanalysisDragging=true;resizeOriginX=point.X;resizeOriginStart=ReanalysisStartSeconds??0;resizeOriginEnd=ReanalysisEndSeconds??Duration;resizePreviewStart=resizePreviewEnd=Math.Clamp((point.X-52)/Span*Duration,0,Duration);Cursor=Cursors.Cross;return true;}
 /// <summary>A non-playing gesture that resizes or creates the selected source audio range.</summary>
 public void UpdateReanalysisResize(Point point){if(!IsReanalysisDragging)return;if(!ReanalysisResizeEnabled){FinishReanalysisResize(false);return;}if(drawingReanalysis){double origin=Math.Clamp((resizeOriginX-52)/Span*Duration,0,Duration),current=Math.Clamp((point.X-52)/Span*Duration,0,Duration);resizePreviewStart=Math.Min(origin,current);resizePreviewEnd=Math.Max(origin,current);if(resizePreviewEnd-resizePreviewStart>.000001)ReanalysisResizePreview?.Invoke(resizePreviewStart,resizePreviewEnd);return;}
 // Converts the pixel delta to seconds; 50 pixels with Span 1000 and Duration 10 is 0.5 s. The
 // result is clamped to the timeline and kept at least a microsecond from the opposite edge.
 double delta=(point.X-resizeOriginX)/Span*Duration;if(resizeStart)resizePreviewStart=Math.Clamp(resizeOriginStart+delta,0,resizeOriginEnd-.000001);else resizePreviewEnd=Math.Clamp(resizeOriginEnd+delta,resizeOriginStart+.000001,Duration);ReanalysisResizePreview?.Invoke(resizePreviewStart,resizePreviewEnd);}
 /// <summary>
 /// Commits only a non-empty range that differs from the origin. Anything else, including a drawn
 /// range equal to the origin, raises ReanalysisResizeCancelled.
 /// </summary>
 public void FinishReanalysisResize(bool commit){if(!IsReanalysisDragging)return;IsReanalysisDragging=false;Cursor=Cursors.Arrow;if(IsMouseCaptured)ReleaseMouseCapture();if(commit&&resizePreviewEnd-resizePreviewStart>.000001&&(resizePreviewStart!=resizeOriginStart||resizePreviewEnd!=resizeOriginEnd))ReanalysisResizeCommitted?.Invoke(resizePreviewStart,resizePreviewEnd);else ReanalysisResizeCancelled?.Invoke();}
 /// <summary>
 /// The press is handled in the preview phase, so a row's own click handling sees it as handled. If
 /// mouse capture fails, the drag is cancelled at once.
 /// </summary>
 protected override void OnPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e){base.OnPreviewMouseLeftButtonDown(e);if(BeginReanalysisResize(e.GetPosition(this))||BeginReanalysisDraw(e.GetPosition(this))){e.Handled=true;Focus();if(!CaptureMouse())FinishReanalysisResize(false);}}
 protected override void OnPreviewMouseMove(System.Windows.Input.MouseEventArgs e){base.OnPreviewMouseMove(e);if(IsReanalysisDragging){UpdateReanalysisResize(e.GetPosition(this));e.Handled=true;}else if(HitReanalysisEdge(e.GetPosition(this))!=null){Cursor=Cursors.SizeWE;e.Handled=true;}else Cursor=Cursors.Arrow;}
 protected override void OnPreviewMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e){base.OnPreviewMouseLeftButtonUp(e);if(IsReanalysisDragging){FinishReanalysisResize(true);e.Handled=true;}}
 /// <summary>
 /// A loss of capture or a size change cancels the drag, because the pixel origin would no longer
 /// map to the same times.
 /// </summary>
 protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e){base.OnLostMouseCapture(e);if(IsReanalysisDragging)FinishReanalysisResize(false);} protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo){if(IsReanalysisDragging)FinishReanalysisResize(false);base.OnRenderSizeChanged(sizeInfo);}
 /// <summary>
 /// Grid.Lines receives pixels per second. Bar lines are drawn lighter and thicker than the other
 /// lines.
 /// </summary>
 protected void DrawGrid(DrawingContext dc,bool labels) { if(Grid is null||Duration<=0) return; foreach(var line in Grid.Lines(Duration,Span/Duration)){var color=new SolidColorBrush(line.Bar?Color.FromRgb(100,130,160):Color.FromRgb(48,66,87)); dc.DrawLine(new Pen(color,line.Bar?1.2:.6),new Point(X(line.TimeSeconds),CursorTop),new Point(X(line.TimeSeconds),CursorBottom)); if(labels&&line.Label is not null)dc.DrawText(new FormattedText(line.Label,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),10,Brushes.LightSteelBlue,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(X(line.TimeSeconds)+3,0));}} }
