/*
 * Central table of UI sizes, font sizes, timing and colors for Godot controls, all held as static
 * members so any code can read them without an instance. Integer metrics are const, so their
 * values are compiled into each caller and changing one needs every referencing assembly rebuilt.
 * Colors are static readonly Godot Color structs, built once when the class is first used. Several
 * color names share the same value but remain separate fields, so editing one never changes
 * another.
 */
using Godot;

/// <summary>
/// Static and has no state beyond these values, so nothing needs to be created or initialised
/// before use.
/// </summary>
public static class UISpec
{
    /* ── 间距 ── */
    public const int PAD_X = 24;
    /// <summary>
    /// Spacing values are in pixels, and PAD_Y stays smaller than the horizontal padding above it.
    /// </summary>
    public const int PAD_Y = 18;
    public const int SECT_GAP = 8;
    public const int LINE_PAD_V = 4;
    public const int ROW_GAP = 4;
    public const int COL_GAP = 12;
    public const int SPINNER_GAP = 12;

    /* ── 字体 ── */
    public const int FONT_MICRO = 10;
    /// <summary>
    /// The font sizes form a strictly rising scale, from 10 for the smallest up to 36.
    /// </summary>
    public const int FONT_TINY = 11;
    public const int FONT_CAPT = 12;
    public const int FONT_BODY = 14;
    public const int FONT_H2 = 16;
    public const int FONT_H1 = 20;
    public const int FONT_TITLE = 24;
    public const int FONT_DISPLAY = 28;
    public const int FONT_HERO = 36;

    /* ── 布局 ── */
    public const int TITLE_H = 36;
    /// <summary>
    /// TITLE_H and LABEL_W are both 36, but they are independent constants, so changing one does
    /// not change the other.
    /// </summary>
    public const int LABEL_W = 36;
    public const int LABEL_W_LONG = 52;
    public const int LABEL_W_LONGER = 90;

    public const int CHIP_W_S = 56;
    public const int CHIP_W_M = 60;
    public const int LIST_ROW_H = 26;
    public const int LIST_ROW_PAD_L = 6;
    public const int BTN_M_W = 64;
    /// <summary>
    /// Medium and small buttons share a height of 26 and a vertical pad of 4; they differ only in
    /// width (64 vs 48) and horizontal pad (16 vs 12).
    /// </summary>
    public const int BTN_M_H = 26;
    public const int BTN_S_W = 48;
    public const int BTN_S_H = 26;
    public const int BTN_PM_SZ = 22;
    public const int BTN_PM_GAP = 2;
    public const int BTN_CLOSE_SZ = 16;
    public const int BTN_M_PAD_V = 4;
    public const int BTN_M_PAD_H = 16;
    public const int BTN_S_PAD_V = 4;
    public const int BTN_S_PAD_H = 12;

    /* ── 动画 ── */
    public const int ANIM_HOVER_MS = 100;

