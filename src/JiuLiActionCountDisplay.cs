/*
 * Shows a single on-screen badge for a remaining count out of a total, drawn as one of five cached
 * number images and placed at the magic button anchor of the battle command panel while that
 * panel's menu is visible. The static Show and SetValueImmediate calls create the one shared
 * instance under the scene root when needed, store the remaining and total counts, then call
 * Apply. Apply picks the texture for the count and hands off to UpdateVisibilityAndPosition. Hide
 * zeroes the stored counts and hides the badge but leaves the node in the tree. Textures load once
 * into a static array that every instance shares.
 */
using System;
using System.IO;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 出手次数角标；
/// 播放层挂载 <see cref="OfficialFramePlayer"/>（见 <c>OfficialFramePlayer.tscn</c>）。
/// </summary>
public partial class JiuLiActionCountDisplay : CanvasLayer
{
    /// <summary>
    /// Assigned to Layer in _Ready; canvas layers with a higher number draw above lower ones.
    /// </summary>
    private const int LAYER = 59;
    /// <summary>
    /// The instance every static member acts on; it is checked with IsInstanceValid because it can
    /// refer to a freed node, and it is cleared in _ExitTree.
    /// </summary>
    private static JiuLiActionCountDisplay _current;

    private OfficialNineSlice _holder;
    private OfficialFramePlayer _badge;
    /// <summary>
    /// True only after Apply found a texture for the current count; UpdateVisibilityAndPosition
    /// will not show the badge without it.
    /// </summary>
    private bool _hasBadgeTexture;
    /// <summary>
    /// Together with _lastTotal, these cached counts let _Ready and SyncWithCommandPanel re-show
    /// the badge later; Hide sets both to 0 so the visibility test fails.
    /// </summary>
    private int _lastRemaining;
    private int _lastTotal;
    /// <summary>
    /// Set before loading starts, so an image that failed to load is not retried on later calls.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Indexed directly by count 1 to 5, so slot 0 is never filled.
    /// </summary>
    private static readonly ImageTexture[] _numTex = new ImageTexture[6];

    public static void Show(Node anyInTree, int remaining, int total)
    {
        // Without a caller node in the tree nothing happens, not even a hide.
        if (anyInTree == null || !GodotObject.IsInstanceValid(anyInTree) || !anyInTree.IsInsideTree()) return;
        // A total of 1 or less, or no actions left, hides instead; for example a total of 1 hides
        // the badge.
        if (total <= 1 || remaining <= 0) { Hide(); return; }
        if (_current == null || !GodotObject.IsInstanceValid(_current))
        {
            _current = new JiuLiActionCountDisplay();
            // If _badge is still null when Apply runs, Apply hides, and _Ready replays the cached
            // counts once it runs.
            anyInTree.GetTree().Root.AddChild(_current);
        }
        _current._lastRemaining = remaining;
        _current._lastTotal = total;
        _current.Apply(remaining);
    }

    public static void SetValueImmediate(int remaining, int total, bool visible) =>
        SetValueImmediate(null, remaining, total, visible);

    /// <summary>
    /// Unlike Show, this works without a node in the tree by falling back to the main loop's root,
    /// and visible=false hides.
    /// </summary>
    public static void SetValueImmediate(Node anyInTree, int remaining, int total, bool visible)
    {
        if (!visible || total <= 1 || remaining <= 0) { Hide(); return; }
        if (_current == null || !GodotObject.IsInstanceValid(_current))
        {
            Node root = ResolveSceneRoot(anyInTree);
            // With no root, no instance is created and the counts are not stored.
            if (root == null) return;
            _current = new JiuLiActionCountDisplay();
            root.AddChild(_current);
        }
        _current._lastRemaining = remaining;
        _current._lastTotal = total;
        _current.Apply(remaining);
    }

    public static void Hide()
    {
        if (_current != null && GodotObject.IsInstanceValid(_current))
        {
            _current._lastRemaining = 0;
            _current._lastTotal = 0;
            _current._hasBadgeTexture = false;
            _current.Visible = false;
            if (_current._badge != null && GodotObject.IsInstanceValid(_current._badge))
                _current._badge.Visible = false;
        }
    }

    /// <summary>
    /// 战斗全面退出时的硬清理入口。
    /// </summary>
    public static void HideOnBattleExit()
    {
        Hide();
    }

    /// <summary>测试用：读取当前出手次数。</summary>
    public static int CurrentRemaining => _current == null || !GodotObject.IsInstanceValid(_current) ? 0 : _current._lastRemaining;
    public static int CurrentTotal => _current == null || !GodotObject.IsInstanceValid(_current) ? 0 : _current._lastTotal;
    public static bool IsShowing => _current != null && GodotObject.IsInstanceValid(_current) && _current.Visible;

