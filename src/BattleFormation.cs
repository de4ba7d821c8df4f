/*
 * Holds the static battle formation tables. Each named formation has 22 ally and 22 enemy Godot
 * Vector2 positions and five per-slot effect strings, and a separate table holds base percentages
 * for level-scaled effect text. GetByName returns a FormationData entry by name and falls back to
 * the first entry of All. GetScaledSlotEffect reads only _slotTerms, multiplies each base value by
 * AccountFormationHelper.ScaleForLevel(level) and formats the result. The two paths share no
 * mutable state; every table is static readonly and built when the type initializes.
 */
using System;
using System.Collections.Generic;
using Godot;

public static class BattleFormation
{
    /// <summary>
    /// Builds the space-separated effect text for one slot (0 to 4) of a formation at a given
    /// level. It reads only _slotTerms, not the FormationData.SlotEffects strings.
    /// </summary>
    public static string GetScaledSlotEffect(string formationName, int slotZeroBased, int level)
    {
        // These two names, plus null or empty, are handled before the dictionary lookup, so they
        // yield "无特效" even though neither appears in _slotTerms.
        if (string.IsNullOrEmpty(formationName) || formationName == "普通" || formationName == "镇妖关阵法") return "无特效";
        // Every _slotTerms entry has exactly five slot arrays, so this range check keeps the index
        // below from throwing.
        if (slotZeroBased < 0 || slotZeroBased >= 5) return "无特效";
        if (!_slotTerms.TryGetValue(formationName, out var slots)) return "无特效";
        // One scale factor is applied to every term of the slot, including negative ones, so a
        // speed penalty grows along with the bonuses.
        var scale = Lordemex.SharedLogic.AccountFormationHelper.ScaleForLevel(level);
        var parts = new string[slots[slotZeroBased].Length];
        for (var i = 0; i < slots[slotZeroBased].Length; i++)
        {
            var (stat, baseVal) = slots[slotZeroBased][i];
            // Math.Round here uses the default to-even midpoint rule. For example, base 20 with
            // scale 1.25 gives 25.0, and base -10 with scale 1.25 gives -12.5.
            var scaled = Math.Round(baseVal * scale, 1);
            // Values within 0.05 of a whole number print without a decimal ("25"); others keep one
            // digit via "0.#" ("-12.5"). That format uses the current culture's decimal separator.
            var body = Math.Abs(scaled - Math.Round(scaled)) < 0.05
                ? $"{(int)Math.Round(scaled)}"
                : $"{scaled:0.#}";
            // Negative values already carry their minus sign from formatting, so only zero and
            // positive values get an explicit "+". A -12.5 speed term prints as "速度-12.5%", and a
            // zero result prints as "+0%".
            parts[i] = scaled >= 0 ? $"{stat}+{body}%" : $"{stat}{body}%";
        }
        return string.Join(" ", parts);
    }

