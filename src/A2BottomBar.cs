/*
 * Builds a bottom HUD bar of icon buttons, each with a hover tooltip, a count badge and a click
 * action, all laid out from OfficialHudSpec rectangles. _Ready anchors the panel to the frame and
 * adds the nine-slice background. It then calls BuildOfficialHudEntry once for each entry in
 * Entries and stores the resulting button, its Refresh closure and its badge under the entry name.
 * These dictionaries are the shared state: OnBadgeChanged updates badges through a
 * BadgeManager.Changed subscription that _Ready takes and _ExitTree drops, and SetBattleMode
 * changes disabled state and then re-runs Refresh.
 */
using Godot;
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;

public partial class A2BottomBar : BasePanel
{
    public const int PANEL_WIDTH = 384;
    public const int PANEL_HEIGHT = 71;
    /// <summary>
    /// Hit box for each entry; the icon is a child offset by its hotspot, so it can be drawn
    /// outside this box.
    /// </summary>
    private const float ENTRY_HIT_W = 26f;
    private const float ENTRY_HIT_H = 40f;
    private const float HOVER_LIFT_PX = 10f;
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    
    /// <summary>
    /// Refresh redraws an entry for its current hover and lock state, so it must be called after
    /// the button's disabled state changes.
    /// </summary>
    private readonly Dictionary<string, (OfficialButton button, Action refresh)> buttons =
        new Dictionary<string, (OfficialButton button, Action refresh)>();
    private readonly Dictionary<string, OfficialBadge> badges = new Dictionary<string, OfficialBadge>();
    /// <summary>
    /// Static, so it is shared by every bar: each icon name's hotspot is read from its file at most
    /// once per process.
    /// </summary>
    private static readonly Dictionary<string, (int x, int y)> IconHotspotCache = new Dictionary<string, (int x, int y)>(StringComparer.Ordinal);
    /// <summary>
    /// Entries in this set are always drawn locked, play no hover sound, get a suffixed tooltip and
    /// are skipped by SetBattleMode.
    /// </summary>
    private static readonly HashSet<string> UNIMPLEMENTED_ENTRIES = new HashSet<string>(StringComparer.Ordinal) { "交易","帮派","动作" };

    /// <summary>
    /// Names are dictionary keys and must be unique, because Add throws on a duplicate. Screen
    /// positions come from HudName, not from array order.
    /// </summary>
    private static readonly (string Name, string HudName)[] Entries = new (string, string)[]
    {
        ("攻击","AttackBtn"),("道具","ShowItemsBtn"),("给予","GiveBtn"),("交易","ShowTradeBtn"),
        ("队伍","ShowTeamBtn"),("宠物","ShowPetBtn"),("任务","ShowTaskBtn"),("帮派","ShowFactionBtn"),
        ("快捷","ShowMagicBtn"),("绘卷","SummonBookBtn"),("好友","ShowFriendBtn"),("成就","AchieveBtn"),
        ("动作","ShowEmoteBtn"),("锦衣","JinYiShop"),("系统","ShowSysBtn")
    };

    public override void _Ready()
    {
        Tier = ContainerTier.T2_Functional;
        base._Ready();
        GetNode<Control>("TierBackground").Hide();
        var frame = OfficialHudSpec.Rect("BtnFrame");
        // The right and bottom offsets stay fixed and the panel grows left and up by the frame
        // size. For example, with OffsetRight 0 and a frame 384 wide, OffsetLeft becomes -384.
        CustomMinimumSize = Size = frame.Size;
        OffsetLeft = OffsetRight - frame.Size.X;
        OffsetTop = OffsetBottom - frame.Size.Y;
        var bg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "BtnFrameBg");
        bg.StretchFlag = 0; bg.BlockInput = false; bg.MouseFilter = MouseFilterEnum.Ignore;
        bg.FramePaths = OfficialSkinPresets.Frames(ResolveHudAssetPath(OfficialHudSpec.ImageName("BtnFrame")));
        OfficialSkinPresets.ApplyBox(bg, 0f, 0f, frame.Size.X, frame.Size.Y);
        AddChild(bg); bg.RefreshVisual();

