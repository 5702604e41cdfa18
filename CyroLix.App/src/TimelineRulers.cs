/*
 * Draws rulers that stay fixed over a scrolling note map: pitch names in a 51-pixel column and bar
 * and second labels in a 36-pixel header. Both are clipped to where the pitch scroller's viewport
 * overlaps this element. Label positions come from Map through TranslatePoint, so they follow its
 * scrolling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace CyroLix.App; public sealed class TimelineRulers : FrameworkElement { public NoteMapView? Map { get; set; } public ScrollViewer? PitchScroll { get; set; }
 protected override void OnRender(DrawingContext dc) { if(Map is null||PitchScroll is null||Map.Duration<=0||Map.ActualWidth<=0||Map.ActualHeight<=0) return; var p=PitchScroll.TranslatePoint(new Point(),this);double top=p.Y,bottom=Math.Min(ActualHeight,top+PitchScroll.ViewportHeight); if(bottom<=top) return; var bg=new SolidColorBrush(Color.FromRgb(20,33,49));var line=new Pen(new SolidColorBrush(Color.FromRgb(73,98,123)),1); dc.PushClip(new RectangleGeometry(new Rect(0,top,ActualWidth,bottom-top)));
 // Pitch labels within 38 pixels of the top would sit under the time header, so they are skipped.
 dc.DrawRectangle(bg,null,new Rect(0,top,51,bottom-top)); foreach(double pitch in Map.AxisPitches){var mp=Map.TranslatePoint(new Point(0,Map.PitchY(pitch)),this);double y=mp.Y;if(y<top+38||y>bottom-8)continue;var pn=new Engine.NoteInterval((int)pitch,0,1,false);Text(dc,pn.Name,new Point(5,y-8));} dc.DrawLine(line,new Point(51,top),new Point(51,bottom));
 dc.DrawRectangle(bg,null,new Rect(0,top,ActualWidth,36)); double scale=Math.Max(1,Map.ActualWidth-72)/Map.Duration;double X(double time)=>Map.TranslatePoint(new Point(52+time*scale,0),this).X;dc.PushClip(new RectangleGeometry(new Rect(52,top,Math.Max(0,ActualWidth-52),36)));
 // barStart is the bar under the left edge at x=52. If that bar's start has scrolled off to the
 // left, "Bar n" is pinned at x=55 and grid labels before x=125 are dropped so they do not overlap
 // it.
 var grid=Map.Grid;if(grid is not null){var barStart=(int)Math.Floor(((52-X(0))/scale-grid.OriginSeconds)/grid.BarSeconds);bool inFirst=barStart>=0&&X(grid.OriginSeconds+barStart*grid.BarSeconds)<52;if(inFirst)Text(dc,$"Bar {barStart+1}",new Point(55,top+1));foreach(var line2 in grid.Lines(Map.Duration,scale)){double x=X(line2.TimeSeconds);if(x<(inFirst?125:52)||x>ActualWidth||line2.Label is null)continue;Text(dc,line2.Label,new Point(x+3,top+1));}}
 // The step is the number of seconds in about 80 pixels, rounded up to .25, .5, 1 or 2, or else 5.
 // For example, 30 s over 1200 pixels of span gives 30*80/1200 = 2.
 double step=Map.Duration*80/Math.Max(1,Map.ActualWidth-72);step=step<=.25?.25:step<=.5?.5:step<=1?1:step<=2?2:5;
 for(double t=0;t<=Map.Duration;t+=step){double x=X(t);if(x<0||x>ActualWidth)continue;Text(dc,$"{t:0.##}s",new Point(x+3,top+18));} dc.Pop(); dc.DrawLine(line,new Point(0,top+36),new Point(ActualWidth,top+36));Text(dc,"Pitch",new Point(4,top+10));dc.Pop(); }
 private void Text(DrawingContext dc,string text,Point at)=>dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),10,Brushes.LightSteelBlue,VisualTreeHelper.GetDpi(this).PixelsPerDip),at); }