    // 基础槽位效果，按等级缩放后展示
    private static readonly Dictionary<string, (string Stat, double Value)[][]> _slotTerms = new()
    {
        ["天覆阵"] = new[] { new[] { ("物伤/法伤/固伤",20.0), ("速度",-10.0) }, new[] { ("物伤/法伤/固伤",20.0), ("速度",-10.0) }, new[] { ("物伤/法伤/固伤",20.0), ("速度",-10.0) }, new[] { ("物伤/法伤/固伤",20.0), ("速度",-10.0) }, new[] { ("物伤/法伤/固伤",20.0), ("速度",-10.0) } },
        ["地载阵"] = new[] { new[] { ("防御/法防",15.0) }, new[] { ("物伤/法伤/固伤",15.0) }, new[] { ("防御/法防",15.0) }, new[] { ("防御/法防",15.0) }, new[] { ("速度",10.0) } },
        ["风扬阵"] = new[] { new[] { ("物伤/法伤/固伤",20.0) }, new[] { ("物伤/法伤/固伤",10.0) }, new[] { ("物伤/法伤/固伤",10.0) }, new[] { ("速度",10.0) }, new[] { ("速度",10.0) } },
        ["云垂阵"] = new[] { new[] { ("防御/法防",20.0),("物伤/法伤/固伤",10.0),("速度",-15.0) }, new[] { ("防御/法防",10.0) }, new[] { ("物伤/法伤/固伤",20.0) }, new[] { ("速度",10.0) }, new[] { ("速度",10.0) } },
        ["龙飞阵"] = new[] { new[] { ("法防",20.0) }, new[] { ("物防",20.0) }, new[] { ("法伤",30.0),("速度",-30.0) }, new[] { ("速度",15.0) }, new[] { ("物伤",20.0) } },
        ["虎翼阵"] = new[] { new[] { ("物伤/法伤/固伤",25.0) }, new[] { ("防御/法防",10.0) }, new[] { ("防御/法防",10.0) }, new[] { ("物伤/法伤/固伤",10.0) }, new[] { ("物伤/法伤/固伤",10.0) } },
        ["鸟翔阵"] = new[] { new[] { ("速度",20.0) }, new[] { ("速度",10.0) }, new[] { ("速度",10.0) }, new[] { ("速度",15.0) }, new[] { ("速度",15.0) } },
        ["蛇蟠阵"] = new[] { new[] { ("法防",20.0) }, new[] { ("抗封",15.0) }, new[] { ("抗封",15.0) }, new[] { ("物伤/法伤/固伤",15.0) }, new[] { ("物伤/法伤/固伤",15.0) } },
        ["鹰啸阵"] = new[] { new[] { ("防御",5.0) }, new[] { ("速度",15.0) }, new[] { ("速度",15.0) }, new[] { ("物伤",20.0) }, new[] { ("法伤",15.0) } },
        ["雷绝阵"] = new[] { new[] { ("固伤",15.0),("宠伤",10.0) }, new[] { ("速度",5.0),("宠伤",10.0) }, new[] { ("速度",5.0),("宠伤",10.0) }, new[] { ("防御/法防",10.0),("物伤",15.0),("宠伤",10.0) }, new[] { ("防御/法防",10.0),("法伤",15.0),("宠伤",10.0) } },
    };

    /// <summary>
    /// Linear search over All that returns the first entry whose Name matches exactly; with
    /// duplicate names, the earlier entry wins.
    /// </summary>
    public static FormationData GetByName(string name)
    {
        // Null, empty and unmatched names all skip to the fallback below rather than returning
        // null.
        if (!string.IsNullOrEmpty(name))
            foreach (var f in All)
                if (f.Name == name) return f;
        return All[0]; // 普通
    }

