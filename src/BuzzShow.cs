/*
 * Draws a timed overlay animation entirely in OnRender, driven by a private Phase property that
 * Play animates from 0 to 1. Play clamps a theme index, builds that theme's glyph and caption
 * text, then starts the animation; Phase is registered with AffectsRender, so each animated value
 * re-runs OnRender. OnRender draws a tinted backdrop, 34 moving glyphs on a theme-specific path,
 * theme extras, a centrepiece via BuzzArt.Draw and a caption pill. When the run ends Phase returns
 * to 0 and nothing is drawn.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorviVex;

/// <summary>Short themed overlay animation that does not take mouse input.</summary>
public sealed class BuzzShow : FrameworkElement
{
    /// <summary>
    /// The only time input for rendering: every position, scale and fade below is a function of
    /// this value, which runs from 0 to 1.
    /// </summary>
    static readonly DependencyProperty Phase = DependencyProperty.Register(nameof(Phase), typeof(double), typeof(BuzzShow), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Indexed by theme like Captions and colors, so all three arrays must keep 16 entries in
    /// matching order for Play's 0..15 clamp to hold.
    /// </summary>
    static readonly string[] symbols = { "ϟ","♥","○","❄","☀","✿","☾","☁","❄","✦","★","☽","ϟ","♫","≈","✧" };

    int theme;

    /// <summary>Caption shown for each theme.</summary>
    public static readonly string[] Captions =
    {
        "BUZZ!!!","Pum-pum!","Blub blub!","Brrr!","Apus","Sakura","Noapte bună!","Cip-cirip!",
        "Ho, ho, ho!","Bum!","Decolare!","Buuu!","Tunet!","Hai la dans!","Aloha!","Auroră"
    };

    static readonly string[] colors =
    {
        "#FFD553","#FF557E","#70F5FF","#C4F1FF","#FFAD59","#FFABE4","#FFE88C","#B4EEFF",
        "#FF4848","#FFBF44","#8CF8FB","#FFA01C","#FEDE62","#FF72D8","#72FFE0","#73FFB9"
    };

    /// <summary>Number of times the animation has been started.</summary>
    public int Plays { get; private set; }
    public int CurrentTheme => theme;

    public BuzzShow()
    {
        // Hit testing is off so clicks reach elements underneath; clipping keeps glyphs that fly
        // past the edges inside the bounds.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    /// <summary>
    /// Removing the animation returns Phase to its default 0, so OnRender returns early and the
    /// overlay vanishes.
    /// </summary>
    public void Stop() =>
        BeginAnimation(Phase, null);

    public void Play(int id)
    {
        Plays++;
        // Out-of-range ids are clamped, not rejected: -3 plays theme 0, 40 plays theme 15.
        theme = BuzzArt.Id(id);
        // The text objects are built once per play and reused every frame; they capture the
        // element's DPI at this moment.
        glyph = Text(symbols[theme], 29,
            theme == 8 ? Brushes.White : UI.Paint(colors[theme]));
        label = Text(Captions[theme], 24, theme == 0 ? UI.Paint("#552803") : Brushes.White);
        // Theme 8 runs 2.45 s, the rest 2.1 s. FillBehavior.Stop drops Phase back to 0 at the end
        // instead of holding 1.
        BeginAnimation(Phase, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(theme == 8 ? 2.45 : 2.1)) { FillBehavior = FillBehavior.Stop });
    }

    FormattedText? glyph;
    FormattedText? label;
    FormattedText Text(string text, double size, Brush ink) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal), size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Transforms apply in reverse push order: BuzzArt's drawing is scaled by zoom*scale, rotated
    /// about its origin, then moved to (x, y). The three Pops must match the three pushes.
    /// </summary>
    void DrawArt(int id, double x, double y, double scale, double degrees, DrawingContext dc, double zoom, double p)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(degrees));
        dc.PushTransform(new ScaleTransform(zoom*scale, zoom*scale));
        BuzzArt.Draw(dc, id, p);
        dc.Pop(); dc.Pop(); dc.Pop();
    }
    void DrawRing(double radius, double alpha, DrawingContext dc, double cx, double cy, SolidColorBrush color)
    {
        // Callers pass 1 minus the growth fraction, so a ring fades as it expands; the clamp keeps
        // opacity in 0..1.
        dc.PushOpacity(Math.Clamp(alpha,0,1));
        dc.DrawEllipse(null, new Pen(color,3),new Point(cx,cy),radius,radius);
        dc.Pop();
    }
    protected override void OnRender(DrawingContext dc)
    {
        double p = (double)GetValue(Phase);
        double w=ActualWidth, h=ActualHeight;
        // Nothing is drawn outside 0<p<1, before Play has built the text, or when the element has
        // no real size.
        if (p<=0 || p>=1 || glyph is null || label is null || w<1 || h<1) return;
        // Fade envelope: min(9p, 5(1-p), 1). At p=0.05 opacity is 0.45, it is full from about 0.11
        // to 0.8, and 0.5 at p=0.9. Popped by the last Pop in this method.
        dc.PushOpacity(Math.Min(1,Math.Min(9*p,5*(1-p))));
        dc.DrawRectangle(UI.Paint("#38201844"),null,new Rect(0,0,w,h));
        // Base radius for orbits and rings: 46% of the shorter side, so 400x300 gives 138.
        double radius = Math.Min(w,h)*.46;
        for (int i=0;i<34;i++)
        {
            // angle advances 2.4 radians per glyph to scatter them; ratio wraps a per-glyph offset
            // plus p into 0..1, so each glyph cycles once per run from a different start.
            double angle=i*2.4, ratio=(i*.373+p)%1;
            // Fast ease-out: about 0.63 at p=0.25 and 0.98 at p=1.
            double expand = 1-Math.Exp(-4*p);
            double gx=w/2+radius*expand*Math.Cos(angle), gy=h/2+radius*expand*Math.Sin(angle);
            switch(theme)
            {
            case 0: gx=w*.5+expand*Math.Cos(angle)*w*.45; gy=h*.5+expand*Math.Sin(angle)*h*.41; break;
            // Parametric heart curve scaled by expand; y is subtracted because screen y grows
            // downward.
            case 1: gx=w/2+radius*expand*Math.Pow(Math.Sin(angle),3); gy=h/2-radius*expand*(13*Math.Cos(angle)-5*Math.Cos(2*angle)-2*Math.Cos(3*angle)-Math.Cos(4*angle))/17; break;
            case 2: gx=i*w/34+12*Math.Sin(p*10+i); gy=(1-ratio)*h; break;
            case 3: case 8: gx=i*w/34+18*Math.Sin(p*5+i); gy=((p+i*.738+i*i*.053)%1)*h; break;
            case 4: gx=w/2+Math.Cos(angle+p)*radius; gy=h*(1-p*.6)+Math.Sin(angle+p)*radius; break;
            case 5: case 10: gx=w/2+radius*ratio*Math.Cos(angle+p*7); gy=h/2+radius*ratio*Math.Sin(angle+p*7); break;
            case 6: gx=ratio*w; gy=h*(.25+.46*Math.Sin(ratio*Math.PI)); break;
            case 7: gx=ratio*w;gy=h*(.15+.66*((i*.38)%1)); break;
            case 9: gx=w*(.3+.38*(i%2))+radius*.61*expand*Math.Cos(angle); gy=h*.36+radius*.61*expand*Math.Sin(angle)+h*p*p*.24; break;
            case 11: gx=w/2+radius*(1-p)*Math.Cos(angle+p*4); gy=h/2+radius*(1-p)*Math.Sin(angle+p*4); break;
            case 12: gx=w*((i%3)*.29+.2)+16*Math.Sin(25*ratio); gy=ratio*h; break;
            case 13: case 14: gx=i*w/33; gy=h*(.52+.22*Math.Sin(i*.32+p*(theme==13?17:8))); break;
            case 15: gx=i*w/33;gy=h*(.42+.17*Math.Cos(i*.22+p*6)+.14*Math.Sin(i*.45+p*9)); break;
            }
            // Glyph scale cycles 0.48, 0.67, 0.86, 1.05 by i%4, reduced by a fifth for theme 8.
            double scale=(.48+((i%4)*.19))*(theme==8?.8:1);
            dc.PushTransform(new TranslateTransform(gx,gy));dc.PushTransform(new ScaleTransform(scale,scale));
            dc.DrawText(glyph,new Point(-glyph.Width/2,-glyph.Height/2));
            dc.Pop();dc.Pop();
        }
        // Fits a 285x222 design box without enlarging: 570x444 gives 1, 190x222 about 0.67.
        double zoom = Math.Min(1,Math.Min(h/222,w/285));
        // appear reaches 1 at p=0.2; ease is its cubic ease-out, so p=0.1 gives 0.875.
        double appear = Math.Min(1,p*5), ease = 1-Math.Pow(1-appear,3);
        double cx=w/2,cy=h/2,x=cx,y=cy-22*zoom,rotate=0,artScale=1.08*ease;
        var color = UI.Paint(colors[theme]);
        // shake completes three sine cycles per run; pop stays 0 until p=0.68, then rises
        // quadratically to 1, used to throw the centrepiece away at the end.
        double shake=Math.Sin(p*Math.PI*6); double pop=Math.Pow(Math.Max(0,(p-.68)/.32),2);
        switch(theme)
        {
        case 0:
            rotate=shake*15;
            DrawRing(radius*p,1-p,dc,cx,cy,color);
            break;
        case 1:
            artScale*=1+.24*Math.Pow(Math.Sin(p*Math.PI*4),6);
            for(int i=0;i<3;i++){double progress=(2*p+i/3.0)%1;DrawRing(progress*radius,1-progress,dc,cx,cy,color);}
            break;
        case 2:
            // Slides in from 0.67w left as ease grows, then exits right by up to 0.65w with pop.
            x-=(1-ease)*w*.67-pop*w*.65;y+=shake*14;rotate=Math.Cos(p*Math.PI*6)*10;
            for(int i=0;i<6;i++) DrawArt(2,((p*1.6+i*.21)%1)*w*1.3-w*.15,h*(.12+i*.15)+shake*14,.36+i*.035,4*shake,dc,zoom,p);
            break;
        case 3:
            rotate=p*320;artScale*=1+.16*shake;
            DrawRing(p*radius,1-p,dc,cx,cy,color);
            break;
        case 4:
            y+=h*.65*(1-ease+pop);
            break;
        case 5:
            rotate=p*120;
            for(int i=0;i<8;i++)
            {
                double angle=i*Math.PI/4+p*4;
                DrawArt(5,cx+radius*.7*Math.Cos(angle),cy+radius*.7*Math.Sin(angle),.28,p*215,dc,zoom,p);
            }
            break;
        case 6:
            rotate=shake*9; DrawArt(9,w*(1.15-p*1.4),h*(.02+p*.47),.46,p*130,dc,zoom,p);
            break;
        case 7:
            x+=w*(p-.5)*.8;y-=30*shake;
            break;
        case 8:
            // Starts 110·zoom lower and settles as ease reaches 1, then bounces with |shake|.
            y+=zoom*(12*Math.Abs(shake)+110*(1-ease));rotate=shake*7;
            for(int i=0;i<9;i++)
            {
                double progress=(i*.123+p*1.05)%1;
                // Squaring progress makes each box accelerate as it falls from the top.
                dc.PushTransform(new TranslateTransform((.06+i*.11)*w,h*progress*progress));
                dc.PushTransform(new RotateTransform(22*Math.Sin(i+6*p)));
                dc.PushTransform(new ScaleTransform(zoom,zoom));
                var wrapping = i%2==0 ? Brushes.Crimson : Brushes.Teal;
                dc.DrawRoundedRectangle(wrapping,null,new Rect(-15,-12,30,26),3,3);
                dc.DrawRoundedRectangle(wrapping,null,new Rect(-17,-15,34,8),2,2);
                dc.DrawRectangle(Brushes.Gold,null,new Rect(-3,-15,6,29));
                for(int side=-1;side<=1;side+=2)
                    dc.DrawEllipse(null,new Pen(Brushes.Gold,2.4),new Point(side*5,-18),5,3);
                dc.Pop();dc.Pop();dc.Pop();
            }
            break;
        case 9:
            rotate=p*40;
            for(int i=0;i<4;i++)
            {
                double progress=(p+i*.25)%1;
                dc.PushOpacity(1-progress);
                DrawArt(9,w*(.16+.23*i),h*(i%2==0?.33:.61),2.6*Math.Sqrt(progress),i*19,dc,zoom,p);
                dc.Pop();
            }
            break;
        case 10:
            y+=h*(.69*(1-ease)-pop*.69);rotate=shake*5;
            for(int i=0;i<9;i++)
            {
                double progress=(p*7+i/9.0)%1;
                dc.PushOpacity(1-progress);
                // Uses the already shifted y, so the ellipses trail below the moving centrepiece,
                // growing and fading seven times per run.
                dc.DrawEllipse(Brushes.Orange,new Pen(Brushes.Gold,1),new Point(cx+8*Math.Sin(i),y+zoom*(43+74*progress)),zoom*(4+9*progress),zoom*(6+9*progress));
                dc.Pop();
            }
            break;
        case 11:
            x+=shake*w*.08;y+=18*Math.Cos(p*Math.PI*4);artScale*=1+Math.Sin(Math.PI*p)*.4;rotate=shake*13;
            break;
        case 12:
            for(int bolt=0;bolt<3;bolt++)
            {
                var from=new Point(w*(.19+.31*bolt),0);
                for(int segment=1;segment<=10;segment++)
                {
                    // Ten segments alternate sides and step down 0.07h each, reaching 0.7h; the
                    // wide translucent pen drawn first glows under the thin one.
                    var to=new Point(from.X+(segment%2==0?-1:1)*(.04*w+10*Math.Sin(bolt+segment+p*10)),h*segment*.07);
                    dc.DrawLine(new Pen(UI.Paint("#88FFE84D"),9),from,to);
                    dc.DrawLine(new Pen(Brushes.Ivory,3),from,to);
                    from=to;
                }
            }
            break;
        case 13:
            rotate=shake*20;artScale*=1+.2*Math.Abs(shake);
            for(int i=0;i<22;i++)
            {
                double height=h*(.04+.21*Math.Abs(Math.Sin(p*15+i*.42)));
                dc.DrawRoundedRectangle(i%2==0?Brushes.HotPink:Brushes.Turquoise,null,new Rect(w*i/22,h-height,w/28,height+4),6,6);
            }
            break;
        case 14:
            // Dividing by zoom cancels DrawArt's zoom, so these pieces scale with width alone: w=850
            // gives 1.
            for(int i=0;i<13;i++) DrawArt(14,w*i/12,h*(.69+.14*Math.Sin(i*.81+p*10)),w/zoom/850,0,dc,zoom,p);
            y+=shake*15;
            break;
        case 15:
            for(int i=0;i<68;i++)
            {
                double py=h*(.25+.14*Math.Sin(i*.14+p*5)+.1*Math.Sin(i*.06+p*8));
                dc.PushOpacity(.27);
                dc.DrawRoundedRectangle(i<34?Brushes.Aquamarine:Brushes.Plum,null,new Rect(i*w/68,py,w/47,h*.28),12,12);
                dc.Pop();
            }
            break;
        }
        // Drawn after the extras so it sits on top, using the x, y, rotate and artScale set
        // above.
        DrawArt(theme,x,y,artScale,rotate,dc,zoom,p);
        dc.PushTransform(new TranslateTransform(cx,cy+54*zoom));
        dc.PushTransform(new ScaleTransform(zoom*ease,zoom*ease));
        // Pill padded 24 px around the caption with radius 24 for round ends, scaling in with
        // ease.
        dc.DrawRoundedRectangle(BuzzArt.Fill(theme),new Pen(Brushes.White,2),new Rect(-label.Width/2-24,-24,label.Width+48,48),24,24);
        dc.DrawText(label,new Point(-label.Width/2,-label.Height/2));
        // Pops the caption's two transforms and the opening fade.
        dc.Pop();dc.Pop();dc.Pop();
    }
}
