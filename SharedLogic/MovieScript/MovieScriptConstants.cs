/*
 * Collects the movie script conversions: frame counts to milliseconds, official tiles to world
 * pixels, script directions to the eight WAS directions, emote attrs, colour strings and
 * background asset keys. It also maps hero shapes: variant shape ranges fold back to base heroes,
 * a base shape gives the race that picks a ride table, and shapes lacking full animations get a
 * full-action substitute. All tables are static and read-only after type initialization, and every
 * method depends only on its arguments and those tables.
 */
using System.Globalization;

namespace Lordemex.SharedLogic.MovieScript;

/// <summary>电影剧本的换算与约定：官方帧、瓦片坐标、朝向、坐骑与替身造型。</summary>
public static class MovieScriptConstants
{
    /// <summary>官方演出帧长（毫秒），25 帧/秒。</summary>
    public const int OfficialFrameMs = 40;

    /// <summary>
    /// One tile is 20 world pixels on each axis.
    /// </summary>
    public const int OfficialTilePx = 20;

    /// <summary>经典 12 门派人物名（shape 1..12）。</summary>
    public static readonly string[] ClassicHeroNames12 =
    {
        "逍遥生", "剑侠客", "飞燕女", "英女侠", "巨魔王", "虎头怪",
        "狐美人", "骨精灵", "神天兵", "龙太子", "舞天姬", "玄彩娥",
    };

    /// <summary>2xx 号全动作人物。</summary>
    internal static readonly IReadOnlyDictionary<int, string> ExtendedHeroNames = new Dictionary<int, string>
    {
        [201] = "偃无师", [203] = "巫蛮儿", [205] = "杀破狼", [207] = "鬼潇潇",
        [208] = "影精灵", [209] = "羽灵神", [211] = "桃夭夭", [212] = "孙小圣",
    };

    /// <summary>
    /// Creature shapes that ResolveSubstituteFullActionShape returns unchanged.
    /// </summary>
    private static readonly HashSet<int> FullActionCreatureShapes = new() { 2001, 2006, 2038, 2061, 3128, 3259, 2145, 18420 };

    /// <summary>坐骑键 → 坐骑造型（通用 / 人族 / 魔族 / 仙族）。</summary>
    public static readonly IReadOnlyDictionary<int, int> CommonRideMap = new Dictionary<int, int>();
    public static readonly IReadOnlyDictionary<int, int> RenRideMap = new Dictionary<int, int>();
    public static readonly IReadOnlyDictionary<int, int> MoRideMap = new Dictionary<int, int>();
    public static readonly IReadOnlyDictionary<int, int> XianRideMap = new Dictionary<int, int>();

    /// <summary>共用同一地图文件的场景别名（场景 id → 地图 id）。</summary>
    private static readonly IReadOnlyDictionary<int, int> SceneMapAliases = new Dictionary<int, int>();

    /// <summary>
    /// Example: 25 frames × 40 = 1000 ms.
    /// </summary>
    public static int OfficialFrameToMs(int frames) => frames * OfficialFrameMs;

    /// <summary>官方瓦片 → 世界像素：X = 格 × 20；给出地图高时 Y 自底向上（高 − 格 × 20），否则自顶向下。</summary>
    public static (int px, int py) OfficialTileToWorldPixel(int tileX, int tileY, float mapHeightPx = 0f)
    {
        int px = tileX * OfficialTilePx;
        // Example: tile (3, 5) on a 600 px map gives (60, 500); without a height it gives (60,
        // 100).
        int py = mapHeightPx > 0f
            ? (int)MathF.Round(mapHeightPx - tileY * OfficialTilePx)
            : tileY * OfficialTilePx;
        return (px, py);
    }

    /// <summary>
    /// 剧本朝向 → WAS 八方向（0 右下、1 左下、2 左上、3 右上、4 下、5 左、6 上、7 右）。
    /// 玩家/角色与 version ≥ 1 的剧本本就使用 WAS 序；旧版（version ≤ 0）NPC 朝向从正上方起顺时针编号。
    /// </summary>
    public static int ResolveWasDirection8(int officialDir, bool isPlayerOrChar, int version)
    {
        // Wraps any integer into 0..7, so −1 becomes 7 and 9 becomes 1.
        int d = ((officialDir % 8) + 8) % 8;
        if (isPlayerOrChar || version >= 1) return d;
        // Example: an old NPC direction 0 (straight up) maps to WAS 6, and 3 maps to 0.
        return ClockwiseToWas[d];
    }

