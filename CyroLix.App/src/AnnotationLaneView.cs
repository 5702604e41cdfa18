using CyroLix.Engine;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace CyroLix.App;
/// <summary>
/// Same-time annotation row. Double-clicking a gap asks to create, a click selects, a double-click
/// on an item asks to edit it, and dragging an item or its edge moves or resizes it.
/// </summary>
public sealed class AnnotationLaneView : TimelineView {
 public TimeAnnotation[] Items { get; set; } = Array.Empty<TimeAnnotation>();
 public bool CanEdit { get; set; }
 private string? selectedId;
 public string? SelectedId { get=>selectedId; set {selectedId=value;InvalidateVisual();} }
 public bool IsDragging => dragIndex>=0;
 public event Action<double>? CreateRequested;
 public event Action<string>? SelectionRequested, EditRequested;
 public event Action<TimeAnnotation[]>? ChangeRequested;
 private int dragIndex=-1; private bool? dragStartEdge; private double dragOrigin; private TimeAnnotation[]? preview;
 protected override object? SourceKey => (Items,SelectedId,preview);
 protected override double CursorTop=>0;
 protected override double CursorBottom=>ActualHeight;
 private double Time(double x)=>Math.Clamp((x-52)/Span*Duration,0,Duration);
 /// <summary>The first item within 4 px of the pointer, or -1.</summary>
 private int Hit(double x)=>Array.FindIndex(Items,a=>x>=X(a.StartSeconds)-4&&x<=X(a.EndSeconds)+4);
 /// <summary>True for the start edge and false for the end edge, within 5 px; a tie goes to the start.</summary>
 private bool? Edge(int index,double x){double ds=Math.Abs(x-X(Items[index].StartSeconds)),de=Math.Abs(x-X(Items[index].EndSeconds));return Math.Min(ds,de)<=5?ds<=de:null;}
 protected override void DrawContent(DrawingContext dc) {
  dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(17,27,41)),null,new Rect(RenderSize)); if(Duration<=0) return; DrawGrid(dc,false); double t=3,b=Math.Max(t+1,ActualHeight-3);
  // A drag preview replaces the stored items until it is released.
  foreach(var a in preview??Items)
   { bool selected=a.Id==SelectedId; var color=selected?Colors.White:Color.FromRgb(214,170,90); double x=X(a.StartSeconds),w=Math.Max(1,X(a.EndSeconds)-x); dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(selected?(byte)60:(byte)30,color.R,color.G,color.B)),new Pen(new SolidColorBrush(color),selected?2:1),new Rect(x,t,w,b-t)); if(w>16)dc.DrawText(new FormattedText(a.Title,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,new SolidColorBrush(color),VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=w-6,MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis},new Point(x+3,(t+b)/2-8)); }
 }
 protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); if(e.Handled||IsReanalysisDragging||Duration<=0) return; var p=e.GetPosition(this); int index=Hit(p.X);
  if(e.ClickCount==2){if(index>=0)EditRequested?.Invoke(Items[index].Id);else if(CanEdit)CreateRequested?.Invoke(Time(p.X));e.Handled=true;return;}
  if(index<0) return; SelectionRequested?.Invoke(Items[index].Id); e.Handled=true;
  // An edge press resizes and any other press moves; either previews until release.
  if(!CanEdit) return; dragIndex=index; dragStartEdge=Edge(index,p.X); dragOrigin=Time(p.X); Focus(); if(!CaptureMouse())Finish(); }
 protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); var p=e.GetPosition(this);
  // A step the editor rejects keeps the last valid preview.
  if(dragIndex>=0){try{preview=dragStartEdge is {} start?AnnotationEditor.Resize(Items,dragIndex,start,Time(p.X),Duration):AnnotationEditor.Move(Items,dragIndex,Time(p.X)-dragOrigin,Duration);}catch(InvalidDataException){}InvalidateVisual();}
  if(dragIndex>=0?dragStartEdge!=null:CanEdit&&!IsReanalysisDragging&&Hit(p.X) is var i&&i>=0&&Edge(i,p.X)!=null)Cursor=Cursors.SizeWE; }
 /// <summary>Only a preview that differs from the stored items is reported.</summary>
 protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); if(dragIndex<0) return; var changed=preview; Finish(); if(changed is not null&&!changed.SequenceEqual(Items))ChangeRequested?.Invoke(changed); e.Handled=true; }
 protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); if(dragIndex>=0)Finish(); }
 private void Finish() { dragIndex=-1; preview=null; if(IsMouseCaptured)ReleaseMouseCapture(); InvalidateVisual(); }
}
