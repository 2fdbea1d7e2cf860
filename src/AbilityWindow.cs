/*
 * Plays a one-shot ability animation in a borderless, transparent, click-through window, which
 * Native.Overlay places at the given screen point. The constructor takes one of two paths.
 * Non-robot characters found by Characters get pose and effect frames from Catalog.DoubleClick and
 * timing from Characters. All others get frame lists, durations and anchors chosen here by name.
 * Loaded hides and disables the owner (except Astra on the second path) and starts the stopwatch
 * and timer. Each Tick picks frames and opacities from elapsed time, and Closed restores the
 * owner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace CompanionDock;
public sealed class AbilityWindow:Window, ILayered
{
    /// <summary>
    /// Ticks at about 60 Hz, but Tick reads the stopwatch rather than counting ticks, so late ticks
    /// never stretch the animation.
    /// </summary>
    readonly CompanionWindow owner;readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(1.0/60) };
    readonly Stopwatch clock=new();
    readonly Image sprite=new() { Stretch=Stretch.Uniform },burst=new() { Stretch=Stretch.Uniform },ring=new() { Stretch=Stretch.Uniform };
    /// <summary>
    /// effects is set only on the Catalog.DoubleClick path, and Tick uses its null check to choose
    /// its branch.
    /// </summary>
    readonly BitmapSource[] frames;readonly double duration;readonly string name;readonly BitmapSource[]? effects;
    public AbilityWindow(CompanionWindow owner,int x,int y)
    {
        this.owner=owner;name=owner.Profile.Name;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;Topmost=Layering.Front;ShowInTaskbar=false;ShowActivated=false;ResizeMode=ResizeMode.NoResize;IsHitTestVisible=false;Layering.Track(this);Canvas canvas=new();Content=canvas;
        var character=Characters.Find(name);
        if(character is not null && !character.Robot)
        {
            // Source projection layer activated by double click
            var activation=Math.Max(100,Math.Min(280,owner.Height*1.15));
            // activation is the owner height times 1.15, clamped to 100..280. For example, a
            // 200-high owner gives 230, and the window is then 345 by 425.5.
            Width=activation*1.5;Height=activation*1.85;
            var actionSet=Catalog.DoubleClick(owner.Profile,activation)??throw new FileNotFoundException($"Missing double-click artwork for {name}");
            frames=actionSet.Item1;effects=actionSet.Item2;duration=0.76;
            // A left offset of .25 centres the sprite in the 1.5-wide window, and a top offset of
            // .85 puts its bottom on the window's 1.85 bottom edge.
            sprite.Width=sprite.Height=activation;Canvas.SetLeft(sprite,activation*.25);Canvas.SetTop(sprite,activation*.85);
            burst.Width=activation*1.5;burst.Height=activation*1.2;canvas.Children.Add(sprite);canvas.Children.Add(burst);
            sprite.Source=frames[0];sprite.Opacity=0;burst.Opacity=0;SourceInitialized+=(_,_)=>Native.Overlay(this,x,y,0.50,2.0/3.0,Layering.Front);Loaded+=(_,_)=>{owner.Opacity=0;owner.IsHitTestVisible=false;clock.Start();timer.Start();};timer.Tick+=(_,_)=>Tick();Closed+=(_,_)=>{timer.Stop();owner.Opacity=1;owner.IsHitTestVisible=true;};
            return;
        }
        // Halo's window is a quarter taller than it is wide.
        Width=Math.Max(100,owner.Width*1.3);Height=Width*(name=="Halo"?1.25:1);
        foreach(var i in new[] { sprite,burst,ring }) { i.Width=i.Height=Width;canvas.Children.Add(i); }
        burst.Opacity=ring.Opacity=0;
        var p=owner.Profile;
        var files=name switch { "Halo"=>new[] { "action-double-heart-v2-1","action-double-heart-v2-2","action-double-heart-v2-3","action-double-heart-v2-4","action-double-heart-v2-5" },"Nova"=>new[] { "action-double-teleport-1","action-double-teleport-2","action-double-teleport-3","action-double-teleport-4" },"Comet"=>new[] { "summon-double-wind-up-right","summon-double-attack-right","summon-double-follow-through-right" },"Torq"=>new[] { "action-double-stomp-right" },_=>new[] { "attack-1","attack-2" } };
        // Each frame is loaded at the window width, and Astra passes an extra "astra-cat" argument
        // to Catalog.Image.
        frames=Array.ConvertAll(files,r=>Catalog.Image(p,r,Width,name=="Astra"?"astra-cat":null));
        duration=name switch { "Halo"=>1.35,"Nova"=>0.85,"Comet"=>0.60,"Torq"=>0.65,_=>0.65 };
        if(name=="Halo")
        {
            Canvas.SetTop(sprite,0);Canvas.SetTop(burst,Width*0.25);Canvas.SetTop(ring,Width*0.25);
            burst.Source=Catalog.Image(p,"action-double-burst-v2",Width,null);
            ring.Source=Catalog.Image(p,"action-double-ring-v2",Width,null);
        }
        if(name=="Nova") { burst.Source=Catalog.Image(p,"action-double-teleport-5",Width,null);ring.Source=Catalog.Image(p,"action-double-teleport-6",Width,null); }
        sprite.Source=frames[0];sprite.Opacity=0;
        // The click counts as left when x is left of the owner's centre in screen coordinates, and
        // the sprite is then mirrored about its own centre.
        bool left=x<owner.PointToScreen(new Point(owner.Width/2,owner.Height/2)).X;
        if(left)
        {
            sprite.RenderTransformOrigin=new Point(.5,.5);sprite.RenderTransform=new ScaleTransform(-1,1);
        }
        // "original" resolves to the character's default colour so the colour checks below still
        // match.
        var fur=p.Color=="original"?Catalog.DefaultColor(p.Name):p.Color;
        var anchorX=0.50;var anchorY=name=="Halo"?.75:.50;
        if(name=="Torq")
        {
            anchorX=left?0.51:0.49;
            anchorY=fur=="pink"?0.82:fur=="orange"?0.80:0.78;
        }
        if(name=="Comet")
        {
            anchorX=fur=="red"||fur=="orange"?0.87:0.95;
            anchorY=fur=="red"?0.11:fur=="orange"?0.02:0.03;
            // A left click mirrors Comet's horizontal anchor, so 0.87 becomes 0.13.
            if(left)anchorX=1-anchorX;
        }
        SourceInitialized+=(_,_)=>Native.Overlay(this,x,y,anchorX,anchorY,Layering.Front);
        Loaded+=(_,_)=>{ if(name!="Astra") { owner.Opacity=0;owner.IsHitTestVisible=false; } clock.Start();timer.Start(); };timer.Tick+=(_,_)=>Tick();Closed+=(_,_)=>{timer.Stop();owner.Opacity=1;owner.IsHitTestVisible=true;};
    }
    static double Clamp(double v)=>Math.Clamp(v,0,1);
    static void Scale(Image image,double scale)
    {
        image.RenderTransformOrigin=new Point(.5,.5);
        image.RenderTransform=new ScaleTransform(scale,scale);
    }
    void Tick()
    {
        // Closing at duration fires the Closed handler, which stops the timer and shows the owner
        // again.
        double t=clock.Elapsed.TotalSeconds;if(t>=duration) { Close();return; }
        if(effects is not null)
        {
            sprite.Source=frames[Characters.PoseIndex(t)];sprite.Opacity=Characters.PoseOpacity(t);
            if(Characters.EffectIndex(t) is int shownEffect) { burst.Source=effects[shownEffect];burst.Opacity=1; } else burst.Opacity=0;
            return;
        }
        // Thresholds are in seconds, so Halo at t=0.5 shows frame 2. Each index stays below that
        // name's frame count: Halo 5, Nova 4, Comet 3, Astra 2, and index 0 otherwise.
        int i=name switch { "Halo"=>t<.16?0:t<.38?1:t<.64?2:t<.98?3:4,"Nova"=>t<.14?0:t<.30?1:t<.48?2:3,"Comet"=>t<.16?0:t<.34?1:2,"Astra"=> t<.25?0:1,_=>0 };
        // Fades in over 0.06 s and out over the last 0.12 s, so t=0.03 gives opacity 0.5.
        sprite.Source=frames[i];sprite.Opacity=Clamp(t/.06)*Clamp((duration-t)/.12);
        if(name=="Halo")
        {
            // h counts from 0.64 s. At t=0.8, h=0.16, which gives a burst opacity of 0.5 and a
            // burst scale of .45+.5*.5=.7.
            double h=Math.Max(0,t-.64);burst.Opacity=Clamp(h/.055)*Clamp(1-h/.32);ring.Opacity=Clamp(h/.12)*Clamp((duration-t)/.22);
            Scale(burst,.45+Clamp(h/.32)*.5);Scale(ring,.45+Clamp(h/.55)*.55);
        }
        if(name=="Nova")
        {
            // Nova's effects stay hidden before 0.30 s and fade to zero at 0.78 s. The burst shows
            // until 0.52 s and the ring after it.
            double visible=t<.30?0:Clamp((.78-t)/.20);
            burst.Opacity=t<.52?visible:0;ring.Opacity=t>=.52?visible:0;
            double scale=.55+Clamp((t-.30)/.40)*.45;Scale(burst,scale);Scale(ring,scale);
        }
        // Torq drops from 28 px above its spot to 0 over the first 0.23 s.
        if(name=="Torq") Canvas.SetTop(sprite,-28*(1-Clamp(t/.23)));
    }
}
