/*
 * Builds a fixed-size status panel with a portrait on the left and stacked sprite progress bars on
 * the right, shows the bar values in a hover tooltip, and turns a right-click on the "气血" or "魔法"
 * bar into an auto-heal request. The constructor works out the first tooltip lines from the
 * BarEntry array. _Ready then builds the nodes and records each fill bar by name in _liveBars, so
 * UpdateBarLive can later change both the ratio and the matching tooltip line.
 * RefreshTipIfHoveredAndChanged redraws the tooltip only while it is shown and its text has
 * changed. A right-click goes from the hit area's GuiInput to OnBarRightClick, then to the awaited
 * AutoHealAsync call, and then to a tweened dot effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.ContentPlay;
using DORSAREN.UI.Hud;

/// <summary>
/// 状态信息面板：左侧头像 + 右侧状态条（气血/魔法/经验/愤怒）竖排
///   悬浮显示各条数值文案；右键气血/魔法条自动补给并播放回复特效
/// </summary>
public partial class StatInfoPanel : BasePanel
{
    // ==================== 顶部自定义配置 ====================
    /// <summary>不绘制层级描边</summary>
    protected override bool ShowTierBorder => false;
    /// <summary>不绘制层级背景</summary>
    protected override bool ShowTierBackground => false;
    // ==================== 配置常量 ====================

    private const int AVATAR_SIZE = 44;              // 头像边长
    /// <summary>
    /// Used only by SpriteWidth; BuildRightBars hard-codes the bar column at x=46, which equals
    /// AVATAR_SIZE + this gap.
    /// </summary>
    private const int SPRITE_GROUP_GAP = 2;          // 头像与状态条之间的水平间距
    /// <summary>
    /// With the default slot height of 14, each bar starts 9 px below the previous one, at y = 0,
    /// 9, 18 and 27.
    /// </summary>
    private const int SPRITE_BAR_GAP = -5;           // 状态条竖向间距（负值=相互叠压）
    /// <summary>
    /// Also the fallback slot width in MakeBar when the slot sprite fails to decode.
    /// </summary>
    private const int SPRITE_BAR_W = 67;             // 条槽默认宽度

    // ==================== 数据成员 ====================

    private readonly string avatarText;              // 无头像图时的占位文字
    /// <summary>
    /// A null or empty key marks the panel as a pet (isPet). In that case no character avatar is
    /// loaded.
    /// </summary>
    private readonly string? modelKey;

    /// <summary>数据源</summary>
    private readonly BarEntry[] bars;

    /// <summary>每条状态条的悬浮文案（与显示同源）</summary>
    private readonly string[] tipTexts;
    /// <summary>
    /// Same length as tipTexts. Each entry is set to the same light beige colour in the
    /// constructor.
    /// </summary>
    private readonly Color[] tipColors;

    /// <summary>外部传入的头像图（非null时直接使用）</summary>
    private readonly Texture2D? avatarOverride;

    /// <summary>
    /// Decides which of the two portrait frame sprites BuildAvatar loads.
    /// </summary>
    private readonly bool isPet;
    /// <summary>
    /// Set by the MouseEntered/MouseExited handlers. Tooltip refreshes are skipped while it is
    /// false.
    /// </summary>
    private bool _hovered;

    // ==================== 状态条屏幕矩形 ====================

    /// <summary>气血条的屏幕矩形 · 气血条不可用时退回整面板</summary>
    public bool TryGetHpBarRect(out Rect2 rect)
    {
        // Fails when the panel is hidden or out of the tree. Otherwise it prefers the live "气血"
        // fill bar's rect and falls back to the whole panel.
        rect = default;
        if (!Visible || !IsInsideTree())
            return false;
        if (_liveBars.TryGetValue("气血", out var hpBar) && hpBar.bar != null
            && GodotObject.IsInstanceValid(hpBar.bar) && hpBar.bar.IsInsideTree())
        {
            rect = hpBar.bar.GetGlobalRect();
            // A rect of 1 px or less on either axis counts as unusable, so the panel fallback is
            // tried.
            if (rect.Size.X > 1 && rect.Size.Y > 1)
                return true;
        }
        rect = GetGlobalRect();
        return rect.Size.X > 1 && rect.Size.Y > 1;
    }

    /// <summary>
    /// Keyed by bar name. idx points into tipTexts and asPercent picks the tooltip format. If two
    /// bars share a name, the later one replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, (OfficialProgressBar bar, int idx, bool asPercent)> _liveBars = new();
    /// <summary>
    /// Only "气血" gets an entry, and only when its fill sprite decoded.
    /// </summary>
    private readonly Dictionary<string, OfficialProgressBar> _capBars = new();   // 气血上限层
    /// <summary>
    /// The tooltip lines joined with "|" as they were last shown. Comparing against it avoids
    /// re-showing an unchanged tooltip.
    /// </summary>
    private string _lastTipSig = "";

    // ==================== 构造 ====================

    /// <param name="modelKey">头像模型键 · 为空时按召唤兽档处理</param>
    public StatInfoPanel(string avatarText, BarEntry[] bars, string? modelKey = null, Texture2D? avatarOverride = null)
    {
        this.avatarText = avatarText;
        this.modelKey = modelKey;
        this.avatarOverride = avatarOverride;
        // The portrait frame is chosen from this value, so it must be set before _Ready runs
        // BuildAvatar.
        isPet = string.IsNullOrEmpty(modelKey);
        this.bars = bars;

        tipTexts = new string[bars.Length];
        tipColors = new Color[bars.Length];
        for (int i = 0; i < bars.Length; i++)
        {
            var e = bars[i];
            if (e.AsPercent)
            {
                // Multiplying as long keeps Current*100 from overflowing int. For example,
                // 250/1000 gives "25%", and 1200/1000 gives 120, which shows as ">100%". Max ≤ 0
                // shows 0%.
                var pct = e.Max > 0 ? (int)(e.Current * 100L / e.Max) : 0;
                tipTexts[i] = pct > 100 ? $"{e.Name}  >100%" : $"{e.Name}  {pct}%";
            }
            else
            {
                // Shows "cur / max" unless Max is ≤ 0 or exactly 100; in those two cases only
                // Current is shown, followed by "%".
                tipTexts[i] = e.Max > 0 && e.Max != 100
                    ? $"{e.Name}  {e.Current} / {e.Max}"
                    : $"{e.Name}  {e.Current}%";
            }
            tipColors[i] = OfficialKitAssets.Rgb(0xF5EED8, 255);   // 浅米色
        }
    }

    public override void _Ready()
    {
        // Assigned before base._Ready so the base setup runs with T1_Core already in place.
        Tier = ContainerTier.T1_Core;    // 切换到 T1_Core 层级
        base._Ready();

        BuildStructure();
        // Runs after BuildStructure and hides the base's background and inner line nodes if they
        // exist. The panel draws its own backing instead.
        ApplyTierBgForSkin();
        MouseEntered += OnHoverEnter;
        MouseExited += OnHoverExit;
    }

    /// <summary>整体尺寸：头像 + 间距 + 条槽</summary>
    public static int SpriteWidth() => AVATAR_SIZE + SPRITE_GROUP_GAP + SPRITE_BAR_W;          // 44+2+67=113
    /// <summary>
    /// Equal to the avatar side. The bars stack inside this height and overlap each other rather
    /// than extending the panel.
    /// </summary>
    public static int SpriteHeight() => AVATAR_SIZE;

    /// <summary>状态信息底板由本面板独立绘制 · 隐藏父类的层级背景与内线</summary>
    private void ApplyTierBgForSkin()
    {
        var bg = GetNodeOrNull<Control>("TierBackground");
        var line = GetNodeOrNull<Control>("TierInnerLine");
        if (bg != null)
            bg.Visible = false;
        if (line != null)
            line.Visible = false;
    }

    private void OnHoverEnter()
    {
        _hovered = true;
        // Stores the shown text as the baseline, so RefreshTipIfHoveredAndChanged only redraws
        // after UpdateBarLive changes a line.
        _lastTipSig = string.Join("|", tipTexts);
        // Anchors the tooltip to the whole panel's on-screen rectangle.
        var anchor = new Rect2(GlobalPosition, Size);
        TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(tipTexts, tipColors), anchor);
    }

    /// <summary>
    /// Shows the tooltip without changing _hovered, so later refreshes still need a real mouse
    /// hover.
    /// </summary>
    public void ShowTipNow() => OnHoverEnter();

    /// <summary>悬浮中文案有变化时刷新提示 · 签名不变则不重绘</summary>
    public void RefreshTipIfHoveredAndChanged()
    {
        if (!_hovered)
            return;
        // tipTexts is changed in place by UpdateBarLive. Building the joined string is how a
        // change gets detected.
        var sig = string.Join("|", tipTexts);
        if (sig == _lastTipSig)
            return;
        _lastTipSig = sig;
        var anchor = new Rect2(GlobalPosition, Size);
        TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(tipTexts, tipColors), anchor);
    }

    private void OnHoverExit()
    {
        _hovered = false;
        TooltipManager.Instance?.HideTooltip();
    }

    // ==================== 结构构建 ====================

    private void BuildStructure()
    {
        // The panel's minimum size and size are both set to 113x44 from SpriteWidth and
        // SpriteHeight.
        var skin = OfficialSkinPresets.Vec(SpriteWidth(), SpriteHeight());
        CustomMinimumSize = skin;
        Size = skin;

        BuildAvatar();
        BuildRightBars();
    }

    /// <summary>头像框 + 头像图 · 无头像图时以文字占位</summary>
    private void BuildAvatar()
    {
        // Only the outer border width is used from these tokens, to inset the avatar image.
        var t = TierVisualConfig.Tokens[ContainerTier.T1_Core];

        var avatarContainer = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "AvatarPanel",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        // An empty frame list, together with ignored mouse input, makes the container a plain
        // holder for the frame and image.
        avatarContainer.FramePaths = Array.Empty<string>();
        avatarContainer.BlockInput = false;
        avatarContainer.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(avatarContainer, 0, 0, AVATAR_SIZE, AVATAR_SIZE);

        // 头像底框精灵：召唤兽与人物各用一张
        var frameHash = isPet ? 909815579u : 906724211u;
        // Portrait frames, bar slots and fills all come from this same source via LoadByWdfHash.
        var frameWdf = HudSkinAtlas.FrameWdf();
        var pngTex = OfficialUiTextureLoader.LoadByWdfHash(frameWdf, frameHash, 0, 0);
        if (pngTex != null)
        {
            var frame = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(avatarContainer, "PortraitFrame",
                "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
            frame.AnimSpec = string.Empty;
            frame.Loop = false;
            frame.AutoHideOnFinish = false;
            frame.FitToBox = true;
            frame.MouseFilter = MouseFilterEnum.Ignore;
            frame.PlayerSize = OfficialSkinPresets.Vec(AVATAR_SIZE, AVATAR_SIZE);
            OfficialSkinPresets.ApplyBox(frame, 0, 0, AVATAR_SIZE, AVATAR_SIZE);
            // The decoded texture is shown as a single-frame, non-looping animation stretched to
            // fit the 44x44 box.
            frame.SetRuntimeFrames(ToFrames(pngTex));
            GameLog.D($"[StatInfoPanel] 头像背景框精灵 · {(isPet ? "宠物" : "人物")} · {frameWdf}#0x{frameHash:X8} size={pngTex.GetSize()}");
        }
        else
        {
            // The panel is still built without a frame; the avatar image or text is placed as
            // usual.
            GameLog.E($"[StatInfoPanel] 头像框精灵解码失败 · {frameWdf}#0x{frameHash:X8} → 无框");
        }

        // Priority order: the passed-in texture, then the character avatar loaded from modelKey,
        // then the text placeholder.
        Texture2D? avatarTex = avatarOverride;
        if (avatarTex == null)
        {
            if (!string.IsNullOrEmpty(modelKey))
                avatarTex = OfficialAvatarLoader.LoadCharacterAvatar(modelKey, AVATAR_SIZE);
        }
        if (avatarTex != null)
        {
            // Example: a border width of 2 gives an inset of 3 and a 38x38 image at (3,3). The 16
            // px minimum applies only to very wide borders.
            var borderInset = t.OuterBorderWidth + 1;                                       // 头像图内缩，露出底框描边
            var art = MathF.Max(AVATAR_SIZE - borderInset * 2, 16);
            var avatarImg = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(avatarContainer, "AvatarImg",
                "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
            avatarImg.AnimSpec = string.Empty;
            avatarImg.Loop = false;
            avatarImg.AutoHideOnFinish = false;
            avatarImg.FitToBox = true;
            avatarImg.MouseFilter = MouseFilterEnum.Ignore;
            avatarImg.PlayerSize = OfficialSkinPresets.Vec(art, art);
            OfficialSkinPresets.ApplyBox(avatarImg, borderInset, borderInset, art, art);
            avatarImg.SetRuntimeFrames(ToFrames(avatarTex));
        }
        else
        {
            // Fills the whole 44x44 box with avatarText, centred, in the same beige as the tooltip
            // text.
            OfficialModalHelper.CreateRichLabel(avatarContainer, "AvatarText",
                0, 0, AVATAR_SIZE, AVATAR_SIZE,
                avatarText, 20, 1, true, 0xF5EED8, 1);                      // 1=CENTER
        }
    }

    /// <summary>状态条竖排于头像右侧 · 气血/魔法条额外挂右键点击区</summary>
    private void BuildRightBars()
    {
        // Bars sit in a column starting 46 px from the panel's left edge.
        float barX = 46f;
        float hpY = 0f;

        for (int i = 0; i < bars.Length; i++)
        {
            var e = bars[i];
            var (host, fill, capFill, bh) = MakeBar(e.Name, e.Current, e.Max,
                posX: barX, posY: hpY);
            // Each bar's own slot height, plus the negative gap, gives the next bar's y position.
            hpY += bh + SPRITE_BAR_GAP;
            // MakeBar always creates a fill, so every bar gets an entry and can be updated live.
            if (fill != null)
                _liveBars[e.Name] = (fill, i, e.AsPercent);
            if (capFill != null)
                _capBars[e.Name] = capFill;

            if (e.Name == "气血" || e.Name == "魔法")
            {
                var hit = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                    "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"{e.Name}Hit");
                hit.FramePaths = Array.Empty<string>();
                hit.BlockInput = false;
                hit.SetMeta("overlap_allowed", true);                            // 纯客户端 UI 点击区
                // The hit area is chosen by position in the array, not by name. Index 0 covers y
                // 0–11.5, and any later index covers 11.5–20.5.
                float hitY = i == 0 ? 0f : 11.5f;
                float hitH = i == 0 ? 11.5f : 9f;
                OfficialSkinPresets.ApplyBox(hit, barX, hitY, host.Size.X, hitH);
                AddChild(hit);
                // Pass lets the hit area receive the click and still forward unaccepted events to
                // its parents.
                hit.MouseFilter = MouseFilterEnum.Pass;
                // Pass is set again on the next idle frame, after the node has entered the tree.
                // The validity check covers a hit area that was freed before then.
                Callable.From(() => { if (GodotObject.IsInstanceValid(hit)) hit.MouseFilter = MouseFilterEnum.Pass; }).CallDeferred();

                // Only "魔法" maps to "mp"; the other hit-area bar, "气血", maps to "hp".
                var channel = e.Name == "魔法" ? "mp" : "hp";
                var color = e.FillColor;
                hit.GuiInput += (InputEvent ev) => OnBarRightClick(ev, hit, channel, color);
            }
        }
    }

    /// <summary>实时更新条比例与悬浮文案 · cap≥0 时同步气血上限层</summary>
    public void UpdateBarLive(string name, int cur, int max, int cap = -1)
    {
        // Names that were never built as bars are ignored. No tooltip text changes for them
        // either.
        if (!_liveBars.TryGetValue(name, out var rec)) return;
        // A max of 0 or less gives an empty bar, and overfilled values are clamped to full.
        var r = max > 0 ? Mathf.Clamp((float)cur / max, 0, 1) : 0f;
        rec.bar.SetRatio(r);
        if (cap >= 0 && _capBars.TryGetValue(name, out var capFill))
        {
            var cr = max > 0 ? Mathf.Clamp((float)cap / max, 0, 1) : 0f;
            // Example: cur 800, cap 600, max 1000 gives r = 0.8 and cr = 0.6, which is raised to
            // 0.8, so the darker layer never shows shorter than the fill.
            if (cr < r) cr = r;                         // 上限层不低于当前值
            capFill.SetRatio(cr);
        }
        // Guards against an index outside the tooltip array before the line is overwritten.
        if (rec.idx >= 0 && rec.idx < tipTexts.Length)
        {
            if (rec.asPercent)
            {
                int pct2 = max > 0 ? (int)(cur * 100L / max) : 0;
                // Uses the same percent rule as the constructor, so the hover text stays in the
                // same format.
                tipTexts[rec.idx] = pct2 > 100 ? $"{name}  >100%" : $"{name}  {pct2}%";
            }
            else if (name == "气血" && cap >= 0)
                tipTexts[rec.idx] = $"{name}  {cur} / {cap} / {max}";
            else
                tipTexts[rec.idx] = $"{name}  {cur} / {max}";
        }
    }

    /// <summary>各状态条填充精灵 hash</summary>
    private static uint BarHash(string name) => name switch
    {
        "气血" => 0xAAD44583u,
        "魔法" => 0xCE4D3C2Du,
        "经验" => 0x7B3C08E4u,
        "愤怒" => 0xBAF8009Fu,
        _ => 0xAAD44583u,
    };

    /// <summary>
    /// Returns the slot host for hit-area sizing, the live fill, the optional cap layer and the
    /// slot height used for stacking.
    /// </summary>
    private (Control host, OfficialProgressBar fill, OfficialProgressBar? capFill, float h) MakeBar(string name, int cur, int max, float posX, float posY)
    {
        var ratio = max > 0 ? Mathf.Clamp((float)cur / max, 0, 1) : 0f;

        // 条槽与填充精灵 · 尺寸以精灵实际大小为准，解码失败时用默认值
        var wdf = HudSkinAtlas.FrameWdf();
        // The slot frame sprite is shared by all bars. Only the fill sprite varies by name, and
        // unknown names fall back to the "气血" fill.
        var slotTex = OfficialUiTextureLoader.LoadByWdfHash(wdf, 0x2E8758EEu, 0, 0);
        var fillTex = OfficialUiTextureLoader.LoadByWdfHash(wdf, BarHash(name), 0, 0);
        // When decoding fails, the slot defaults to 67x14 and the fill to 50x8.
        float slotW = slotTex != null ? slotTex.GetSize().X : SPRITE_BAR_W;
        float slotH = slotTex != null ? slotTex.GetSize().Y : 14f;
        float fillW = fillTex != null ? fillTex.GetSize().X : 50f;
        float fillH = fillTex != null ? fillTex.GetSize().Y : 8f;

        var barHost = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"{name}Bar");
        barHost.FramePaths = Array.Empty<string>();
        barHost.BlockInput = false;
        barHost.MouseFilter = MouseFilterEnum.Ignore;
        // The host is positioned in panel coordinates, and its size follows the slot sprite.
        OfficialSkinPresets.ApplyBox(barHost, posX, posY, slotW, slotH);
        barHost.SetMeta("overlap_allowed", true);              // 纯客户端 UI
        AddChild(barHost);

        // 条槽底框
        if (slotTex != null)
        {
            var frame = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(barHost, $"{name}Bg",
                "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
            frame.AnimSpec = string.Empty;
            frame.Loop = false;
            frame.AutoHideOnFinish = false;
            frame.FitToBox = true;
            frame.MouseFilter = MouseFilterEnum.Ignore;
            // The frame player's size has a 16 px minimum on each axis, while its box keeps the
            // real slot size.
            frame.PlayerSize = OfficialSkinPresets.Vec(MathF.Max(16, slotW), MathF.Max(16, slotH));
            OfficialSkinPresets.ApplyBox(frame, 0, 0, slotW, slotH);
            frame.SetRuntimeFrames(ToFrames(slotTex));
        }

        // 气血上限层：暗色铺在填充条之下
        OfficialProgressBar? capFill = null;
        // The cap layer is added before the fill at the same 12,3 offset. Godot draws later
        // children on top, so it shows behind the fill in a dark tint.
        if (name == "气血" && fillTex != null)
        {
            capFill = OfficialSkinPresets.InstantiateKit<OfficialProgressBar>(
                "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn", $"{name}CapFill");
            OfficialSkinPresets.ApplyBox(capFill, 12, 3, fillW, fillH);
            barHost.AddChild(capFill);
            BindProgressBarTexture(capFill, fillTex, fillW, fillH,
                OfficialKitAssets.Rgb(0x4A1808, 220));
            // Starts full. It only moves when UpdateBarLive is given a cap ≥ 0.
            capFill.SetRatio(1f);
        }

        var fill = OfficialSkinPresets.InstantiateKit<OfficialProgressBar>(
            "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn", $"{name}Fill");
        OfficialSkinPresets.ApplyBox(fill, 12, 3, fillW, fillH);
        barHost.AddChild(fill);
        // Without a decoded fill sprite, the progress bar keeps whatever the kit scene draws by
        // default.
        if (fillTex != null)
        {
            BindProgressBarTexture(fill, fillTex, fillW, fillH,
                OfficialKitAssets.Rgb(0xFFFFFF, 255));
        }
        // Initial ratio from the constructor data, clamped to 0–1.
        fill.SetRatio(ratio);

        GameLog.D($"[StatInfoPanel] 条精灵 · {name} · 槽{slotW}x{slotH} 填充{fillW}x{fillH} ratio={ratio:F2}");
        return (barHost, fill, capFill, slotH);
    }

    /// <summary>把精灵贴到进度条的 Clip/Fill 节点上</summary>
    private static void BindProgressBarTexture(OfficialProgressBar bar, Texture2D tex, float w, float h, Color modulate)
    {
        // Only works if the kit scene has a Clip/Fill TextureRect. If not, the bar is left as it
        // is.
        var source = bar.GetNodeOrNull<TextureRect>("Clip/Fill");
        if (source == null)
            return;
        source.Visible = true;
        source.Texture = tex;
        source.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        // Keep with IgnoreSize draws the sprite at its native pixels in a box sized to the sprite.
        source.StretchMode = TextureRect.StretchModeEnum.Keep;
        source.Size = OfficialSkinPresets.Vec(w, h);
        source.Modulate = modulate;
    }

    private static ImageTexture[] ToFrames(Texture2D tex)
    {
        if (tex == null)
            return Array.Empty<ImageTexture>();

        // Non-ImageTexture sources are copied through their Image so the frame player always gets
        // an ImageTexture.
        var image = tex as ImageTexture ?? ImageTexture.CreateFromImage(tex.GetImage());
        return image == null ? Array.Empty<ImageTexture>() : new[] { image };
    }

    // ==================== 右键补给（HP=气血 MP=魔法）====================

    /// <summary>右键血/蓝条为人物补给 · Shift=全队</summary>
    public bool RightClickHealsLeader { get; set; }

    /// <summary>右键血/蓝条为召唤兽补给 · Shift=全部召唤兽</summary>
    public bool RightClickHealsPet { get; set; }

    private void OnBarRightClick(InputEvent e, Control bar, string channel, Color color)
    {
        // Only a right-button press counts; releases and other buttons fall through untouched.
        if (e is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Right || !mb.Pressed)
            return;
        // In battle the event is not accepted, so it keeps travelling up to the parent controls.
        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            GameLog.D($"[StatInfoPanel] 右键血/蓝条 · 战斗中禁喝药(上抛父框开召唤兽面板)");
            return;
        }
        // Outside battle the click is accepted even if no heal flag is set, so parents never see
        // it.
        bar.AcceptEvent();
        if (!RightClickHealsLeader && !RightClickHealsPet)
            return;
        if (channel != "hp" && channel != "mp")
            return;
        // The pet flag wins if both flags are set. Shift widens the target from the single leader
        // or pet to the whole group.
        var target = RightClickHealsPet
            ? (mb.ShiftPressed ? "party_pets" : "pet")
            : (mb.ShiftPressed ? "party" : "leader");
        // Fire-and-forget. The task is not awaited, so the input handler returns at once.
        _ = AutoHealAndShow(channel, target, bar, color);
    }

    private async System.Threading.Tasks.Task AutoHealAndShow(string channel, string target, Control bar, Color color)
    {
        // The effect centre and the scene tree are read before the await, so the effect uses the
        // bar's position at click time.
        var fxTarget = bar.GlobalPosition + bar.Size / 2f;
        var tree = GetTree();
        var resp = await DORSAREN.Net.ItemStorageOpsClient.AutoHealAsync(channel, target);
        GameLog.D($"[AutoHealAndShow] ch={channel} target={target} resp={(resp == null ? "null" : "ok")} consumed={resp?.Consumed?.Count ?? -1} heal={resp?.Heal != null} → {(resp == null || resp.Consumed == null || resp.Consumed.Count == 0 || resp.Heal == null ? "early-return无特效" : "放特效+音效")}");
        // No effect or sound plays if the call returned nothing, consumed no items, or has no heal
        // data.
        if (resp == null || resp.Consumed == null || resp.Consumed.Count == 0 || resp.Heal == null)
            return;
        if (channel == "hp")
            TutorialGuideManager.Instance?.DismissIfGuideId("step9_hp_bar");
        PlayHealEffect(tree, fxTarget, color);
        UIManager.Instance?.PlayHealSfx();
    }

    /// <summary>回复特效：一圈光点向目标收拢后淡出</summary>
    private static void PlayHealEffect(SceneTree tree, Vector2 target, Color color)
    {
        // Dots are parented to the HUD layer when there is one, or otherwise to the tree root.
        // With neither, the effect is skipped.
        Node? hudRoot = (UIManager.Instance?.HudLayer as Node) ?? tree?.Root;
        if (hudRoot == null)
            return;

        const int DotCount = 20;
        const float BaseRadius = 60f;
        // Packs the colour into 0xRRGGBB; for example, pure red (1,0,0) becomes 0xFF0000.
        int tintRgb = (Mathf.Clamp(Mathf.RoundToInt(color.R * 255f), 0, 255) << 16)
            | (Mathf.Clamp(Mathf.RoundToInt(color.G * 255f), 0, 255) << 8)
            | Mathf.Clamp(Mathf.RoundToInt(color.B * 255f), 0, 255);

        for (int i = 0; i < DotCount; i++)
        {
            var dot = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"HealDot{i}");
            dot.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/a0be81930dcc2e365297fe4a4cafbc4cdaec58f69272c91efed93a7cce3f72d8.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000083:1256");
            dot.StretchFlag = 1;
            dot.TintRgb = tintRgb;
            dot.AlphaByte = 230;
            dot.BlockInput = false;
            dot.MouseFilter = MouseFilterEnum.Ignore;
            dot.ZIndex = 950;

            // The 20 dots are spaced 18° apart around the target. Each starts 70–90 px away,
            // because an integer from 10 to 30 is added to the 60 px radius.
            float angle = (float)i / DotCount * Mathf.Tau;
            float dist = BaseRadius + GD.RandRange(10, 30);
            var startPos = target + OfficialSkinPresets.Vec(
                Mathf.Cos(angle) * dist,
                Mathf.Sin(angle) * dist);

            OfficialSkinPresets.ApplyBox(dot, startPos.X, startPos.Y, 6f, 6f);
            hudRoot.AddChild(dot);

            // Each dot gets its own random travel time of 0.3–0.6 s, so the dots do not arrive
            // together.
            float hold = (float)GD.RandRange(0.3, 0.6);
            var t = dot.CreateTween();
            t.SetParallel(true);
            t.TweenProperty(dot, "position", target, hold)
             .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
            // The fade starts at 70% of the travel time and lasts 30%, so the dot is fully
            // transparent just as it reaches the target.
            t.TweenProperty(dot, "modulate:a", 0f, hold * 0.3f).SetDelay(hold * 0.7f);
            // Turning parallel off queues the free callback to run after both the move and fade
            // tweens finish.
            t.SetParallel(false);
            t.TweenCallback(Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(dot))
                    dot.QueueFree();
            }));
        }
    }
}
