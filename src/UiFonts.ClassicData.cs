/*
 * Holds named font specifications and turns them into Godot fonts and Label theme overrides.
 * GetFont resolves a spec to a font: a global custom font wins, a null path means the theme
 * default, and TTF files are loaded from disk once and then reused from a shared cache keyed by
 * res path. ApplyFont builds on GetFont and then sets size, an outline that depends on the label's
 * text brightness, and a shadow. ResolveOfficialLineHeight is independent of the specs and maps a
 * size and outline flag to an effective row height.
 */
using System;
using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;

/// <summary>
/// 客户端 FontClient.res/Font.res 的字体规格.
/// </summary>
public static class ClassicFontRegistry
{
    private const string TTF_HYF2GJM = "res://client/assets/fonts/official_client0_hyf2gjm.ttf";
    private const string TTF_HKYT_BAK = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
    private const string TTF_HKYT1 = "res://client/assets/fonts/official_client0_hkyt.ttf";
    private const string TTF_HKYT_W5 = "res://client/assets/fonts/official_main_cdmxk.ttf";
    private const string TTF_LJZT = "res://client/assets/fonts/official_main_fzbs.ttf";
    private const string TTF_HKYT = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";

    // ===== 运行时解析 =====

    static readonly Dictionary<string, FontFile> _ttfCache = new Dictionary<string, FontFile>();


    // 官方 LabelSettings 标称 LineHeight 经实测折算后的有效行高 (px, 含描边).
    // 客户端 .res 不是单一折算规则, 套用错误折算会让列表行高偏离 (例如 NPC/技能列表发生半行重叠).
    // Key = (FontSize, Outlined); 未登记则保持旧推断: 描边大字 FontSize+2, 其它原行高.
    public static readonly System.Collections.Generic.IReadOnlyDictionary<(int FontSize, bool Outlined), int> FontLineHeights = new System.Collections.Generic.Dictionary<(int, bool), int>
    {
        // Outlined sizes from 14 to 20 are two pixels taller than their font size, while plain
        // sizes keep their font size.
        [(12, false)] = 12,
        [(14, false)] = 14,
        [(16, false)] = 16,
        [(14, true)] = 16,
        [(16, true)] = 18,
        [(18, true)] = 20,
        [(20, true)] = 22,
    };

    public static int ResolveOfficialLineHeight(int fontSize, bool outlined = false)
    {
        // A registered pair wins; for example (16, true) returns 18 directly.
        if (FontLineHeights.TryGetValue((fontSize, outlined), out var exact)) return exact;
        // The fallback clamps to at least 1, so size 0 gives 1, or 3 when outlined; an
        // unregistered (22, true) gives 24.
        var lineHeight = Math.Max(1, fontSize);
        return outlined ? lineHeight + 2 : lineHeight;
    }

    /// <summary>返回 TTF 字体; TTF 路径为空返回 null (使用主题默认字体).</summary>
    public static FontFile? GetFont(FontSpec spec)
    {
        // A set custom font replaces every spec's font, including specs whose path is null.
        if (FontRegistry.CustomFont != null) return FontRegistry.CustomFont;
        if (string.IsNullOrEmpty(spec.TtfPath)) return null;
        if (_ttfCache.TryGetValue(spec.TtfPath, out var cached)) return cached;
        var diskPath = AssetPaths.FromRes(spec.TtfPath);
        if (FileAccess.FileExists(diskPath))
        {
            var font = new FontFile();
            if (font.LoadDynamicFont(diskPath) == Error.Ok)
            {
                _ttfCache[spec.TtfPath] = font;
                return font;
            }
            GameLog.E($"[ClassicFontRegistry] LoadDynamicFont 失败: {diskPath}");
        }
        else
        {
            GameLog.E($"[ClassicFontRegistry] 字体文件 0 在: {diskPath}(原 {spec.TtfPath})");
        }
        return null;
    }

    /// <summary>把 FontSpec 应用到 Label: TTF/系统字体 + 字号 + 描边 + 阴影.</summary>
    public static void ApplyFont(Label label, FontSpec spec)
    {
        // A null font leaves the label's theme font in place, but size, outline and shadow are
        // still applied.
        var font = GetFont(spec);
        if (font != null) label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", spec.Size);
        if (spec.Outline)
        {
            // GetThemeColor returns a local font_color override if one exists, so a label's text
            // colour must be set before this call to affect the outline decision.
            var tc = label.GetThemeColor("font_color", "Label");
            // Averages RGB; dark text such as (0.2, 0.2, 0.2) averages 0.2 and gets no outline,
            // while white averages 1 and gets a 1 px black outline.
            if ((tc.R + tc.G + tc.B) / 3f > 0.3f)
            {
                label.AddThemeConstantOverride("outline_size", 1);
                label.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
            }
        }
        if (spec.Shadow)
        {
            label.AddThemeConstantOverride("shadow_offset_x", 1);
            label.AddThemeConstantOverride("shadow_offset_y", 1);
            // The shadow colour is BLACK passed through ClassicColorRules.With with 0.66, drawn
            // one pixel right and one pixel down.
            label.AddThemeColorOverride("font_shadow_color", ClassicColorRules.With(ClassicColorRules.BLACK, 0.66f));
        }
    }