    /// <summary>
    /// Fixed pixel positions. Within each T row, consecutive points step by (104, -64), and each
    /// T6x point sits (64, 64) from the T5x point with the same second digit.
    /// </summary>
    private static readonly Vector2 T51 = new(640f, 672f);
    private static readonly Vector2 T52 = new(744f, 608f);
    private static readonly Vector2 T53 = new(848f, 544f);
    private static readonly Vector2 T54 = new(952f, 480f);
    private static readonly Vector2 T55 = new(1056f, 416f);
    private static readonly Vector2 T61 = new(704f, 736f);
    private static readonly Vector2 T62 = new(808f, 672f);
    private static readonly Vector2 T63 = new(912f, 608f);
    private static readonly Vector2 T64 = new(1016f, 544f);
    private static readonly Vector2 T65 = new(1120f, 480f);
    private static readonly Vector2 T72 = new(872f, 736f);
    private static readonly Vector2 T73 = new(976f, 672f);
    private static readonly Vector2 T74 = new(1080f, 608f);
    private static readonly Vector2 T83 = new(1040f, 736f);
    /// <summary>
    /// Positions used in the Enemy arrays. They follow the same (104, -64) step within each row.
    /// </summary>
    private static readonly Vector2 T13 = new(280f, 200f);
    private static readonly Vector2 T22 = new(248f, 336f);
    private static readonly Vector2 T23 = new(352f, 272f);
    private static readonly Vector2 T24 = new(456f, 208f);
    private static readonly Vector2 T31 = new(216f, 472f);
    private static readonly Vector2 T32 = new(320f, 408f);
    private static readonly Vector2 T33 = new(424f, 344f);
    private static readonly Vector2 T34 = new(528f, 280f);
    private static readonly Vector2 T35 = new(632f, 216f);
    private static readonly Vector2 T41 = new(288f, 544f);
    private static readonly Vector2 T42 = new(392f, 480f);
    private static readonly Vector2 T43 = new(496f, 416f);
    private static readonly Vector2 T44 = new(600f, 352f);
    private static readonly Vector2 T45 = new(704f, 288f);
    /// <summary>
    /// These 24 positions fill indices 10 to 21 of every Ally and Enemy array, unchanged across all
    /// formations.
    /// </summary>
    private static readonly Vector2 ZA0 = new(536f, 736f);
    private static readonly Vector2 ZA1 = new(1160f, 352f);
    private static readonly Vector2 ZA2 = new(432f, 800f);
    private static readonly Vector2 ZA3 = new(1264f, 288f);
    private static readonly Vector2 ZA4 = new(600f, 800f);
    private static readonly Vector2 ZA5 = new(1224f, 416f);
    private static readonly Vector2 ZE0 = new(184f, 608f);
    private static readonly Vector2 ZE1 = new(808f, 224f);
    private static readonly Vector2 ZE2 = new(80f, 672f);
    private static readonly Vector2 ZE3 = new(912f, 160f);
    private static readonly Vector2 ZE4 = new(112f, 536f);
    private static readonly Vector2 ZE5 = new(736f, 152f);
    private static readonly Vector2 NA0 = new(1104f, 352f);
    private static readonly Vector2 NA1 = new(528f, 736f);
    private static readonly Vector2 NA2 = new(1200f, 288f);
    private static readonly Vector2 NA3 = new(432f, 800f);
    private static readonly Vector2 NA4 = new(1176f, 424f);
    private static readonly Vector2 NA5 = new(600f, 808f);
    private static readonly Vector2 NE0 = new(176f, 608f);
    private static readonly Vector2 NE1 = new(752f, 224f);
    private static readonly Vector2 NE2 = new(80f, 672f);
    private static readonly Vector2 NE3 = new(848f, 160f);
    private static readonly Vector2 NE4 = new(104f, 536f);
    private static readonly Vector2 NE5 = new(680f, 152f);

    // 槽位特效文本（静态，不参与坐标）
    private static readonly string[] FX_NORMAL = { "无特效", "无特效", "无特效", "无特效", "无特效" };
    private static readonly string[] FX_TIANFU = { "物伤/法伤/固伤+20% 速度-10%", "物伤/法伤/固伤+20% 速度-10%", "物伤/法伤/固伤+20% 速度-10%", "物伤/法伤/固伤+20% 速度-10%", "物伤/法伤/固伤+20% 速度-10%" };
    private static readonly string[] FX_DIZAI = { "防御/法防+15%", "物伤/法伤/固伤+15%", "防御/法防+15%", "防御/法防+15%", "速度+10%" };
    private static readonly string[] FX_FENGYANG = { "物伤/法伤/固伤+20%", "物伤/法伤/固伤+10%", "物伤/法伤/固伤+10%", "速度+10%", "速度+10%" };
    /// <summary>
    /// The first entry uses shorter labels than the "防御/法防", "物伤/法伤/固伤" and "速度" labels that
    /// GetScaledSlotEffect builds from _slotTerms for the same slot.
    /// </summary>
    private static readonly string[] FX_YUNCHUI = { "双防+20% 三伤+10% 速-15%", "防御/法防+10%", "物伤/法伤/固伤+20%", "速度+10%", "速度+10%" };
    private static readonly string[] FX_LONGFEI = { "法防+20%", "物防+20%", "法伤+30% 速度-30%", "速度+15%", "物伤+20%" };
    private static readonly string[] FX_HUYI = { "物伤/法伤/固伤+25%", "防御/法防+10%", "防御/法防+10%", "物伤/法伤/固伤+10%", "物伤/法伤/固伤+10%" };
    private static readonly string[] FX_NIAOXIANG = { "速度+20%", "速度+10%", "速度+10%", "速度+15%", "速度+15%" };
    private static readonly string[] FX_SHEPAN = { "法防+20%", "抗封+15%", "抗封+15%", "物伤/法伤/固伤+15%", "物伤/法伤/固伤+15%" };
    private static readonly string[] FX_YINGXIAO = { "防御+5%", "速度+15%", "速度+15%", "物伤+20%", "法伤+15%" };
    private static readonly string[] FX_LEIJUE = { "固伤+15% 宠伤+10%", "速度+5% 宠伤+10%", "速度+5% 宠伤+10%", "双防+10% 物伤+15% 宠伤+10%", "双防+10% 法伤+15% 宠伤+10%" };

