using Godot;
using System;
using Lordemex.SharedLogic.Character.Data;

/// <summary>
/// «Tooltip composer» — the single builder for tooltip content and tooltip controls.
///
/// HOW TO ADD A NEW TOOLTIP — basic module (name / image / description…):
///   Build the content with one of the `XContent(...)` / `Info(...)` / `Stats(...)` builders and pass it to `Make()`.
///   Everything else (container tree, font, outline, frame, lock icons) is automatic.
///
/// HOW TO ADD A NEW INFO MODULE — expanded detail block:
///   Write a builder that returns `Info(title, desc, warn)`.
///   To change how the block is rendered, add the branch in `Make()` —
///   DO NOT create a new container, DO NOT override theme colors.
/// </summary>
public static class ItemTooltipFactory
{
    // ───────────────────────── layout metrics ─────────────────────────

    private const int TOOLTIP_PAD_Y = 10;
    private const int ITEM_ICON_W = 120;
    private const int ITEM_BODY_W = 190;
    private const int ITEM_PAD_H = 2;
    private const int SKILL_ICON_GAP = 10;
    private const int SKILL_BODY_W = 210;
    private static readonly int TOOLTIP_PAD_X = 11;
    private static readonly int SKILL_ICON_W = 40;
    private static readonly int NOICON_BODY_W = 240;

    // ───────────────────────── content ─────────────────────────

    /// <summary>
    /// Basic module tooltip (inventory / bank / selection-mode): **Title + Image + description +
    /// footer (value etc.) + optional admin info 【ID/实例ID/美术】** — `iconKey` is a keyword for art lookup.
    /// <paramref name="uid"/> is the instance no., only displayed when non-zero.
    /// Broken icon = red semi-transparent overlay on the icon.
    /// </summary>
    public static TooltipContent ItemContent(string name, string desc, string footer = null,
                                             string quality = null, string iconKey = null,
                                             long uid = 0, bool brokenIcon = false,
                                             bool isBound = false, bool isLocked = false)
    {
        // With no art key, the display name doubles as both the icon key and the ID lookup key.
        string key = string.IsNullOrEmpty(iconKey) ? name : iconKey;
        return new TooltipContent
        {
            Title = name,
            Icon = ItemIconLoader.LoadItemIconLarge(key),
            Body = desc,
            Footer = footer,
            Quality = quality,
            Id = ResolveItemId(key),
            Uid = uid,
            DetailOnE = true,
            IconBroken = brokenIcon,
            IsSkill = false,
            IconSize = ITEM_ICON_W,
            IsBound = isBound,
            IsLocked = isLocked
        };
    }

    /// <summary>
    /// Basic module tooltip for **skills/buffs**: art icon on the left, right of it Title + cast mode + admin ID;
    /// below: description and red warning at the bottom.
    ///
    /// <para><paramref name="castTypeLabel"/> falls back to `SkillEncyclopediaSource.ResolveCastTypeLabel` when empty.
    /// <paramref name="icon"/> takes precedence over <paramref name="iconKey"/> (for buffs with custom art path).</para>
    /// </summary>
    public static TooltipContent SkillContent(string name, string desc, int skillId = 0, string warn = null,
                                              string iconKey = null, Texture2D icon = null,
                                              string castTypeLabel = null)
    {
        // Art key: explicit iconKey, otherwise the known icon key for this skill.
        string artKey = !string.IsNullOrEmpty(iconKey) ? iconKey
            : DORSAREN.Data.SkillEncyclopediaSource.ResolveKnownIconKey(skillId, name);
        // An explicit texture wins. The loader only runs for a non-empty key, otherwise there is
        // no icon and the tooltip uses the no-icon layout.
        Texture2D tipIcon = icon ?? (!string.IsNullOrEmpty(artKey) ? OfficialSkillIconLoader.Load(artKey) : null);

        // Cast mode belongs to this block, NOT to the art admin debug line.
        string castLabel = !string.IsNullOrEmpty(castTypeLabel)
            ? castTypeLabel
            : DORSAREN.Data.SkillEncyclopediaSource.ResolveCastTypeLabel(skillId, name);

        return new TooltipContent
        {
            Title = name,
            Icon = tipIcon,
            Body = DORSAREN.Data.SkillEncyclopediaSource.FormatOfficialSkillBody(desc),
            WarningLine = warn,
            Id = skillId,
            ArtLine = OfficialSkillIconLoader.GetArtLabel(name),
            IsSkill = true,
            SkillCastTypeLabel = castLabel,
            IconSize = SKILL_ICON_W,
        };
    }

