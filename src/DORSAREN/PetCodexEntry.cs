/*
 * Plain data holders for the pet codex: a mutable entry per pet, an immutable record for one star
 * stage's aptitudes, growth and skills, and a skill record. The stage record's cifu arrays default
 * to null when omitted, unlike the entry's empty arrays.
 */
using System;
using System.Collections.Generic;

namespace DORSAREN;

/// <summary>
/// 宠物图鉴条目。
/// </summary>
public sealed class PetCodexEntry
{
    public string Name;           // 宠物名
    public string Model;          // 游戏模型名
    public string DisplayName;    // 前端展示名
    public bool IsShenshou;       // 神兽
    /// <summary>仅登记图鉴。</summary>
    public bool CatalogOnly;
    public int StarLevel;
    public bool IsBoss;
    public bool IsNpc;
    public bool DataPending;
    /// <summary>资质数组(6 项)</summary>
    public int[] Apt = new int[6];

    /// <summary>成长系数;空数组表示没有成长数据。</summary>
    public double[] Growth = Array.Empty<double>();

    /// <summary>神兽在没有成长数据时使用的成长上界。</summary>
    public const double ShenshouGrowthCap = 1.3;
    /// <summary>
    /// Largest growth value above zero; e.g. {1.1, 1.25} gives 1.25. When no value is positive,
    /// including an empty array, an IsShenshou pet gets ShenshouGrowthCap (1.3) and any other pet
    /// gets 0.
    /// </summary>
    public double GrowthMax
    {
        get
        {
            double m = 0;
            foreach (var g in Growth) if (g > m) m = g;
            return m <= 0 && IsShenshou ? ShenshouGrowthCap : m;
        }
    }
    public string Desc = "";
    public string Category = "其他";
    public string StarBlessing = "";
    public string StarBlessingMagic = "";
    /// <summary>
    /// Arrays and sets on the entry start empty, not null, so they can be iterated as soon as the
    /// entry is built.
    /// </summary>
    public PetCifuSkillEntry[] StarCifu = Array.Empty<PetCifuSkillEntry>();
    public PetCifuSkillEntry[] StarCifuMagic = Array.Empty<PetCifuSkillEntry>();
    public string[] Skills = Array.Empty<string>();
    /// <summary>魔道技能</summary>
    public string[] SkillsMagic = Array.Empty<string>();
    public HashSet<string> MustHave = new();
    public HashSet<string> MustHaveMagic = new();

    public bool NoResource;
    public bool NoAvatar;
    public string AliasName;     // 图鉴显示名
    public int ReqLevel;
    public int Index;            // 排序用
}

/// <summary>
/// 宠物星段数据。
/// </summary>
public sealed record PetStarStageData(
    int[] Apt, double[] Growth,
    string[] Skills, string[] SkillsMagic,
    HashSet<string> MustHave, HashSet<string> MustHaveMagic,
    string StarBlessing, string StarBlessingMagic,
    PetCifuSkillEntry[] StarCifu = null,
    PetCifuSkillEntry[] StarCifuMagic = null);

/// <summary>宠物技能条目(官方 id、名称、描述)。</summary>
public sealed record PetCifuSkillEntry(int OfficialId, string Name, string Desc);
