/*
 * Builds the styled Godot Labels and the RichTextDisplay used by the classic UI, all through
 * static factory methods. Each Label factory passes a ClassicColorRules color and fixed outline
 * and shadow flags to Make; only Title adds a shadow and its own TTF, and only Hint skips the
 * outline. Make picks the font: an explicit TTF path goes through LoadTtf, otherwise
 * FontRegistry.CustomFont is used when it is set. LoadTtf keeps every successfully loaded FontFile
 * in one shared static cache keyed by res path, so repeated Title calls reuse a single font
 * object.
 */
using Godot;

/// <summary>
/// 经典风格文字 — 全局唯一入口。禁止裸 new Label。
/// 默认走无样式背景；样式背景二选一：TextBox + TextStyle。
/// </summary>
public static class ClassicText
{
    /// <summary>
    /// Font path used only by Title; every other Label factory leaves ttf null.
    /// </summary>
    private const string TTF_TITLE_ART = "res://client/assets/经典风格/字体/主标题艺术体_hyf2gjm.ttf";

    /// <summary>
    /// Keyed by the res path as passed in, not the converted path; only successful loads are
    /// stored, so a missing or broken font is retried and logged again on every call.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, FontFile> _ttfCache = new();

    /// <summary>加载静态字体（.ttf/.otf）。返回 null 表示资源缺失或解析失败。</summary>
    private static FontFile LoadTtf(string resPath)
    {
        // A null or empty path returns null without logging anything.
        if (string.IsNullOrEmpty(resPath)) return null;
        if (_ttfCache.TryGetValue(resPath, out var cached)) return cached;
        // The existence check and the load use the path returned by AssetPaths.FromRes, while the
        // cache key stays the original res path.
        var abs = AssetPaths.FromRes(resPath);
        if (Godot.FileAccess.FileExists(abs))
        {
            var ff = new FontFile();
            // Any result other than Error.Ok drops this FontFile and falls through to the log and
            // the null return.
            if (ff.LoadDynamicFont(abs) == Error.Ok)
            {
                _ttfCache[resPath] = ff;
                return ff;
            }
            GameLog.E($"[ClassicText] LoadDynamicFont 失败: {abs}");
        }
        else
        {
            GameLog.E($"[ClassicText] 字体文件 0 在: {abs}(原 {resPath})");
        }
        return null;
    }

    /// <summary>
    /// 构造 Label。ttf 指定时优先用该静态字体（覆盖全局 FontRegistry），
    /// 否则走 FontRegistry.CustomFont（默认中文字体）。
    /// </summary>
    private static Label Make(string text, Color color, int size, HorizontalAlignment align,
        int minW, bool outline, bool shadow, string ttf = null)
    {
        // Ignoring the mouse keeps the label from taking pointer input, so clicks reach the
        // controls beneath it.
        var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; // 文字框垂直 shrink center
        l.HorizontalAlignment = align;
        // Only the width is constrained; a minW of 0 or less leaves the minimum size untouched.
        if (minW > 0) l.CustomMinimumSize = new Vector2(minW, 0);

        // When a TTF is given and fails to load, no font override is added at all, so the label
        // falls back to its theme font rather than to FontRegistry.CustomFont.
        if (ttf != null)
        {
            var f = LoadTtf(ttf);
            if (f != null) l.AddThemeFontOverride("font", f);
        }
        else if (FontRegistry.CustomFont != null)
        {
            l.AddThemeFontOverride("font", FontRegistry.CustomFont);
        }

        // Size and color are applied whichever font source was chosen.
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);

        // Outline is a 1-pixel black stroke.
        if (outline)
        {
            l.AddThemeConstantOverride("outline_size", 1);
            l.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        }
        if (shadow)
        {
            // Shadow sits 1 pixel right and 1 pixel down, in black with alpha 0.66 set through
            // ClassicColorRules.With.
            l.AddThemeConstantOverride("shadow_offset_x", 1);
            l.AddThemeConstantOverride("shadow_offset_y", 1);
            l.AddThemeColorOverride("font_shadow_color", ClassicColorRules.With(ClassicColorRules.BLACK, 0.66f));
        }

        return l;
    }

    // ===== 独立文字类型 =====

    /// <summary>文件夹标题 — 主标题艺术体 TTF，描边，shadow_offset(1,1) 0.66 黑。</summary>
    public static Label Title(string text, int size = 18, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.TEXT_PRIMARY, size, align, minW, outline: true, shadow: true, ttf: TTF_TITLE_ART);

    /// <summary>文件夹普通描边字</summary>
    public static Label Body(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.TEXT_PRIMARY, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹白字描边</summary>
    public static Label Value(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.WHITE, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹标签内容（属性过程文字）</summary>
    public static Label Label(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.TEXT_PRIMARY, size, align, minW, outline: true, shadow: false);

    /// <summary>Demo-2.4 技能/BUFF 详情面板 body — RichTextDisplay（BBCode 色块 chip）。
    /// 弹窗按钮/标题的 Label 仍走 Body/Label，不受影响。</summary>
    public static RichTextDisplay Rich(string text, int size = 16, Color? color = null, int minW = 0,
        bool center = false, float fixedWidth = 0f)
    {
        var r = new RichTextDisplay { MouseFilter = Control.MouseFilterEnum.Ignore }; // 提示板类，外层弹窗拦击
        // Interaction is switched off here as well as through MouseFilter, so the display stays a
        // passive text block inside its popup.
        r.SetInteractive(false);
        r.SetFontSize(size);
        // A null color falls back to TEXT_PRIMARY, the same color as the Body and Label factories.
        r.SetDefaultColor(color ?? ClassicColorRules.TEXT_PRIMARY);
        r.SetOutline(ClassicColorRules.BLACK, 1);
        r.SetVerticalCenter(true);
        if (center) r.SetHorizontalCenter(true);
        // Height grows with the content; a fixedWidth above 0 pins the width, while minW only sets
        // a floor on it.
        r.SetAutoHeight(true);
        if (fixedWidth > 0f) r.SetFixedWidth(fixedWidth);
        if (minW > 0) r.CustomMinimumSize = new Vector2(minW, 0);
        // Null text becomes an empty string before it reaches SetText.
        r.SetText(text ?? "");
        return r;
    }

    /// <summary>文件夹下级标题（提示栏标题）</summary>
    public static Label Subtitle(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.WHITE, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹正向结果（触发/成功）</summary>
    public static Label Success(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.SUCCESS, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹软提示（安全）</summary>
    public static Label Hint(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.SUCCESS, size, align, minW, outline: false, shadow: false);

    /// <summary>文件夹错误/死亡（粗心靠近）</summary>
    public static Label Danger(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.DANGER, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹警告（贪心跳跃 / 上限不足）</summary>
    public static Label Warning(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.WARNING, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹信息（非战斗压制等）</summary>
    public static Label Info(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.INFO, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹时间焦点</summary>
    public static Label Time(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.TIME, size, align, minW, outline: true, shadow: false);

    /// <summary>文件夹路径焦点</summary>
    public static Label Path(string text, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, ClassicColorRules.PATH_YELLOW, size, align, minW, outline: true, shadow: false);

    /// <summary>品质色 — 物品品阶专用颜色。所有品质相关文字走此入口。</summary>
    public static Label Quality(string text, Color color, int size = 16, HorizontalAlignment align = HorizontalAlignment.Left, int minW = 0)
        => Make(text, color, size, align, minW, outline: true, shadow: false);
}