    private static readonly int[] ClockwiseToWas = { 6, 3, 7, 0, 4, 1, 5, 2 };

    /// <summary>人物造型所属种族：0 人、1 魔、2 仙；非人物返回 -1。</summary>
    private static int ResolveHeroRace(int actorShape)
    {
        // Variants 13..72 fold to their base shape first, so 25 reads as 1 and 72 as 12.
        int baseShape = actorShape is >= 13 and <= 72 ? (actorShape - 1) % 12 + 1 : actorShape;
        return baseShape switch
        {
            >= 1 and <= 4 or 201 or 203 => 0,
            >= 5 and <= 8 or 205 or 207 or 208 => 1,
            >= 9 and <= 12 or 209 or 211 or 212 => 2,
            _ => -1,
        };
    }

    /// <summary>按人物种族取坐骑造型，种族表没有时取通用表，都没有时坐骑键即造型；rideKey ≤ 0 返回 0。</summary>
    public static int ResolveOfficialRideShape(int actorShape, int rideKey)
    {
        if (rideKey <= 0) return 0;
        // Non-hero shapes get no race table and go straight to the common table.
        var raceMap = ResolveHeroRace(actorShape) switch
        {
            0 => RenRideMap,
            1 => MoRideMap,
            2 => XianRideMap,
            _ => null,
        };
        // Only positive mapped shapes count; a missing or non-positive entry falls through to the
        // next table and finally to the key itself.
        if (raceMap != null && raceMap.TryGetValue(rideKey, out int byRace) && byRace > 0) return byRace;
        if (CommonRideMap.TryGetValue(rideKey, out int common) && common > 0) return common;
        return rideKey;
    }

    /// <summary>
    /// Unmapped or non-positive aliases return the scene id unchanged.
    /// </summary>
    public static int ResolveOfficialSceneMapAlias(int sceneId)
        => SceneMapAliases.TryGetValue(sceneId, out int mapId) && mapId > 0 ? mapId : sceneId;

    /// <summary>
    /// 变体人物造型回到基础人物：13..72 → (id−1)%12+1 的经典人物；213..272 → 201..212 中的对应人物。
    /// 基础人物本身不算变体。
    /// </summary>
    public static bool TryResolveHeroVariantFallback(int shapeId, out int baseShapeId, out string baseName)
    {
        baseShapeId = 0;
        baseName = "";
        if (shapeId is >= 13 and <= 72)
        {
            // Example: 25 → 24 % 12 + 1 = 1, the first classic name.
            baseShapeId = (shapeId - 1) % 12 + 1;
            baseName = ClassicHeroNames12[baseShapeId - 1];
            return true;
        }
        if (shapeId is >= 213 and <= 272)
        {
            baseShapeId = ResolveExtendedHeroBase(shapeId);
            baseName = ExtendedHeroNames[baseShapeId];
            return true;
        }
        return false;
    }

    // 213..272 折回 201..212；无全动作的编号（202/204/206/210）取前一号。
    private static int ResolveExtendedHeroBase(int shapeId)
    {
        // Example: 215 → 201 + 14 % 12 = 203, present; 214 → 202, absent, so 201 is used.
        int b = 201 + (shapeId - 201) % 12;
        return ExtendedHeroNames.ContainsKey(b) ? b : b - 1;
    }

    /// <summary>
    /// 给缺少完整动作的造型找全动作替身：全动作人物、少儿（101..106）与全动作怪物原样返回；
    /// 人物变体回到基础人物；其余怪物（2000..19999）用通用怪物 2145；无法判定返回 0。
    /// </summary>
    public static int ResolveSubstituteFullActionShape(int shapeId, string? actorName)
    {
        if (shapeId <= 0) return 0;
        // Order matters: base heroes and listed creatures return before the variant fold and the
        // generic monster fallback.
        if (shapeId is >= 1 and <= 12 || ExtendedHeroNames.ContainsKey(shapeId)) return shapeId;
        if (shapeId is >= 101 and <= 106 || FullActionCreatureShapes.Contains(shapeId)) return shapeId;
        if (TryResolveHeroVariantFallback(shapeId, out int baseShape, out _)) return baseShape;
        // Any other shape in this range, such as 2002, maps to 2145.
        if (shapeId is >= 2000 and <= 19999) return 2145;
        return 0;
    }