    /// <summary>
    /// Index 0 must stay the "普通" entry because GetByName falls back to All[0]. In every entry only
    /// the first five positions of Ally and Enemy differ; indices 5 to 21 are the same everywhere.
    /// Each ally point in those first five maps to one fixed enemy point, for example T73 to T23,
    /// T63 to T33 and T83 to T13.
    /// </summary>
    public static readonly FormationData[] All = new[]
    {
        new FormationData(new[]{T63,T64,T62,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T33,T32,T34,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "普通", FX_NORMAL),
        new FormationData(new[]{T73,T64,T62,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T32,T34,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "天覆阵", FX_TIANFU),
        new FormationData(new[]{T73,T63,T74,T72,T83,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T33,T22,T24,T13,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "地载阵", FX_DIZAI),
        new FormationData(new[]{T73,T74,T72,T64,T62,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T22,T24,T32,T34,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "风扬阵", FX_FENGYANG),
        new FormationData(new[]{T83,T64,T62,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T13,T32,T34,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "云垂阵", FX_YUNCHUI),
        new FormationData(new[]{T73,T83,T65,T62,T63,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T13,T31,T34,T33,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "龙飞阵", FX_LONGFEI),
        new FormationData(new[]{T83,T74,T72,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T13,T22,T24,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "虎翼阵", FX_HUYI),
        new FormationData(new[]{T63,T74,T72,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T33,T22,T24,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "鸟翔阵", FX_NIAOXIANG),
        new FormationData(new[]{T73,T72,T74,T62,T83,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T24,T22,T34,T13,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "蛇蟠阵", FX_SHEPAN),
        new FormationData(new[]{T73,T64,T62,T63,T83,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T23,T32,T34,T33,T13,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "鹰啸阵", FX_YINGXIAO),
        new FormationData(new[]{T83,T72,T74,T62,T64,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T13,T24,T22,T34,T32,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "雷绝阵", FX_LEIJUE),
        new FormationData(new[]{T63,T64,T62,T65,T61,T53,T54,T52,T55,T51,ZA0,ZA1,ZA2,ZA3,ZA4,ZA5,NA0,NA1,NA2,NA3,NA4,NA5}, new[]{T33,T32,T34,T31,T35,T43,T42,T44,T41,T45,ZE0,ZE1,ZE2,ZE3,ZE4,ZE5,NE0,NE1,NE2,NE3,NE4,NE5}, "镇妖关阵法", FX_NORMAL),
    };

    /// <summary>
    /// Record equality compares these arrays by reference, and the arrays are shared and writable,
    /// so editing an element through one entry changes every entry that uses that array.
    /// </summary>
    public record FormationData(Vector2[] Ally, Vector2[] Enemy, string Name, string[] SlotEffects);
}
