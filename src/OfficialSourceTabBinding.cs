/*
 * Drives a tab button's look from a frame state machine, with OfficialSourceTabFrames.Apply
 * computing every state change. Button signals are turned into action names, and Paint copies the
 * chosen frame into all of the button's texture style slots. Configure must run before _Ready,
 * because _Ready subscribes to the configured button.
 */
using System.Linq;
using Godot;

// 标签按钮按源码状态机切换帧，并把 Normal 资产层上的当前帧写入所有样式。
public partial class OfficialSourceTabBinding : Node
{
    private Button button;
    private ClassicAssetLoader.WasAsset frames;
    private StyleBoxTexture[] styles;
    private int state, frame;
    private bool selected, physicalDown, disabled;

    public void Configure(Button target, ClassicAssetLoader.WasAsset asset)
    {
        button = target;
        frames = asset;
        // Each of these theme styles is cast to StyleBoxTexture, so every slot must be a texture
        // style.
        styles = new[] { "normal", "hover", "pressed", "disabled", "hover_pressed" }
            .Select(slot => (StyleBoxTexture)button.GetThemeStylebox(slot)).ToArray();
    }

    public override void _Ready()
    {
        button.MouseEntered += Enter; button.MouseExited += Leave;
        button.ButtonDown += Down; button.ButtonUp += Up; button.Toggled += Toggled;
        button.Draw += Paint; Paint();
    }

    public void ApplySourceAction(string action)
    {
        (state, selected, frame) = OfficialSourceTabFrames.Apply(frames.FrameNum, state, selected, frame, action);
        Paint();
        GameLog.D($"[OfficialTranslation.TAB_FRAME] button={button.Name} action={action} state={state} "
            + $"selected={selected} frame={frame}");
    }

    private void Enter() => ApplySourceAction("enter");
    private void Leave() => ApplySourceAction("leave");
    private void Down() { physicalDown = true; ApplySourceAction("down"); }
    /// <summary>
    /// physicalDown is cleared only after "up". The selection check is deferred so it reads
    /// ButtonPressed after the press has been fully handled.
    /// </summary>
    private void Up()
    {
        ApplySourceAction("up");
        physicalDown = false;
        Callable.From(SyncSelection).CallDeferred();
    }
    /// <summary>
    /// During a physical press, Up performs the sync. Toggles from code are synced at once.
    /// </summary>
    private void Toggled(bool value) { if (!physicalDown) SyncSelection(); }
    private void SyncSelection()
    {
        if (selected != button.ButtonPressed)
            ApplySourceAction(button.ButtonPressed ? "select" : "unselect");
    }

    private void Paint()
    {
        // No disabled signal is used, so each draw compares against the cached flag and applies
        // "disable" or "enable" on change.
        if (disabled != button.Disabled)
        {
            disabled = button.Disabled;
            (state, selected, frame) = OfficialSourceTabFrames.Apply(
                frames.FrameNum, state, selected, frame, disabled ? "disable" : "enable");
        }
        // Every slot gets the same texture, so the hover, pressed and other styles all show the
        // state machine's frame.
        foreach (var style in styles) style.Texture = frames.Frames[0, frame];
        button.SetMeta("official_frame", frame);
    }

    public override void _ExitTree()
    {
        button.MouseEntered -= Enter; button.MouseExited -= Leave;
        button.ButtonDown -= Down; button.ButtonUp -= Up; button.Toggled -= Toggled;
        button.Draw -= Paint;
    }
}
