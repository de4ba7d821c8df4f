/*
 * Holds a fixed, in-memory catalog of title effects and turns title strings into entries of it.
 * Effect specs are keyed by numeric id, and each lists one or more TCP layers whose resource key
 * is PACK_PREFIX plus a relative path and whose anchor comes from four floats passed to
 * ComputeAnchor. Title text reaches an id in two ways: ResolveAutoEffectId strips server colour
 * codes and looks the text up in an ordinal title-to-id map, while ParseLiuguangTitle reads a
 * leading #L, #L_1 or #L_0 marker and looks the rest up among the Liuguang variants. All tables
 * are static, filled at type initialisation and never changed by code here.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// receive_labels 使用的称谓特效种类与挂点常量。
/// 素材位于各资源包 wdf/补充资源/官服称谓特效/&lt;相对路径&gt;。
/// </summary>
public static class OfficialTitleEffectCatalog
{
    /// <summary>
    /// Among the specs in _effects, only 23001 uses OnDuijiao and only 23002 uses OnFire; every
    /// other spec uses OnZuoyou.
    /// </summary>
    public enum MountMode
    {
        OnZuoyou,
        OnFire,
        OnDuijiao
    }

    /// <summary>
    /// Prepended to every relative path by the PackKey and IconPackKey properties, so relative
    /// paths must not start with a slash or repeat this prefix.
    /// </summary>
    public const string PACK_PREFIX = "wdf/补充资源/官服称谓特效/";

    /// <summary>
    /// One drawable layer of an effect; the anchor is not stored but recomputed by ComputeAnchor
    /// from whatever four floats the caller passes, so a moved or resized label gives a new
    /// placement.
    /// </summary>
    public sealed class EffectLayerSpec
    {
        public string RelativeTcpPath { get; }
        /// <summary>计算单层 TCP 的中心锚点。</summary>
        public Func<float, float, float, float, AnchorPlacement> ComputeAnchor { get; }

        public EffectLayerSpec(string relativeTcpPath, Func<float, float, float, float, AnchorPlacement> computeAnchor)
        {
            RelativeTcpPath = relativeTcpPath;
            ComputeAnchor = computeAnchor;
        }

        /// <summary>
        /// For example "label_effect/fire01.tcp" becomes PACK_PREFIX followed by that path, which
        /// is the key LoadTcpReader expects.
        /// </summary>
        public string PackKey => PACK_PREFIX + RelativeTcpPath;
    }

    /// <summary>
    /// Result of a layer's anchor function; the two resize values default to 0 when the constructor
    /// gets only a position.
    /// </summary>
    public readonly struct AnchorPlacement
    {
        public readonly float X;
        public readonly float Y;
        /// <summary>
        /// Within _effects, only the snow02 layer of 23009 sets ResizeW and ResizeH (to w + 80 and
        /// 46); every other layer leaves both at 0.
        /// </summary>
        public readonly float ResizeW;
        public readonly float ResizeH;

        public AnchorPlacement(float x, float y, float resizeW = 0f, float resizeH = 0f)
        {
            X = x;
            Y = y;
            ResizeW = resizeW;
            ResizeH = resizeH;
        }
    }

    /// <summary>
    /// Immutable description of one effect; the layer list is kept as passed in and its order
    /// follows the order written in the table.
    /// </summary>
    public sealed class TitleEffectSpec
    {
        public int EffectId { get; }
        public string DisplayName { get; }
        public MountMode Mode { get; }
        public bool WithLogo { get; }
        public int IntervalTicks { get; }
        public int Speed { get; }
        public IReadOnlyList<EffectLayerSpec> Layers { get; }

        public TitleEffectSpec(
            int effectId,
            string displayName,
            MountMode mode,
            bool withLogo,
            int intervalTicks,
            int speed,
            IReadOnlyList<EffectLayerSpec> layers)
        {
            EffectId = effectId;
            DisplayName = displayName;
            Mode = mode;
            WithLogo = withLogo;
            IntervalTicks = intervalTicks;
            // A speed of 0 or a negative speed is stored as 1, so Speed is always at least 1.
            Speed = Math.Max(1, speed);
            Layers = layers;
        }
    }

    /// <summary>state3 的 labelname2 参数。</summary>
    public readonly struct SpecialTitleNameParam
    {
        public readonly int TitleFontSize;
        public readonly Color TitleColor;
        public readonly float TitleExtraOffsetY;
        public readonly float TitleToNameGap;

        public SpecialTitleNameParam(int titleFontSize, Color titleColor, float titleExtraOffsetY, float titleToNameGap)
        {
            TitleFontSize = titleFontSize;
            TitleColor = titleColor;
            TitleExtraOffsetY = titleExtraOffsetY;
            TitleToNameGap = titleToNameGap;
        }
    }

    /// <summary>
    /// Each key equals the EffectId of its spec. The anchor lambdas take (x, y, w, h): for 23001
    /// with x=100, y=50, w=60, h=20 the four layers land at (100,50), (160,50), (160,70) and
    /// (100,70). For 26443 with w=40, Math.Max(w, 68f) gives 68, so the left layer X is
    /// 100+20-34-40 = 46 and the right is 100+20+34-97 = 57; once w reaches 68 the real width is
    /// used instead.
    /// </summary>
    private static readonly Dictionary<int, TitleEffectSpec> _effects = new()
    {
        [23001] = new TitleEffectSpec(
            23001, "电环", MountMode.OnDuijiao, true, 60, 2,
            new[]
            {
                new EffectLayerSpec("label_effect/thumder01.tcp", (x, y, w, h) => new AnchorPlacement(x, y)),
                new EffectLayerSpec("label_effect/thumder02.tcp", (x, y, w, h) => new AnchorPlacement(x + w, y)),
                new EffectLayerSpec("label_effect/thumder03.tcp", (x, y, w, h) => new AnchorPlacement(x + w, y + h)),
                new EffectLayerSpec("label_effect/thumder04.tcp", (x, y, w, h) => new AnchorPlacement(x, y + h))
            }),
        [23002] = new TitleEffectSpec(
            23002, "火焰", MountMode.OnFire, true, 60, 2,
            new[]
            {
                new EffectLayerSpec("label_effect/fire01.tcp", (x, y, w, h) => new AnchorPlacement(x + w / 2f, y + h + 5f)),
                new EffectLayerSpec("label_effect/fire02.tcp", (x, y, w, h) => new AnchorPlacement(x, y + h)),
                new EffectLayerSpec("label_effect/fire03.tcp", (x, y, w, h) => new AnchorPlacement(x + w, y + h))
            }),
        [23003] = new TitleEffectSpec(
            23003, "光环", MountMode.OnZuoyou, true, 150, 3,
            new[]
            {
                new EffectLayerSpec("label_effect/ring01.tcp", (x, y, w, h) => new AnchorPlacement(x, y + h / 2f + 3f)),
                new EffectLayerSpec("label_effect/ring02.tcp", (x, y, w, h) => new AnchorPlacement(x + w, y + h / 2f + 3f))
            }),
        [23004] = new TitleEffectSpec(
            23004, "花瓣", MountMode.OnZuoyou, false, 0, 2,
            new[] { new EffectLayerSpec("label_effect/flower01.tcp", (x, y, w, h) => new AnchorPlacement(x, y)) }),
        [23005] = new TitleEffectSpec(
            23005, "水环", MountMode.OnZuoyou, true, 0, 2,
            new[]
            {
                new EffectLayerSpec("label_effect/dragon01.tcp", (x, y, w, h) => new AnchorPlacement(x - 5f, y + h / 2f)),
                new EffectLayerSpec("label_effect/dragon02.tcp", (x, y, w, h) => new AnchorPlacement(x + w + 5f, y + h / 2f))
            }),
        [23006] = new TitleEffectSpec(
            23006, "树精灵", MountMode.OnZuoyou, false, 0, 3,
            new[] { new EffectLayerSpec("label_effect/renshen01.tcp", (x, y, w, h) => new AnchorPlacement(x + w / 2f, y - 5f)) }),
        [23007] = new TitleEffectSpec(
            23007, "彩色泡泡", MountMode.OnZuoyou, false, 0, 3,
            new[] { new EffectLayerSpec("label_effect/bubble.tcp", (x, y, w, h) => new AnchorPlacement(x + w / 2f, y + h + 5f)) }),
        [23008] = new TitleEffectSpec(
            23008, "翅膀", MountMode.OnZuoyou, true, 0, 2,
            new[]
            {
                new EffectLayerSpec("label_effect/wing02.tcp", (x, y, w, h) => new AnchorPlacement(x - 10f, y + h / 2f)),
                new EffectLayerSpec("label_effect/wing01.tcp", (x, y, w, h) => new AnchorPlacement(x + w + 10f, y + h / 2f))
            }),
        [23009] = new TitleEffectSpec(
            23009, "冰雪凝霜", MountMode.OnZuoyou, true, 0, 2,
            new[]
            {
                new EffectLayerSpec("label_effect/snow03.tcp", (x, y, w, h) => new AnchorPlacement(x - 20f, y + 6f)),
                new EffectLayerSpec("label_effect/snow01.tcp", (x, y, w, h) => new AnchorPlacement(x + w + 20f, y - 2f)),
                new EffectLayerSpec(
                    "label_effect/snow02.tcp",
                    (x, y, w, h) => new AnchorPlacement(x - 15f, y + 1f, w + 80f, 46f))
            }),
        [25001] = new TitleEffectSpec(
            25001, "武神坛甲组冠军", MountMode.OnZuoyou, false, 0, 4,
            new[] { new EffectLayerSpec("label_effect/wst01.tcp", (x, y, w, h) => new AnchorPlacement(x + w / 2f, y - 10f)) }),
        [26007] = new TitleEffectSpec(
            26007, "精锐联赛·天梯冠军", MountMode.OnZuoyou, false, 0, 2,
            new[]
            {
                new EffectLayerSpec(
                    "bangpaijingying2021/img_帮派精锐联赛_天梯冠军.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f, y + h + 5f))
            }),
        [26029] = new TitleEffectSpec(
            26029, "帮派联赛·年度冠军", MountMode.OnZuoyou, false, 0, 2,
            new[]
            {
                new EffectLayerSpec(
                    "bangpaidiedai2021/title_effect/img_帮派联赛_年度冠军.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f, y + h + 5f))
            }),
        [26443] = new TitleEffectSpec(
            26443, "雨霖铃", MountMode.OnZuoyou, true, 0, 2,
            new[]
            {
                new EffectLayerSpec(
                    "labeleffect/白娘子_左.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f - Math.Max(w, 68f) / 2f - 40f, y + h / 2f)),
                new EffectLayerSpec(
                    "labeleffect/白娘子_右.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f + Math.Max(w, 68f) / 2f - 97f, y + h / 2f - 1f))
            }),
        [26445] = new TitleEffectSpec(
            26445, "龙抬头", MountMode.OnZuoyou, true, 0, 2,
            new[]
            {
                new EffectLayerSpec(
                    "labeleffect/寒促金龙称谓_左.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f - Math.Max(w, 64f) / 2f - 37f, y + h / 2f - 3f)),
                new EffectLayerSpec(
                    "labeleffect/寒促金龙称谓_右.tcp",
                    (x, y, w, h) => new AnchorPlacement(x + w / 2f + Math.Max(w, 64f) / 2f - 94f, y + h / 2f - 3f))
            })
    };

    /// <summary>
    /// Read-only view over the same dictionary that TryGetEffect searches.
    /// </summary>
    public static IReadOnlyDictionary<int, TitleEffectSpec> Effects => _effects;

    /// <summary>
    /// On a miss, spec is left null and the method returns false.
    /// </summary>
    public static bool TryGetEffect(int effectId, out TitleEffectSpec spec) => _effects.TryGetValue(effectId, out spec!);

    /// <summary>
    /// state2 自动特效：去 #色标 并 Trim 后，按称谓精确查表。
    /// 含别名（武神坛甲组八强 等）。
    /// </summary>
    public static int ResolveAutoEffectId(string? cleanTitle)
    {
        // Null or empty input returns 0 without touching the map, and 0 is also the result for any
        // title the map does not hold.
        if (string.IsNullOrEmpty(cleanTitle))
            return 0;
        // Codes are stripped before trimming, so spaces exposed by removing a leading or trailing
        // code are also trimmed; for example " #Y雨霖铃#n " becomes "雨霖铃" and resolves to 26443.
        string key = StripRichColorCodes(cleanTitle).Trim();
        if (string.IsNullOrEmpty(key))
            return 0;
        // The lookup is ordinal and exact; a title with extra text, such as a suffix, yields 0. A
        // returned id need not have an entry in _effects (25002, for instance, has none), in which
        // case TryGetEffect returns false for it.
        return _specialTitleToEffect.TryGetValue(key, out int id) ? id : 0;
    }

    /// <summary>
    /// Compared with StringComparer.Ordinal, so full-width and half-width forms of the middle dot
    /// are different keys.
    /// </summary>
    private static readonly Dictionary<string, int> _specialTitleToEffect =
        new(StringComparer.Ordinal)
        {
            ["武神坛甲组冠军"] = 25001,
            ["武神坛甲组亚军"] = 25002,
            ["武神坛甲组季军"] = 25003,
            ["武神坛甲组八强"] = 25004,
            ["精武天神·精锐霸主"] = 25009,
            ["精武天神·精锐诸侯"] = 25010,
            ["精武天神·神威霸主"] = 25011,
            ["精武天神·神威诸侯"] = 25012,
            ["精武天神·天科霸主"] = 25013,
            ["精武天神·天科诸侯"] = 25014,
            ["精武天神·天启霸主"] = 25015,
            ["精武天神·天启诸侯"] = 25016,
            ["精武天神·天元霸主"] = 25017,
            ["精武天神·天元诸侯"] = 25018,
            ["精武天神·勇武霸主"] = 25019,
            ["精武天神·勇武诸侯"] = 25020,
            ["群雄逐鹿·精锐霸主"] = 25021,
            ["群雄逐鹿·精锐诸侯"] = 25022,
            ["群雄逐鹿·勇武霸主"] = 25023,
            ["群雄逐鹿·勇武诸侯"] = 25024,
            ["群雄逐鹿·神威霸主"] = 25025,
            ["群雄逐鹿·神威诸侯"] = 25026,
            ["群雄逐鹿·天科霸主"] = 25027,
            ["群雄逐鹿·天科诸侯"] = 25028,
            ["群雄逐鹿·天启霸主"] = 25029,
            ["群雄逐鹿·天启诸侯"] = 25030,
            ["群雄逐鹿·天元霸主"] = 25031,
            ["群雄逐鹿·天元诸侯"] = 25032,
            ["精锐单挑王·冠军"] = 26293,
            ["精锐单挑王·亚军"] = 26294,
            ["精锐单挑王·季军"] = 26295,
            ["神威单挑王·冠军"] = 26296,
            ["神威单挑王·亚军"] = 26297,
            ["神威单挑王·季军"] = 26298,
            ["精锐联赛·天梯冠军"] = 26007,
            ["帮派联赛·年度冠军"] = 26029,
            ["雨霖铃"] = 26443,
            ["龙抬头"] = 26445
        };

    public static IReadOnlyDictionary<string, int> SpecialTitleToEffect => _specialTitleToEffect;

    /// <summary>
    /// Twenty league ids that share one title style; 26007 and 26029 also have entries in _effects,
    /// while the rest do not.
    /// </summary>
    private static readonly HashSet<int> _leagueNameParamEffectIds = new()
    {
        26007, 26008, 26009, 26010, 26011, 26012, 26013, 26014, 26015, 26016,
        26017, 26018, 26029, 26030, 26031, 26032, 26033, 26034, 26035, 26037
    };

    public static bool TryGetSpecialTitleNameParam(int effectId, out SpecialTitleNameParam param)
    {
        // Every id in the set gets the same values: font size 16, the OFFICIAL_LABEL_TITLE colour,
        // extra Y offset 10 and gap 18.
        if (_leagueNameParamEffectIds.Contains(effectId))
        {
            param = new SpecialTitleNameParam(16, ClassicColorRules.OFFICIAL_LABEL_TITLE, 10f, 18f);
            return true;
        }
        // A miss returns the default struct (all zeros and a default Color) together with false.
        param = default;
        return false;
    }

    /// <summary>
    /// One Liuguang title variant: its animation and icon TCP paths plus integer size, speed and
    /// offsets.
    /// </summary>
    public sealed class LiuguangVariantSpec
    {
        public string CleanTitle { get; }
        public string RelativeTcpPath { get; }
        public string RelativeIconPath { get; }
        public int Width { get; }
        public int Height { get; }
        public int Speed { get; }
        public int OffsetY { get; }
        public int ExtraOffsetY { get; }

        public LiuguangVariantSpec(
            string cleanTitle,
            string relativeTcpPath,
            string relativeIconPath,
            int width,
            int height,
            int speed,
            int offsetY,
            int extraOffsetY)
        {
            CleanTitle = cleanTitle;
            RelativeTcpPath = relativeTcpPath;
            RelativeIconPath = relativeIconPath;
            Width = width;
            Height = height;
            // As with effect specs, a speed below 1 is raised to 1.
            Speed = Math.Max(1, speed);
            OffsetY = offsetY;
            ExtraOffsetY = extraOffsetY;
        }

        /// <summary>
        /// Both keys share PACK_PREFIX; only the relative path differs between the animation and
        /// its icon.
        /// </summary>
        public string PackKey => PACK_PREFIX + RelativeTcpPath;
        public string IconPackKey => PACK_PREFIX + RelativeIconPath;
    }

    /// <summary>
    /// Matched reports whether the title was treated as a Liuguang title; Enabled is only true when
    /// it matched, and Spec is null unless a known variant was found.
    /// </summary>
    public readonly struct LiuguangParseResult
    {
        public readonly bool Matched;
        public readonly bool Enabled;
        public readonly string Prefix;
        public readonly string CleanTitle;
        public readonly LiuguangVariantSpec? Spec;

        public LiuguangParseResult(bool matched, bool enabled, string prefix, string cleanTitle, LiuguangVariantSpec? spec)
        {
            Matched = matched;
            Enabled = enabled;
            Prefix = prefix;
            CleanTitle = cleanTitle;
            Spec = spec;
        }
    }

    /// <summary>
    /// Each key equals the CleanTitle of its spec, which is what ParseLiuguangTitle looks up after
    /// removing the prefix.
    /// </summary>
    private static readonly Dictionary<string, LiuguangVariantSpec> _liuguangVariants = new(StringComparer.Ordinal)
    {
        ["共赴红尘"] = new LiuguangVariantSpec(
            "共赴红尘",
            "label_effect/共赴红尘.tcp",
            "label_effect/icon_共赴红尘.tcp",
            66, 28, 2, 6, 2)
    };

    public static IReadOnlyDictionary<string, LiuguangVariantSpec> LiuguangVariants => _liuguangVariants;

    public static LiuguangParseResult ParseLiuguangTitle(string? rawTitle)
    {
        // Titles without a leading "#L" are returned unmatched with CleanTitle set to the raw
        // text, or to an empty string for null input.
        if (string.IsNullOrEmpty(rawTitle) || !rawTitle.StartsWith("#L", StringComparison.Ordinal))
            return new LiuguangParseResult(false, false, string.Empty, rawTitle ?? string.Empty, null);

        string prefix;
        string remainder;
        bool enabled;
        // "#L_1" and "#L_0" must be tested before the plain "#L" case, since both also start with
        // "#L"; a title such as "#L_2x" falls through to the plain case with remainder "_2x".
        if (rawTitle.StartsWith("#L_1", StringComparison.Ordinal))
        {
            prefix = "#L_1";
            remainder = rawTitle[4..];
            enabled = true;
        }
        else if (rawTitle.StartsWith("#L_0", StringComparison.Ordinal))
        {
            prefix = "#L_0";
            remainder = rawTitle[4..];
            enabled = false;
        }
        else
        {
            prefix = "#L";
            remainder = rawTitle[2..];
            enabled = true;
        }

        // Trailing "#l" pairs are removed before trimming, so "#L_1共赴红尘#l" gives "共赴红尘", but
        // "共赴红尘#l " keeps its "#l" because the space is still after it when stripping runs.
        string cleanTitle = StripTrailingLittleL(remainder).Trim();
        // A known variant matches for all three prefixes, with Enabled taken from the prefix, so
        // "#L_0共赴红尘" matches with Enabled false.
        if (_liuguangVariants.TryGetValue(cleanTitle, out var spec))
            return new LiuguangParseResult(true, enabled, prefix, cleanTitle, spec);
        // An unknown title with an explicit "#L_1" or "#L_0" prefix still counts as matched, but
        // is disabled and has no spec.
        if (prefix.Length > 2)
            return new LiuguangParseResult(true, false, prefix, cleanTitle, null);
        // An unknown title with a bare "#L" prefix is reported as unmatched, and CleanTitle
        // carries the full raw text, prefix included.
        return new LiuguangParseResult(false, false, string.Empty, rawTitle, null);
    }

    private static string StripTrailingLittleL(string s)
    {
        // Removes repeated pairs, so "a#l#l" becomes "a"; only lowercase 'l' counts, and a lone
        // trailing '#' is kept.
        while (s.Length >= 2 && s[^2] == '#' && s[^1] == 'l')
            s = s[..^2];
        return s;
    }

    /// <summary>去服务端富文本：#cRRGGBB、#R #Y #D 等；## → #。</summary>
    private static string StripRichColorCodes(string s)
    {
        // Strings without '#' are returned as the same instance, with no builder allocated.
        if (s.IndexOf('#') < 0)
            return s;

        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // A '#' in the last position has no command character, so it falls through and is
            // kept.
            if (s[i] == '#' && i + 1 < s.Length)
            {
                char cmd = s[i + 1];
                // "##" is an escaped '#': one '#' is kept and the second is skipped, so it is
                // never read as the start of another code.
                if (cmd == '#')
                {
                    sb.Append('#');
                    i++;
                    continue;
                }
                // Skips the '#', the 'c' and six more characters (seven here plus the loop's i++),
                // but only when all eight are present; a shorter tail such as "#cFF" is kept as
                // plain text.
                if (cmd == 'c' && i + 7 < s.Length)
                {
                    i += 7;
                    continue;
                }
                // Each listed letter is a two-character code that is dropped, so "ab#Ycd" becomes
                // "abcd"; '#' followed by any other character keeps both characters.
                if (cmd is 'R' or 'B' or 'L' or 'Y' or 'H' or 'W' or 'K' or 'G' or 'n' or 'l' or 'D')
                {
                    i++;
                    continue;
                }
            }
            sb.Append(s[i]);
        }

        return sb.ToString();
    }

    public static WasReader? LoadTcpReader(string packKey)
    {
        // Null or empty keys return null without calling the loader; any other key is passed on
        // unchanged.
        if (string.IsNullOrEmpty(packKey))
            return null;
        return OfficialUiTextureLoader.LoadClassicPackReader(packKey);
    }
}
