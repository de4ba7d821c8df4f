/*
 * A square, clickable cell that plays one emoji's frames from EmojiAnimCache and reports its id
 * through OnPicked when left-clicked. Make sets the size, and _Ready builds a hidden hover frame
 * and a frame player, sizes them with SyncChildBoxes, then loads the frames. Hovering shows the
 * frame and a tooltip only when the cache entry is valid and has frames. Leaving the cell or
 * removing it from the tree hides the tooltip.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 表情动画选择框单元
/// v2.30.1：改用公共官服 Kit 底层组件；九宫格外框不再随动态图片伸缩。
/// </summary>
public partial class EmojiCell : Control
{
    private int _id;
    /// <summary>
    /// Tracks whether the pointer is over the cell, so _ExitTree knows whether a tooltip it opened
    /// still needs hiding.
    /// </summary>
    private bool _hover;

    private OfficialNineSlice _hoverBg;
    private OfficialFramePlayer _player;

    public event Action<int> OnPicked;

    /// <summary>
    /// Sets both the minimum size and the size, so the cell has a usable box before layout runs or
    /// _Ready is called.
    /// </summary>
    public static EmojiCell Make(int id, int cellSize)
    {
        var c = new EmojiCell { _id = id };
        var s = OfficialSkinPresets.Vec(cellSize, cellSize);
        c.CustomMinimumSize = s;
        c.Size = s;
        return c;
    }

    public override void _Ready()
    {
        // Stop lets the cell itself receive clicks. Both children below use Ignore, so they never
        // take mouse input away from the cell.
        MouseFilter = MouseFilterEnum.Stop;

        _hoverBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            this, "HoverBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _hoverBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
        _hoverBg.StretchFlag = 3;
        _hoverBg.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        _hoverBg.BlockInput = false;
        _hoverBg.MouseFilter = MouseFilterEnum.Ignore;
        _hoverBg.Visible = false;

        _player = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(
            this, "EmojiPlayer", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        // The player gets no animation spec here; its frames come from the cache in
        // BindEmojiFrames.
        _player.AnimSpec = string.Empty;
        _player.Fps = 10f;
        _player.Loop = true;
        _player.AutoHideOnFinish = false;
        _player.FitToBox = true;
        _player.MouseFilter = MouseFilterEnum.Ignore;

        // Children are sized first, so the player already knows its box when frames are bound.
        SyncChildBoxes();
        BindEmojiFrames();

        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
    }

    public override void _ExitTree()
    {
        if (_hover)
        {
            _hover = false;
            // Without this, a tooltip opened on hover would stay on screen if the cell is freed
            // while hovered, for example when the popup closes.
            TooltipManager.Instance?.HideTooltip();
        }
        base._ExitTree();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb
            && mb.Pressed
            && mb.ButtonIndex == MouseButton.Left)
        {
            var entry = EmojiAnimCache.Get(_id);
            if (entry == null || !entry.IsValid)
            {
                // A click on a missing or invalid emoji is still consumed, but OnPicked is not
                // raised.
                AcceptEvent();
                return;
            }

            TooltipManager.Instance?.HideTooltip();
            OnPicked?.Invoke(_id);
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // The IsNodeReady check skips resize notifications that arrive before _Ready has created
        // the children.
        if (what == NotificationResized && IsNodeReady())
            SyncChildBoxes();
    }

    private void OnMouseEntered()
    {
        _hover = true;

        var entry = EmojiAnimCache.Get(_id);
        bool canHover = entry != null && entry.IsValid && entry.FrameNum > 0;

        if (_hoverBg != null)
        {
            _hoverBg.Visible = canHover;
            if (canHover)
                _hoverBg.RefreshVisual();
        }

        if (canHover)
        {
            // Uses the minimum size when layout has not yet given the cell a real size, so the
            // tooltip anchor never has zero area.
            Vector2 cellSize = Size.X > 0f && Size.Y > 0f ? Size : CustomMinimumSize;
            Rect2 anchor = new Rect2(GlobalPosition, cellSize);
            TooltipManager.Instance?.Show(
                ItemTooltipFactory.Info($"#{_id}", null, null, null), anchor);
        }
    }

    private void OnMouseExited()
    {
        _hover = false;
        if (_hoverBg != null) _hoverBg.Visible = false;
        TooltipManager.Instance?.HideTooltip();
    }

    private void SyncChildBoxes()
    {
        float w = Size.X > 0f ? Size.X : CustomMinimumSize.X;
        float h = Size.Y > 0f ? Size.Y : CustomMinimumSize.Y;
        if (w <= 0f || h <= 0f)
            return;

        if (_hoverBg != null)
            OfficialSkinPresets.ApplyBox(_hoverBg, 0f, 0f, w, h);

        if (_player != null)
        {
            const float inset = 2f;
            // With a 36-pixel cell, inner = max(16, 36 − 4) = 32 and the player sits at (2, 2).
            // Below 20 pixels the 16-pixel floor makes the player larger than the cell.
            float inner = MathF.Max(16f, w - inset * 2f);
            float innerH = MathF.Max(16f, h - inset * 2f);
            _player.PlayerSize = OfficialSkinPresets.Vec(inner, innerH);
            OfficialSkinPresets.ApplyBox(_player, inset, inset, inner, innerH);
        }
    }

    private void BindEmojiFrames()
    {
        if (_player == null) return;

        var entry = EmojiAnimCache.Get(_id);
        if (entry == null || !entry.IsValid || entry.FrameNum <= 0
            || entry.Textures == null || entry.Textures.Length == 0)
        {
            // Passing an empty array clears the player instead of leaving frames from an earlier
            // bind.
            _player.SetRuntimeFrames(Array.Empty<ImageTexture>());
            return;
        }

        _player.SetRuntimeFrames(entry.Textures);
    }
}
