/*
 * Shows one reusable banner of skill text centred near the bottom of the screen. Show creates the
 * single instance under the scene root on first use, or again after it has been freed. Every call
 * replaces the text and restarts the 1.5 s timer. _Process counts the timer down and hides the
 * layer without freeing it. _ExitTree clears the shared reference, so the next Show builds a new
 * instance.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// V2-Skill-Banner · 屏幕下方中央 技能名 提示.
///
/// 显示 1.5s 自动消失.
/// Layer 60 屏幕空间 · 下方中央 (底部居中 · 底部留白 110px).
/// </summary>
public partial class SkillBannerDisplay : CanvasLayer
{
    private const double DISPLAY_SEC = 1.5;
    private const float BOTTOM_MARGIN_PX = 110f;
    private const int BANNER_LAYER = 60;
    /// <summary>
    /// The instance Show reuses; it is cleared only by that same instance's _ExitTree.
    /// </summary>
    private static SkillBannerDisplay _current;

    private OfficialNineSlice _holder;
    private OfficialRichText _rtd;
    /// <summary>
    /// Seconds left to show; zero or less means the banner is idle.
    /// </summary>
    private double _ttl;

    /// <summary>在根节点下显示（复用单例）横幅文字，1.5s 后隐藏.</summary>
    public static void Show(Godot.Node anyInTree, string text)
    {
        if (anyInTree == null || !GodotObject.IsInstanceValid(anyInTree) || !anyInTree.IsInsideTree()) return;
        if (_current == null || !GodotObject.IsInstanceValid(_current)) {
            _current = new SkillBannerDisplay();
            // The root is already in the tree, so _Ready runs during AddChild and the label exists
            // before Apply.
            anyInTree.GetTree().Root.AddChild(_current);
        }
        _current.Apply(text);
    }

    public override void _Ready()
    {
        Layer = BANNER_LAYER;
        _holder = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            this, "Holder", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _holder.FramePaths = Array.Empty<string>();
        _holder.BlockInput = false;
        _holder.MouseFilter = Control.MouseFilterEnum.Ignore;
        // ★ holder 铺满全屏（LayoutPreset.FullRect）；全屏不阻点击（MOUSE_FILTER_IGNORE）.★
        _holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // 纯富文本居中 16 粗体白.
        _rtd = OfficialModalHelper.CreateRichLabel(_holder, "BannerText", 0f, 0f,
            UIManager.GAME_W, 24f, string.Empty,
            fontSize: 16, alignMode: 1, singleLine: true, colorRgb: 0xFFFFFF);
        // 默认宽 GAME_W · Apply() 读真实 ContentWidth 设左右中央.
        _rtd.AutoWidth = true;
        _rtd.Interactive = false;
        _rtd.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    private void Apply(string text)
    {
        // Each call restarts the full time, so back-to-back calls keep the banner up.
        _ttl = DISPLAY_SEC;
        if (_rtd != null) {
            // 按真实内容宽度左右居中，距底 BOTTOM_MARGIN_PX.
            _rtd.SetContent(text ?? string.Empty);
            // For a 640-wide screen and 200 px of content, x comes out as 220.
            float contentW = _rtd.Display?.ContentWidth ?? _rtd.Size.X;
            _rtd.Position = new Vector2((UIManager.GAME_W - contentW) / 2f,
                UIManager.GAME_H - BOTTOM_MARGIN_PX);
            // Makes the banner visible again after an earlier timeout hid it.
            Visible = true;
        }
    }

    public override void _Process(double delta)
    {
        if (_ttl <= 0) return;
        _ttl -= delta;
        // Only hides the layer; the node stays in the tree for reuse.
        if (_ttl <= 0) Visible = false;
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(_current, this)) _current = null;
    }
}
