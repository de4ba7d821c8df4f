using System.Collections.Generic;

namespace DORSAREN.Network;

/// <summary>
/// 武器样式等级段校验：min/max 须在 0–<see cref="MaxConfiguredLevel"/> 之内。
/// 段内等级由 min 起算，每隔 <see cref="LevelStep"/> 一级。
/// </summary>
public static class WeaponStyleLevelBandValidator
{
    /// <summary>等级配置上限。</summary>
    public const int MaxConfiguredLevel = 200;

    /// <summary>段内等级步进。</summary>
    public const int LevelStep = 10;

    /// <summary>单段等级条目上限，防止异常 min/max 分配巨量列表。</summary>
    public const int MaxLevelsPerBand = 32;

    public static bool IsValidLevel(int level)
    {
        return level >= 0 && level <= MaxConfiguredLevel;
    }

    public static bool IsValidBand(int min, int max)
    {
        return min >= 0 && max >= min && max <= MaxConfiguredLevel;
    }

    /// <summary>将段内自 min 起每隔 <see cref="LevelStep"/> 的等级写入 dst，最多 <see cref="MaxLevelsPerBand"/> 条。</summary>
    public static void AppendBandLevelsSafe(List<int> dst, int min, int max)
    {
        // Invalid bands add nothing and throw nothing.
        if (!IsValidBand(min, max))
        {
            return;
        }

        int added = 0;
        // The loop counter is a long so adding the step cannot overflow. The count cap bounds the
        // list even if the limits change. Example: min 5, max 42 gives 5, 15, 25, 35.
        for (long L = min; L <= max && added < MaxLevelsPerBand; L += LevelStep, added++)
        {
            dst.Add((int)L);
        }
    }
}
