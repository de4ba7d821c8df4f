/*
 * Drives a Button's look from one row of sprite frames. Configure installs a texture style box for
 * each theme slot, and Refresh swaps their textures as hover, press, disable and toggle state
 * change. Configure has to run before the node enters the tree, because _Ready subscribes to the
 * button's signals. Every redraw works out the current frame again, stores it as "official_frame"
 * metadata and logs only when the state or selection has changed.
 */
using Godot;
using System; using System.Collections.Generic;
public partial class OfficialSpriteButtonBinding : Node
{
    static readonly string[] Slots = ["normal", "hover", "pressed", "disabled", "hover_pressed"];
    Button button = null!; ImageTexture[] frames; StyleBoxTexture[] styles;
    bool physicalDown; int currentFrame;
    OfficialButtonState? lastState; bool lastSelected;
    public void Configure(Button target, ClassicAssetLoader.WasAsset asset, Vector4I margins)
    {
        button = target; currentFrame = 0; frames = new ImageTexture[asset.FrameNum];
        for (int i=0;i<frames.Length;i++) frames[i] = asset.Frames[0, i]; styles = new StyleBoxTexture[Slots.Length]; button.BeginBulkThemeOverride();
        // The expand margins add BaseX on the left and take it away on the right, and do the same
        // with BaseY vertically, so the texture shifts by that offset without changing size. Zero
        // content margins let the label use the whole rect.
        for (int i=0;i<styles.Length;i++) { styles[i] = new StyleBoxTexture { Texture = frames[0], TextureMarginLeft = margins.X, TextureMarginTop = margins.Y, TextureMarginRight = margins.Z, TextureMarginBottom = margins.W, ExpandMarginLeft = asset.BaseX, ExpandMarginTop = asset.BaseY, ExpandMarginRight = -asset.BaseX, ExpandMarginBottom = -asset.BaseY }; styles[i].ContentMarginLeft = 0; styles[i].ContentMarginTop = 0; styles[i].ContentMarginRight = 0; styles[i].ContentMarginBottom = 0; button.AddThemeStyleboxOverride(Slots[i], styles[i]); } button.EndBulkThemeOverride(); Refresh();
    }
    public override void _Ready() { button.MouseEntered += Refresh; button.MouseExited += Refresh; button.ButtonDown += OnDown; button.ButtonUp += OnUp; button.Toggled += OnToggled; System.Action draw = Observe; button.Draw += draw; Refresh(); }
    void OnDown() { physicalDown = true; Refresh(); }
    void OnUp() { physicalDown = false; Refresh(); }
    void OnToggled(bool value) => Refresh();
    /// <summary>
    /// Disabling clears the tracked press, so a button re-enabled while the mouse was held does not
    /// show as pressed. A press dragged off the button shows Normal.
    /// </summary>
    OfficialButtonState State() { if (button.Disabled) { physicalDown = false; return OfficialButtonState.Disabled; } if (physicalDown && button.IsHovered()) { return OfficialButtonState.Pressed; } return button.IsHovered() ? OfficialButtonState.Hover : OfficialButtonState.Normal; }
    public void Refresh()
    {
        var state = State(); bool selected = button.ToggleMode && button.ButtonPressed;
        int? Frame(OfficialButtonState s) { return OfficialButtonFrames.Select(frames.Length, s, selected); }
        currentFrame = OfficialButtonFrames.Select(frames.Length, state, selected) ?? currentFrame;
        // The entries follow the Slots order. When the button is toggled on, the normal slot shows
        // the pressed frame, so the selected button looks held down.
        var frameStates = selected
            ? new int?[] { Frame(OfficialButtonState.Pressed), Frame(OfficialButtonState.Hover), Frame(OfficialButtonState.Normal), Frame(OfficialButtonState.Disabled), Frame(OfficialButtonState.Hover) }
            : new int?[] { Frame(OfficialButtonState.Normal), Frame(OfficialButtonState.Hover), Frame(OfficialButtonState.Pressed), Frame(OfficialButtonState.Disabled), Frame(OfficialButtonState.Hover) };
        // Slots with no frame for their state reuse currentFrame, which is the live state's frame
        // or, when Select gives null, the last one chosen.
        for (int i=0;i<styles.Length;i++) styles[i].Texture = frames[frameStates[i] ?? currentFrame];
        Observe();
    }
    void Observe() { var state = State(); bool selected = button.ToggleMode && button.ButtonPressed; currentFrame = OfficialButtonFrames.Select(frames.Length, state, selected) ?? currentFrame; button.SetMeta("official_frame", currentFrame); if (state != lastState || selected != lastSelected) { GameLog.D($"[OfficialButton] id={button.Name} state={state} selected={selected} frame={currentFrame} frames={frames.Length}"); lastState=state; lastSelected=selected; } }
    public override void _ExitTree() { button.MouseEntered -= Refresh; button.MouseExited -= Refresh; button.ButtonDown -= OnDown; button.ButtonUp -= OnUp; button.Toggled -= OnToggled; button.Draw -= Observe; }
}
