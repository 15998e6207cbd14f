/*
 * Draws the themed "buzz" sticker art with its labels. BuzzArt maps any id onto sixteen themes,
 * draws in a 100-unit square centred on the origin, and reuses parsed path geometry from a static
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace LorviVex;
public sealed class BuzzArt:FrameworkElement
{
/// <summary>
/// Gradient end colours are indexed by clamped theme id, so bottom, Captions and Scenery.Names need
/// at least as many entries as top.
/// </summary>
static readonly string[] top=["#FFDB59","#D41E60","#027B9A","#2866B8","#B33C51","#BC397F","#4B409D","#126DB4","#CE2542","#6539BA","#4644C8","#A9460C","#434488","#A330A7","#057D77","#21558E"];
static readonly string[] bottom=["#FFAD21","#9A1347","#064676","#243B89","#752D6B","#822055","#211859","#204684","#89122E","#381555","#252462","#502143","#16213F","#49217F","#06455D","#103F54"];
static readonly Brush dark=UI.Paint("#282047");static readonly Brush red=UI.Paint("#F23851");static readonly Brush mint=UI.Paint("#6FFFE3");static readonly Brush gold=UI.Paint("#FFD857");static readonly Brush pink=UI.Paint("#FF9FCF");static readonly Brush sky=UI.Paint("#7CEAFF");static readonly Brush orange=UI.Paint("#FF782E");
public int ThemeId{get;}
/// <summary>
/// Out-of-range ids fall back to an end theme: Id(-3) is 0 and Id(20) is 15.
/// </summary>
public static int Id(int id)=>Math.Clamp(id,0,top.Length-1);
public static Brush Fill(int id)=>new LinearGradientBrush(UI.Paint(top[Id(id)]).Color,UI.Paint(bottom[Id(id)]).Color,65);
public static string Caption(int id)=>BuzzShow.Captions[Id(id)];
/// <summary>
/// Theme 0 gets dark brown text and the others white. History rows show the theme caption at size
/// 23 with a tooltip, while live marks read "BUZZ!!!" at size 27.
/// </summary>
public static StackPanel Mark(int id,bool history=false){var ink=id==0?"#552803":"#FFFFFF";var text=UI.T(history&&id!=0?Caption(id):"BUZZ!!!",13,true,ink);text.FontWeight=FontWeights.ExtraBold;text.FontStyle=FontStyles.Italic;var panel=UI.Row(new BuzzArt(id,history?23:27),UI.Margin(text,5,0,1,0));if(history)panel.ToolTip="BUZZ • "+Scenery.Names[Id(id)];return panel;}
public BuzzArt(int id,double size){ThemeId=Id(id);Width=Height=size;}
/// <summary>
/// Moves the origin to the centre and scales so 100 drawing units span the control. It draws phase
/// 0, a still frame.
/// </summary>
protected override void OnRender(DrawingContext dc){dc.PushTransform(new TranslateTransform(ActualWidth/2,ActualHeight/2));dc.PushTransform(new ScaleTransform(ActualWidth/100,ActualHeight/100));Draw(dc,ThemeId,0);dc.Pop();dc.Pop();}
static readonly Dictionary<string,Geometry> shapes=new();
/// <summary>
/// Geometries are frozen so one cached instance can be reused by every render; the key is the path
/// text.
/// </summary>
static Geometry Shape(string path){if(!shapes.TryGetValue(path,out var value)){value=Geometry.Parse(path);value.Freeze();shapes[path]=value;}return value;}
/// <summary>
/// p is an animation phase. bob = sin(10πp) runs five cycles per unit of p, so at p=0.05 bob is 1.
/// </summary>
public static void Draw(DrawingContext dc,int id,double p)
{
void Oval(Brush brush,double x,double y,double rx,double ry)=>dc.DrawEllipse(brush,null,new Point(x,y),rx,ry);
void Ball(Brush brush,double x,double y,double r)=>Oval(brush,x,y,r,r);
void Path(Brush brush,string path)=>dc.DrawGeometry(brush,null,Shape(path));
void Line(Brush brush,double width,double x,double y,double xx,double yy)=>dc.DrawLine(new Pen(brush,width){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},new Point(x,y),new Point(xx,yy));
void Eyes(double y){foreach(var side in new[]{-1,1})Oval(dark,side*12,y,4,6);}
var white=Brushes.White;double bob=Math.Sin(p*Math.PI*10);
switch(id)
{
// Draw does not clamp, so an unknown id draws nothing.
default: return;
case 0:
// Both themes share the bolt. Theme 0 draws it in brown; theme 12 draws it in gold and covers the
// top with a cloud.
case 12:
{
bool yellow=id==0;
Path(yellow?UI.Paint("#6A3004"):gold,"M1,-46 L38,-46 10,-9 33,-9 -23,46 -10,7 -35,7Z");
if(id==12){Ball(white,-22,-23,14);Ball(white,-4,-27,20);Ball(white,17,-22,14);return;}
break;
}
case 1: Path(white,"M0,42 C-84,-11 -27,-64 0,-25 C27,-64 84,-11 0,42Z");Path(red,"M0,34 C-66,-10 -21,-52 0,-15 C21,-52 66,-10 0,34Z");Oval(pink,-18,-17,8,5);return;
case 2:
// Scales about x=-22, so the tail stretches by up to 22% while the body stays put.
dc.PushTransform(new ScaleTransform(1+.22*bob,1,-22,0));Path(orange,"M-18,0 L-46,-23 Q-39,0 -46,23Z");dc.Pop();Path(orange,"M-19,-12 Q-12,-42 15,-23 L24,-11Z");Oval(gold,6,0,35,23);Path(white,"M-9,-21 Q-20,0 -9,21 L0,23 Q-9,0 0,-23Z");Ball(white,21,-4,10);Ball(dark,24,-4,6);Ball(white,25,-6,2);Oval(orange,2,6,10,5);return;
case 3:
for(int petal=0;petal<6;petal++){dc.PushTransform(new RotateTransform(60*petal));Line(white,7,0,0,0,-43);Line(sky,5,-12,-32,0,-21);Line(sky,5,12,-32,0,-21);dc.Pop();}return;
case 4:
// Ten beams 36° apart, all turned by p×90 degrees.
for(int beam=0;beam<10;beam++){dc.PushTransform(new RotateTransform(beam*36+p*90));Line(gold,6,0,-37,0,-44);dc.Pop();}Ball(gold,0,0,30);Eyes(-5);Path(dark,"M-13,6 Q0,27 13,6 Q0,12 -13,6Z");return;
case 5:
for(int leaf=0;leaf<5;leaf++){dc.PushTransform(new RotateTransform(leaf*72));Oval(leaf%2==0?pink:white,0,-23,17,21);dc.Pop();}Ball(gold,0,0,12);return;
case 6: Path(gold,"M15,-43 C-21,-11 7,28 42,15 C16,70 -66,33 -35,-22 Q-20,-45 15,-43Z");Path(white,"M20,-36 L25,-21 39,-16 25,-11 20,3 15,-11 0,-16 15,-21Z");return;
case 7: dc.PushTransform(new RotateTransform(bob*20));Path(white,"M-46,-4 Q-34,-31 -2,-5 Q12,-35 45,-26 Q15,-12 3,22 Q-14,-4 -46,-4Z");dc.Pop();Path(gold,"M28,-12 L47,-8 28,-4Z");return;
case 8:
Ball(white,0,8,37);Ball(Brushes.PeachPuff,0,0,30);Path(red,"M-34,-12 Q-16,-68 42,-28 L28,-25 34,-12Z");Ball(white,40,-25,9);Line(white,12,-32,-14,32,-14);Eyes(-2);
// The mouth height moves between 3 and 7 with |bob|.
Ball(Brushes.Salmon,0,8,7);foreach(int side in new[]{-1,1}){Ball(Brushes.LightSalmon,side*21,8,5);Oval(white,side*11,16,15,8);}Oval(Brushes.Maroon,0,26,5,3+4*Math.Abs(bob));return;
case 9: for(int comet=0;comet<12;comet++){dc.PushTransform(new RotateTransform(30*comet));var color=comet%3==0?mint:comet%3==1?gold:pink;Line(color,6,0,-14,0,-33);Ball(color,0,-43,3);dc.Pop();}Ball(white,0,0,7);return;
case 10: Path(orange,"M-9,22 L0,48 9,22Z");Path(gold,"M-5,20 L0,39 5,20Z");Path(red,"M-12,-6 Q-37,6 -27,32 L0,19 27,32 Q37,6 12,-6Z");Path(white,"M0,-48 Q26,-22 12,24 L-12,24 Q-26,-22 0,-48Z");Path(red,"M0,-48 Q10,-37 13,-26 H-13 Q-10,-37 0,-48Z");Ball(dark,0,-7,11);Ball(sky,0,-7,7);return;
case 11:
Path(white,"M-34,38 V-5 C-34,-55 34,-55 34,-5 V38 L17,24 0,40 -17,24Z");Eyes(-6);Oval(dark,0,11,6,8);return;
case 13: Path(mint,"M-24,20 V-30 L32,-42 V12 H22 V-19 L-14,-11 V20Z");Oval(pink,-29,24,17,13);Oval(gold,17,16,17,13);return;
case 14: Ball(gold,16,-22,14);Path(white,"M-46,23 Q-12,-50 28,-14 Q-10,-19 1,10 Q15,33 46,11 Q7,58 -46,23Z");Path(sky,"M-46,23 Q-21,-16 10,-16 Q-20,0 4,21 Q21,35 46,11 Q7,58 -46,23Z");return;
// Eight bars sit at x=-35 to 35. Each bar rises and falls 18 units, offset by 0.69 rad from the
// last; break leaves the switch, as return would.
case 15: for(int bar=0;bar<8;bar++){double lift=18*Math.Sin(p*9+bar*.69);Line(bar<4?mint:sky,8,bar*10-35,lift-22,bar*10-35,lift+19);}break;
}
}
}