    /// <summary>指令未写子操作时的缺省：角色类指令为 CREATE，其余为空。子操作一律大写。</summary>
    public static string ResolveDefaultOper(MovieScriptCommandKind kind, string? oper)
    {
        // Explicit operations are trimmed and upper-cased, so "move" becomes "MOVE".
        string o = (oper ?? "").Trim().ToUpperInvariant();
        if (o.Length > 0) return o;
        return kind is MovieScriptCommandKind.Hero or MovieScriptCommandKind.Char or MovieScriptCommandKind.Npc
            or MovieScriptCommandKind.Monster or MovieScriptCommandKind.Group
            ? "CREATE"
            : "";
    }

    /// <summary>
    /// 剧本表情 attr → 官方动作 attr：0 播一次后回待机（10）、1 循环（3）、2 停在末帧（2）、3 循环；
    /// ≥ 4 为自定义表情原样传递。不属 NPC / 角色 / 玩家的演员保持原值。
    /// </summary>
    public static int ResolveOfficialEmoteAttr(bool isNpc, bool isChar, bool isPlayer, int rawAttr)
    {
        if (!isNpc && !isChar && !isPlayer) return rawAttr;
        // Example: an NPC with attr 0 or −1 gets 10; attr 5 passes through as 5.
        return rawAttr switch
        {
            < 0 or 0 => 10,
            1 or 3 => 3,
            2 => 2,
            _ => rawAttr,
        };
    }

    /// <summary>电影文字背景图的资源键：统一斜杠、去首尾 '/'，归到电影 UI 资源目录下。</summary>
    public static string NormalizeWordBckAssetKey(string? bckPath, string? bck)
    {
        string name = (bck ?? "").Trim().Replace('\\', '/').Trim('/');
        if (name.Length == 0) return "";
        if (name.StartsWith("wdf/", StringComparison.OrdinalIgnoreCase) || name.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            return name;
        string dir = (bckPath ?? "").Trim().Replace('\\', '/').Trim('/');
        // Example: bck "a\b.png" with bckPath "x" gives "wdf/补充资源/电影UI/x/a/b.png".
        return "wdf/补充资源/电影UI/" + (dir.Length > 0 ? dir + "/" : "") + name;
    }

    /// <summary>
    /// 官方文字颜色：#RRGGBB、0xRRGGBB、六位十六进制、"r,g,b" 或十进制 0xRRGGBB 数值；无法解析返回 false。
    /// </summary>
    public static bool TryResolveOfficialWordColorRgb(string? raw, out int rgb24)
    {
        rgb24 = 0;
        string t = (raw ?? "").Trim();
        if (t.Length == 0) return false;
        if (t.Contains(','))
        {
            // Example: "255, 217, 102" trims each part and packs to 0xFFD966; a part outside
            // 0..255 fails.
            var parts = t.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length != 3) return false;
            int r = 0, g = 0, b = 0;
            if (!int.TryParse(parts[0], out r) || !int.TryParse(parts[1], out g) || !int.TryParse(parts[2], out b)) return false;
            if (r is < 0 or > 255 || g is < 0 or > 255 || b is < 0 or > 255) return false;
            rgb24 = (r << 16) | (g << 8) | b;
            return true;
        }
        string hex = t.StartsWith('#') ? t[1..] : t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t[2..] : null!;
        // Six unprefixed characters count as hex only when one is a letter; "123456" falls through
        // to the decimal branch.
        if (hex == null && t.Length == 6 && t.Any(char.IsLetter)) hex = t;
        if (hex != null)
        {
            // Prefixed hex must have exactly six digits; "#FFF" fails.
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb24)) return false;
            return true;
        }
        // Decimal values must fit in 24 bits, so 16777216 fails.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value is >= 0 and <= 0xFFFFFF)
        {
            rgb24 = value;
            return true;
        }
        return false;
    }
}