    private static Node ResolveSceneRoot(Node anyInTree)
    {
        if (anyInTree != null && GodotObject.IsInstanceValid(anyInTree) && anyInTree.IsInsideTree())
            return anyInTree.GetTree().Root;
        var main = Engine.GetMainLoop() as SceneTree;
        if (main != null && main.Root != null && GodotObject.IsInstanceValid(main.Root))
            return main.Root;
        return null;
    }

    /// <summary>
    /// 由主战斗 UI 在按钮栏可见条件变化时调用：
    /// 角标跟随按钮栏显示/隐藏。
    /// </summary>
    public static void SyncWithCommandPanel()
    {
        if (_current == null || !GodotObject.IsInstanceValid(_current)) return;
        _current.UpdateVisibilityAndPosition();
    }

    public override void _ExitTree()
    {
        // Clears the reference only if it still points here, so an old instance leaving the tree
        // does not drop a newer one.
        if (_current == this)
            _current = null;
    }

    public override void _Ready()
    {
        Layer = LAYER;
        _holder = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "Holder", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        // No frame paths, no input blocking and mouse ignored, so the full-rect holder only
        // parents the badge and lets clicks pass through.
        _holder.FramePaths = Array.Empty<string>();
        _holder.BlockInput = false;
        _holder.MouseFilter = Control.MouseFilterEnum.Ignore;
        _holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        _badge = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_holder, "Badge", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _badge.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Holds a single still frame that stays shown at the end instead of looping or
        // auto-hiding.
        _badge.Loop = false;
        _badge.AutoHideOnFinish = false;
        _badge.FitToBox = false;
        _badge.Visible = false;

        EnsureLoaded();
        // 若在按钮栏隐藏期间已有次数缓存，首次 Ready 时按当前按钮栏状态决定是否展示。
        if (_lastTotal > 1 && _lastRemaining > 0)
            Apply(_lastRemaining);
    }

    /// <summary>将 5 张 PNG 加载为 <see cref="ImageTexture"/> 缓存（仅首次）。</summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;

        for (int i = 1; i <= 5; i++)
        {
            // Tries the classic pack first, then a file under client/assets relative to the
            // working directory.
            string rel = "经典风格/出手次数/号" + i + ".png";
            byte[] b = OfficialUiTextureLoader.ReadClassicPackBytes(rel);
            if (b == null)
            {
                string abs = "client/assets/" + rel;
                if (File.Exists(abs)) b = File.ReadAllBytes(abs);
            }
            if (b == null) { GameLog.E("[出手次数] 源素材缺 idx=" + i); continue; }
            Image im = new Image();
            // A PNG that fails to decode leaves its slot null, and Apply then hides the layer for
            // that count.
            if (im.LoadPngFromBuffer(b) != Error.Ok) continue;
            _numTex[i] = ImageTexture.CreateFromImage(im);
        }
    }

    private void Apply(int remaining)
    {
        EnsureLoaded();
        // Clamps to the loaded range: a remaining count of 7 uses image 5, and 0 would use image
        // 1.
        int idx = remaining < 1 ? 1 : remaining > 5 ? 5 : remaining;
        ImageTexture tex = _numTex[idx];
        if (tex == null || _badge == null)
        {
            _hasBadgeTexture = false;
            Visible = false;
            return;
        }
        _hasBadgeTexture = true;
        Vector2 sz = tex.GetSize();
        // The player takes the texture's pixel size; a 48x48 PNG gives a 48x48 badge.
        _badge.PlayerSize = sz;
        _badge.Size = sz;
        _badge.SetRuntimeFrames(new[] { tex });

        UpdateVisibilityAndPosition();
    }

    /// <summary>
    /// 按钮栏可见（<see cref="BattleCommandPanel.IsCommandMenuVisible"/>）且已有角标贴图时显示，
    /// 位置取 <see cref="BattleCommandPanel.GetMagicButtonAnchorPosition"/>。
    /// </summary>
    private void UpdateVisibilityAndPosition()
    {
        BattleCommandPanel command = BattleCommandPanel.Instance;
        bool badgeReady = _badge != null && GodotObject.IsInstanceValid(_badge);
        // Every condition must hold to show the badge; if any fails, both the layer and the badge
        // are hidden.
        if (_lastTotal > 1 && _lastRemaining > 0 && _hasBadgeTexture && badgeReady
            && command != null && GodotObject.IsInstanceValid(command) && command.IsCommandMenuVisible)
        {
            Visible = true;
            _badge.Position = command.GetMagicButtonAnchorPosition(_badge.Size);
            _badge.Visible = true;
            return;
        }

        Visible = false;
        if (badgeReady) _badge.Visible = false;
    }
}
