/*
 * Lists the account's life skills by name and its cultivation entries by key, and gives display
 * names for cultivation keys. It also answers whether a key appears in an unlock collection, using
 * a linear scan that compares trimmed entries ordinally, so a difference in case counts as a
 * different key.
 */
namespace Lordemex.SharedLogic;

/// <summary>
/// 账号级技能解锁：13 项辅助（生活）技能按名称解锁，9 项修炼（人物 5 项含猎术 + 召唤兽 4 项）按键解锁。
/// </summary>
public static class AccountSkillUnlockHelper
{
    public static readonly IReadOnlyList<string> AllLifeSkills = new[]
    {
        "强身术", "冥想", "强壮", "神速", "养生之道", "健身术", "烹饪技巧",
        "中药医理", "暗器技巧", "打造技巧", "裁缝技巧", "炼金术", "淬灵之术",
    };

    private static readonly (string Key, string Name)[] Cultivations =
    {
        ("attack", "攻击修炼"),
        ("defense", "防御修炼"),
        ("magic", "法术修炼"),
        ("resist", "抗法修炼"),
        ("hunting", "猎术修炼"),
        ("pet_attack", "攻击控制力"),
        ("pet_defense", "防御控制力"),
        ("pet_magic", "法术控制力"),
        ("pet_resist", "抗法控制力"),
    };

    /// <summary>
    /// Built from Cultivations, which must stay declared above this line because static
    /// initializers run in textual order; the order matches the table.
    /// </summary>
    public static readonly IReadOnlyList<string> AllCultivationKeys = Cultivations.Select(c => c.Key).ToArray();

    /// <summary>未知键返回键本身。</summary>
    public static string GetCultivationDisplayName(string key)
    {
        foreach (var (k, name) in Cultivations)
            if (string.Equals(k, key, StringComparison.Ordinal)) return name;
        return key ?? string.Empty;
    }

    /// <summary>解锁列表为空（null）时一律视为未解锁；比较忽略首尾空白。</summary>
    public static bool IsUnlocked(IReadOnlyCollection<string>? unlocked, string key)
    {
        // A blank key is never unlocked, even if the collection holds blank entries.
        if (unlocked == null || string.IsNullOrWhiteSpace(key)) return false;
        var k = key.Trim();
        foreach (var u in unlocked)
            if (u != null && string.Equals(u.Trim(), k, StringComparison.Ordinal)) return true;
        return false;
    }
}