    /// <summary>
    /// Info module tooltip: Title (orange-yellow 18) + description (white 16) + red warning line (optional, wraps).
    /// If there is no title, it is just a "info light column".
    /// <paramref name="skillCastTypeLabel"/> — displayed as a small line above the body (independent field, not mixed with body text).
    /// </summary>
    public static TooltipContent Info(string title, string desc, string warn = null,
                                      string skillCastTypeLabel = null)
    {
        return new TooltipContent
        {
            Title = title,
            Body = desc,
            WarningLine = warn,
            SkillCastTypeLabel = skillCastTypeLabel
        };
    }

    /// <summary>
    /// Base stats tooltip: one line per entry, colored line-by-line (colors injected by caller,
    /// missing color → white).
    /// Null/empty entry → empty content.
    /// </summary>
    public static TooltipContent Stats(string[] texts, Color[] colors)
    {
        // Null or empty input gives content with no Lines, so Make falls through to the (empty)
        // body path.
        if (texts == null || texts.Length == 0) return new TooltipContent();
        var _l = new (string, Color)[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            // A missing color array, or one shorter than the texts, falls back to white for the
            // remaining lines.
            _l[i] = (texts[i], colors != null && i < colors.Length ? colors[i] : ClassicColorRules.WHITE);
        }
        return new TooltipContent { Lines = _l };
    }

    // ───────────────────────── 玉珮悬浮 ─────────────────────────

    private static Control _yupoTipHost;

    /// <summary>玉珮某面悬浮：已穿戴时显示实例详情（绑定取实例或外部判定），未穿戴不显示。</summary>
    public static void RefreshYupoTooltipForNativeHost(Control host, System.Text.Json.JsonElement? worn, string name, bool explicitBound)
    {
        if (host == null || !worn.HasValue) return;
        _yupoTipHost = host;
        string body = ItemInstanceTooltip.Build(worn.Value, name);
        var (bound, locked) = ItemInstanceTooltip.ResolveLockFlags(worn);
        TooltipManager.Instance?.Show(
            ItemContent(name, body, null, ItemBadgeKit.ResolveQuality(worn), null, 0L, false, bound || explicitBound, locked),
            host.GetGlobalRect());
    }