        foreach (var entry in Entries)
        {
            string name = entry.Name;
            bool unimplemented = UNIMPLEMENTED_ENTRIES.Contains(name);
            // Spec rects are in HUD space; subtracting the frame origin makes them relative to
            // this panel.
            Vector2 position = OfficialHudSpec.Rect(entry.HudName).Position - frame.Position;
            var (button, refresh) = BuildOfficialHudEntry(name, position, OfficialHudSpec.ImageName(entry.HudName),
                OfficialHudSpec.TextImage(entry.HudName), OfficialHudSpec.Sound(entry.HudName), () => OnButtonClicked(name), unimplemented);
            // Two entries show a different tooltip word; every other entry shows its own name.
            string tip = name switch { "攻击" => "悬赏", "绘卷" => "影神图", _ => name };
            if (unimplemented) tip += "（敬请期待）";
            button.MouseEntered += () => TooltipManager.Instance?.Show(ItemTooltipFactory.Info(tip, null), new Rect2(button.GlobalPosition, button.Size));
            button.MouseExited += () => TooltipManager.Instance?.HideTooltip();

            var badge = OfficialSkinPresets.InstantiateKit<OfficialBadge>("res://client/scripts/ui/official_kit/OfficialBadge.tscn", "Badge");
            badge.Mode=BadgeMode.Count;
            badge.AttachToTopRight(button,OfficialSkinPresets.Vec(3f,-3f));
            // Seeds the badge with the current count so it is correct before any Changed event
            // fires.
            badge.SetCount(BadgeManager.Get(name));
            badges.Add(name, badge);
            buttons.Add(name, (button, refresh));
        }