    public record FontSpec(string? TtfPath, int Size, bool Bold, bool Outline, bool Shadow);

    // ===== 字体/字号 (FontClient) =====
    public static readonly FontSpec 普通字体 = new(null, 14, false, false, false);
    public static readonly FontSpec 普通字体_ = new(null, 13, false, false, false);
    public static readonly FontSpec 普通字体__ = new(null, 13, false, false, false);
    public static readonly FontSpec 普通字体___ = new(null, 14, false, false, false);
    public static readonly FontSpec 普通字体____ = new(null, 12, false, false, false);
    /// <summary>
    /// Loads its TTF from disk on first use and casts a shadow without an outline.
    /// </summary>
    public static readonly FontSpec 大字体 = new("res://client/assets/fonts/official_client0_hyf2gjm.ttf", 20, false, false, true);
    public static readonly FontSpec 描边字体 = new(null, 16, false, true, false);  // NPC大号
    public static readonly FontSpec 描边字体_ = new(null, 14, false, true, false);  // 小号数量
    public static readonly FontSpec 描边字体__ = new(null, 12, false, true, true);
    public static readonly FontSpec 道具字体 = new(null, 21, true, false, true);
    /// <summary>
    /// Both character specs share one path, so they resolve to the same cached FontFile.
    /// </summary>
    public static readonly FontSpec 人物字体 = new("res://client/assets/fonts/official_main_cdmxk.ttf", 16, false, false, true);
    public static readonly FontSpec 人物字体_ = new("res://client/assets/fonts/official_main_cdmxk.ttf", 16, false, false, true);  // 人物血量
    public static readonly FontSpec 提示字体 = new(null, 18, false, true, false);
    public static readonly FontSpec 时间字体 = new(null, 16, false, true, false);
    public static readonly FontSpec 商场数量字体 = new(null, 14, false, true, false);
    public static readonly FontSpec 冷却字体 = new("res://client/assets/fonts/official_client0_hkyt.ttf", 30, true, false, true);
    public static readonly FontSpec 赞助字体 = new("res://client/assets/fonts/official_client0_hkyt.ttf", 18, false, true, true);
    public static readonly FontSpec 外部文字 = new(null, 14, false, false, false);
    public static readonly FontSpec 下拉字体 = new("res://client/assets/fonts/official_client0_hkyt_w5.ttf", 14, false, true, true);
    public static readonly FontSpec 下拉字体_ = new("res://client/assets/fonts/official_client0_hkyt_w5.ttf", 13, false, true, true);
    public static readonly FontSpec 排行字体 = new("res://client/assets/fonts/official_client0_hyf2gjm.ttf", 16, false, false, true);
    public static readonly FontSpec 排行字体1 = new("res://client/assets/fonts/official_client0_hyf2gjm.ttf", 14, false, false, true);
    public static readonly FontSpec 签到字体 = new("res://client/assets/fonts/official_client0_hkyt.ttf", 14, false, true, true);
    public static readonly FontSpec 标题字体 = new("res://client/assets/fonts/official_client0_hyf2gjm.ttf", 16, false, false, true);
    public static readonly FontSpec 自动栏字体 = new("res://client/assets/fonts/official_client0_hkyt_w5.ttf", 13, false, false, true);
    public static readonly FontSpec 猫猫字体 = new("res://client/assets/fonts/official_client0_hkyt_w5.ttf", 14, false, false, true);
    public static readonly FontSpec 猫猫字体1 = new("res://client/assets/fonts/official_client0_hkyt_w5.ttf", 13, false, false, true);
    /// <summary>
    /// Size 46 has no line-height entry, so ResolveOfficialLineHeight(46) falls back to 46.
    /// </summary>
    public static readonly FontSpec 九黎连击 = new("res://client/assets/fonts/official_main_fzbs.ttf", 46, false, false, true);
    public static readonly FontSpec 技能提示 = new("res://client/assets/fonts/official_client0_hyf2gjm.ttf", 18, false, true, true);
}
