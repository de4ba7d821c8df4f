/*
 * Maps hero model names to base shape ids and decides whether a hero keeps a base weapon at a
 * given draw level. The family table is built once from the classic name list, numbered from one
 * in list order, and then from the extended name map, whose entries overwrite an earlier id when a
 * name appears in both.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>人物武器族：人物模型名 → 基础人物造型 id；按绘制等级取基础武器。</summary>
public static class OfficialHeroWeaponTierCatalog
{
    public static readonly IReadOnlyDictionary<string, int> HeroWeaponFamilies = BuildFamilies();

    private static Dictionary<string, int> BuildFamilies()
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < MovieScriptConstants.ClassicHeroNames12.Length; i++)
            map[MovieScriptConstants.ClassicHeroNames12[i]] = i + 1;
        foreach (var kv in MovieScriptConstants.ExtendedHeroNames)
            map[kv.Value] = kv.Key;
        return map;
    }

    /// <summary>
    /// 人物在给定绘制等级下的基础武器：非人物模型、等级 ≤ 0 或未装备基础武器时返回 null，否则沿用当前基础武器。
    /// </summary>
    public static string? ResolveBaseWeaponForTier(string? model, string? baseWeaponId, int drawLevel)
    {
        if (string.IsNullOrWhiteSpace(model) || !HeroWeaponFamilies.ContainsKey(model.Trim())) return null;
        // Example: a known model with drawLevel 2 and baseWeaponId " 12 " yields "12", while
        // drawLevel 0 or an id of "0" yields null.
        if (drawLevel <= 0 || string.IsNullOrWhiteSpace(baseWeaponId) || baseWeaponId.Trim() == "0") return null;
        return baseWeaponId.Trim();
    }
}
