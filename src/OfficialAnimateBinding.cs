/*
 * Shows the frames of a loaded asset on a panel by swapping the texture in the panel's own copy of
 * its style box. The frames advance on a timer, advance only while the panel is hovered, or act as
 * normal, pressed and hover images driven by mouse events. Configure must run before the node
 * enters the tree, because _Ready reads the interval and frame count that Configure sets.
 */
using Godot;
using System;

public partial class OfficialAnimateBinding : Node {
    private PanelContainer image;
    private ClassicAssetLoader.WasAsset frames;
    private StyleBoxTexture style;
    private double interval;
    private double elapsed;
    private int frame;
    private int mode;
    private bool loop;
    private bool hovered;
    public void Configure(PanelContainer target, ClassicAssetLoader.WasAsset source, int speed, int initialFrame, bool playLoop, int animationMode) {
        image=target; frames=source; frame=Math.Clamp(initialFrame,0,source.FrameNum-1); mode=animationMode; loop=playLoop;
        // Speed 0 or below -1 gives 0, which stops the timer. Speed -1 gives 0.033s, and speed n
        // gives 0.033*(n+1); for example, speed 2 gives 0.099s.
        interval=speed==0||speed<-1?0:0.033*(speed==-1?1:speed+1);
        // The copy lets this panel's texture change without touching a style box that other
        // controls may share.
        style=(StyleBoxTexture)image.GetThemeStylebox("panel").Duplicate();
        image.AddThemeStyleboxOverride("panel",style);
        style.Texture=frames.Frames[0,frame];
        if(mode!=0){
            image.MouseFilter=Control.MouseFilterEnum.Pass;
            image.MouseEntered+=()=>{hovered=true;if(mode==2)ShowFrame(2);};
            image.MouseExited+=()=>{hovered=false;elapsed=0;ShowFrame(0);};
            // In mode 2, frame 1 shows while the left button is held, then frame 2 on release
            // while hovered, otherwise frame 0.
            image.GuiInput+=input=>{if(mode==2&&input is InputEventMouseButton click&&click.ButtonIndex==MouseButton.Left)ShowFrame(click.Pressed?1:hovered?2:0);};
        }
        GameLog.D($"[OfficialAnimate] control={target.Name} frames={frames.FrameNum} interval_ms={interval*1000} loop={loop} mode={mode}");
    }
    public override void _Ready() => SetProcess(interval>0&&frames.FrameNum>1);
    private void ShowFrame(int index){frame=Math.Min(index,frames.FrameNum-1); style.Texture=frames.Frames[0,frame];}
    public override void _Process(double delta) {
        if(!image.IsVisibleInTree()||mode==2||(mode==1&&!hovered))return;
        // Only whole intervals are used, and the leftover time is kept. With 0.07s elapsed and a
        // 0.033s interval, advance is 2 and 0.004s carries over.
        elapsed+=delta; int advance=(int)(elapsed/interval); if(advance==0)return; elapsed-=advance*interval;
        int next=frame+advance;
        if(loop)ShowFrame(next%frames.FrameNum);
        else { ShowFrame(next); if(next>=frames.FrameNum-1&&mode!=1)SetProcess(false); }
    }
}
