/*
 * Builds the small text overlays drawn on an item slot and decides which of them an item gets.
 * ResolveEffectiveBadges looks up the item's template in GameData (id first, then name),
 * classifies the item as equipment or stackable, and passes everything to ItemBadgeRuleFormatter,
 * whose result is repacked as a ResolvedBadges value. Apply turns that value into Label and
 * TextureRect children of the slot: a stack count at top-left, a yellow strip along the bottom,
 * and either the quest badge or other text at top-right. Apply only adds children and never
 * removes earlier ones.
 */
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>Per-slot item badges: top-left stack count, bottom yellow spec strip, top-right quest/extra text.</summary>
public static class ItemBadgeKit
{
    private static readonly Color COLOR_STACK = OfficialKitAssets.Rgb(0xFFFFFF, 255);
    private static readonly Color COLOR_OFFICIAL_Y = OfficialKitAssets.Rgb(0xFFFF00, 255);
    /// <summary>
    /// Shared drop-shadow colour for every badge label: black at 0.58 alpha, applied in
    /// StyleOfficialBadgeLabel.
    /// </summary>
    private static readonly Color COLOR_SHADOW = ClassicColorRules.With(ClassicColorRules.BLACK, 0.58f);

    /// <summary>
    /// Width threshold for bottom-strip text measured at size 12; anything wider is drawn at size
    /// 11 instead.
    /// </summary>
    private const float BOTTOM_STRIP_MAX_WIDTH_PX = 49f;

