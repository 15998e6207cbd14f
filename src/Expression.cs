/*
 * Draws one emoji into a 32 by 32 design box scaled to the element's size: a yellow smiley, a
 * heart, a loaded picture, or a cartoon character with a mood. The constructor's index picks the
 * branch in OnRender. Index 48 and up goes to Character. An index from 12 to 47 with a picture
 * draws that picture. Other indexes draw the heart or a smiley. Every animation reads the private
 * Phase property, which Play runs from 0 to 1. Each push onto the DrawingContext is matched by a
 * pop before the method returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace LorviVex;

public sealed class Expression:FrameworkElement
{
public static readonly string[] Cast={"Vulpe","Panda","Pisică","Bufniță","Iepure","Robot","Urs","Extraterestru","Pui","Broscuță"};
public static readonly string[] Moods={"zâmbet","râs","clipit","limbă","trist","uimit","cool","iubire","vesel","serios","pupic","confuz"};
static readonly string[] colors={"#FF8628","#F1F1F8","#C4A0FF","#CA8659","#FFF2F6","#76CEED","#CA8151","#87DEAC","#FFCA32","#99D847"};
/// <summary>
/// Each coat runs from its base colour to a darker shade of it, made by scaling red by .86, green
/// by .8 and blue by .88, so that a head looks shaded.
/// </summary>
static readonly Brush[] coats=colors.Select(c=>new LinearGradientBrush(UI.Paint(c).Color,Color.FromRgb((byte)(UI.Paint(c).Color.R*.86),(byte)(UI.Paint(c).Color.G*.8),(byte)(UI.Paint(c).Color.B*.88)),80)).ToArray();
static readonly Brush night=UI.Paint("#282342"),rose=UI.Paint("#FF7494");
static readonly Geometry ears=Geometry.Parse("M3,13 L4,1 L13,7 M19,7 L28,1 L29,13 Z"),tips=Geometry.Parse("M5,10 L6,5 L10,8 M22,8 L26,5 L27,10Z"),visor=Geometry.Parse("M4,13 Q15,11 28,13 L27,17 Q22,22 18,16 Q16,14 14,16 Q9,22 5,17 Z"),beak=Geometry.Parse("M13,18 L19,18 L16,21Z"),nose=Geometry.Parse("M14,18 Q16,17 18,18 L16,20Z"),grin=Geometry.Parse("M10,21 Q16,23 22,21 C22,29 10,29 10,21Z");
/// <summary>
/// Registered with AffectsRender, so each animated step of Phase causes a new OnRender call, and
/// every motion is derived from its value.
/// </summary>
static readonly DependencyProperty Phase=DependencyProperty.Register(nameof(Phase),typeof(double),typeof(Expression),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
readonly int face;
readonly BitmapSource? art;
static readonly Brush ink=UI.Paint("#502715"),pink=UI.Paint("#FF607D"),reflection=UI.Paint("#98FFFFFF");
static readonly RadialGradientBrush yellow=new RadialGradientBrush{GradientOrigin=new Point(.39,.21),Center=new Point(.5,.4),RadiusX=.63,RadiusY=.68,GradientStops=[new GradientStop(Colors.LemonChiffon,0),new GradientStop(Colors.Gold,.6),new GradientStop(Colors.DarkOrange,1)]};
static readonly Pen stroke=new Pen(ink,2.1){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};
static readonly Geometry laugh=Geometry.Parse("M7,17 Q16,20 25,17 C24,30 8,30 7,17Z"),heart=Geometry.Parse("M16,28 C-8,13 8,-1 16,9 C24,-1 40,13 16,28Z"),shades=Geometry.Parse("M3,10 Q16,8 29,10 L28,14 C27,19 19,19 18,14 Q16,10 14,14 C13,19 5,19 4,14Z");
static readonly Geometry[] mouths={Geometry.Parse("M7,19 Q16,30 25,19"),Geometry.Parse("M9,24 Q16,16 23,24"),Geometry.Parse("M10,21 L22,21"),Geometry.Parse("M12,18 Q21,19 15,21 Q21,23 12,24"),Geometry.Parse("M10,23 L22,19")};
static readonly Geometry wink=Geometry.Parse("M-3,0 Q0,-4 3,0");
/// <summary>
/// i/12 picks the character and i%12 the mood. For example, Code(13) gives ":panda-râs:". Only i
/// from 0 to 119 is in range.
/// </summary>
public static string Code(int i)=>":"+Cast[i/12].ToLowerInvariant()+"-"+Moods[i%12]+":";
void Character(DrawingContext dc,double p)
{
void Oval(Brush fill,double x,double y,double rx,double ry){dc.DrawEllipse(fill,null,new Point(x,y),rx,ry);}
// Character indexes start at 48, so face 61 gives cast 1 and mood 1. sway swings from -1 to 1
// over one phase cycle, and pulse is its absolute value.
int cast=(face-48)/12,mood=(face-48)%12;var coat=coats[cast];var sway=Math.Sin(2*Math.PI*p);var pulse=Math.Abs(sway);
// Moods 2, 3 and 11 tilt up to 12 degrees and the rest tilt 5. Moods 1 and 8 hop 3 units up, mood
// 4 sinks by pulse, and the others rise by pulse. Both transforms are popped at the end of the
// method.
dc.PushTransform(new RotateTransform(sway*(mood is 2 or 3 or 11?12:5),16,17));dc.PushTransform(new TranslateTransform(0,mood==1?-3*pulse:mood==4?pulse:mood==8?-3*pulse:-pulse));
if(cast is 0 or 2){dc.DrawGeometry(coat,null,ears);dc.DrawGeometry(rose,null,tips);}
foreach(var earX in new[]{7,25}){if(cast is 1 or 6){Oval(cast==1?night:coat,earX,8,6,6);Oval(cast==1?ink:rose,earX,8,3,3);}
// Cast 7's antenna tips move sideways by sway*2, so they sway together with the head tilt.
if(cast==4){Oval(coat,earX+1,7,4.4,7);Oval(rose,earX+1,6,1.8,5);}if(cast==5)dc.DrawRoundedRectangle(night,null,new Rect(earX<16?0:26,13,6,10),2,2);if(cast==7){dc.DrawLine(stroke,new Point(earX,12),new Point(earX+sway*2,4));Oval(rose,earX+sway*2,4,3,3);}if(cast==9)Oval(coat,earX<16?9:23,9,7,7);}
if(cast==5){dc.DrawLine(stroke,new Point(16,7),new Point(16,3));Oval(rose,16,3,3,3);dc.DrawRoundedRectangle(coat,null,new Rect(3,6,26,23),6,6);} else Oval(coat,16,18,14.4,12.7);
if(cast is 0 or 6) Oval(Brushes.Bisque,16,22,10,7);if(cast==8)for(int tuft=-1;tuft<2;tuft++)Oval(Brushes.Orange,16+tuft*3,6,1.8,3-tuft);
if(cast is 0 or 2 or 6) dc.DrawGeometry(night,null,nose);if(cast is 3 or 8) dc.DrawGeometry(Brushes.OrangeRed,null,beak);
// side is -1 for the left eye and +1 for the right, and it mirrors the whiskers and cheeks. Cast 9
// raises the eyes from y 14 to y 10 to sit in its bumps.
foreach(var eye in new[]{10,22}){int side=eye<16?-1:1;double y=cast==9?10:14;if(cast is 1 or 3 or 9)Oval(cast==1?night:Brushes.Ivory,eye,y,5.6,5.6);if(cast==2)foreach(int i in new[]{0,3})dc.DrawLine(new Pen(ink,.8),new Point(16+side*9,19+i),new Point(16+side*15,18+i*1.6));
Oval(rose,eye+side*3,20,2.1,1.1);dc.PushTransform(new TranslateTransform(eye,y));
// The heart path is about 32 units wide, so it is shifted by -16 and scaled to about 0.3. This
// centres it on the eye, and it grows slightly with pulse.
if(mood==7){dc.PushTransform(new ScaleTransform(.29+pulse*.06,.29+pulse*.06));dc.PushTransform(new TranslateTransform(-16,-16));dc.DrawGeometry(Brushes.Crimson,null,heart);dc.Pop();dc.Pop();}
else if(mood==8||(mood==2&&eye>16)||(p>.41&&p<.48))dc.DrawGeometry(null,cast==1?new Pen(Brushes.White,1.8):stroke,wink);else{Oval(cast==1?Brushes.White:night,0,0,cast==7?3:2,cast==7?4:2.9);Oval(cast==1?night:Brushes.White,-.5,-1,.8,1);}dc.Pop();}
// The tear moves from y 18 to y 24 as p goes from 0 to 1, so it falls once in each cycle.
if(mood==6) dc.DrawGeometry(night,null,visor);if(mood==4)Oval(Brushes.DeepSkyBlue,23,18+6*p,1.5,2);
// Moods 1, 3 and 8 share the open grin. Only mood 3's tongue grows with pulse. The other moods map
// to a line mouth, with mood 4 as a frown, 9 flat, 10 wavy and 11 slanted, and the rest smiling.
// Each mouth is shrunk by about 0.8 and moved by (3,6) to sit below the nose.
if(mood is 1 or 3 or 8){dc.DrawGeometry(night,null,grin);Oval(rose,16,25,3,mood==3?3+pulse:1.4);}else if(mood==5)Oval(night,16,23,2.6,3+pulse);
else{dc.PushTransform(new TranslateTransform(3,6));dc.PushTransform(new ScaleTransform(.81,.8));dc.DrawGeometry(null,stroke,mouths[mood==4?1:mood==9?2:mood==10?3:mood==11?4:0]);dc.Pop();dc.Pop();}
dc.Pop();dc.Pop();}
public Expression(int index,double size,bool motion,bool auto=true)
{
// Only indexes 12 to 47 look up a picture. If none is found, art stays null and the index draws as
// a plain smiley. With motion false, no handlers are attached, and the face stays at phase 0.
face=index;Width=Height=size;if(index>11 && index<48 && UI.Art("e"+index)is BitmapSource image) art=image;if(!motion)return;
// Loaded (only when auto is true) and MouseEnter both restart the animation. Unloaded removes it
// so that Phase goes back to its base value.
if(auto)Loaded+=(_,_)=>Play();MouseEnter+=(_,_)=>Play();Unloaded+=(_,_)=>BeginAnimation(Phase,null);
}
protected override void OnRender(DrawingContext dc)
{
// bounce is a sine from -1 to 1. pulse is that sine to the fourth power, so it peaks at 1 when p
// is .25 and .75 and stays near 0 in between.
double p=(double)GetValue(Phase),bounce=Math.Sin(p*Math.PI*2),pulse=Math.Pow(Math.Sin(p*Math.PI*2),4);
dc.PushTransform(new ScaleTransform(ActualWidth/32,ActualHeight/32));
if(face>=48){Character(dc,p);dc.Pop();return;}
// Listed pictures grow up to 1.18 times, hop up to 5 units, or spin once per cycle. Face 44 both
// hops and spins, and the unlisted pictures only tilt up to 10 degrees. Four pops undo the three
// transforms pushed here and the outer scale.
if(art is not null){double scale=face is 24 or 25 or 26 or 46?1+pulse*.18:1;dc.PushTransform(new ScaleTransform(scale,scale,16,16));dc.PushTransform(new TranslateTransform(0,face is 12 or 18 or 34 or 37 or 44?-5*Math.Abs(bounce):0));dc.PushTransform(new RotateTransform(face is 27 or 28 or 35 or 44?360*p:10*bounce,16,16));dc.DrawImage(art,new Rect(0,0,32,32));dc.Pop();dc.Pop();dc.Pop();dc.Pop();return;}
if(face==7){dc.PushTransform(new ScaleTransform(1+pulse*.16,1+pulse*.16,16,16));dc.DrawGeometry(new LinearGradientBrush(Colors.HotPink,Colors.Crimson,90),null,heart);dc.Pop();dc.Pop();return;}
// The winking face 2 rocks by 10 degrees and the others by 4. This rotation and the outer scale
// are both popped at the end.
dc.PushTransform(new RotateTransform((face==2?10:4)*bounce,16,16));dc.DrawEllipse(yellow,null,new Point(16,16),15.5,15.5);dc.DrawEllipse(reflection,null,new Point(14,4.7),6,1.65);
foreach(var eye in new[]{10,22}){dc.PushTransform(new TranslateTransform(eye,12.5));
if(face==8){dc.DrawLine(stroke,new Point(-2,-2),new Point(2,2));dc.DrawLine(stroke,new Point(-2,2),new Point(2,-2));}
else if((face==2&&eye==22) || (p>.4&&p<.51))dc.DrawGeometry(null,stroke,wink);else{dc.DrawEllipse(ink,null,new Point(0,0),1.9,3.2);dc.DrawEllipse(Brushes.White,null,new Point(-.4,-1.4),.65,.85);}dc.Pop();}
if(face==6)dc.DrawGeometry(Brushes.MidnightBlue,null,shades);
// The laugh stretches up to 18% vertically around (16,18). Face 3 draws no teeth line and has a
// taller tongue.
if(face is 1 or 3 or 8){dc.PushTransform(new ScaleTransform(1,1+bounce*.18,16,18));dc.DrawGeometry(ink,null,laugh);if(face!=3)dc.DrawLine(new Pen(Brushes.White,1.65),new Point(10,19),new Point(22,19));dc.DrawEllipse(pink,null,new Point(16,face==3?24:24.5),4.4,face==3?4+pulse:1.55);dc.Pop();}
else if(face==5)dc.DrawEllipse(ink,null,new Point(16,22),3.7+bounce,4.5+bounce);else dc.DrawGeometry(null,stroke,mouths[face==4?1:face==9?2:face==10?3:face==11?4:0]);
dc.Pop();dc.Pop();
}
/// <summary>
/// The animation runs for 1.25 seconds per cycle, twice over. FillBehavior.Stop then lets Phase
/// drop back to 0, so the face ends at rest.
/// </summary>
void Play()=>BeginAnimation(Phase,new DoubleAnimation(0,1,TimeSpan.FromSeconds(1.25)){RepeatBehavior=new RepeatBehavior(2),FillBehavior=FillBehavior.Stop});
}