    /* ── 颜色 ── */
    public static readonly Color C_TITLE = new Color("C8A96E");
    /// <summary>
    /// Color(string) parses hex notation, and C_TITLE, C_GOLD_LINE, C_BTN_M_BG, C_CLOSE, C_FOCUS
    /// and C_GOLD all hold the same value.
    /// </summary>
    public static readonly Color C_LABEL_BRIGHT = new Color("FFFFFF");
    public static readonly Color C_LABEL = new Color("888888");
    public static readonly Color C_VALUE = new Color("B0A890");
    public static readonly Color C_HIGHLIGHT = new Color("58D68D");
    public static readonly Color C_TITLE_BAR_BG = new Color("3D3528");
    public static readonly Color C_GOLD_LINE = new Color("C8A96E");
    /// <summary>
    /// Byte channels are divided by 255f to map them into 0..1, for example 40/255f ≈ 0.157;
    /// without the f suffix, 40/255 would be integer division and give 0.
    /// </summary>
    public static readonly Color C_CARD_BG = new Color(40 / 255f, 32 / 255f, 24 / 255f, 0.85f);
    public static readonly Color C_LIST_SEL_BG = new Color(80 / 255f, 68 / 255f, 44 / 255f, 0.90f);
    /// <summary>
    /// The three-argument constructor leaves alpha at 1, so this fill is fully opaque.
    /// </summary>
    public static readonly Color C_PROGRESS_FILL = new Color(76 / 255f, 200 / 255f, 76 / 255f);
    public static readonly Color C_TAB_ACTIVE_BG = new Color(210 / 255f, 175 / 255f, 100 / 255f);
    public static readonly Color C_BTN_M_BG = new Color("C8A96E");
    public static readonly Color C_BTN_M_TXT = new Color("1E1E1E");
    public static readonly Color C_BTN_M_BDR = new Color("A08050");
    public static readonly Color C_BTN_M_HOV = new Color("D4B87A");
    /// <summary>
    /// The three small-button backgrounds share RGB 0.118 and raise only alpha, 0.50, 0.60, then
    /// 0.70.
    /// </summary>
    public static readonly Color C_BTN_S_BG = new Color(0.118f, 0.118f, 0.118f, 0.50f);
    public static readonly Color C_BTN_S_BG_HOV = new Color(0.118f, 0.118f, 0.118f, 0.60f);
    public static readonly Color C_BTN_S_BG_PR = new Color(0.118f, 0.118f, 0.118f, 0.70f);
    public static readonly Color C_BTN_S_TXT = new Color("C8A96E");
    public static readonly Color C_BTN_S_BDR = new Color("A08050");
    public static readonly Color C_BTN_S_BDR_H = new Color("C8A96E");
    public static readonly Color C_CLOSE = new Color("C8A96E");
    public static readonly Color C_CLOSE_HOV = new Color("E74C3C");
    public static readonly Color C_DISABLED_BG = new Color(0.08f, 0.07f, 0.05f, 0.30f);
    public static readonly Color C_DISABLED_BD = new Color(0.31f, 0.27f, 0.22f, 0.40f);
    /// <summary>
    /// C_PENDING, C_WORSE, C_DANGER and C_CLOSE_HOV parse the same hex string but are separate
    /// fields.
    /// </summary>
    public static readonly Color C_PENDING = new Color("E74C3C");
    public static readonly Color C_WORSE = new Color("E74C3C");
    public static readonly Color C_BTN_M_DIS = new Color("6B5D43");
    public static readonly Color C_FOCUS = new Color("C8A96E");
    public static readonly Color C_LIST_HOVER_BG = new Color(60 / 255f, 52 / 255f, 36 / 255f, 0.60f);
    public static readonly Color C_CHECK_ON = new Color("58D68D");
    public static readonly Color C_CHECK_OFF = new Color("888888");
    public static readonly Color C_GOLD = new Color("C8A96E");
    public static readonly Color C_GOLD_BRIGHT = new Color("D4B87A");
    public static readonly Color C_BRONZE = new Color("8A7A5A");
    public static readonly Color C_GOLD_DEEP = new Color("6B5030");
    public static readonly Color C_TEXT_DIM = new Color("BFB8A8");
    public static readonly Color C_LABEL_DIM = new Color("666666");
    public static readonly Color C_INK = new Color("1E1E1E");
    public static readonly Color C_DANGER = new Color("E74C3C");
    public static readonly Color C_SUCCESS = new Color("58D68D");
    public static readonly Color C_WARNING = new Color("F0A500");
    public static readonly Color C_INFO = new Color("5DADE2");
    public static readonly Color C_BG_DARK = new Color(0.047f, 0.039f, 0.024f, 0.9f);
    public static readonly Color C_BG_PANEL = new Color(0.098f, 0.078f, 0.047f, 0.9f);
    /// <summary>
    /// Its RGB matches C_CARD_BG to three decimals (40, 32, 24 over 255), but its alpha is 0.9
    /// instead of 0.85.
    /// </summary>
    public static readonly Color C_BG_CARD2 = new Color(0.157f, 0.125f, 0.094f, 0.9f);
    public static readonly Color C_WHITE = new Color("FFFFFF");
    public static readonly Color C_BLACK = new Color("000000");
    /// <summary>
    /// The integer arguments convert to float; the overlay uses alpha 0.6 and the scrim below uses
    /// 0.85.
    /// </summary>
    public static readonly Color C_OVERLAY = new Color(0, 0, 0, 0.6f);
    public static readonly Color C_SCRIM = new Color(0, 0, 0, 0.85f);
    public static readonly Color C_GRAY = new Color(0.5f, 0.5f, 0.5f);
    public static readonly Color C_GRAY_DARK = new Color(0.3f, 0.3f, 0.3f);

    // 资源品阶
    public static readonly Color C_QUAL_NORMAL = new Color("D4C8B0"); // 普通
    /// <summary>
    /// The quality colors run from normal through rare and epic to legend.
    /// </summary>
    public static readonly Color C_QUAL_RARE = new Color("88C0E0");   // 稀有
    public static readonly Color C_QUAL_EPIC = new Color("C77AC7");   // 史诗
    public static readonly Color C_QUAL_LEGEND = new Color("FF9F40"); // 传奇
    // 价格/计价货币徽章
    public static readonly Color C_PRICE_GOLD = new Color("FFD700");  // 金币
    public static readonly Color C_PRICE_YB = new Color("FF9FE0");
    public static readonly Color C_GOLD_EDGE = new Color("8A6E2F");  // 金色描边
    public static readonly Color C_STAR_OFF = new Color("5A5246");   // 星级空槽

    /* ── 名称颜色预设 ── */
    public static readonly Color TC_W = new Color("FFFFFF");
    public static readonly Color TC_Y = new Color("FFFF00");
    public static readonly Color TC_R = new Color("FF0000");
    public static readonly Color TC_G = new Color("00FF00");
    public static readonly Color TC_P = new Color("FF1493");
    public static readonly Color TC_S = new Color("04BEF2");
    public static readonly Color TC_Z = new Color("00FFFF");
    public static readonly Color TC_X = new Color("FAB4DC");
    /// <summary>
    /// TC_H and TC_N hold the same value, "000000".
    /// </summary>
    public static readonly Color TC_H = new Color("000000");
    public static readonly Color TC_L = new Color("0000FF");
    public static readonly Color TC_N = new Color("000000");
    public static readonly Color TC_C = new Color("7D7D7D");
}
