/*
 * Places a caption label on a button and colours it from the button's state, recomputing both
 * whenever the button or label signals a change. Configure must be called before _Ready, which
 * subscribes to the signals and does the first Refresh.
 */
using Godot;

public partial class OfficialButtonCaptionBinding : Node {
    private Button button;
    private Label caption;
    private Vector2I offset;
    private int alignment;
    private bool nineSlice;
    private bool physicalDown;
    private int normalColor=0xFFFFFF,hoverColor,selectedColor,disabledColor,lastColor=-1;
    /// <summary>
    /// NaN never equals any value, so the first Refresh always sets the caption position.
    /// </summary>
    private Vector2 lastPosition=new(float.NaN,float.NaN);

    public void Configure(Button target,Label text,Vector2I textOffset,int align,bool useNineSlice=true){button=target;caption=text;offset=textOffset;alignment=align;nineSlice=useNineSlice;}
    public void ConfigureColors(int normal,int hover,int selected,int disabled){normalColor=normal;hoverColor=hover;selectedColor=selected;disabledColor=disabled;}
    public override void _Ready(){
        button.Resized+=Refresh; button.MouseEntered+=Refresh; button.MouseExited+=Refresh;
        button.ButtonDown+=OnDown; button.ButtonUp+=OnUp; button.Toggled+=OnToggled; button.Draw+=Refresh; caption.MinimumSizeChanged+=Refresh;
        Refresh();
    }
    private void OnDown(){physicalDown=true;Refresh();}
    private void OnUp(){physicalDown=false;Refresh();}
    private void OnToggled(bool selected){Refresh();}
    private void Refresh(){
        // Clearing the flag keeps a button that is disabled mid-press from showing as pressed once
        // it is enabled again.
        if(button.Disabled)physicalDown=false;
        // The pressed state needs the pointer over the button, so dragging off while holding shows
        // the hovered or normal state.
        var state=button.Disabled?OfficialButtonState.Disabled:physicalDown&&button.IsHovered()?OfficialButtonState.Pressed:button.IsHovered()?OfficialButtonState.Hovered:OfficialButtonState.Normal;
        // Priority is disabled, then selected toggle, then hover, then normal, and a colour of 0
        // means unset. Each 0xRRGGBB value is split into channels; for example, 0x336699 gives a
        // red of 0x33/255, which is 0.2.
        int color=button.Disabled&&disabledColor!=0?disabledColor:button.ToggleMode&&button.ButtonPressed&&selectedColor!=0?selectedColor:button.IsHovered()&&hoverColor!=0?hoverColor:normalColor;
        if(color!=lastColor){lastColor=color;ClassicPanelTemplate.ApplyButtonFontColor(caption,new Color(((color>>16)&255)/255f,((color>>8)&255)/255f,(color&255)/255f));}
        var minimum=caption.GetMinimumSize();
        // The label is sized to its text first, so Place receives the true text extent.
        caption.Size=minimum;
        var place=OfficialButtonCaptionLayout.Place(((int)button.Size.X,(int)button.Size.Y),(0,0,(int)minimum.X,(int)minimum.Y),(offset.X,offset.Y),alignment,state,button.ToggleMode,button.ButtonPressed,nineSlice);
        var position=new Vector2(place.Item1,place.Item2);
        if(position==lastPosition)return;
        caption.Position=position;lastPosition=position;
        GameLog.D($"[OfficialCaption] button={button.Name} state={state} checked={button.ButtonPressed} text_size={minimum} position={position}");
    }
    public override void _ExitTree(){
        // Detaching the handlers stops the button and label from calling Refresh on this node
        // after it leaves the tree.
        button.Resized-=Refresh;button.MouseEntered-=Refresh;button.MouseExited-=Refresh;
        button.ButtonDown-=OnDown;button.ButtonUp-=OnUp;button.Toggled-=OnToggled;button.Draw-=Refresh;caption.MinimumSizeChanged-=Refresh;
    }
}