    public enum Corner
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
    }

    /// <summary>
    /// May return null, in which case MakeOfficialBottomStrip shows only the text without the
    /// background strip.
    /// </summary>
    private static Texture2D OfficialBottomStripTex() => ItemCellRenderer.OfficialBottomStripTex();

    /// <summary>Truncate item/level text to 4 chars.</summary>
    public static string ShortType(string s)
    {
        string display = Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.StripDisambiguationSuffix(s);
        // Texts of four characters or fewer come back unchanged; for example, a stripped "ABCDEF"
        // becomes "ABCD".
        return display.Length <= 4 ? display : display[..4];
    }

    /// <summary>Same as <see cref="ShortType"/>: first 4 chars after stripping the disambiguation suffix.</summary>
    public static string Last4(string s) => ShortType(s);

    /// <summary>Resolve template ItemData by dbId (preferred) then by name. Returns false if unavailable.</summary>
    public static bool TryResolveTemplate(
        string itemName,
        int itemId,
        out Lordemex.SharedLogic.Character.Data.ItemData tpl)
    {
        // The out value must be assigned on every path, so callers get default whenever this
        // returns false.
        tpl = default;
        var gd = GameData.Instance;
        if (gd is null) return false;

        // The id is tried only when it is positive, and a failed id lookup still falls through to
        // the name lookup.
        if (itemId > 0 && gd.TryGetItemById(itemId, out tpl)) return true;
        if (!string.IsNullOrEmpty(itemName) && gd.TryGetItem(itemName, out tpl)) return true;
        return false;
    }


    public readonly record struct ResolvedBadges(
        string? Stack,
        string Type,
        string Level,
        string Quality,
        bool IsQuestItem,
        string? BottomText = null,
        string? TopRightText = null);

    // ------------------------------------------------------------------
    // Stackable detection (SoT: itemdata.txt [Category.Definitions])
    // ------------------------------------------------------------------

    /// <summary>True if the item is stackable per SoT.</summary>
    public static bool IsStackableItem(
        string itemName,
        int itemId = 0,
        JsonElement? inst = null,
        int wornPart = 0,
        bool? explicitStackable = null)
    {
        // Only an explicit false short-circuits; an explicit true does not override equipment
        // detection or the template's stack rule.
        if (explicitStackable is false) return false;
        if (IsEquipmentItem(itemName, itemId, inst, wornPart)) return false;

        // When a template resolves, it decides alone: the item is stackable only if the policy's
        // limit exceeds 1.
        if (TryResolveTemplate(itemName, itemId, out Lordemex.SharedLogic.Character.Data.ItemData tpl))
            return Lordemex.SharedLogic.Character.ItemStackPolicy.LimitRule(tpl.Stackable, (int)tpl.Category, tpl.StackLimit) > 1;

        // With no template, a null hint counts as stackable, so unknown non-equipment items show a
        // stack count by default.
        return explicitStackable ?? true;
    }

    // ------------------------------------------------------------------
    // Equipment detection (official client)
    // ------------------------------------------------------------------

    /// <summary>True if the item should NOT show stack AND NOT show type/level/quality.</summary>
    public static bool IsEquipmentItem(
        string itemName,
        int itemId = 0,
        JsonElement? inst = null,
        int wornPart = 0)
    {
        // Any positive worn part marks the item as equipment before any template lookup.
        if (wornPart > 0) return true;
        if (TryResolveTemplate(itemName, itemId, out Lordemex.SharedLogic.Character.Data.ItemData tpl))
        {
            switch (tpl.Category)
            {
                case 2:
                case 112:
                case 149: return true;
            }
            // Item rows may also carry their category as tags.
            if (tpl.Tags is not null)
            {
                // Tags must match one of the four strings exactly; partial matches do not count.
                foreach (var tag in tpl.Tags)
                {
                    if (tag == "类别.装备"
                        || tag == "类别.召唤兽饰品"
                        || tag == "子类.坐骑装饰"
                        || tag == "部位.玉魄") return true;
                }
            }
            // A resolved template is final, so the instance JSON and the name checks below only
            // apply to items with no template.
            return false;
        }

        // Runtime extension fields are instance overrides, not authored template fields.
        // For unresolved instances, only fall back to explicit gear stats.
        if (inst is JsonElement ie && ie.ValueKind == JsonValueKind.Object)
        {
            // Only the presence of these properties matters; their values are never read.
            if (ie.TryGetProperty("LevelRequire", out _)
                || ie.TryGetProperty("DurabilityMax", out _)
                || ie.TryGetProperty("OrnamentRealm", out _)) return true;
        }

        if (!string.IsNullOrEmpty(itemName))
        {
            if (itemName.EndsWith("饰品", System.StringComparison.Ordinal)) return true;
            // The name must contain the marker and none of the four excluded substrings; for
            // example, a name that also contains "箱" is not equipment.
            if (itemName.Contains("上古玉魄", System.StringComparison.Ordinal)
                && !itemName.Contains("碎片", System.StringComparison.Ordinal)
                && !itemName.Contains("自选", System.StringComparison.Ordinal)
                && !itemName.Contains("礼包", System.StringComparison.Ordinal)
                && !itemName.Contains("箱", System.StringComparison.Ordinal)) return true;
        }

        return false;
    }

    // ------------------------------------------------------------------
    // Effective badge resolution (single source of truth)
    // ------------------------------------------------------------------
    public static ResolvedBadges ResolveEffectiveBadges(
        string itemName,
        int itemId,
        JsonElement? inst,
        int wornPart,
        string rawStack,
        string rawType,
        string rawLevel,
        string rawQuality,
        bool isQuestItem,
        bool? explicitStackable = null,
        bool isStockBadge = false)
    {
        // The template is looked up again inside IsEquipmentItem and IsStackableItem; here it only
        // supplies the fallback name, id, category and tags.
        bool hasTpl = TryResolveTemplate(itemName, itemId, out var tpl);
        bool isEquip = IsEquipmentItem(itemName, itemId, inst, wornPart);
        // Equipment is never stackable; IsStackableItem repeats the equipment check, so this guard
        // only skips that extra work.
        bool isStack = !isEquip && IsStackableItem(itemName, itemId, inst, wornPart, explicitStackable);

        // A blank name or a non-positive id is filled in from the template when one resolves;
        // otherwise it stays "" or 0.
        var effectiveName = !string.IsNullOrEmpty(itemName) ? itemName : (hasTpl ? tpl.Name : "");
        var effectiveId = itemId > 0 ? itemId : (hasTpl ? tpl.Id : 0);
        // Without a template, the formatter receives category 0 and null tags.
        var formatted = Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.Resolve(new Lordemex.SharedLogic.Character.ItemBadgeInput(
            effectiveName,
            effectiveId,
            hasTpl ? (int)tpl.Category : 0,
            hasTpl ? tpl.Tags : null,
            inst,
            wornPart,
            isEquip,
            isStack,
            rawStack,
            rawType,
            rawLevel,
            rawQuality,
            isQuestItem,
            isStockBadge));

        return new ResolvedBadges(
            formatted.Stack,
            formatted.NormalizedType,
            formatted.NormalizedLevel,
            formatted.NormalizedQuality,
            formatted.IsQuest,
            formatted.BottomText,
            formatted.TopRightText);
    }

    private static void StyleOfficialBadgeLabel(Label lbl, int fontSize, Color textColor)
    {
        // If the font fails to load, the label keeps its theme font but still gets the size,
        // colour and shadow overrides.
        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (font is not null) lbl.AddThemeFontOverride("font", font);
        lbl.AddThemeFontSizeOverride("font_size", fontSize);
        lbl.AddThemeColorOverride("font_color", textColor);
        // The outline is disabled, so legibility rests on the 1px down-right shadow alone.
        lbl.AddThemeConstantOverride("outline_size", 0);
        lbl.AddThemeColorOverride("font_shadow_color", COLOR_SHADOW);
        lbl.AddThemeConstantOverride("shadow_offset_x", 1);
        lbl.AddThemeConstantOverride("shadow_offset_y", 1);
        lbl.AddThemeConstantOverride("shadow_outline_size", 0);
    }

    /// <summary>Build a corner Label child. Transparent fill, small font, fixed corner position.</summary>
    public static Control MakeBadge(string text, Corner corner, Color textColor, int fontSize = 0)
    {
        // Each corner maps to two flags; for example, BottomRight gives top false and left false,
        // so the text aligns right and bottom.
        bool top = corner == Corner.TopLeft || corner == Corner.TopRight;
        bool left = corner == Corner.TopLeft || corner == Corner.BottomLeft;
        // A zero or negative size falls back to 12.
        int fs = fontSize > 0 ? fontSize : 12;

        // Ignoring the mouse lets clicks reach the slot button underneath.
        var lbl = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        lbl.HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        lbl.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Bottom;

        // The label fills the whole slot, inset 3px horizontally and 1px vertically, and the
        // alignments above push the text into its corner.
        lbl.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        lbl.OffsetLeft = 3;
        lbl.OffsetRight = -3;
        lbl.OffsetTop = 1;
        lbl.OffsetBottom = -1;

        StyleOfficialBadgeLabel(lbl, fs, textColor);
        return lbl;
    }

    public static int MeasureBottomStripFontSize(string text)
    {
        // Empty text returns 12 without loading the font.
        if (string.IsNullOrEmpty(text)) return 12;
        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        // Width is measured at size 12; with no font it is estimated at 11px per character, so 5
        // characters give 55px, which exceeds 49 and yields 11.
        float textWidth = font?.GetStringSize(text, HorizontalAlignment.Center, -1, 12,
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound)
            .X ?? text.Length * 11f;
        return textWidth > BOTTOM_STRIP_MAX_WIDTH_PX ? 11 : 12;
    }

    /// <summary>Official context-grid renderer only: clipped card strip plus yellow centered text.</summary>
    private static Control MakeOfficialBottomStrip(string text)
    {
        // Anchored to the bottom edge with offsets -15 and -1, the holder is a 14px band spanning
        // the full slot width.
        var holder = new Control
        {
            Name = "OfficialBottomSpecStrip",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorLeft = 0,
            AnchorRight = 1,
            AnchorTop = 1,
            AnchorBottom = 1,
            OffsetLeft = 0,
            OffsetRight = 0,
            OffsetTop = -15,
            OffsetBottom = -1,
        };

        var tex = OfficialBottomStripTex();
        if (tex is not null)
        {
            var strip = new TextureRect
            {
                Name = "FadeStrip",
                Texture = tex,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
            };
            // The strip texture is scaled to fill the band, ignoring its own size.
            strip.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            holder.AddChild(strip);
        }

        int fontSize = MeasureBottomStripFontSize(text);
        var lbl = new Label
        {
            Name = "StripText",
            Text = text,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
        };

        lbl.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The label reaches 2px past each side of the band and 1px above it; ClipText cuts off
        // anything still too wide.
        lbl.OffsetLeft = -2;
        lbl.OffsetRight = 2;
        lbl.OffsetTop = -1;
        StyleOfficialBadgeLabel(lbl, fontSize, COLOR_OFFICIAL_Y);
        holder.AddChild(lbl);
        return holder;
    }

    /// <summary>Overlay badges onto the item slot button.</summary>
    public static void Apply(Control slot, ResolvedBadges badges)
    {
        if (slot is null) return;

        if (!string.IsNullOrEmpty(badges.Stack))
        {
            // Counts of four or more characters use the smaller font; for example, "999" gets 16
            // and "1000" gets 14.
            int fontSize = badges.Stack.Length >= 4 ? 14 : 16;
            slot.AddChild(MakeBadge(badges.Stack, Corner.TopLeft, COLOR_STACK, fontSize));
        }

        if (!string.IsNullOrEmpty(badges.BottomText))
            slot.AddChild(MakeOfficialBottomStrip(badges.BottomText));

        // The quest badge and TopRightText share the top-right corner, so a quest item hides any
        // TopRightText.
        if (badges.IsQuestItem)
        {
            ApplyQuestBadge(slot, true);
        }
        else if (!string.IsNullOrEmpty(badges.TopRightText))
        {
            slot.AddChild(MakeBadge(badges.TopRightText, Corner.TopRight, COLOR_OFFICIAL_Y));
        }
    }

    /// <summary>Backward-compatible overload.</summary>
    public static void Apply(Control slot, string stack, string type, string level, string quality)
    {
        // This overload runs the formatter with no name, id, category, tags or instance, marks the
        // item as non-equipment and stackable, and sets both the quest and stock flags to false.
        var fmt = Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.Resolve(new Lordemex.SharedLogic.Character.ItemBadgeInput(
            null, 0, 0, null, null, 0, false, true,
            stack, type, level, quality, false, false));
        // IsQuestItem is forced to false here, so the top-right corner can only show TopRightText.
        Apply(slot, new ResolvedBadges(fmt.Stack, fmt.NormalizedType, fmt.NormalizedLevel, fmt.NormalizedQuality, false, fmt.BottomText, fmt.TopRightText));
    }

    /// <summary>Direct quest badge apply.</summary>
    public static void ApplyQuestBadge(Control slot, bool isQuestItem)
    {
        // Nothing is added when the flag is false or the slot is null.
        if (!isQuestItem || slot is null) return;
        var quest = MakeBadge("任务", Corner.TopRight, COLOR_OFFICIAL_Y);
        quest.Name = "QuestItemBadge";
        slot.AddChild(quest);
    }

    /// <summary>Overload accepting a parsed instance JSON element.</summary>
    public static void ApplyFromInstance(Control slot, string stack, JsonElement? inst)
    {
        // The raw values read from the instance go through the template-free overload, so no
        // template or equipment rules are applied.
        Apply(slot, stack, ResolveType(inst), ResolveLevel(inst), ResolveQuality(inst));
    }

    /// <summary>Read the raw type badge from an instance JsonElement.</summary>
    public static string ResolveType(JsonElement? inst)
    {
        return Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.ExtractRawType(inst);
    }

    /// <summary>Read the raw level badge from an instance JsonElement.</summary>
    public static string ResolveLevel(JsonElement? inst)
    {
        return Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.ExtractRawLevel(inst);
    }

    /// <summary>Read the raw quality badge from an instance JsonElement.</summary>
    public static string ResolveQuality(JsonElement? inst)
    {
        return Lordemex.SharedLogic.Character.ItemBadgeRuleFormatter.ExtractRawQuality(inst);
    }
}
