/*
 * Draws the waveform row: a min/max envelope of Samples, the note intervals of Map as bracketed
 * bands with names, and the source audio path. Samples are reduced to at most 16,384 min/max bins,
 * cached by array reference. The envelope geometry is cached by samples reference and render size,
 * and both caches sit inside the base class's frozen scene. A click outside a range drag selects
 * the note under it or requests a seek.
 */
using CyroLix.Engine;
using System;
using System.Windows;
using System.Windows.Media;
namespace CyroLix.App;
/// <summary>Same-time waveform row with note interval overlays and the shared selection.</summary>
public sealed class WaveformView : TimelineView {
 public float[] Samples { get; set; } = Array.Empty<float>();
 private float[] lows = Array.Empty<float>(), highs = Array.Empty<float>();
 public int[] ConfirmedIndexes { get; set; } = Array.Empty<int>();
 public event Action<int>? NoteSelected; public event Action<double>? SeekRequested;
 private StreamGeometry? envelope;
 private float[]? renderedSamples;
 private Size renderedSize;
 private float[]? binnedSamples;
 private string? originalAudioPath;
 /// <summary>Full source WAV path, shown as a label and tooltip.</summary>
 public string? OriginalAudioPath { get=>originalAudioPath;set {if(originalAudioPath==value)return;originalAudioPath=value;ToolTip=string.IsNullOrWhiteSpace(value)?null:"Original WAV: "+value;InvalidateVisual();} }
 /// <summary>
 /// Array and string references join the base cache key. Assigning a new array rebuilds the scene,
 /// while changing an array in place does not.
 /// </summary>
 protected override object? SourceKey => (Samples,ConfirmedIndexes,OriginalAudioPath);
 protected override double CursorTop=>24;
 /// <summary>
 /// Keeps the band at least 10 pixels tall on short rows.
 /// </summary>
 protected override double CursorBottom=>Math.Max(34,ActualHeight-24);
 protected override void DrawContent(DrawingContext dc) {
  dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(17,27,41)),null,new Rect(RenderSize)); const double t=24; double b=Math.Max(t+10,ActualHeight-24),mid=(t+b)*.5,half=(b-t)*.5;var ft=new FormattedText("Waveform · note intervals",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,Brushes.LightSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawText(ft,new Point(52,3));if(!string.IsNullOrWhiteSpace(OriginalAudioPath)){var path=new FormattedText(OriginalAudioPath,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,Brushes.LightSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,ActualWidth-(52+ft.WidthIncludingTrailingWhitespace+12)-20),Trimming=TextTrimming.CharacterEllipsis};dc.DrawText(path,new Point(52+ft.WidthIncludingTrailingWhitespace+12,3));}
  if(Duration<=0||Samples.Length==0) return; DrawGrid(dc,false);
  // Each bin covers Length/bins samples, with the index math done in long to avoid overflow. For
  // example, 1,000,000 samples give 16,384 bins of about 61 samples each. Since bins never exceed
  // Length, no bin is empty.
  if(!ReferenceEquals(binnedSamples,Samples)) { int bins=Math.Min(Samples.Length,16_384);lows=new float[bins];highs=new float[bins];for(var i=0;i<bins;i++){int s=(int)((long)i*Samples.Length/bins),e=(int)((long)(i+1)*Samples.Length/bins);float low=1,high=-1;for(int j=s;j<e;j++){low=Math.Min(low,Samples[j]);high=Math.Max(high,Samples[j]);}lows[i]=low;highs[i]=high;}binnedSamples=Samples; }
  if(envelope is null||!ReferenceEquals(renderedSamples,Samples)||renderedSize!=RenderSize){
   // Draws one vertical stroke per bin at the bin's centre, from mid-high*half to mid-low*half. A
   // sample of +1 therefore reaches the top of the band.
   var wave=new StreamGeometry();using(var gc=wave.Open())for(int bins=lows.Length,i=0;i<bins;i++){float low=lows[i],high=highs[i];double x=52+(i+.5)/bins*Span;gc.BeginFigure(new Point(x,mid-high*half),false,false);gc.LineTo(new Point(x,mid-low*half),true,false);}wave.Freeze();envelope=wave;renderedSamples=Samples;renderedSize=RenderSize;}
  dc.DrawLine(new Pen(Brushes.SlateGray,.5),new Point(52,mid),new Point(ActualWidth-20,mid));dc.DrawGeometry(null,new Pen(new SolidColorBrush(Color.FromRgb(150,185,207)),1),envelope);
  // Selected notes are white, uncertain notes not in ConfirmedIndexes are orange, and all others
  // are teal. Names are drawn only when the interval is wider than 26 pixels.
  if(Map!=null)for(int i=0;i<Map.Notes.Length;i++)
   { var n=Map.Notes[i]; bool selected=i==SelectedIndex; var color=selected?Colors.White:n.Uncertain&&!ConfirmedIndexes.Contains(i)?Color.FromRgb(224,155,100):Color.FromRgb(69,173,184); var p=new Pen(new SolidColorBrush(color),selected?2:1); double x=X(n.StartSeconds),xe=X(n.EndSeconds); dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(selected?(byte)35:(byte)12,color.R,color.G,color.B)),null,new Rect(x,t,Math.Max(1,xe-x),b-t)); dc.DrawLine(p,new Point(x,t),new Point(x,b));dc.DrawLine(p,new Point(x,b),new Point(xe,b));dc.DrawLine(p,new Point(xe,t),new Point(xe,b)); if(xe-x>26)Text(dc,n.Name,new Point(x+3,b+2),new SolidColorBrush(color),10); }
 }
 private void Text(DrawingContext dc,string text,Point at,Brush color,double size)=>dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color,VisualTreeHelper.GetDpi(this).PixelsPerDip),at);
 /// <summary>
 /// Inverts X to get the clicked time. The first note whose start is at or before that time and
 /// whose end is after it is selected; otherwise a seek to that time is requested.
 /// </summary>
 protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); if(e.Handled||IsReanalysisDragging) return; double time=Math.Clamp((e.GetPosition(this).X-52)/Span*Duration,0,Duration); if(Map!=null) for(int i=0;i<Map.Notes.Length;i++) if(time>=Map.Notes[i].StartSeconds&&time<Map.Notes[i].EndSeconds) {NoteSelected?.Invoke(i);return;} SeekRequested?.Invoke(time); }
}