        BadgeManager.Changed += OnBadgeChanged;
        GameLog.I($"[OfficialHud] bottom_bar=mainframe entries=15 hover_frame=2 lift={HOVER_LIFT_PX} title=original audio=original_FEV commands=original");
    }

    private (OfficialButton Button, Action Refresh) BuildOfficialHudEntry(string name, Vector2 position, string iconName, string titleName, string sound, Action pressed, bool unimplemented = false)
    {
        var (iconPath, baseX, baseY) = ResolveEntryIcon(iconName);
        var button = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "Btn_" + name);
        // The button draws no frames and plays no click sound itself: its visuals come from the
        // icon child, and its sound from the hover handler below.
        button.FramePaths = Array.Empty<string>();
        button.ClickSfxEvent = "";
        OfficialSkinPresets.ApplyBox(button, position.X, position.Y, ENTRY_HIT_W, ENTRY_HIT_H);
        var icon = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "Icon");
        icon.StretchFlag = 0; icon.BlockInput = false; icon.MouseFilter = MouseFilterEnum.Ignore;
        icon.FramePaths = OfficialSkinPresets.Frames(iconPath);
        // Moving the icon by its negated hotspot places the image's base point on the button's
        // top-left corner.
        icon.Position = OfficialSkinPresets.Vec(-baseX, -baseY);
        button.AddChild(icon);
        var title = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "HoverTitle");
        title.StretchFlag = 0; title.BlockInput = false; title.MouseFilter = MouseFilterEnum.Ignore;
        title.FramePaths = OfficialSkinPresets.Frames(ResolveHudAssetPath(titleName));
        title.Position = OfficialSkinPresets.Vec(-5f, 12f); title.Visible = false;
        // Buttons are parented to this panel. The title's RefreshVisual waits until the first
        // hover.
        button.AddChild(title); AddChild(button); icon.RefreshVisual();

        // Each entry has its own hovered flag, captured by Refresh and by the mouse handlers.
        bool hovered = false;
        void Refresh()
        {
            // A locked entry ignores hover, so it shows frame 3 with no lift or title. An enabled,
            // hovered entry shows frame 2, lifted 10px up, with its title. Any other entry shows
            // frame 0.
            bool locked = button.IsDisabled || unimplemented;
            bool visualHovered = hovered && !locked;
            int frameIndex = locked ? 3 : (visualHovered ? 2 : 0);
            icon.SetFrameIndex(frameIndex);
            icon.Position = OfficialSkinPresets.Vec(-baseX, -baseY + (visualHovered ? -HOVER_LIFT_PX : 0f));
            title.Visible = visualHovered;
            if (visualHovered) title.RefreshVisual();
        }
        // The hover sound plays only for enabled entries that are not in UNIMPLEMENTED_ENTRIES.
        button.MouseEntered += () => { hovered = true; Refresh(); if (!button.IsDisabled && !unimplemented) SfxManager.Instance?.PlayOfficialEvent($"ui/ui:{sound}"); };
        button.MouseExited += () => { hovered = false; Refresh(); };
        button.Activated += () => pressed?.Invoke();
        // The initial Refresh makes locked entries show frame 3 before any mouse event.
        OfficialBattleSound.Preload($"ui/ui:{sound}"); Refresh();
        return (button, Refresh);
    }
    /// <summary>
    /// Returns an empty string when the name is empty or has no registered hash.
    /// </summary>
    private static string ResolveHudAssetPath(string hudName)
        => !string.IsNullOrEmpty(hudName) && OfficialStaticUiAssets.TryGetHudSha(hudName, out var sha)
            ? ("res://" + OfficialAssetLibrary.Describe(sha).AssetPath) : string.Empty;
    private static (string path, int x, int y) ResolveEntryIcon(string iconName)
    {
        var asset = OfficialAssetLibrary.Resolve("wzife", iconName);
        string path = "res://" + asset.AssetPath;
        if (!IconHotspotCache.TryGetValue(iconName, out var hotspot))
        {
            var reader = LayeredWasStack.LoadCachedReader(path);
            // A missing or invalid reader gives a hotspot of (0,0). That fallback is cached too,
            // so the file is not read again.
            hotspot = reader != null && reader.IsValid ? (reader.BaseX, reader.BaseY) : (0, 0);
            IconHotspotCache[iconName] = hotspot;
        }
        return (path, hotspot.x, hotspot.y);
    }

    private void OnBadgeChanged(string name,int count)
    {
        // Names without a badge are ignored.
        if(badges.TryGetValue(name,out var badge))badge.SetCount(count);
    }
    /// <summary>
    /// Returns false when the panel is hidden or out of the tree, or when the name is empty or
    /// unknown. It also returns false when the button is freed, hidden or detached, or when the
    /// rect is 1px or smaller in either dimension.
    /// </summary>
    public bool TryGetHudButtonRect(string entryName, out Rect2 rect)
    {
        rect = default;
        if (!Visible || !IsInsideTree() || string.IsNullOrEmpty(entryName)) return false;
        if (buttons.TryGetValue(entryName, out var entry) && entry.button != null
            && GodotObject.IsInstanceValid(entry.button) && entry.button.Visible && entry.button.IsInsideTree())
        {
            rect = entry.button.GetGlobalRect();
            return rect.Size.X > 1f && rect.Size.Y > 1f;
        }
        return false;
    }
    public override void _ExitTree()
    {
        // Unsubscribing from the static event stops it from calling into a panel that has been
        // removed.
        BadgeManager.Changed -= OnBadgeChanged;
        base._ExitTree();
    }
    public void SetBattleMode(bool entering)
    {
        // Entering battle disables these entries and leaving re-enables them. Names in
        // UNIMPLEMENTED_ENTRIES are skipped, so their locked state never changes.
        var battleEnabled = new[] {"攻击","道具","给予","交易","队伍","宠物","动作","锦衣","绘卷" };
        foreach (var name in battleEnabled)
        {
            if (UNIMPLEMENTED_ENTRIES.Contains(name)) continue;
            if (buttons.TryGetValue(name, out var entry)) { entry.button.SetDisabledState(entering); entry.refresh(); }
        }
    }

    /// <summary>
    /// Every name in Entries has a case. Most open a UIManager window by numeric id, and a null
    /// manager instance makes the click do nothing beyond the debug log.
    /// </summary>
    private void OnButtonClicked(string buttonName)
    {
        GameLog.D($"[A2] Button clicked: {buttonName}");
        switch (buttonName)
        {
            case "系统": UIManager.Instance?.ToggleWindow(13);break;
			case "队伍": UIManager.Instance?.ToggleWindow(14);break;
            case "快捷": UIManager.Instance?.ToggleWindow(3);break;
			case "道具": UIManager.Instance?.ToggleWindow(17);break;
			case "攻击": UIManager.Instance?.ToggleWindow(21);break;
            // This entry only shows guidance text and opens no window.
            case "给予":ToastManager.Instance?.ShowToast("提示", "交付任务物品或响应 NPC 索要，请直接与目标 NPC 对话并点击交付选项");break;
            case "交易":
            case "帮派":
            case "动作":
                ToastManager.Instance?.ShowToast("敬请期待", $"「{buttonName}」功能暂未开放，敬请期待");
                break;
            case "宠物":UIManager.Instance?.ToggleWindow(70);break;
            case "任务": UIManager.Instance?.ToggleWindow(18);break;
			case "好友": UIManager.Instance?.ToggleWindow(61);break;
			case "绘卷": UIManager.Instance?.ToggleWindow(63);break;
			case "成就": UIManager.Instance?.ToggleWindow(22);break;
			case "锦衣": UIManager.Instance?.ToggleWindow(55);break;
        }
    }
}
