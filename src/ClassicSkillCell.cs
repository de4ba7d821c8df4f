/*
 * Builds a square skill slot control entirely in code. _Ready creates the child layers in drawing
 * order, replays Bind and RebindHover with the stored property values, and hooks up the hover and
 * resize signals. Bind and RebindHover can be called before the node is ready: they only store
 * their arguments, and _Ready applies them later. Entering the cell shows the hover frame and,
 * when GateInfo is set, rebuilds the tooltip. Releasing the left or right mouse button raises the
 * matching click event.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 技能格（边长 CellSize）：底框 → 图标（无图标时显示首字）→ 冷却回合 → 锁 / 必带标记 → 悬停框 / 选中框。
/// 左键 / 右键在松开时触发 OnLeftClick / OnRightClick；悬停播放技能动态图标（SkillHoverIcon）。
/// </summary>
public partial class ClassicSkillCell : Control
{
    public event Action OnLeftClick;
    public event Action OnRightClick;

    /// <summary>
    /// Read only in _Ready, and only when no CustomMinimumSize was set, so changing it afterwards
    /// does not resize the cell.
    /// </summary>
    [Export] public int CellSize { get; set; } = 50;
    [Export] public string SkillName { get; set; } = "";
    [Export] public int SkillId { get; set; }
    [Export] public string FallbackChar { get; set; } = "";
    [Export] public string HoverSkillName { get; set; } = "";
    [Export] public string IconWasPath { get; set; } = "";
    [Export] public int CooldownTurns { get; set; }
    /// <summary>是否绘制技能格底框；官服视图自带底图时关掉。</summary>
    [Export] public bool ShowBackgroundFrame { get; set; } = true;
    /// <summary>必带技能：左上角金色"必"字。</summary>
    [Export] public bool MustHave { get; set; }
    /// <summary>格子未解锁。</summary>
    [Export] public bool Locked { get; set; }
    /// <summary>技能被锁定（不会被替换）。</summary>
    [Export] public bool SkillLocked { get; set; }
    /// <summary>
    /// Checked before IconWasPath when Bind runs. It is not applied by itself, so Bind must run
    /// again after it changes.
    /// </summary>
    public Texture2D StaticIcon { get; set; }
    /// <summary>解锁条件（标题, 说明）；悬停时追加到提示。</summary>
    public Func<(string, string)> GateInfo { get; set; }

    /// <summary>
    /// Before _Ready the frame does not exist yet, so the setter only stores the flag; Bind then
    /// applies it to the frame.
    /// </summary>
    [Export]
    public bool Selected
    {
        get => _selected;
        set { _selected = value; if (_selectedFrame != null) _selectedFrame.Visible = value; }
    }

    private bool _selected;
    private NinePatchRect _bgFrame;
    private TextureRect _icon;
    private Label _fallback;
    private Label _cooldown;
    private TextureRect _lockIcon;
    private Label _mustHave;
    private NinePatchRect _hoverFrame;
    private NinePatchRect _selectedFrame;
    /// <summary>
    /// Tooltip as it stood at _Ready. OnHoverEnter rebuilds TooltipText from this base on each
    /// hover instead of appending to the current text, so gate lines never pile up.
    /// </summary>
    private string _baseTooltip = "";

    public override void _Ready()
    {
        // Stop lets the cell receive hover and click events itself. Every child sets Ignore, so
        // the mouse passes through them to this control.
        MouseFilter = MouseFilterEnum.Stop;
        var edge = new Vector2(CellSize, CellSize);
        // A minimum size set in the scene wins. Otherwise a CellSize of 50 gives a 50x50 cell.
        if (CustomMinimumSize == Vector2.Zero) CustomMinimumSize = edge;
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        // Children are added in the order they draw, so later layers sit on top: the frames go
        // under the icon, and the hover and selected frames go above everything.
        _bgFrame = MakeFrame("BgFrame", OfficialSkinPresets.SkillSlotNormal);
        _icon = new TextureRect
        {
            Name = "IconRect",
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        // The margin of 2 insets the icon 2 px from each edge of the cell.
        _icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 2);
        AddChild(_icon);
        _fallback = MakeLabel("FallbackChar", 24, ClassicColorRules.WHITE);
        _fallback.SetAnchorsPreset(LayoutPreset.FullRect);
        _fallback.HorizontalAlignment = HorizontalAlignment.Center;
        _fallback.VerticalAlignment = VerticalAlignment.Center;
        _cooldown = MakeLabel("Cooldown", 14, ClassicColorRules.RED);
        _cooldown.SetAnchorsPreset(LayoutPreset.FullRect);
        _cooldown.HorizontalAlignment = HorizontalAlignment.Right;
        _cooldown.VerticalAlignment = VerticalAlignment.Bottom;
        _mustHave = MakeLabel("MustHave", 12, ClassicColorRules.TITLE_GOLD);
        _mustHave.Text = "必";
        // Sits 2 px in at the top-left, opposite the lock icon, which PlaceLockIcon puts at the
        // top-right.
        _mustHave.Position = new Vector2(2, 0);
        _lockIcon = new TextureRect
        {
            Name = "LockIcon",
            MouseFilter = MouseFilterEnum.Ignore,
            Texture = OfficialKitAssets.GetTexture(OfficialSkinPresets.ItemSlotLockIcon),
            StretchMode = TextureRect.StretchModeEnum.Keep,
        };
        AddChild(_lockIcon);
        _hoverFrame = MakeFrame("HoverFrame", OfficialSkinPresets.SkillSlotHover);
        _hoverFrame.Visible = false;
        _selectedFrame = MakeFrame("SelectedFrame", OfficialSkinPresets.SkillSlotSelected);

        _baseTooltip = TooltipText ?? "";
        MouseEntered += OnHoverEnter;
        MouseExited += () => _hoverFrame.Visible = false;
        // The lock icon is placed from the cell's width, so it is moved again on every resize.
        Resized += PlaceLockIcon;
        // Applies the values that were stored while the node was not ready.
        Bind(IconWasPath, CooldownTurns, SkillName);
        // Must come after Bind, because RebindHover only attaches when the icon already has a
        // texture.
        RebindHover(HoverSkillName);
    }

    private NinePatchRect MakeFrame(string name, string spec)
    {
        // All three frames use the normal slot's patch margins, the hover and selected textures
        // included; X, Y, Z and W map to left, top, right and bottom.
        var m = OfficialSkinPresets.SkillSlotNormalPatch;
        var frame = new NinePatchRect
        {
            Name = name,
            Texture = OfficialKitAssets.GetTexture(spec),
            PatchMarginLeft = m.X, PatchMarginTop = m.Y, PatchMarginRight = m.Z, PatchMarginBottom = m.W,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        frame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(frame);
        return frame;
    }

    private Label MakeLabel(string name, int fontSize, Color color)
    {
        var label = new Label { Name = name, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        label.AddThemeConstantOverride("outline_size", 2);
        // The custom font is applied only when one is registered; otherwise the label keeps the
        // theme font.
        if (FontRegistry.CustomFont != null) label.AddThemeFontOverride("font", FontRegistry.CustomFont);
        AddChild(label);
        return label;
    }

    /// <summary>重绑图标与状态层：StaticIcon 优先，其次 iconWasPath 的首帧；都没有时显示 FallbackChar。</summary>
    public void Bind(string iconWasPath, int cooldownTurns, string skillName)
    {
        IconWasPath = iconWasPath ?? "";
        CooldownTurns = cooldownTurns;
        SkillName = skillName ?? "";
        // The child nodes do not exist before _Ready; the stored values are applied by the Bind
        // call made there.
        if (!IsNodeReady()) return;
        Texture2D tex = StaticIcon;
        if (tex == null && !string.IsNullOrEmpty(IconWasPath))
        {
            var asset = ClassicAssetLoader.LoadWas(IconWasPath);
            // Only frame [0, 0] is used as the static image. An invalid or fallback asset leaves
            // tex null, so the fallback character shows instead.
            if (asset.Valid && !asset.IsFallback) tex = asset.Frames[0, 0];
        }
        _icon.Texture = tex;
        _icon.Modulate = Colors.White;
        _fallback.Text = tex == null ? FallbackChar ?? "" : "";
        // A zero or negative cooldown shows nothing; 3 shows "3" in the bottom-right corner.
        _cooldown.Text = CooldownTurns > 0 ? CooldownTurns.ToString() : "";
        _bgFrame.Visible = ShowBackgroundFrame;
        _mustHave.Visible = MustHave;
        // One lock icon stands for both the locked cell and the locked skill.
        _lockIcon.Visible = Locked || SkillLocked;
        _selectedFrame.Visible = _selected;
        PlaceLockIcon();
    }

    /// <summary>按 key 重挂悬停动态图标（旧驱动先移除）。</summary>
    public void RebindHover(string hoverKey)
    {
        HoverSkillName = hoverKey ?? "";
        // Before _Ready the icon does not exist, so only the key is stored; _Ready calls this
        // again.
        if (_icon == null) return;
        // Drivers from earlier calls are removed first so animations never stack. RemoveChild
        // detaches the driver at once, and QueueFree frees it later.
        foreach (var child in _icon.GetChildren())
            if (child is SkillHoverIconDriver old) { _icon.RemoveChild(old); old.QueueFree(); }
        // No animation is attached while the icon has no texture, so this has to run after Bind
        // has set it.
        if (!string.IsNullOrEmpty(HoverSkillName) && _icon.Texture != null)
            SkillHoverIcon.Attach(this, _icon, HoverSkillName);
    }

    private void PlaceLockIcon()
    {
        if (_lockIcon?.Texture == null) return;
        var size = _lockIcon.Texture.GetSize();
        // Right-aligned with a 2 px margin. For example, a 50 px cell and a 16 px icon give x = 50
        // - 16 - 2 = 32.
        _lockIcon.Position = new Vector2(Size.X - size.X - 2, 2);
    }

    private void OnHoverEnter()
    {
        _hoverFrame.Visible = true;
        if (GateInfo == null) return;
        var (title, reason) = GateInfo();
        // With an empty base tooltip, title "T" and reason "R" join to "\nT\nR", and the Trim
        // turns this into "T\nR".
        TooltipText = string.IsNullOrEmpty(reason) ? _baseTooltip
            : string.Join("\n", new[] { _baseTooltip, title, reason }).Trim('\n');
    }

    public override void _GuiInput(InputEvent @event)
    {
        // 松开时触发，按下不消费
        if (@event is not InputEventMouseButton { Pressed: false } mb) return;
        // Any other button, such as the wheel or the middle button, returns without AcceptEvent
        // and keeps propagating.
        if (mb.ButtonIndex == MouseButton.Left) OnLeftClick?.Invoke();
        else if (mb.ButtonIndex == MouseButton.Right) OnRightClick?.Invoke();
        else return;
        // Marks the handled release as consumed so parent controls do not react to it as well.
        AcceptEvent();
    }
}
