/*
 * Validates formation names and reads a formation's level from a learned-level map, treating the
 * default formation as always learned at level 0. GetLevel clamps stored levels to 0..20, and
 * IsLearned is simply GetLevel returning a value. ScaleForLevel turns a level into a multiplier of
 * 1 plus 0.015 per level.
 */
namespace Lordemex.SharedLogic;

/// <summary>
/// 账号阵法：「普通」恒为已学 Lv.0；其余 10 个特殊阵法需学会，等级 0..20，
/// 效果倍率每级 +1.5%，满级 20 为 130%。
/// </summary>
public static class AccountFormationHelper
{
    private const string DefaultFormation = "普通";
    private const int MaxLevel = 20;

    public static readonly IReadOnlyList<string> SpecialFormations = new[]
    {
        "天覆阵", "地载阵", "风扬阵", "云垂阵", "龙飞阵",
        "虎翼阵", "鸟翔阵", "蛇蟠阵", "鹰啸阵", "雷绝阵",
    };

    public static bool IsValidFormation(string? name)
        => name == DefaultFormation || (name != null && SpecialFormations.Contains(name));

    /// <summary>未学会（或未知阵法）返回 null；「普通」返回 0。</summary>
    public static int? GetLevel(IReadOnlyDictionary<string, int>? learned, string? name)
    {
        if (name == DefaultFormation) return 0;
        if (name == null || learned == null || !IsValidFormation(name)) return null;
        // A stored 25 reads as 20 and a stored -3 reads as 0.
        return learned.TryGetValue(name, out var level) ? Math.Clamp(level, 0, MaxLevel) : null;
    }

    public static bool IsLearned(IReadOnlyDictionary<string, int>? learned, string? name) => GetLevel(learned, name) != null;

    /// <summary>Lv.0 = 1.0，Lv.10 = 1.15，Lv.20 = 1.3。</summary>
    public static double ScaleForLevel(int level) => 1.0 + Math.Clamp(level, 0, MaxLevel) * 0.015;
}