    /// <summary>离开玉珮：鼠标已不在最近悬浮的那一面上时才隐藏。</summary>
    public static void HideYupoTooltipIfAway()
    {
        var host = _yupoTipHost;
        if (host != null && GodotObject.IsInstanceValid(host) && host.IsVisibleInTree()
            && host.GetGlobalRect().HasPoint(host.GetGlobalMousePosition()))
            return;
        _yupoTipHost = null;
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Item ID looked up by name in `GameData.Items`;
    /// returns 0 if not found → tooltip skips the [ID:n] line.
    /// </summary>
    public static int ResolveItemId(string name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        // Returns 0 when GameData or its item table isn't loaded yet, the same as an unknown name.
        if (GameData.Instance?.Items is { } it && it.TryGetValue(name, out ItemData itd)) return itd.Id;
        return 0;
    }

    // ───────────────────────── container assembly (frozen) ─────────────────────────

    /// <summary>
    /// Builds the tooltip control for <paramref name="c"/>.
    /// Root frame = PanelContainer with the official tooltip frame; inner MarginContainer holds the padding.
    /// All container layers use MouseFilter=IGNORE.
    /// Icon → HBox LEFT column; text → VBox RIGHT column.
    /// Permanent bind / freeze lock icons are stacked in the top-right corner of the root — only when IsBound/IsLocked is true.
    /// </summary>
    /// <param name="showDetail">Expand state of the admin diagnostic block for modules that only show it on demand (DetailOnE).</param>
    /// <param name="isAdmin">Only admins see ID / instance ID / art lines.</param>
    public static Control Make(TooltipContent c, bool showDetail, bool isAdmin)
    {
        // A null content renders as an empty frame rather than throwing.
        if (c == null) c = new TooltipContent();
        bool hasIcon = c.Icon != null;
        bool skillLayout = c.IsSkill;
        // Admin lines are built only when at least one of ID, instance ID or art is present. A
        // zero ID and zero instance ID are treated as absent.
        bool wantAdmin = isAdmin && (c.Id > 0 || c.Uid != 0 || !string.IsNullOrEmpty(c.ArtLine));
        // A positive IconSize from the content wins. Otherwise the layout default is used (40 for
        // skills, 120 for items). Without an icon the size is 0.
        int iconSz = hasIcon ? (c.IconSize > 0 ? c.IconSize : (skillLayout ? SKILL_ICON_W : ITEM_ICON_W)) : 0;
        // Items with an icon use the narrow 2 px side padding, so the large icon sits close to the
        // frame. Skills, and tooltips without an icon, use 11 px.
        int padX = hasIcon && !skillLayout ? ITEM_PAD_H : TOOLTIP_PAD_X;
        int padY = TOOLTIP_PAD_Y;
        int skillGap = skillLayout ? SKILL_ICON_GAP : 0;
        // Skills keep the same wrap width with or without an icon. Items get the wider 240 column
        // when no icon takes up the left side.
        int textMaxW = hasIcon
            ? (skillLayout ? SKILL_BODY_W : ITEM_BODY_W)  // text column wrap width
            : (skillLayout ? SKILL_BODY_W : NOICON_BODY_W);

        Font _tipFont = DORSAREN.UI.OfficialKit.OfficialKitAssets.GetFont(
            "res://client/assets/fonts/official_client0_hkyt_w5.ttf");

        var root = ClassicPanelTemplate.PanelC();
        root.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Official tooltip frame (StyleBoxTexture); inner padding is handled by the MarginContainer below.
        var _tipStyle = DORSAREN.UI.OfficialKit.OfficialSkinPresets.CreateOfficialTooltipStyleBox();
        // The frame's own content margins are zeroed, so the MarginContainer's padding is the only
        // inner spacing. This keeps padX/padY and the lock-position math exact.
        _tipStyle.ContentMarginLeft = _tipStyle.ContentMarginTop = _tipStyle.ContentMarginRight = _tipStyle.ContentMarginBottom = 0f;
        ClassicPanelTemplate.ApplyStylebox(root, _tipStyle, "panel");

        var mc = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        ClassicPanelTemplate.ApplyConstant(mc, "margin_left", padX);
        ClassicPanelTemplate.ApplyConstant(mc, "margin_right", padX);
        ClassicPanelTemplate.ApplyConstant(mc, "margin_top", padY);
        ClassicPanelTemplate.ApplyConstant(mc, "margin_bottom", padY);
        root.AddChild(mc);

        var vbox = ClassicPanelTemplate.VBox();
        ClassicPanelTemplate.ApplyConstant(vbox, "separation", 2);
        vbox.MouseFilter = Control.MouseFilterEnum.Ignore; // don't intercept mouse, let hover flow to the trigger

        Control textCol;
        if (hasIcon)
        {
            var row = ClassicPanelTemplate.HBox();
            ClassicPanelTemplate.ApplyConstant(row, "separation", skillGap);
            row.MouseFilter = Control.MouseFilterEnum.Ignore;
            mc.AddChild(row);
            var wrap = BuildIcon(c.Icon, c.IconBroken, iconSz);
            row.AddChild(wrap);  // ← left column
            vbox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(vbox); // ← right column = unified text column
            textCol = vbox;
        }
        else
        {
            mc.AddChild(vbox);
            textCol = vbox;
        }

        Texture2D permanentLockTex = c.IsBound ? DORSAREN.UI.OfficialKit.OfficialKitAssets.GetTexture("res://client/assets/经典风格/永久绑定锁.was") : null;
        Texture2D freezeLockTex = c.IsLocked ? DORSAREN.UI.OfficialKit.OfficialKitAssets.GetTexture("res://client/assets/官服原始/8402c5950a04da5166e821047cea6213d16796d5ac7e71f9f629dbeef525b2c0.sp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000003:1271") : null;
        int lockIconCount = (permanentLockTex != null ? 1 : 0) + (freezeLockTex != null ? 1 : 0);
        const int lockIconSize = 24;
        const int lockIconGap = 4;
        const int lockRightMargin = 8;
        // The badges start at the same top padding as the content, so they line up with the icon
        // top.
        int lockTop = padY; // Align with icon top (mc contains icon)
        int lockReserveW = lockIconCount > 0 ? lockIconCount * lockIconSize + (lockIconCount - 1) * lockIconGap : 0;
        // Extra right space the title must leave so it doesn't run under the lock badges. Example:
        // two locks give a reserve of 2*24+4 = 52; with the 11 px text padding this is 52+8-11+4 =
        // 53. With the 2 px item padding it is 52+8-2+4 = 62. Clamped at 0, and 0 when there are
        // no locks.
        int lockRightInset = lockIconCount > 0 ? Mathf.Max(0, lockReserveW + lockRightMargin - padX + 4) : 0;

        // ── Text traits (single add path) ──
        if (!string.IsNullOrEmpty(c.Title))
        {
            var tl = ClassicText.Body(c.Title, 18);
            ApplyTipLabelStyle(tl, 18, ClassicColorRules.YELLOW, _tipFont);       // orange-yellow title
            // Without a font the measured width is 0, so the title never wraps.
            float titleW = _tipFont?.GetStringSize(c.Title, HorizontalAlignment.Left, -1, 18).X ?? 0f;
            // The title is never squeezed below 60 px, even when the lock inset eats most of the
            // column.
            int titleTextMaxW = Mathf.Max(60, textMaxW - lockRightInset);
            if (titleW > titleTextMaxW)
            {
                // Title wider than the available width → wrap at that width.
                tl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                // Wrapping needs a minimum width; with no minimum, a wrapping Label would shrink
                // to nothing.
                tl.CustomMinimumSize = new Vector2(titleTextMaxW, 0);
            } else {
                tl.AutowrapMode = TextServer.AutowrapMode.Off;
            }
            if (lockRightInset > 0)
            {
                // Title carries lock icons: keep the title clear of the icons with a right margin.
                var titleWrap = ClassicPanelTemplate.Margin();
                titleWrap.MouseFilter = Control.MouseFilterEnum.Ignore;
                ClassicPanelTemplate.ApplyConstant(titleWrap, "margin_right", lockRightInset);
                titleWrap.AddChild(tl);
                textCol.AddChild(titleWrap);
            }
            else textCol.AddChild(tl);
        }
        else if (lockIconCount > 0) {
            // No title to push aside, so the frame is sized to fit the badges alone. Example: one
            // lock with lockTop 10 gives a minimum of 24+16 = 40 by 24+20 = 44.
            root.CustomMinimumSize = new Vector2(lockReserveW + lockRightMargin * 2, lockIconSize + lockTop * 2);
        }
        if (!string.IsNullOrEmpty(c.SkillCastTypeLabel))
        {
            // Cast mode, NOT shown if empty. Color:
            // contains "被动" (passive) → MONEY_T2, otherwise TIME.
            var _castCol = c.SkillCastTypeLabel.Contains("被动", StringComparison.Ordinal)
                ? ClassicColorRules.MONEY_T2 : ClassicColorRules.TIME;
            var castLbl = ClassicText.Body(c.SkillCastTypeLabel, 16);
            ApplyTipLabelStyle(castLbl, 16, _castCol, _tipFont);
            castLbl.AutowrapMode = TextServer.AutowrapMode.Off;
            textCol.AddChild(castLbl);
        }
        // Bitwise | on bools gives the same result as ||, but both sides are evaluated. Modules
        // without DetailOnE always show the admin lines; DetailOnE modules show them only while
        // showDetail is true.
        if (wantAdmin && (!c.DetailOnE | showDetail)) // DetailOnE modules show admin info only when expanded
        {
            if (c.Id > 0) textCol.AddChild(MakeMicro($"【ID:{c.Id}】", _tipFont));
            if (c.Uid != 0) textCol.AddChild(MakeMicro($"实例ID:{c.Uid}", _tipFont));
            if (!string.IsNullOrEmpty(c.ArtLine)) textCol.AddChild(MakeMicro($"【美术:{c.ArtLine}】", _tipFont));
        }
        if (c.Lines != null && c.Lines.Length > 0)
        {
            // When Lines is set, Body, Footer and the [hr] sections are ignored entirely.
            foreach (var (ct, col) in c.Lines)
            {
                // Null line text renders as an empty label, so the row still takes up its height.
                var l = ClassicText.Body(ct ?? "", 16);
                ApplyTipLabelStyle(l, 16, col, _tipFont);
                l.AutowrapMode = TextServer.AutowrapMode.Off;               // One per line: never wraps
                textCol.AddChild(l);
            }
        }
        else
        {
            // Body (+ footer), split into sections on "[hr]" lines with a divider between them.
            string body = c.Body ?? "";
            // The footer is joined to the body with one newline, so it belongs to the body's last
            // section, unless it contains its own "[hr]" line.
            if (!string.IsNullOrEmpty(c.Footer)) body = (body.Length > 0 ? body + "\n" : "") + c.Footer;
            if (body.Length > 0)
            {
                // The divider only splits on a "[hr]" line that has a newline on both sides. A
                // "[hr]" at the very start or end of the body stays in the text. Adjacent markers
                // produce an empty section.
                string[] sections = body.Split("\n[hr]\n", StringSplitOptions.None);
                for (int si = 0; si < sections.Length; si++)
                {
                    if (si > 0)
                        textCol.AddChild(new ClassicDivider { Style = ClassicDivider.DividerStyle.Line });
                    var rt = new RichTextDisplay();
                    rt.SetFontSize(16);
                    if (_tipFont != null) rt.SetFont(_tipFont);
                    rt.SetShadow(ClassicColorRules.BLACK, new Vector2I(1, 1));
                    rt.SetDefaultColor(ClassicColorRules.WHITE);
                    rt.SetInteractive(false);
                    rt.SetAutoHeight(true);
                    rt.SetFixedWidth(textMaxW);
                    rt.SetText(sections[si]);
                    // Hug the text: shrink to content width when narrower than the column.
                    int hugW = (int)Math.Ceiling(Math.Min(rt.ContentWidth, textMaxW));
                    // A measured width below 1 (empty text, or no layout yet) falls back to the
                    // full column width, so the label never collapses to zero.
                    if (hugW < 1) hugW = textMaxW;
                    if (hugW < textMaxW)
                    {
                        rt.SetFixedWidth(hugW);
                        // The text is set again after narrowing the width so it re-lays out and
                        // the auto height matches the new width.
                        rt.SetText(sections[si]);
                    }
                    rt.CustomMinimumSize = new Vector2(hugW, rt.CustomMinimumSize.Y);
                    rt.MouseFilter = Control.MouseFilterEnum.Ignore;
                    textCol.AddChild(rt);
                    GameLog.D(
                        $"[tooltip几何·文字] hasIcon={hasIcon} isSkill={skillLayout} textMaxW={textMaxW} " +
                        $"内容宽={rt.ContentWidth:F0} hug宽={hugW} " +
                        $"绘制真高={rt.ContentHeight:F0} 保留minH={rt.CustomMinimumSize.Y:F0}");
                }
            }
        }

        if (!string.IsNullOrEmpty(c.WarningLine))
        {
            var warn = ClassicText.Danger(c.WarningLine, 16);
            ApplyTipLabelStyle(warn, 16, ClassicColorRules.RED, _tipFont);  // error/warning = red
            // Warnings always wrap at the full column width, unlike the single-line labels.
            warn.AutowrapMode = TextServer.AutowrapMode.WordSmart; // Conditions line is long, should wrap
            warn.CustomMinimumSize = new Vector2(textMaxW, 0);
            textCol.AddChild(warn);
        }
        // The bound text line follows the IsBound flag regardless of whether the badge texture
        // loaded.
        if (c.IsBound)
        {
            textCol.AddChild(MakeNoticeLabel("ItemTooltipBoundNotice", "永久绑定", _tipFont));
        }

        // Lock icons (freeze + permanent) — appended last to root = drawn on top of the content
        // (MouseIgnore keeps out of hit area), stacked in the top-right corner.
        if (lockIconCount > 0)
        {
            var mcLock = ClassicPanelTemplate.Margin();
            mcLock.Name = "ItemTooltipLockOverlay";
            mcLock.MouseFilter = Control.MouseFilterEnum.Ignore;
            ClassicPanelTemplate.ApplyConstant(mcLock, "margin_top", lockTop);
            ClassicPanelTemplate.ApplyConstant(mcLock, "margin_right", lockRightMargin);

            var lockRow = ClassicPanelTemplate.HBox(lockIconGap);
            lockRow.Name = "ItemTooltipLockRow";
            lockRow.MouseFilter = Control.MouseFilterEnum.Ignore;
            lockRow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            lockRow.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            mcLock.AddChild(lockRow);
            // The freeze badge comes first in the row, so it sits left of the permanent-bind
            // badge.
            if (freezeLockTex != null)
                lockRow.AddChild(BuildLockIcon("ItemTooltipFreezeLockIcon", freezeLockTex, lockIconSize));
            if (permanentLockTex != null)
                lockRow.AddChild(BuildLockIcon("ItemTooltipPermanentLockIcon", permanentLockTex, lockIconSize));

            // Added after the MarginContainer, so it draws above the content. It sits beside the
            // content rather than reserving layout space in the text column.
            root.AddChild(mcLock); // ← Direct child of root, covers content

        }

        // Log the root frame size once layout has run (deferred).
        // Sizes are only final after layout, so the log runs deferred. The validity check covers a
        // tooltip freed before then.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(root))
                GameLog.D(
                    $"[tooltip几何·根框] hasIcon={hasIcon} 根Size=({root.Size.X:F0},{root.Size.Y:F0}) icon地板={iconSz}");
        }).CallDeferred();
        return root;
    }

    // Bound notice line: yellow 16.
    private static Label MakeNoticeLabel(string nodeName, string text, Font tipFont)
    {
        var l = ClassicText.Body(text, 16);
        l.Name = nodeName;
        ApplyTipLabelStyle(l, 16, ClassicColorRules.YELLOW, tipFont);
        l.AutowrapMode = TextServer.AutowrapMode.Off;
        return l;
    }

    private static TextureRect BuildLockIcon(string nodeName, Texture2D tex, int sizePx)
    {
        var tr = ClassicPanelTemplate.TexRect();
        tr.Name = nodeName;
        tr.Texture = tex;
        tr.MouseFilter = Control.MouseFilterEnum.Ignore;
        // IgnoreSize lets the 24 px minimum size control the badge, instead of the texture's
        // native size.
        tr.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        tr.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        tr.CustomMinimumSize = new Vector2(sizePx, sizePx);
        tr.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        tr.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        return tr;
    }

    // ───────────────────────── trait makers ─────────────────────────

    private static void ApplyTipLabelStyle(Label lbl, int fontSize, Color color, Font tipFont)
    {
        if (tipFont != null) lbl.AddThemeFontOverride("font", tipFont);
        lbl.AddThemeFontSizeOverride("font_size", fontSize);
        lbl.AddThemeColorOverride("font_color", color);
        // 1px black drop shadow
        lbl.AddThemeColorOverride("font_shadow_color", ClassicColorRules.BLACK);
        lbl.AddThemeConstantOverride("shadow_offset_x", 1);
        lbl.AddThemeConstantOverride("shadow_offset_y", 1);
        // 1px black outline along with the shadow
        lbl.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        lbl.AddThemeConstantOverride("outline_size", 1);
    }

    private static Control BuildIcon(Texture2D tex, bool broken, int iconSz)
    {
        // Icon trait: fixed `iconSz` transparent cell holding the TextureRect (+ red overlay when broken).
        var placeholder = new Panel
        {
            CustomMinimumSize = new Vector2(iconSz, iconSz),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        var phSb = new StyleBoxFlat { BgColor = ClassicColorRules.TRANSPARENT };
        ClassicPanelTemplate.ApplyStylebox(placeholder, phSb, "panel");
        var tr = ClassicPanelTemplate.TexRect();
        tr.Texture = tex;
        tr.SetAnchorsPreset(Control.LayoutPreset.FullRect); // Fill placeholder
        tr.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        // Reads tex directly, so a null texture fails here. Make only calls this when Icon is not
        // null.
        var texSz = tex.GetSize();
        // Art larger than the cell is downscaled with KeepAspectCentered,
        // smaller icons stay centered at their own size.
        tr.StretchMode = (texSz.X > iconSz || texSz.Y > iconSz)
            ? TextureRect.StretchModeEnum.KeepAspectCentered
            : TextureRect.StretchModeEnum.KeepCentered;
        tr.MouseFilter = Control.MouseFilterEnum.Ignore;
        placeholder.AddChild(tr);

        if (broken)
        {
            // Add a semi-transparent red layer
            var redLayer = ClassicPanelTemplate.TexRect();
            redLayer.Texture = tex;
            redLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            redLayer.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            // The red copy uses the same stretch mode as the icon, so the overlay matches it pixel
            // for pixel.
            redLayer.StretchMode = tr.StretchMode;
            redLayer.SelfModulate = ClassicColorRules.With(ClassicColorRules.RED, 0.5f);
            redLayer.MouseFilter = Control.MouseFilterEnum.Ignore;
            placeholder.AddChild(redLayer);
        }
        return placeholder;
    }

    // Admin micro label: 16 stroked line (ID/instance ID/Art).
    private static Label MakeMicro(string text, Font tipFont)
    {
        var l = ClassicText.Body(text, 16);
        ApplyTipLabelStyle(l, 16, ClassicColorRules.ADMIN_DEBUG, tipFont);
        l.AutowrapMode = TextServer.AutowrapMode.Off;
        return l;
    }

    public sealed class TooltipContent
    {
        public string Title;
        public Texture2D Icon;
        public string Body;
        public (string, Color)[] Lines;
        public string Footer;
        public string WarningLine;
        public string Quality;
        public int Id;
        public long Uid;
        public string ArtLine;
        public bool DetailOnE;
        public bool IconBroken;
        public bool IsSkill;
        public string SkillCastTypeLabel;
        public int IconSize;
        public bool IsBound;
        public bool IsLocked;
    }
}
